/*
 * Locates FOUNDRY dedicated-server App.cfg files, then reads and edits three of their settings.
 * Each edit keeps a JSON receipt per setting beside the file, so the change can be undone. Read
 * parses the config, checks each setting against its receipt, and reports its value, enabled state
 * and conflict state, plus a SHA-256 version of the bytes. Set takes that Server and rejects the
 * edit if the hash no longer matches. It writes a pending receipt before editing App.cfg, then
 * either clears the pending mark or, on restore, deletes the receipt.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaRo;

internal static class FoundryServerSettings
{
    internal sealed record Option(string Key, string Title, string Description);
    internal sealed record Field(string Value, bool Enabled, bool Conflict);
    /// <summary>
    /// Version is the hex SHA-256 of the App.cfg bytes at read time, and Set compares it to detect
    /// edits made in between. Field.Value has its surrounding quotes removed.
    /// </summary>
    internal sealed record Server(string Path, string Version, string[] Planets, IReadOnlyDictionary<string, Field> Fields);
    /// <summary>
    /// Set accepts only these Option values, compared by record equality. Parsing matches the keys
    /// case-insensitively, but a key must appear with exactly this casing to be editable.
    /// </summary>
    internal static readonly Option[] Options = [
        new("mapseed", "World generation seed", "Choose the terrain seed for a new server world"),
        new("starting_planet", "Starting planet", "Select an installed planet template for a new server world"),
        new("pause_server_when_empty", "Keep the factory running", "Continue simulation when all players disconnect"),
    ];

    internal static string[] Find(IEnumerable<string> installs)
    {
        // For each absolute install path with a parent, the install folder and two sibling server
        // folders are probed. Only App.cfg files with FoundryDedicatedServer.exe beside them are
        // kept, and the case-insensitive set drops duplicates reached from different installs.
        var configs = installs.OfType<string>().Where(Path.IsPathFullyQualified)
            .SelectMany(install => Path.GetDirectoryName(install) is not { } parent ? [] : new[] { install, Path.Combine(parent, "FOUNDRY Dedicated Server"), Path.Combine(parent, "FoundryDedicatedServer") }
                .Select(dir => Path.Combine(dir, "App.cfg")))
            .Where(path => File.Exists(path) && File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "FoundryDedicatedServer.exe")))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return configs.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static Server Read(string path)
    {
        path = CheckPath(path);
        var file = Load(path);
        var fields = new Dictionary<string, Field>();
        foreach (var option in Options)
        {
            var raw = file.Entries.GetValueOrDefault(option.Key)?.Raw;
            var receipt = GetReceipt(path, option, out _);
            // A receipt accepts the file if it still holds the applied value. While the receipt is
            // pending, it also accepts the value from before that write, which is what a write
            // interrupted between receipt and App.cfg leaves behind. Any other value, or a blocked
            // key, is a conflict.
            var conflict = file.Blocked.Contains(option.Key) || (receipt is not null && raw != receipt.Applied && (!receipt.Pending || raw != receipt.Before));
            // Enabled follows On when the applied value is present and WasOn when the pending
            // earlier value is present. Without a receipt, a setting is never enabled.
            var enabled = !conflict && receipt is not null && (raw == receipt.Applied ? receipt.On : receipt.WasOn);
            fields.Add(option.Key, new Field(Unquote(raw), enabled, conflict));
        }
        return new(path, Convert.ToHexString(SHA256.HashData(file.Bytes)), Planets(path), fields);
    }

    internal static Server Set(Server server, Option option, string? requested)
    {
        if (!Options.Contains(option)) throw new ArgumentException("Unknown server setting.");
        var path = CheckPath(server.Path);
        // A null request means restore. Otherwise a seed must be plain digits forming a positive
        // long, a planet must be an installed template, and the pause setting accepts only false.
        if (requested is not null
            && !(option.Key switch
            {
                "mapseed" => long.TryParse(requested, NumberStyles.None, CultureInfo.InvariantCulture, out var seed) && seed > 0,
                "starting_planet" => Planets(path).Contains(requested, StringComparer.Ordinal),
                _ => requested is "false",
            }))
            throw new ArgumentException("Choose an available planet or a positive whole-number seed within the 64-bit signed range.");
        // Each returned Process handle is disposed before throwing.
        if (Process.GetProcessesByName("FoundryDedicatedServer") is { Length: > 0 } running)
        {
            foreach (var process in running) process.Dispose();
            throw new IOException("Stop the local FOUNDRY dedicated server first.");
        }

        // The rest of Set runs while this lock is held, and RecoverPending runs on both App.cfg
        // and this setting's receipt before either is loaded.
        using var writeLock = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        var sidecar = Sidecar(path, option);
        VrisingPreset.RecoverPending(sidecar);
        var file = Load(path);
        if (server.Version != Convert.ToHexString(SHA256.HashData(file.Bytes))) throw new IOException("The configuration changed. Refresh and try again.");
        var receipt = GetReceipt(path, option, out var sidecarBytes);
        var entry = file.Entries.GetValueOrDefault(option.Key);
        var raw = entry?.Raw;
        if (file.Blocked.Contains(option.Key) || (receipt is not null && raw != receipt.Applied && (!receipt.Pending || raw != receipt.Before)))
            throw new IOException("This setting has an ambiguous or externally changed value. Its current value was kept.");
        // Restoring without a receipt leaves nothing to undo, so the file is only re-read.
        if (requested is null && receipt is null) return Read(path);

        // Restore writes back Original, which is null when the key was absent, and that removes
        // the line. A new value copies the quoting of the current one: with mapseed="7",
        // requesting 42 writes "42" in quotes.
        var cfgText = requested is null ? receipt!.Original : raw?.StartsWith('"') == true ? $"\"{requested}\"" : requested;
        var wasOn = receipt is not null && (raw == receipt.Applied ? receipt.On : receipt.WasOn);
        // Original carries over from an existing receipt, so repeated edits still restore the
        // value seen before the first edit. Before and Pending let Read and Set accept the old
        // value if the App.cfg write does not complete.
        var nextReceipt = new Receipt(option.Key, receipt is null ? raw : receipt.Original, cfgText, requested is not null, true, raw, wasOn);
        var nextBytes = JsonSerializer.SerializeToUtf8Bytes(nextReceipt);
        // The receipt is written before App.cfg is touched, so a restore record exists before the
        // config changes.
        if (sidecarBytes is null) VrisingPreset.WriteNew(sidecar, nextBytes);
        else VrisingPreset.ReplaceIfUnchanged(sidecar, sidecarBytes, nextBytes);
        if (raw != cfgText)
        {
            string body;
            if (entry is null)
            {
                // A missing key is prepended as a new first line. It uses CRLF if the text
                // contains any CRLF, else CR if a lone CR appears, else LF.
                var ending = file.Text.Contains("\r\n") ? "\r\n" : file.Text.Contains('\r') ? "\r" : "\n";
                body = option.Key + "=" + cfgText + ending + file.Text;
            }
            else if (cfgText is null)
            {
                // Removing a line also consumes one following CR and one following LF, so no blank
                // line is left behind.
                var end = entry.Line.Index + entry.Line.Length;
                if (end < file.Text.Length && file.Text[end] == '\r') end++;
                if (end < file.Text.Length && file.Text[end] == '\n') end++;
                body = file.Text.Remove(entry.Line.Index, end - entry.Line.Index);
            }
            else body = file.Text.Remove(entry.Offset, entry.Raw.Length).Insert(entry.Offset, cfgText);
            // Any original BOM is written back, and the bytes just loaded are passed as the
            // expected current content.
            VrisingPreset.ReplaceIfUnchanged(path, file.Bytes, [.. file.Bom, .. Utf8.GetBytes(body)]);
        }
        // Committing clears Pending and Before, so from then on only the applied value counts as
        // unchanged.
        if (requested is null) File.Delete(sidecar);
        else VrisingPreset.ReplaceIfUnchanged(sidecar, nextBytes, JsonSerializer.SerializeToUtf8Bytes(nextReceipt with { Pending = false, Before = null }));
        return Read(path);
    }

    /// <summary>
    /// Strips one pair of surrounding quotes. Null or one-character values are returned as they
    /// are.
    /// </summary>
    private static string Unquote(string value) => value?.Length >= 2 && value.StartsWith('"') && value.EndsWith('"') ? value[1..^1] : value;
    private static string[] Planets(string path)
    {
        // ExamplePlanet is always offered, even when the template folder is missing.
        HashSet<string> planets = new(StringComparer.Ordinal) { ExamplePlanet };
        var root = Path.Combine([Path.GetDirectoryName(path)!, "FoundryDedicatedServer_Data", "StreamingAssets", "Templates", "StartingPlanetTemplate"]);
        if (Directory.Exists(root))
        {
            // Reparse-point files and inaccessible entries are skipped, and only names matching
            // Planet become choices.
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in Directory.EnumerateFiles(root, "*.yaml", options))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (Planet.IsMatch(name)) planets.Add(name);
            }
        }
        return planets.Order(StringComparer.Ordinal).ToArray();
    }

    private static string CheckPath(string path)
    {
        // Accepts only a fully qualified path to a file named App.cfg, in any case, whose folder
        // holds FoundryDedicatedServer.exe and is not a reparse point. It returns the normalized
        // full path that receipt names are built from.
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Choose the server's App.cfg.");
        var info = new FileInfo(path);
        if (!info.Name.Equals("app.cfg", StringComparison.OrdinalIgnoreCase) || info.Directory is null ||
            !File.Exists(Path.Combine(info.Directory.FullName, "FoundryDedicatedServer.exe")) || info.Directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Choose App.cfg next to FoundryDedicatedServer.exe.");
        return info.FullName;
    }
    private static byte[] ReadSmall(string path, int max)
    {
        var info = new FileInfo(path);
        // Size and attributes are checked before reading, so an oversized file or reparse point is
        // refused without being loaded.
        if (!info.Exists || info.Length > max || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("The configuration file is unavailable or cannot be verified.");
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Each setting has its own receipt beside App.cfg, for example App.cfg.bellaro-mapseed.json.
    /// </summary>
    private static string Sidecar(string path, Option option) => $"{path}.bellaro-{option.Key}.json";
    private static Receipt? GetReceipt(string path, Option option, out byte[]? bytes)
    {
        var sidecar = Sidecar(path, option);
        // When the record is absent, its ".bellaro.pending" copy is read instead.
        if (!File.Exists(sidecar)) sidecar += ".bellaro.pending";
        bytes = File.Exists(sidecar) ? ReadSmall(sidecar, 4096) : null;
        if (bytes is null) return null;
        var receipt = JsonSerializer.Deserialize<Receipt>(bytes);
        // The receipt must name this key, and each stored value must be a single line of at most
        // 130 characters that passes Clean. Otherwise reading fails instead of restoring an
        // unexpected value.
        if (receipt is null || receipt.Key != option.Key || new[] { receipt.Original, receipt.Applied, receipt.Before }
            .Any(value => value is not null && (value.Length > 130 || value.Contains('\r') || value.Contains('\n') || !Clean(option.Key, value))))
            throw new InvalidDataException("The local setting restore record could not be verified.");
        return receipt;
    }
    /// <summary>
    /// Checks the unquoted value. A seed must be digits fitting an unsigned 64-bit number, a planet
    /// must match Planet, and any other key must be true or false.
    /// </summary>
    private static bool Clean(string key, string raw) => Unquote(raw) is var value && key switch
    {
        "mapseed" => ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _),
        "starting_planet" => value is not null && Planet.IsMatch(value),
        _ => value is "true" or "false",
    };

    private sealed record FileState(byte[] Bytes, string Text, byte[] Bom, Dictionary<string, Entry> Entries, HashSet<string> Blocked);
    private sealed record Entry(Match Line, string Raw, int Offset);
    private const string ExamplePlanet = "_base_starting_planet_3";
    /// <summary>
    /// Invalid UTF-8 throws instead of being replaced, and no BOM is emitted because Set writes the
    /// preserved one itself.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A quoted value may not contain quotes or line breaks. An unquoted value ends at whitespace,
    /// # or ;, and a trailing comment may follow.
    /// </summary>
    private static readonly Regex OptionLine = new("^(?<key>[a-zA-Z_][a-zA-Z0-9_]*)\\s*=\\s*(?<value>\"[^\"\\r\\n]*\"|[^\\s#;]+)\\s*(?:[#;].*)?$", RegexOptions.CultureInvariant);
    private static readonly Regex Planet = new("^[A-Za-z0-9_][A-Za-z0-9_.-]{0,120}$", RegexOptions.CultureInvariant);
    private static FileState Load(string path)
    {
        // If App.cfg is missing, its .bellaro.pending copy is parsed instead. Files over 1 MiB are
        // refused.
        var bytes = ReadSmall(File.Exists(path) ? path : path + ".bellaro.pending", 1024 * 1024);
        var bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.GetPreamble() : [];
        var text = Utf8.GetString(bytes, bom.Length, bytes.Length - bom.Length);
        if (text.Contains('\0')) throw new InvalidDataException("FOUNDRY App.cfg must be UTF-8 text.");
        Dictionary<string, Entry> entries = [];
        HashSet<string> blocked = [];
        // Matching runs of non-break characters skips blank lines and gives indexes relative to
        // the whole text.
        foreach (var raw in Regex.Matches(text, "[^\\r\\n]+").Cast<Match>())
        {
            var line = raw.Value.TrimStart();
            var separator = line.IndexOf('=');
            if (separator < 0) continue;
            var key = line[..separator].Trim();
            // A map_seed line, in any case, blocks mapseed from being edited.
            if (key.Equals("map_seed", StringComparison.OrdinalIgnoreCase)) { blocked.Add("mapseed"); continue; }
            var known = Options.FirstOrDefault(option => option.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (known is null) continue;
            var match = OptionLine.Match(line);
            // A known key is blocked if its line fails OptionLine, is cased differently, repeats,
            // or holds an invalid value. On a repeat the first entry stays, but the block wins in
            // Read and Set.
            if (!match.Success || key != known.Key || entries.ContainsKey(key) || !Clean(key, match.Groups["value"].Value)) blocked.Add(known.Key);
            else
            {
                var value = match.Groups["value"];
                // Maps the value back into the full text. For "  mapseed = 42" starting at 10, the
                // trimmed line starts at 10+14-12=12 and the value at 12+10=22.
                var offset = raw.Index + raw.Length - line.Length + value.Index;
                entries[key] = new(raw, value.Value, offset);
            }
        }
        return new(bytes, text, bom, entries, blocked);
    }
    /// <summary>
    /// Original is the value before the first edit, or null if the key was absent, and Applied is
    /// the value written. Before and WasOn describe the state just before the latest write and are
    /// kept only while Pending.
    /// </summary>
    private sealed record Receipt(string Key, string? Original, string? Applied, bool On, bool Pending, string? Before, bool WasOn);
}
