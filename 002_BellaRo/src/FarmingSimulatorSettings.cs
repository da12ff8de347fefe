/*
 * Reads and edits a few gameplay settings in a Farming Simulator 22 career save, keeping one JSON
 * receipt beside the save per setting so a change can be undone later. Find lists candidate save
 * paths. Read checks the path, parses the XML and reports each setting's raw text with enabled and
 * conflict flags taken from its receipt. Set refuses while the game runs, locks the save, recovers
 * pending writes and compares a SHA-256 revision. It then writes the receipt first, splices the
 * new value into the text at the offset Parse recorded and finally clears or deletes the receipt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BellaRo;

internal static class FarmingSimulatorSettings
{
    private const string Filename = "careerSavegame.xml";
    /// <summary>
    /// When an option has one choice, it is a toggle and that choice is the value written; for
    /// example, "Disable weeds" writes weedsEnabled as false. Same compares options with several
    /// choices numerically.
    /// </summary>
    internal static readonly Option[] Options =
    [
        new("timeScale", "Time scale", "Real time or five times faster", ["1.000000", "5.000000"]),
        new("plannedDaysPerPeriod", "Days per month", "Planned season length · 1–28 days", [.. Enumerable.Range(1, 28).Select(n => n.ToString(CultureInfo.InvariantCulture))]),
        new("fruitDestruction", "Protect crops", "Prevent damage from driving over crops", ["false"]),
        new("weedsEnabled", "Disable weeds", "Turn off weed growth", ["false"]),
        new("stonesEnabled", "Disable field stones", "Stop new stones appearing during field work", ["false"]),
        new("plowingRequiredEnabled", "Skip periodic plowing", "Remove the periodic plowing requirement", ["false"]),
        new("limeRequired", "Skip liming", "Remove the lime application requirement", ["false"]),
        new("isSnowEnabled", "Disable snow", "Turn off seasonal snowfall", ["false"]),
    ];
    /// <summary>
    /// Writes no BOM and throws on invalid bytes, so Parse rejects malformed UTF-8 instead of
    /// substituting characters; Set restores any original BOM separately.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static string[] Find()
    {
        // Both roots can point to the same folder, so the case-insensitive set below removes the
        // duplicate.
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents")];
        HashSet<string> found = new(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots)
        {
            string game = Path.Combine(root, "My Games", "FarmingSimulator2022");
            if (!Directory.Exists(game)) continue;
            // Reparse points are skipped so a linked folder is never followed into another tree.
            EnumerationOptions options = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (string directory in Directory.EnumerateDirectories(game, "savegame*", options).Where(path => IsSlot(Path.GetFileName(path))))
            {
                string candidate = Path.Combine(directory, Filename);
                // A slot also counts when only its pending copy exists, but the main file name is
                // always the one returned.
                if (File.Exists(candidate) || File.Exists(candidate + ".bellaro.pending")) found.Add(candidate);
            }
        }
        // The order is ordinal, so savegame10 sorts before savegame2.
        return [.. found.Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Accepts "savegame" followed only by digits with a value above zero: savegame3 passes, while
    /// savegame0, savegame and savegame-1 fail because NumberStyles.None allows no sign.
    /// </summary>
    private static bool IsSlot(string? name) => name != null && name.StartsWith("savegame", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(8), NumberStyles.None, CultureInfo.InvariantCulture, out int slot) && slot > 0;

    private static string CheckPath(string path)
    {
        // Requires the layout FarmingSimulator2022/savegameN/careerSavegame.xml and rejects it
        // when any of those three existing entries is a reparse point; the full name is returned
        // so later sidecar paths agree.
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Choose a local FS22 career slot.");
        FileInfo file = new(path);
        if (!file.Name.Equals(Filename, StringComparison.OrdinalIgnoreCase) || file.Directory?.Parent is not { } game || !game.Name.Equals("FarmingSimulator2022", StringComparison.OrdinalIgnoreCase) || !IsSlot(file.Directory.Name) || new FileSystemInfo?[] { game, file.Directory, file }.Any(x => x?.Exists == true && (x.Attributes & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("Choose careerSavegame.xml from a FarmingSimulator2022 savegame slot.");
        return file.FullName;
    }

    internal static World Read(string path)
    {
        path = CheckPath(path);
        // If an interrupted write left only the pending copy, it is read in place of the missing
        // file.
        byte[] raw = ReadLimited(File.Exists(path) ? path : path + ".bellaro.pending");
        Career career = Parse(raw);
        Dictionary<string, Field> fields = [];
        foreach (Option option in Options)
            if (career.Tokens.TryGetValue(option.Key, out Token? token))
            {
                Receipt? receipt = LoadReceipt(path, option);
                // A conflict means the receipt belongs to another career, or the stored value
                // matches neither its Target nor its Previous. Previous is set only while a Set is
                // in flight.
                bool conflict = receipt is not null && (receipt.Identity != career.Identity || (!Same(option, token.Raw, receipt.Target) && (receipt.Previous is null || !Same(option, token.Raw, receipt.Previous))));
                // A value equal to Target reports the receipt's Enable. A value equal only to
                // Previous, meaning Set stopped before changing the file, reports WasEnabled.
                bool enabled = !conflict && receipt is not null && (Same(option, token.Raw, receipt.Target) ? receipt.Enable : receipt.WasEnabled);
                fields[option.Key] = new(token.Raw, enabled, conflict);
            }
        // The revision is the hash of the exact bytes read; Set compares it to detect edits made
        // since this read.
        return new(path, career.Name, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)), fields);
    }

    internal static World Set(World world, Option option, string? target)
    {
        // A null target means restore the Original value recorded in the receipt.
        if (!Options.Contains(option) || target is not null && !option.Choices.Contains(target)) throw new ArgumentException("Choose one of the available career settings.");
        foreach (string process in new[] { "FarmingSimulator2022", "FarmingSimulator2022Game" })
        {
            Process[] running = Process.GetProcessesByName(process);
            // Process objects are disposed before the count is checked, since only their number is
            // used.
            foreach (Process p in running) p.Dispose();
            if (running.Length != 0) throw new IOException("Close Farming Simulator 22 before changing the career.");
        }
        string path = CheckPath(world.Path);
        using FileStream? gate = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        string receiptPath = Sidecar(path, option);
        VrisingPreset.RecoverPending(receiptPath);
        byte[] before = ReadLimited(path);
        // This optimistic check rejects the call if the file changed since the World was read.
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(before)) != world.Revision) throw new IOException("The career changed. Refresh its settings and try again.");
        Career career = Parse(before);
        if (!career.Tokens.TryGetValue(option.Key, out Token? active)) throw new InvalidDataException("This career does not store that setting.");
        Receipt? existing = LoadReceipt(path, option);
        // This is the same conflict rule as Read, but it throws so a value edited elsewhere is
        // never overwritten.
        if (existing is not null && (existing.Identity != career.Identity || (!Same(option, active.Raw, existing.Target) && (existing.Previous is null || !Same(option, active.Raw, existing.Previous)))))
            throw new IOException("The saved setting changed outside BellaRo. Its current value was preserved.");
        // A restore with no receipt has nothing to undo.
        if (target is null && existing is null) return Read(path);
        bool wasEnabled = existing is not null && (Same(option, active.Raw, existing.Target) ? existing.Enable : existing.WasEnabled);
        string nextTarget = target ?? existing!.Original;
        // Original keeps the first value across repeated sets, and Previous records the current
        // value so an interruption stays recognisable. For example, disabling weeds from "true"
        // stores Original "true", Target "false", Previous "true", WasEnabled false and Enable
        // true.
        Receipt next = new(career.Identity, option.Key, existing?.Original ?? active.Raw, nextTarget, active.Raw, wasEnabled, target is not null);
        byte[] nextReceipt = JsonSerializer.SerializeToUtf8Bytes(next);
        if (existing is null) VrisingPreset.WriteNew(receiptPath, nextReceipt);
        else VrisingPreset.ReplaceIfUnchanged(receiptPath, ReadLimited(receiptPath, 4096), nextReceipt);
        // This is an exact string comparison, so "5" and "5.000000" still cause a rewrite to the
        // chosen spelling.
        if (nextTarget != active.Raw)
        {
            // Only the value's characters are replaced, so all other text, line endings and
            // whitespace stay byte-identical.
            string text = career.Text.Remove(active.Offset, active.Raw.Length).Insert(active.Offset, nextTarget);
            VrisingPreset.ReplaceIfUnchanged(path, before, career.Preamble.Concat(Utf8.GetBytes(text)).ToArray());
        }
        // After a restore the receipt is removed; otherwise Previous is cleared, ending the
        // in-flight state.
        if (target is null) File.Delete(receiptPath);
        else VrisingPreset.ReplaceIfUnchanged(receiptPath, nextReceipt, JsonSerializer.SerializeToUtf8Bytes(next with { Previous = null }));
        return Read(path);
    }

    internal sealed record Option(string Key, string Label, string Description, string[] Choices);
    internal sealed record Field(string Raw, bool Enabled, bool Conflict);
    internal sealed record World(string Path, string Name, string Revision, IReadOnlyDictionary<string, Field> Fields);
    private sealed record Token(string Raw, int Offset);
    private sealed record Career(string Name, string Identity, string Text, byte[] Preamble, Dictionary<string, Token> Tokens);
    /// <summary>
    /// Previous is non-null only between the receipt write and the career write in Set.
    /// </summary>
    private sealed record Receipt(string Identity, string Key, string Original, string Target, string? Previous, bool WasEnabled, bool Enable);

    /// <summary>
    /// For example, careerSavegame.xml.bellaro-timeScale.json.
    /// </summary>
    private static string Sidecar(string path, Option option) => path + ".bellaro-" + option.Key + ".json";
    private static Receipt? LoadReceipt(string path, Option option)
    {
        string sidecar = Sidecar(path, option);
        if (!File.Exists(sidecar))
        {
            sidecar += ".bellaro.pending";
            if (!File.Exists(sidecar)) return null;
        }
        Receipt? receipt = JsonSerializer.Deserialize<Receipt>(ReadLimited(sidecar, 4096));
        // An identity of 64 characters matches the length of a SHA-256 hex string; every stored
        // value must pass Valid for this option.
        if (receipt is null || receipt.Key != option.Key || receipt.Identity?.Length != 64 || !Valid(option, receipt.Original) || !Valid(option, receipt.Target) || (receipt.Previous is not null && !Valid(option, receipt.Previous))) throw new InvalidDataException("The BellaRo restore record could not be verified.");
        return receipt;
    }

    private static byte[] ReadLimited(string path, int limit = 8 * 1024 * 1024)
    {
        FileInfo info = new(path);
        // The default limit is 8 MiB and receipts use 4096 bytes; linked files are refused like
        // missing ones.
        if (!info.Exists || info.Length > limit || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("This career file is missing, linked or too large to verify.");
        return File.ReadAllBytes(path);
    }

    private static bool Valid(Option option, string value)
    {
        // Any positive decimal is accepted, not only the listed choices, so values set in the game
        // still parse.
        if (option.Key == "timeScale") return decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal v) && v > 0;
        if (option.Key == "plannedDaysPerPeriod") return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int v) && v is >= 1 and <= 28;
        return value is "true" or "false";
    }

    private static bool Same(Option option, string a, string b)
    {
        // This relies on Valid having passed for both values; "1.000000" equals "1" here.
        if (option.Choices.Length != 1) return decimal.Parse(a, CultureInfo.InvariantCulture) == decimal.Parse(b, CultureInfo.InvariantCulture);
        return a == b;
    }

    private static Career Parse(byte[] raw)
    {
        // The BOM is kept separately so Set can prepend it again unchanged.
        byte[] preamble = raw.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.GetPreamble() : [];
        string text = Utf8.GetString(raw, preamble.Length, raw.Length - preamble.Length);
        // DTDs and external resolution are off, and the document size is capped.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 };
        using XmlReader reader = XmlReader.Create(new StringReader(text), settings);
        XElement root = XDocument.Load(reader, LoadOptions.SetLineInfo | LoadOptions.PreserveWhitespace).Root!;
        if (root.Name != "careerSavegame" || (string?)root.Attribute("valid") != "true" || (string?)root.Attribute("revision") != "2") throw new InvalidDataException("Choose a valid FS22 revision-2 career save.");
        XElement settingsNode = One(root, "settings");
        string name = One(settingsNode, "savegameName").Value.Trim();
        string map = One(settingsNode, "mapId").Value.Trim();
        string created = One(settingsNode, "creationDate").Value.Trim();
        if (name.Length == 0 || map.Length == 0 || !DateOnly.TryParseExact(created, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new InvalidDataException("The career identity could not be verified.");
        // The identity hashes the creation date, map and name joined with NUL, so it stays stable
        // across setting edits but differs between careers.
        string identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(created + "\0" + map + "\0" + name)));
        List<int> lines = [0];
        // Records the offset where each line starts, treating \r\n, \r and \n each as one break;
        // for "a\r\nb" the starts are [0, 3].
        for (int i = 0; i < text.Length; i++) if (text[i] == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; lines.Add(i + 1); } else if (text[i] == '\n') lines.Add(i + 1);
        Dictionary<string, Token> tokens = [];
        foreach (Option option in Options)
            if (settingsNode.Elements(option.Key).Any())
            {
                XElement element = One(settingsNode, option.Key);
                XNode[] nodes = [.. element.Nodes()];
                // The exact type check also rejects CDATA, which derives from XText, so the value
                // is always plain text.
                if (element.HasAttributes || nodes.Length != 1 || nodes[0].GetType() != typeof(XText) || !Valid(option, element.Value)) throw new InvalidDataException("Unsupported career setting: " + option.Key + ".");
                IXmlLineInfo info = nodes[0];
                int where = lines[info.LineNumber - 1] + info.LinePosition - 1;
                // The raw text must equal the parsed value and be followed directly by the closing
                // tag, which rules out entity escapes and makes the splice in Set exact.
                if (!text.AsSpan(where).StartsWith(element.Value, StringComparison.Ordinal) || !text.AsSpan(where + element.Value.Length).StartsWith("</" + option.Key + ">", StringComparison.Ordinal)) throw new InvalidDataException("Cannot verify the location of " + option.Key + ".");
                tokens.Add(option.Key, new(element.Value, where));
            }
        if (tokens.Count == 0) throw new InvalidDataException("This career contains no supported gameplay settings.");
        return new(name, identity, text, preamble, tokens);
    }
    /// <summary>
    /// Take(2) is enough to tell a missing or duplicated element without scanning every sibling.
    /// </summary>
    private static XElement One(XElement parent, string name) { XElement[] found = [.. parent.Elements(name).Take(2)]; if (found.Length != 1) throw new InvalidDataException("Missing or ambiguous career entry: " + name + "."); return found[0]; }
}
