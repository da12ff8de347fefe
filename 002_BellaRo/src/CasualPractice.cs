/*
 * Keeps a small set of integer host rules in one Casual server config file, inside a marked block
 * that the client owns. Load splits the file into the text before the block, the text after it,
 * and the rule values. It refuses any block that was hand-edited. Set holds the lock from
 * VrisingPreset.Lock and runs its pending recovery. It then reloads the file, changes one value,
 * rebuilds the block at the end of the file and writes the result. A file the client created,
 * which ends up with no rules, is removed.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace BellaRo;

internal static class CasualPractice
{
    /// <summary>
    /// Minimum and Maximum are inclusive bounds. Buy anywhere is marked SwitchOnly, and its range
    /// allows only the value 1.
    /// </summary>
    internal sealed record Rule(string Key, string Label, string Description, int Minimum, int Maximum, int Suggested, bool SwitchOnly = false);

    internal static readonly Rule[] Rules =
    [
        new("mp_buy_anywhere", "Buy anywhere", "Use the buy menu anywhere on a locally hosted Casual map.", 1, 1, 1, true),
        new("mp_startmoney", "Starting cash", "Dollars per player, subject to the host’s money cap.", 0, 10_000, 10_000),
        new("mp_freezetime", "Freeze time", "Seconds before players can move at the start of each round.", 0, 60, 0),
        new("mp_buytime", "Buy time", "Seconds the buy menu stays open each round.", 1, 600, 240),
        new("mp_roundtime_defuse", "Defuse round length", "Minutes in a bomb-defusal round.", 1, 60, 10)
    ];
    /// <summary>
    /// No BOM is emitted by GetBytes, and invalid UTF-8 throws instead of being replaced. A BOM
    /// that was present is re-added separately in Set.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);
    private const string Begin = "// BellaRo - Casual host rules [v1]";
    private const string End = "// End BellaRo - Casual host rules";
    /// <summary>
    /// Original holds the exact bytes read, for later comparison. Created records whether the block
    /// is tagged new, meaning the client made the file.
    /// </summary>
    private sealed record Document(byte[] Original, string Before, string After, bool HadBom, bool Created, Dictionary<string, int> Values);

    internal static string? Find(string install)
    {
        if (string.IsNullOrWhiteSpace(install) || !Path.IsPathFullyQualified(install)) return null;
        string cfg = Path.Combine(install, "game", "csgo", "cfg");
        // Returns the file path whenever the cfg folder exists, even if the file itself has not
        // been created yet.
        return Directory.Exists(cfg) ? Path.Combine(cfg, "gamemode_casual_server.cfg") : null;
    }

    private static Document Load(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Path.GetFileName(path).Equals("gamemode_casual_server.cfg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose the Casual host rules file.");
        FileInfo file = new(path);
        // A missing file yields empty text with Created set, so the first block written into it is
        // tagged new.
        if (!file.Exists) return new(Array.Empty<byte>(), "", "", false, true, new());
        if (file.Length > 1024 * 1024 || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Unsupported Casual configuration file.");
        byte[] data = File.ReadAllBytes(path);
        bool bom = data.AsSpan().StartsWith(Encoding.UTF8.Preamble);
        string text = Strict.GetString(data, bom ? 3 : 0, data.Length - (bom ? 3 : 0));
        // The file is rejected if it contains a NUL character after decoding.
        if (text.Contains('\0')) throw new InvalidDataException("The host configuration uses an unsupported encoding.");
        Dictionary<string, int> values = new();
        int begin = text.IndexOf(Begin, StringComparison.Ordinal), end = text.IndexOf(End, StringComparison.Ordinal);
        // With neither marker present, the whole text becomes Before and no rules are active.
        if (begin < 0 && end < 0) return new(data, text, "", bom, false, values);
        // Each marker must appear exactly once, with End after Begin. Begin must be preceded by
        // CRLF, which also forces begin to be at least 2, and End must be followed by CRLF.
        if (begin < 2 || end <= begin || text.IndexOf(Begin, begin + 1, StringComparison.Ordinal) >= 0 ||
            text.IndexOf(End, end + 1, StringComparison.Ordinal) >= 0 || text[(begin - 2)..begin] != "\r\n" ||
            !text.AsSpan(end + End.Length).StartsWith("\r\n", StringComparison.Ordinal))
            throw new InvalidDataException("The BellaRo rules section was edited outside the client. The file has been preserved.");
        // The block's lines are the tagged Begin line, one line per rule, and a final empty string
        // that comes from the CRLF before End. Length 3 is therefore the minimum for one rule.
        string[] lines = text[begin..end].Split("\r\n");
        bool created = lines[0] == Begin + " new";
        if ((!created && lines[0] != Begin + " existing") || lines.Length < 3 || lines[^1] != "")
            throw new InvalidDataException("Unrecognized BellaRo rules section.");
        foreach (string line in lines[1..^1])
        {
            string[] kv = line.Split(' ');
            Rule? rule = Rules.FirstOrDefault(r => r.Key == kv[0]);
            // Each line must be exactly key, one space, and plain digits with no sign or padding.
            // The key must be known, the value in range, and the key not repeated.
            if (kv.Length != 2 || rule is null || !int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < rule.Minimum || value > rule.Maximum || !values.TryAdd(rule.Key, value))
                throw new InvalidDataException("A private practice rule was changed outside the client. Its file was preserved.");
        }
        // Drops the block together with its leading and trailing CRLF. For "a\r\n<block>\r\nb",
        // Before is "a" and After is "b".
        return new(data, text[..(begin - 2)], text[(end + End.Length + 2)..], bom, created, values);
    }

    internal static bool TryParse(string text, Rule rule, out int value)
        => int.TryParse(text, NumberStyles.None, CultureInfo.CurrentCulture, out value) && value >= rule.Minimum && value <= rule.Maximum;

    internal static int Parse(string text, Rule rule)
        => TryParse(text, rule, out int value) ? value : throw new ArgumentException($"Enter a whole number from {rule.Minimum} to {rule.Maximum}.");

    internal static Dictionary<string, int> Read(string path)
    {
        if (File.Exists(path + ".bellaro.pending"))
        {
            // The lock is taken only when a pending copy exists. Load itself runs after the lock
            // has been released.
            using var readLock = VrisingPreset.Lock(path);
            VrisingPreset.RecoverPending(path);
        }
        return Load(path).Values;
    }

    internal static Dictionary<string, int> Set(string path, Rule rule, int? value)
    {
        // A null value compares false against both bounds and so passes this check. Null means the
        // rule should be removed.
        if (!Rules.Contains(rule) || value < rule.Minimum || value > rule.Maximum) throw new ArgumentException("The practice setting is outside its supported range.");
        using FileStream @lock = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        Document loaded = Load(path);
        bool existed = File.Exists(path);
        if (value is int number) loaded.Values[rule.Key] = number;
        else if (!loaded.Values.Remove(rule.Key)) return loaded.Values;
        string rewritten = loaded.Before + loaded.After;
        if (loaded.Values.Count > 0)
        {
            // Rules are written in the order of Rules, not the order they were added. The block is
            // always placed after Before and After, at the end of the file.
            var section = new StringBuilder("\r\n").Append(Begin).Append(loaded.Created ? " new" : " existing").Append("\r\n");
            foreach (Rule option in Rules)
                if (loaded.Values.TryGetValue(option.Key, out int active))
                    section.Append(option.Key).Append(' ').Append(active.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            rewritten += section.Append(End).Append("\r\n").ToString();
        }
        byte[] body = Strict.GetBytes(rewritten);
        // Restores the BOM if the file had one. A file whose only block has just been removed then
        // gets back its original bytes.
        byte[] preserved = [.. (loaded.HadBom ? Encoding.UTF8.GetPreamble() : Array.Empty<byte>()), .. body];
        if (!existed) VrisingPreset.WriteNew(path, preserved);
        else if (loaded.Created && preserved.Length == 0)
        {
            string pending = path + ".bellaro.pending";
            File.Move(path, pending);
            if (!File.ReadAllBytes(pending).AsSpan().SequenceEqual(loaded.Original))
            {
                VrisingPreset.RecoverPending(path);
                throw new IOException("The host configuration changed. Refresh it and try again.");
            }
            File.Delete(pending);
        }
        else if (!preserved.AsSpan().SequenceEqual(loaded.Original))
            VrisingPreset.ReplaceIfUnchanged(path, loaded.Original, preserved);
        return loaded.Values;
    }
}
