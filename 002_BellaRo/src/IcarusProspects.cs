/*
 * Finds Icarus prospect saves and reads or changes three of their rules (difficulty, the
 * NoRespawns flag and the Arachnophobia custom setting). It rewrites only the exact byte span of
 * the value token that a strict parser located, so all other bytes stay as they were. Read parses
 * a save, hashes it as a revision and compares each value with a per-rule receipt in a backup
 * folder next to the save, to flag rules that were changed or left half-applied. Set needs a World
 * from Read: it refuses a save whose hash has moved, backs up the whole file on the first change
 * to a rule, writes the receipt before the save and updates or deletes it afterwards.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace BellaRo;

internal static class IcarusProspects
{
    /// <summary>
    /// Offset and Size index the full file bytes, byte order mark included. Raw is the token text
    /// as stored, so a string keeps its quotes.
    /// </summary>
    private sealed record Token(int Offset, int Size, string Raw);
    private sealed record Prospect(string Name, Dictionary<string, Token> Fields);
    /// <summary>
    /// Original is the value before any change, Before the value the save held when the edit was
    /// planned, and After the target. Clearing marks a restore to Original.
    /// </summary>
    private sealed record Receipt(string Original, string Before, string After, bool Clearing = false);
    internal const string Difficulty = "Difficulty";
    internal const string Respawns = "NoRespawns";
    internal const string Spiders = "Arachnophobia";
    internal static readonly string[] Difficulties = ["Easy", "Medium", "Hard", "Extreme"];
    internal sealed record World(
        string Path,
        string Name,
        string Revision,
        IReadOnlyDictionary<string, Setting> Settings);
    internal sealed record Setting(string Value, bool Modified, bool Conflict);
    /// <summary>
    /// 128 MiB upper bound on a save that ReadFile will load.
    /// </summary>
    private const int MaxSize = 128 * 1024 * 1024;

    internal static string[] Find(string? playerData = null)
    {
        playerData ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Icarus", "Saved", "PlayerData");
        if (!Directory.Exists(playerData)) return [];

        // Skipping reparse points here and filtering linked Prospects folders below keeps
        // enumeration inside the real save tree.
        EnumerationOptions options = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return Directory.EnumerateDirectories(playerData, "*", options)
            .Select(player => Path.Combine(player, "Prospects"))
            .Where(folder => Directory.Exists(folder) && !IsLink(folder))
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.json", options))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();
    }

    internal static World Read(string path)
    {
        path = ValidatePath(path);
        byte[] bytes = ReadFile(path);
        Prospect prospect = Parse(bytes);
        string folder = Storage(path);
        if (Directory.Exists(folder)) CheckFolder(folder);
        Dictionary<string, Setting> settings = [];
        foreach ((string key, Token current) in prospect.Fields)
        {
            Receipt? receipt = GetReceipt(folder, key);
            string raw = current.Raw;
            // The value matches neither side of the recorded edit, so something else changed it or
            // the edit stopped part way.
            bool incomplete = receipt is not null && raw != receipt.After && raw != receipt.Before;
            // Example: a receipt with Original false, Before false and After true. A raw of true
            // counts as modified, while a raw of false means the plan was never applied. For a
            // clearing receipt, the rule stays modified until the raw reaches After.
            bool modified = receipt is not null && (incomplete || (receipt.Clearing
                ? raw != receipt.After
                : raw == receipt.After || raw != receipt.Original));
            settings.Add(key, new(Visible(key, raw), modified, incomplete));
        }
        return new(path, prospect.Name, Hash(bytes), settings);
    }

    /// <summary>
    /// A null value restores the rule to the Original recorded in its receipt.
    /// </summary>
    internal static World Set(World world, string key, string? value)
    {
        if (key is not (Difficulty or Respawns or Spiders))
            throw new ArgumentException("Unknown prospect rule.");
        // Encoding first rejects unsupported keys and values before any file or folder is touched.
        string? direct = value is null ? null : Encode(key, value);
        string path = ValidatePath(world.Path);
        EnsureOffline();
        string folder = Storage(path);
        Directory.CreateDirectory(folder);
        CheckFolder(folder);
        using FileStream @lock = VrisingPreset.Lock(Path.Combine(folder, "prospect"));
        // Both the save and this rule's receipt are passed to RecoverPending under the lock,
        // before the save is read and hashed.
        VrisingPreset.RecoverPending(path);
        string fieldReceipt = Path.Combine(folder, key + ".setting");
        VrisingPreset.RecoverPending(fieldReceipt);
        byte[] original = ReadFile(path);
        // The SHA-256 revision from Read must still match, so edits made since the caller's Read
        // are not overwritten.
        if (Hash(original) != world.Revision)
            throw new IOException("This prospect changed. Refresh before applying.");
        Prospect before = Parse(original);
        if (!before.Fields.TryGetValue(key, out Token? current))
            throw new InvalidDataException("This prospect does not contain that rule.");
        Receipt? existing = GetReceipt(folder, key);
        if (existing is not null && current.Raw != existing.After && current.Raw != existing.Before)
            throw new IOException("This rule changed outside BellaRo. Its current value was preserved.");
        // A rule edited before keeps its first Original, so repeated changes can still restore the
        // value the save started with.
        string originalRaw = existing?.Original ?? current.Raw;
        direct ??= originalRaw;
        Visible(key, direct);
        // The save already holds the target, so only the receipt changes: it is deleted on a
        // restore, otherwise it is written with Before equal to After.
        if (direct == current.Raw)
        {
            if (value is null) File.Delete(fieldReceipt);
            else
            {
                byte[] receiptBytes = JsonSerializer.SerializeToUtf8Bytes(new Receipt(originalRaw, direct, direct));
                if (existing is null) VrisingPreset.WriteNew(fieldReceipt, receiptBytes);
                else VrisingPreset.ReplaceIfUnchanged(fieldReceipt, File.ReadAllBytes(fieldReceipt), receiptBytes);
            }
            return Read(path);
        }
        // A timestamped full copy is written only when no receipt exists, which is the first edit
        // to this rule.
        if (existing is null) VrisingPreset.WriteNew(Path.Combine(folder,
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".bak"),
            original);

        // Splice: with a 1000-byte save and a 5-byte false at offset 500, writing true gives 999
        // bytes, and the tail from 505 moves to 504.
        byte[] bytes = Encoding.UTF8.GetBytes(direct);
        byte[] updated = new byte[original.Length - current.Size + bytes.Length];
        original.AsSpan(0, current.Offset).CopyTo(updated);
        bytes.CopyTo(updated, current.Offset);
        original.AsSpan(current.Offset + current.Size).CopyTo(updated.AsSpan(current.Offset + bytes.Length));
        // Re-parsing the spliced bytes confirms the file is still accepted and the rule now reads
        // back exactly as written.
        if (Parse(updated).Fields[key].Raw != direct) throw new InvalidDataException("Prospect verification failed.");
        // The plan is written before the save, so an interruption leaves a receipt that Read
        // reports as modified or conflicting.
        Receipt plan = new(originalRaw, current.Raw, direct, value is null);
        byte[] planBytes = JsonSerializer.SerializeToUtf8Bytes(plan);
        if (existing is null) VrisingPreset.WriteNew(fieldReceipt, planBytes);
        else VrisingPreset.ReplaceIfUnchanged(fieldReceipt, File.ReadAllBytes(fieldReceipt), planBytes);
        // The game may have started since the first check, so it is checked again just before the
        // save is replaced.
        EnsureOffline();
        VrisingPreset.ReplaceIfUnchanged(path, original, updated);
        // After a successful write, Before is set to the new value, so the receipt then describes
        // the settled state.
        if (value is null) File.Delete(fieldReceipt);
        else VrisingPreset.ReplaceIfUnchanged(fieldReceipt, planBytes,
            JsonSerializer.SerializeToUtf8Bytes(plan with { Before = direct }));
        return Read(path);
    }

    /// <summary>
    /// Turns a display value into stored JSON: difficulty becomes a quoted string, On for respawns
    /// becomes NoRespawns false, and On for Arachnophobia becomes 1.
    /// </summary>
    private static string Encode(string key, string value) => key switch
    {
        Difficulty when Difficulties.Contains(value) => JsonSerializer.Serialize(value),
        Respawns when value is "On" or "Off" => value == "On" ? "false" : "true",
        Spiders when value is "On" or "Off" => value == "On" ? "1" : "0",
        _ => throw new ArgumentException("Choose a supported prospect rule.")
    };

    /// <summary>
    /// Inverse of Encode. It also serves as a check that throws on any raw value outside the
    /// supported set.
    /// </summary>
    private static string Visible(string key, string raw) => key switch
    {
        Difficulty when Difficulties.Contains(JsonSerializer.Deserialize<string>(raw)) => JsonSerializer.Deserialize<string>(raw)!,
        Respawns when raw is "true" or "false" => raw == "false" ? "On" : "Off",
        Spiders when raw is "0" or "1" => raw == "1" ? "On" : "Off",
        _ => throw new InvalidDataException("This save uses an unsupported prospect rule.")
    };

    /// <summary>
    /// A receipt is read from key.setting, or from its pending name if only that exists. It is
    /// rejected if it is a link or larger than 4096 bytes.
    /// </summary>
    private static Receipt? GetReceipt(string folder, string key)
    {
        string path = Path.Combine(folder, key + ".setting");
        // Falls back to the same name with the .bellaro.pending suffix.
        if (!File.Exists(path)) path += ".bellaro.pending";
        if (!File.Exists(path)) return null;
        if (IsLink(path) || new FileInfo(path).Length > 4096)
            throw new InvalidDataException("Invalid prospect rule backup.");
        Receipt receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("Invalid prospect rule backup.");
        // All three stored values must decode, so a damaged receipt cannot feed an unsupported
        // value into Set.
        Visible(key, receipt.Original);
        Visible(key, receipt.Before);
        Visible(key, receipt.After);
        return receipt;
    }

    /// <summary>
    /// Example: Prospects/World1.json maps to Prospects/BellaRo Backups/World1.
    /// </summary>
    private static string Storage(string path) => Path.Combine(Path.GetDirectoryName(path)!,
        "BellaRo Backups", Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Both the per-save folder and the BellaRo Backups folder above it must be real directories.
    /// </summary>
    private static void CheckFolder(string folder)
    {
        if (IsLink(folder) || IsLink(Path.GetDirectoryName(folder)!))
            throw new IOException("Choose the original prospect directory.");
    }

    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Accepts only a .json file directly inside a folder named Prospects (any case), where neither
    /// the folder nor an existing file is a link.
    /// </summary>
    private static string ValidatePath(string path)
    {
        path = Path.GetFullPath(path);
        DirectoryInfo parent = new(Path.GetDirectoryName(path)!);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            !parent.Name.Equals("Prospects", StringComparison.OrdinalIgnoreCase) ||
            IsLink(parent.FullName) || File.Exists(path) && IsLink(path))
            throw new InvalidDataException("Select a local Icarus prospect.");
        return path;
    }

    private static byte[] ReadFile(string path)
    {
        // When the save itself is missing, its pending name is read instead.
        if (!File.Exists(path)) path += ".bellaro.pending";
        using FileStream file = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        long size = file.Length;
        // Empty files and files over MaxSize are refused before the buffer is allocated.
        if (size is <= 0 or > MaxSize) throw new InvalidDataException("Unsupported prospect file size.");
        byte[] bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the exact bytes, used as the revision token.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    private static void EnsureOffline()
    {
        foreach (string name in new[] { "Icarus", "Icarus-Win64-Shipping", "IcarusServer", "IcarusServer-Win64-Shipping" })
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name);
            // Each process handle is disposed before the count is tested, so handles are released
            // even when this throws.
            foreach (System.Diagnostics.Process process in processes) process.Dispose();
            if (processes.Length != 0) throw new IOException("Close Icarus and its local server before editing a prospect.");
        }
    }

    /// <summary>
    /// Accepts a root object with unique names, one ProspectInfo object, a ProspectBlob object, a
    /// non-blank ProspectID, state Active, and both Difficulty and NoRespawns. Nothing may follow
    /// the root.
    /// </summary>
    private static Prospect Parse(byte[] bytes)
    {
        // The reader sees the data after a UTF-8 byte order mark, so 3 is added back to every
        // token offset.
        int bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? 3 : 0;
        Span<byte> data = bytes.AsSpan(bom);
        Utf8JsonReader json = new(data);
        if (!json.Read() || json.TokenType != JsonTokenType.StartObject) throw Invalid();
        Dictionary<string, Token> fields = [];
        string? name = null, state = null;
        bool found = false, blobFound = false;
        HashSet<string> rootNames = [];
        while (json.Read() && json.TokenType == JsonTokenType.PropertyName)
        {
            string part = json.GetString()!;
            // A duplicate root name is rejected, so the parser and the game cannot pick different
            // copies of a field.
            if (!rootNames.Add(part) || !json.Read()) throw Invalid();
            if (part == "ProspectBlob" && json.TokenType == JsonTokenType.StartObject) blobFound = true;
            if (part != "ProspectInfo") { json.Skip(); continue; }
            if (json.TokenType != JsonTokenType.StartObject || found) throw Invalid();
            found = true;
            HashSet<string> infoNames = [];
            while (json.Read() && json.TokenType == JsonTokenType.PropertyName)
            {
                string property = json.GetString()!;
                if (!infoNames.Add(property) || !json.Read()) throw Invalid();
                if (property == "ProspectID" && json.TokenType == JsonTokenType.String) name = json.GetString();
                else if (property == "ProspectState" && json.TokenType == JsonTokenType.String) state = json.GetString();
                else if (property is Difficulty or Respawns) fields.Add(property, GetToken(ref json, bytes, bom));
                else if (property == "CustomSettings") ReadCustom(ref json, bytes, bom, fields);
                else json.Skip();
            }
        }
        // The outer loop must end on the root's closing brace, and a further read must find no
        // tokens.
        if (json.TokenType != JsonTokenType.EndObject || json.Read() || !blobFound || string.IsNullOrWhiteSpace(name) ||
            state != "Active" || !fields.ContainsKey(Difficulty) || !fields.ContainsKey(Respawns))
            throw Invalid();
        foreach ((string key, Token current) in fields) Visible(key, current.Raw);
        return new(name, fields);
    }

    /// <summary>
    /// Walks the CustomSettings array of objects and records the SettingValue of the single
    /// Arachnophobia row. A row with that name but no numeric value, or a second such row, is
    /// rejected.
    /// </summary>
    private static void ReadCustom(ref Utf8JsonReader json, byte[] bytes, int bom, Dictionary<string, Token> fields)
    {
        if (json.TokenType != JsonTokenType.StartArray) throw Invalid();
        while (json.Read() && json.TokenType != JsonTokenType.EndArray)
        {
            if (json.TokenType != JsonTokenType.StartObject) throw Invalid();
            string? id = null;
            Token? value = null;
            HashSet<string> names = [];
            while (json.Read() && json.TokenType == JsonTokenType.PropertyName)
            {
                string property = json.GetString()!;
                if (!names.Add(property) || !json.Read()) throw Invalid();
                if (property == "SettingRowName" && json.TokenType == JsonTokenType.String) id = json.GetString();
                else if (property == "SettingValue" && json.TokenType == JsonTokenType.Number)
                    value = GetToken(ref json, bytes, bom);
                else json.Skip();
            }
            if (id == Spiders && (value is null || !fields.TryAdd(Spiders, value))) throw Invalid();
        }
    }

    /// <summary>
    /// Captures the raw span of a scalar token. For a string, the span runs from the opening quote
    /// to just after the closing one, so "Hard" with its quotes is 6 bytes.
    /// </summary>
    private static Token GetToken(ref Utf8JsonReader json, byte[] data, int bom)
    {
        JsonTokenType type = json.TokenType;
        if (type is not (JsonTokenType.Number or JsonTokenType.String or JsonTokenType.True or JsonTokenType.False)) throw Invalid();
        int offset = checked((int)json.TokenStartIndex + bom);
        int size = checked((int)(json.BytesConsumed - json.TokenStartIndex));
        // A short cap on the span size, since no supported value is longer than 80 bytes.
        if (size > 80) throw Invalid();
        return new(offset, size, Encoding.UTF8.GetString(data, offset, size));
    }

    private static InvalidDataException Invalid() => new("This file is not a supported active Icarus prospect.");
}
