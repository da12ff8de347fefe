/*
 * Parses and rewrites the bytes of a Medieval Dynasty save. Find lists candidate world saves,
 * CheckPath vets a chosen path, and Load reads the whole file. Parse then walks the top-level
 * property list and builds tokens for the entries in Fields. Each token holds either the byte
 * offset of a stored value, or the bitwise complement of the offset of the closing "None" entry
 * when the setting is absent, plus the value as text. Rewrite builds a new array that changes,
 * inserts or removes one property, then reparses it, so every write depends on Parse accepting its
 * own output.
 */
using System;
using System.IO;
using System.Linq;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace BellaRo;
/// Private-world multipliers for Medieval Dynasty.
sealed class MedievalDynastySettings : PrivateWorldRates
{
    const string SaveClass = "/Game/Blueprints/Saves/SAVE_Game.SAVE_Game_C";
    const string Reputation = "DynastyReputation";

    protected override bool RetireOnProgress(Field field) => field.Key == Reputation;

    internal static readonly MedievalDynastySettings Instance = new();
    protected override string[] HostProcesses { get; } = ["Medieval_Dynasty", "Medieval_Dynasty-Win64-Shipping"];
    internal override string WorldFilter => "Medieval Dynasty world (*.sav)|*.sav";
    internal override string BrowseHint => "Choose your private world’s .sav from Medieval_Dynasty/Saved/SaveGames.";
    internal override string TargetLabel => "Private Medieval Dynasty save";
    internal override string EffectiveOn => "next world load";
    internal override string ApplyHint =>
        "Close the game before editing. Only settings supported by this save are available. Off restores the previous saved setting.";
    internal override string[] Find(string install)
    {
        // Only this fixed folder under local application data is searched; the install argument is
        // not used, and a missing folder yields an empty list.
        string root = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Medieval_Dynasty", "Saved", "SaveGames");
        if (!Directory.Exists(root)) return [];
        // Unreadable entries are skipped instead of throwing, reparse points are excluded, and no
        // recursion is requested, so only files directly in the folder are listed.
        EnumerationOptions options = new()
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        return Directory.EnumerateFiles(root, "*.sav", options)
            .Where(IsWorldName)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Rejects empty names, names ending in _Label and the name MedievalDynastySettings, so those
    /// .sav files never appear as worlds.
    /// </summary>
    static bool IsWorldName(string path)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        return name.Length > 0
            && !name.EndsWith("_Label", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("MedievalDynastySettings", StringComparison.OrdinalIgnoreCase);
    }

    protected override uint CheckPath(string path)
    {
        // The path must be absolute, end in .sav, pass IsWorldName and, if the file exists, not be
        // a reparse point; a missing file passes here and fails later when Load opens it with
        // FileMode.Open.
        if (!System.IO.Path.IsPathFullyQualified(path)
            || !".sav".Equals(System.IO.Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)
            || !IsWorldName(path)
            || File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new System.IO.InvalidDataException(
                "Choose the private world’s .sav file directly.");
        return 1129580u;
    }

    protected override Document Load(string path, uint id)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files under 64 bytes or over 256 MiB are rejected before allocating, which also keeps
        // the length within int range for the cast below.
        if (file.Length is < 64 or > 268435456) throw InvalidSave();
        byte[] bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        var tokens = Parse(bytes);
        return new Document(bytes, "", System.Text.Encoding.UTF8, 0, id, System.IO.Path.GetFileName(path), tokens);
    }

    /// <summary>
    /// Multipliers are percentages from 10 to 1000, stored in the save as the float value/100, so
    /// 200 becomes 2.0. Entries with Min equal to Max are on/off switches, which TypeOf maps to
    /// BoolProperty, and reputation is the only IntProperty.
    /// </summary>
    internal override Field[] Fields { get; } =
    [
        new("XPGainMultiplier", "Skill XP gain", "%", 10m, 1000m, true, 200m),
        new("TechnologyGainMultiplier", "Technology gain", "%", 10m, 1000m, true, 200m),
        new("DynastyReputationGainMultiplier", "Reputation gain", "%", 10m, 1000m, true, 200m),
        new("UnlimitedStamina", "Unlimited stamina", "", 1m, 1m, true, 1m,
            "Removes the stamina cost"),
        new("UnlimitedWeight", "Unlimited carry weight", "", 1m, 1m, true, 1m,
            "Removes the carried-weight limit"),
        new("FastCrafting", "Fast crafting", "", 1m, 1m, true, 1m,
            "Craft an entire batch together"),
        new("FastBuilding", "Fast building", "", 1m, 1m, true, 1m,
            "Finish a building section with one hammer hit"),
        new(Reputation, "Current dynasty reputation", "points", 0m, 1000000m, true, 10000m,
            "Set the saved reputation balance · 0–1,000,000 points"),
    ];

    /// <summary>
    /// Raw value reported for a setting missing from the save; the plus sign keeps it from
    /// equalling any raw text Parse reads from bytes, since those are formatted without a sign.
    /// </summary>
    static string Omitted(Field field) => field.Min == field.Max ? "+0" : "+100";
    static string TypeOf(Field field) => field.Min == field.Max
        ? "BoolProperty" : field.Key == Reputation ? "IntProperty" : "FloatProperty";
    static InvalidDataException InvalidSave() => new(
        "This save does not use a supported Medieval Dynasty UE4 private-world layout.");

    Dictionary<string, Token> Parse(byte[] bytes)
    {
        using MemoryStream memory = new(bytes, false);
        using BinaryReader reader = new(memory);
        // Fixed header values are compared exactly; any mismatch here, like every shape problem
        // below, raises the same InvalidSave error.
        if (reader.ReadUInt32() != 0x53415647 || reader.ReadInt32() != 2
                || reader.ReadInt32() != 522
                || reader.ReadUInt16() != 4 || reader.ReadUInt16() != 27)
            throw InvalidSave();
        Skip(reader, 6);
        // After six skipped bytes the engine branch name and a custom-version format of 3 are
        // required; each custom-version entry is skipped as 20 bytes, with the count capped at
        // 4096 so the skip stays bounded.
        if (Name(reader) != "++UE4+Release-4.27" || reader.ReadInt32() != 3) throw InvalidSave();
        int custom = reader.ReadInt32();
        if (custom is < 0 or > 4096) throw InvalidSave();
        Skip(reader, custom * 20);
        if (Name(reader) != SaveClass) throw InvalidSave();
        // found holds tokens only for keys in Fields, while keys records every property name to
        // reject duplicates and cap the list at 8192 entries.
        Dictionary<string, Token> found = new(StringComparer.Ordinal);
        HashSet<string> keys = new(StringComparer.Ordinal);
        string? version = null;
        int start;
        while (true)
        {
            // start is set before each name is read, so after the loop breaks it holds the offset
            // of the "None" terminator, the point where Rewrite inserts new properties.
            start = (int)memory.Position;
            string key = Name(reader);
            if (key == "None") break;
            if (!keys.Add(key) || keys.Count > 8192) throw InvalidSave();
            string type = Name(reader);
            int size = reader.ReadInt32(), index = reader.ReadInt32();
            if (size < 0 || index != 0) throw InvalidSave();
            // value marks the byte just after size and index, which for a BoolProperty is the
            // stored flag itself.
            int value = (int)memory.Position;
            string? structName = null;
            // Each type reads its extra header fields before the GUID flag: a flag byte for bools
            // (size must be 0 because the flag lives in the header), one inner type name, a struct
            // name plus 16 bytes, or two map type names. Unknown types stop parsing because their
            // header length is not known.
            switch (type)
            {
                case "BoolProperty":
                    if (reader.ReadByte() > 1 || size != 0) throw InvalidSave();
                    break;
                case "ByteProperty" or "EnumProperty" or "SetProperty" or "ArrayProperty":
                    structName = Name(reader); break;
                case "IntProperty" or "FloatProperty" or "Int64Property"
                    or "DoubleProperty" or "StrProperty" or "TextProperty"
                    or "ObjectProperty" or "NameProperty":
                    break;
                case "StructProperty":
                    structName = Name(reader); Skip(reader, 16); break;
                case "MapProperty":
                    Name(reader); Name(reader); break;
                default:
                    throw InvalidSave();
            }
            // Time, Technology and Buildings must carry these exact property and struct types, and
            // all three are also required after the loop.
            bool misshapen = (key == "Time" && (type != "StructProperty" || structName != "ST_Time"))
                || key == "Technology" && (type != "StructProperty" || structName != "ST_SAVE_TechnologyData")
                || key == "Buildings" && (type != "ArrayProperty" || structName != "StructProperty");
            if (misshapen) throw InvalidSave();
            // A flag of 1 means a 16-byte GUID follows. payload then points at the first data
            // byte, and the whole payload is skipped using the header size.
            byte guid = reader.ReadByte();
            if (guid == 1) Skip(reader, 16); else if (guid != 0) throw InvalidSave();
            int payload = (int)memory.Position;
            Skip(reader, size);
            // Version is reread from its payload as one name that must fill the payload exactly;
            // its text later decides whether absent settings are reported.
            if (key == "Version")
            {
                if (type != "StrProperty") throw InvalidSave();
                memory.Position = payload;
                version = Name(reader);
                if (memory.Position != payload + size) throw InvalidSave();
            }
            // Properties not in Fields are only skipped. Known ones must have the exact type
            // TypeOf expects and no GUID, which is what lets Rewrite compute their header length.
            Field? field = Array.Find(Fields, f => f.Key == key);
            if (field is null) continue;
            if (TypeOf(field) != type || guid != 0) throw InvalidSave();
            if (type == "BoolProperty")
                found.Add(key, new(value, bytes[value].ToString(Invariant)));
            else
            {
                // Int and float payloads must be exactly 4 bytes, and their token points at the
                // payload.
                if (size != 4) throw InvalidSave();
                Span<byte> raw = bytes.AsSpan(payload, 4);
                if (type == "IntProperty")
                    found.Add(key, new(payload,
                        BinaryPrimitives.ReadInt32LittleEndian(raw).ToString(Invariant)));
                else
                {
                    // The float must be finite, between 0 and 100000, not negative zero, and
                    // survive a round trip through its shortest text and decimal, so the percent
                    // text is exact: a stored 2.5 gives raw "250".
                    float real = BinaryPrimitives.ReadSingleLittleEndian(raw);
                    if (!float.IsFinite(real) || real is < 0 or > 100000
                            || (BitConverter.SingleToInt32Bits(real) == int.MinValue)
                            || !decimal.TryParse(real.ToString("R", Invariant),
                                System.Globalization.NumberStyles.Float, Invariant, out decimal percent)
                            || (float)percent != real)
                        throw InvalidSave();
                    found.Add(key, new(payload, (percent * 100m).ToString("G29", Invariant)));
                }
            }
        }
        // After None exactly one zero int32 must remain, and Version and the three structural keys
        // must have been seen.
        if (memory.Length - memory.Position != sizeof(int) || reader.ReadInt32() != 0
                || version is null
                || !keys.Contains("Technology") || !keys.Contains("Time") || !keys.Contains("Buildings"))
            throw InvalidSave();
        // Missing multipliers and switches are reported only for these two version strings. Their
        // offset is ~start, which is always negative because start is non-negative, and that tells
        // Rewrite to insert before None.
        if (version is "1.4.0.3" or "1.5.2.2")
            foreach (var field in Fields.Where(f => f.Key != Reputation))
                found.TryAdd(field.Key, new(~start, Omitted(field)));
        if (found.Count == 0) throw InvalidSave();
        return found;
    }

    /// <summary>
    /// Always builds a new array; doc.Bytes is left unchanged.
    /// </summary>
    protected override byte[] Rewrite(Document doc, Field field, Token token, string target)
    {
        string type = TypeOf(field);
        // bodyOffset is the distance from a property's start to its value. Name and type each take
        // a 4-byte length, the text and a terminator, then 8 bytes of size and index, then the
        // GUID flag for non-bools. FastCrafting as BoolProperty gives 4+13+4+13+8 = 42;
        // XPGainMultiplier as FloatProperty gives 4+17+4+14+8+1 = 48.
        int bodyOffset = sizeof(int) + field.Key.Length + 1 + sizeof(int) + type.Length + 1
            + sizeof(long) + (type == "BoolProperty" ? 0 : 1);
        byte[] output;
        if (target == Omitted(field))
        {
            if (field.Key == Reputation || token.Offset < 0) throw InvalidSave();
            // The cut runs from the property start through the flag and GUID-flag bytes for a bool
            // (2), or through the 4-byte payload otherwise. It relies on Parse having required no
            // GUID on these fields.
            int start = token.Offset - bodyOffset, length = bodyOffset + (type == "BoolProperty" ? 2 : 4);
            Span<byte> before = doc.Bytes.AsSpan(0, start);
            Span<byte> after = doc.Bytes.AsSpan(start + length);
            int position = 0;
            output = new byte[before.Length + after.Length];
            before.CopyTo(output.AsSpan(position, before.Length)); position += before.Length;
            after.CopyTo(output.AsSpan(position, after.Length)); position += after.Length;
        }
        else
        {
            int offset = token.Offset;
            // An absent setting is inserted as a new property just before None, with a zero
            // placeholder value that is overwritten below.
            if (offset < 0)
            {
                using MemoryStream body = new();
                using (BinaryWriter writer = new(body, System.Text.Encoding.ASCII, true))
                {
                    WriteName(writer, field.Key); WriteName(writer, type);
                    // Size is 0 for a bool and 4 otherwise, then index 0. A bool then gets its
                    // flag byte before the zero GUID flag, while numeric types get the GUID flag
                    // before a 4-byte payload, matching what Parse reads.
                    writer.Write(type == "BoolProperty" ? 0 : 4); writer.Write(0);
                    if (type == "BoolProperty") writer.Write((byte)0);
                    writer.Write((byte)0);
                    if (type != "BoolProperty") writer.Write(0);
                }
                int split = ~offset;
                Span<byte> before = doc.Bytes.AsSpan(0, split);
                byte[] inserted = body.ToArray();
                Span<byte> after = doc.Bytes.AsSpan(split);
                int position = 0;
                output = new byte[before.Length + inserted.Length + after.Length];
                before.CopyTo(output.AsSpan(position, before.Length)); position += before.Length;
                ((ReadOnlySpan<byte>)inserted).CopyTo(output.AsSpan(position, inserted.Length));
                position += inserted.Length;
                after.CopyTo(output.AsSpan(position, after.Length)); position += after.Length;
                // offset now points at the inserted flag byte or payload, just as a parsed token
                // would.
                offset = split + bodyOffset;
            }
            else output = (byte[])doc.Bytes.Clone();
            // target uses the token's text form: "0" or "1" for a switch, a point count, or a
            // percent such as "250", which is written as the float 2.5.
            decimal value = decimal.Parse(target, System.Globalization.NumberStyles.Float, Invariant);
            if (type == "BoolProperty")
            {
                if (value is not (0m or 1m)) throw InvalidSave();
                output[offset] = (byte)value;
            }
            else if (type == "IntProperty")
                BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), decimal.ToInt32(value));
            else BinaryPrimitives.WriteSingleLittleEndian(output.AsSpan(offset), (float)(value / 100m));
        }
        // Reparsing and comparing raw text rejects any result that does not read back identically,
        // such as a percent whose float does not round-trip, or a removal in a save whose version
        // does not report absent settings.
        if (!Parse(output).TryGetValue(field.Key, out Token? verified) || verified.Raw != target)
            throw InvalidSave();
        return output;
    }

    static void Skip(BinaryReader r, int bytes)
    {
        var s = r.BaseStream;
        // Negative counts and skips past the end are rejected, so a corrupt size cannot move the
        // stream beyond the data.
        if (bytes < 0 || bytes > s.Length - s.Position) throw InvalidSave();
        s.Position += bytes;
    }
    static string Name(BinaryReader r)
    {
        int n = r.ReadInt32();
        // The length counts the terminator, so 2 to 1024 allows 1 to 1023 characters, and it must
        // fit in the remaining bytes. Accepting only printable ASCII makes Key.Length + 1 equal
        // the stored length, which Rewrite relies on.
        if (n is < 2 or > 1024 || n > r.BaseStream.Length - r.BaseStream.Position) throw InvalidSave();
        byte[] b = r.ReadBytes(n);
        if (b[^1] != 0 || b.AsSpan(0, n - 1).ContainsAnyExceptInRange((byte)0x20, (byte)0x7e))
            throw InvalidSave();
        return System.Text.Encoding.ASCII.GetString(b, 0, n - 1);
    }
    static void WriteName(BinaryWriter w, string name)
    {
        // Mirrors Name: the length including the terminator, the ASCII bytes, then a zero byte.
        w.Write(name.Length + 1);
        w.Write(System.Text.Encoding.ASCII.GetBytes(name));
        w.Write((byte)0);
    }
}
