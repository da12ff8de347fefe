/*
 * Reads NXT and Personal credits from a SpaceCraft save and rewrites one of them, using an
 * embedded item catalog and SaveModel. Each call first requires that rebuilding the save unchanged
 * gives back the input bytes exactly. Edit then compares SaveModel's rebuilt output with a copy
 * spliced by hand, and rereads the field. It returns bytes only if both checks agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

// SpaceCraft stores NXT in the progress object and Personal credits in the personal corporation record.
// Refuse saves that do not round-trip cleanly instead of guessing.
static class CosmicSpacecraftCatalog
{
    internal static string Read(string name)
    {
        // Only the file name part of name is used, so any directory in it is dropped from the
        // resource name.
        using (Stream s = typeof(CosmicSpacecraftCatalog).Assembly.GetManifestResourceStream("SpaceCraft.Catalog." + Path.GetFileName(name)))
        {
            if (s == null) throw new InvalidDataException("A native SpaceCraft catalog is missing.");
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}

public static class CosmicSpacecraftSolo
{
    /// <summary>
    /// Loaded once on first use; each item's Key is derived from its Guid before any save is
    /// opened.
    /// </summary>
    static readonly Lazy<List<Item>> Items = new Lazy<List<Item>>(delegate
    {
        var result = new JavaScriptSerializer().Deserialize<List<Item>>(CosmicSpacecraftCatalog.Read("items.json"));
        foreach (Item i in result) i.Key = SaveModel.GuidBytes(i.Guid);
        return result;
    });
    static readonly Dictionary<string, int> Empty = new Dictionary<string, int>();

    static SaveModel Open(byte[] bytes)
    {
        SaveModel m = new SaveModel(bytes, Items.Value, "");
        m.ConfirmPlayerModeEncoding();
        // Build with empty change sets must reproduce the input byte for byte; any difference
        // rejects the save.
        if (!m.Build(new Dictionary<string, decimal>(), Empty, Empty, false).AsSpan().SequenceEqual(bytes))
            throw new InvalidDataException("This SpaceCraft save does not round-trip cleanly.");
        return m;
    }
    static Field FieldFor(SaveModel model, string key)
    {
        return model.Fields.Single(f => !f.Missing && f.Name == (key == "NXT" ? "NXT" : key == "PersonalCredits" ? "Personal credits" : throw new ArgumentException("Unknown solo progression field.")));
    }
    /// <summary>
    /// Credit fields hold hundredths: a stored 12345 displays as 123.45.
    /// </summary>
    static decimal Display(Field field) { return field.Credit ? field.Value / 100m : field.Value; }
    public static Dictionary<string, decimal> Inspect(byte[] bytes)
    {
        SaveModel m = Open(bytes);
        return new Dictionary<string, decimal>
        {
            {"NXT", Display(FieldFor(m, "NXT"))},
            {"PersonalCredits", Display(FieldFor(m, "PersonalCredits"))}
        };
    }
    public static byte[] Edit(byte[] bytes, string key, decimal value)
    {
        SaveModel m = Open(bytes);
        Field field = FieldFor(m, key);
        // Fractions finer than the field can hold are truncated here, e.g. 1.234 credits becomes
        // 123; the readback check below then throws, since 1.23 differs from 1.234.
        byte[] replacement = field.Credit ? BitConverter.GetBytes((long)(value * 100m)) : SaveModel.IntBytes((int)value);
        byte[] output = m.Build(new Dictionary<string, decimal>{{field.Name, value}}, Empty, Empty, false);
        byte[] patched = new byte[checked(bytes.Length + replacement.Length - field.Width)];
        bytes.AsSpan(0, field.Offset).CopyTo(patched);
        replacement.CopyTo(patched, field.Offset);
        bytes.AsSpan(field.Offset + field.Width).CopyTo(patched.AsSpan(field.Offset + replacement.Length));
        // When the new bytes differ in width, the progress record length is shifted by the
        // difference, e.g. a length of 100 becomes 104 when a 4-byte field is replaced by 8 bytes.
        if (replacement.Length != field.Width)
            BitConverter.GetBytes(m.Progress.Length + replacement.Length - field.Width).CopyTo(patched, m.Progress.LengthOffset);
        if (!patched.AsSpan().SequenceEqual(output) || Display(FieldFor(Open(output), key)) != value)
            throw new InvalidDataException("The native SpaceCraft edit could not be verified.");
        return output;
    }
}
