using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BellaRo;

/// <summary>
/// The dedicated-server edits of Enshrouded and Palworld, and the edited copy with the default rates
/// ("Export default config copy…").
/// </summary>
internal static class WorldPresetExport
{
    static readonly Regex OptionSettings = new(@"^[ \t]*OptionSettings=\(", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    internal static string ExpectedFile(uint id) => id switch
    {
        ManagedWorldPreset.Enshrouded => "enshrouded_server.json",
        ManagedWorldPreset.Palworld => "PalWorldSettings.ini",
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Enshrouded gets the Custom preset and the mining multiplier, written indented as
    /// UpdatedBaseline writes it when indented is set; Palworld gets both rates in its
    /// OptionSettings line, whose layout is kept. It throws for a file it cannot edit.
    /// </summary>
    internal static byte[] Transform(uint id, byte[] input, double first, double? second, bool indented)
    {
        // Palworld's rates go through the managed edit with every field on: six decimals, invariant.
        if (id == ManagedWorldPreset.Palworld) return ManagedWorldFields.Apply(id, input, new(true, new(first, second)));
        var json = JsonNode.Parse(ManagedWorldFields.Decode(input), null, new() { AllowDuplicateProperties = false }) as JsonObject
            ?? throw new InvalidDataException("enshrouded_server.json does not hold a settings object.");
        json["gameSettingsPreset"] = "Custom";
        (json["gameSettings"] ??= new JsonObject())["miningDamageFactor"] = first;
        return ManagedWorldFields.Write(input, json.ToJsonString(new() { WriteIndented = indented }));
    }

    /// <summary>A UTF-16 byte order mark picks that encoding; anything else is strict UTF-8.</summary>
    internal static Encoding GetEncoding(byte[] bytes)
        => bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble) ? new UnicodeEncoding(false, true, true)
            : bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble) ? new UnicodeEncoding(true, true, true) : new UTF8Encoding(true, true);

    /// <summary>
    /// Rewrites the given keys inside OptionSettings=(K=V,…) and keeps every other character. A null
    /// value removes the key, a key not yet there is appended, and capture receives every current
    /// value.
    /// </summary>
    internal static string ChangePalSettings(string text, IReadOnlyDictionary<string, string> changes, IDictionary<string, string>? capture)
    {
        var line = OptionSettings.Match(text);
        if (!line.Success) throw new InvalidDataException("PalWorldSettings.ini has no OptionSettings line. Start the server once, then try again.");
        // Entries end at top-level commas, so quoted text and lists like (Steam,Xbox) stay whole.
        List<string> parts = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0, start = line.Index + line.Length, i = start;
        for (bool quoted = false; ; i++)
        {
            if (i == text.Length || text[i] is '\r' or '\n') throw new InvalidDataException("The OptionSettings line in PalWorldSettings.ini is not closed.");
            char c = text[i];
            if (c == '"') quoted = !quoted;
            if (quoted || c == '"') continue;
            if (c == '(') depth++;
            else if (c == ')' && depth > 0) depth--;
            else if (c is ',' or ')' && depth == 0)
            {
                string entry = text[start..i];
                int equals = entry.IndexOf('=');
                string key = (equals < 0 ? entry : entry[..equals]).Trim();
                if (entry.Length > 0) seen.Add(key);
                if (entry.Length > 0 && capture is not null) capture[key] = entry[(equals + 1)..];
                if (!changes.TryGetValue(key, out string? value)) { if (entry.Length > 0) parts.Add(entry); }
                else if (value is not null) parts.Add((equals < 0 ? entry + "=" : entry[..(equals + 1)]) + value);
                start = i + 1;
                if (c == ')') break;
            }
        }
        foreach (var (key, value) in changes) if (value is not null && !seen.Contains(key)) parts.Add(key + "=" + value);
        return text[..(line.Index + line.Length)] + string.Join(',', parts) + text[i..];
    }

    /// <summary>"Export default config copy…": a new copy of the source with that game's default rates.</summary>
    internal static void Write(uint id, string source, string destination)
    {
        var fields = ManagedWorldPreset.Fields(id);
        VrisingPreset.WriteNew(destination, Transform(id, File.ReadAllBytes(source), fields[0].Default, fields.ElementAtOrDefault(1)?.Default, true));
    }

    /// <summary>
    /// The title earlier test results of these presets were stored under. Nothing names an older
    /// title for Enshrouded or Palworld, so there is none and the caller shows "Untested".
    /// </summary>
    internal static string? Title(uint id) => null;
}
