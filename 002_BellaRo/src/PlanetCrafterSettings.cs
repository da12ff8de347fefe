/*
 * Lets a user view and change three world multipliers in a game's numbered save-slot files,
 * keeping a per-slot backup folder of receipts that remember each value's original text. Read
 * hashes the file, parses its single settings section and reports the values and which modifiers
 * carry a receipt. Set checks that hash again, splices a new number into the raw bytes, verifies
 * it by parsing again, and swaps the file in with File.Replace. A pending.json transaction written
 * before the swap lets the next Read or Set work out from the file's actual value which receipt is
 * current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaRo;

internal static class PlanetCrafterSettings {
    /// <summary>
    /// ParseConfig requires each of these keys exactly once, so adding an entry makes saves that
    /// lack the new key unreadable.
    /// </summary>
    public static readonly Rate[] Rates = [
        new("modifierGaugeDrain", "Vitals depletion", "Oxygen, food and water drain", 0),
        new("modifierTerraformationPace", "Terraformation pace", "Speed of terraforming progress", 2),
        new("modifierPowerConsumption", "Power consumption", "Energy used by machines", 0.5m)];

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Matches names such as Standard-1.json: a letter, then letters, digits, spaces or
    /// underscores, a hyphen, digits and .json, ignoring case.
    /// </summary>
    private static readonly Regex Slot = new(@"^[A-Za-z][A-Za-z0-9 _]*-[0-9]+\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// 160 MiB (167,772,160 bytes); ReadStream rejects anything larger or empty, which also keeps
    /// the length within int for the buffer.
    /// </summary>
    private const int SizeLimit = 160 << 20;

    internal sealed record Rate(string Key, string Label, string Description, decimal Suggested);
    internal sealed record World(string Path, string Name, string Revision, IReadOnlyDictionary<string, decimal> Values, IReadOnlySet<string> Enabled);
    /// <summary>
    /// Offset is absolute within the whole file, not the section, and Length and Raw are the exact
    /// JSON token bytes, so Set can splice a replacement in place.
    /// </summary>
    private sealed record Number(int Offset, int Length, string Raw, decimal Value);
    private sealed record Config(string Name, Dictionary<string, Number> Numbers);
    /// <summary>
    /// Original is the raw text before the first edit; Applied is the text written, later compared
    /// with the file to detect whether the game has rewritten the value.
    /// </summary>
    private sealed record Receipt(string Original, string Applied);
    private sealed record Transaction(string Key, string Before, string After, Receipt? OldReceipt, Receipt? NewReceipt);

    /// <summary>
    /// With no folder given, looks in the game's LocalLow save folder under the user profile; a
    /// missing folder yields an empty array.
    /// </summary>
    public static string[] FindPaths(string? folder = null) {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "MijuGames", "Planet Crafter");
        if (!Directory.Exists(folder)) return [];
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return [.. Directory.EnumerateFiles(folder, "*.json", options)
            .Where(IsSlot)
            .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Backup-prefixed names are excluded even when they match the pattern, for example
    /// Backup-2.json.
    /// </summary>
    private static bool IsSlot(string path) {
        var name = Path.GetFileName(path);
        return Slot.IsMatch(name) && !name.StartsWith("Backup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Revision is the SHA-256 hex of the bytes read, which Set compares so it refuses edits made
    /// against a stale view; any pending transaction is interpreted but left on disk.
    /// </summary>
    public static World Read(string path) {
        path = CheckPath(path); var data = ReadFile(path); var config = Parse(data);
        var receipts = ReadReceipts(path, config, false);
        return new World(path, config.Name, Hash(data), config.Numbers.ToDictionary(x => x.Key, x => x.Value.Value), receipts.Keys.ToHashSet(StringComparer.Ordinal));
    }

    public static World Set(World world, Rate rate, decimal? value) {
        if (!Rates.Contains(rate)) throw new ArgumentException("Unknown world modifier.");
        // A null value means restore the original and passes this check; rounding to one decimal
        // rejects 1.25 but accepts 1.2.
        if (value is < 0 or > 2 || value is not null && decimal.Round(value.Value, 1) != value) throw new ArgumentException("Choose 0.0 to 2.0 in steps of 0.1.");
        EnsureOffline();
        var path = CheckPath(world.Path);
        var backup = BackupFolder(path);
        Directory.CreateDirectory(backup);
        CheckBackupFolder(path);
        // The exclusive, delete-on-close lock file makes a second concurrent Set on the same slot
        // fail when it opens the lock.
        using var guard = new FileStream(Path.Combine(backup, "world.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var data = ReadStream(stream);
        if (Hash(data) != world.Revision) throw new IOException("This world changed. Refresh before applying.");
        var config = Parse(data);
        // Finalizing resolves any leftover pending transaction, so the new pending.json never
        // overwrites an unresolved one.
        ReadReceipts(path, config, true).TryGetValue(rate.Key, out var existing);
        var n = config.Numbers[rate.Key];
        // If the file no longer holds the value last applied, the receipt's original would be
        // stale.
        if (existing is not null && !Same(n.Value, existing.Applied)) throw new IOException("The game changed this modifier since it was applied. Its current value was preserved.");
        if (existing is null && value is null) return Read(path);
        var original = existing?.Original;
        // Restoring writes the receipt's Original text back verbatim; setting formats with one
        // decimal, so 2 becomes 2.0.
        var effective = value is null ? original : value.Value.ToString("0.0", Invariant);
        if (!decimal.TryParse(effective, NumberStyles.Float, Invariant, out var effectiveValue)) throw new InvalidDataException("The saved original multiplier is invalid.");
        // Carrying the existing Original across repeated edits makes a restore return to the value
        // before the first edit; a restore yields a null receipt, which Commit turns into a
        // deletion.
        var receipt = value is null ? null : new Receipt(existing?.Original ?? n.Raw, effective!);
        var transaction = new Transaction(rate.Key, n.Raw, effective!, existing, receipt);
        var newBytes = Encoding.ASCII.GetBytes(effective!);
        // Example: replacing raw 1 (length 1) with 0.5 makes the buffer two bytes longer, and the
        // bytes before Offset and after the old token are copied around the new text.
        var updated = new byte[data.Length - n.Length + newBytes.Length];
        data.AsSpan(0, n.Offset).CopyTo(updated);
        newBytes.CopyTo(updated, n.Offset);
        data.AsSpan(n.Offset + n.Length).CopyTo(updated.AsSpan(n.Offset + newBytes.Length));
        // Parsing the spliced bytes again confirms the file is still a valid save and the key now
        // reads the intended value.
        if (Parse(updated).Numbers[rate.Key].Value != effectiveValue) throw new InvalidDataException("Multiplier verification failed.");
        var temp = Path.Combine(backup, Guid.NewGuid().ToString("N") + ".writing");
        var bak = Path.Combine(backup, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", Invariant) + "-" + Guid.NewGuid().ToString("N")[..8] + ".bak");
        try {
            WriteNew(temp, updated);
            // The game and the file are checked again after the temp write, so a save made in the
            // meantime is not overwritten.
            EnsureOffline();
            if (!ReadFile(path).AsSpan().SequenceEqual(data)) throw new IOException("Steam or the game saved a newer world. Refresh first.");
            // pending.json is written before the swap, so if the process stops after File.Replace
            // the next load can still pick the right receipt.
            SaveJson(Path.Combine(backup, "pending.json"), transaction);
            // When the splice gives identical bytes, the file is left untouched but the receipt is
            // still committed.
            if (!updated.AsSpan().SequenceEqual(data)) {
                File.Replace(temp, path, bak);
                // File.Replace moved the previous file into bak; if that differs from the checked
                // bytes, the edited copy is rolled back from bak when it is still in place.
                if (!ReadFile(bak).AsSpan().SequenceEqual(data)) {
                    if (ReadFile(path).AsSpan().SequenceEqual(updated)) File.Replace(bak, path, null);
                    File.Delete(Path.Combine(backup, "pending.json")); throw new IOException("The world changed during the edit. Refresh before retrying.");
                }
            }
            Commit(backup, transaction.Key, transaction.NewReceipt);
            File.Delete(Path.Combine(backup, "pending.json"));
        }
        finally { File.Delete(temp); }
        return Read(path);
    }

    /// <summary>
    /// Loads the receipt for each rate, then applies any pending transaction: the file's value
    /// selects NewReceipt if it equals After, OldReceipt if it equals Before, and fails otherwise,
    /// with After chosen when both match.
    /// </summary>
    private static Dictionary<string, Receipt> ReadReceipts(string path, Config config, bool finalize) {
        var folder = BackupFolder(path); var result = new Dictionary<string, Receipt>();
        if (!Directory.Exists(folder)) return result; CheckBackupFolder(path);
        foreach (var rate in Rates) {
            var receipt = LoadJson<Receipt>(Path.Combine(folder, rate.Key + ".json"));
            if (receipt is not null) result.Add(rate.Key, receipt);
        }
        var pending = Path.Combine(folder, "pending.json");
        var t = LoadJson<Transaction>(pending);
        if (t is null) return result;
        if (!config.Numbers.TryGetValue(t.Key, out var actual)) throw new InvalidDataException("Unknown pending world modifier.");
        var actualReceipt = Same(actual.Value, t.After) ? t.NewReceipt : Same(actual.Value, t.Before) ? t.OldReceipt : throw new IOException("This world changed during a previous edit. Its saved data was preserved.");
        // A null chosen receipt means the modifier holds its original, so it is dropped from the
        // result.
        if (actualReceipt is null) result.Remove(t.Key); else result[t.Key] = actualReceipt;
        if (finalize) { Commit(folder, t.Key, actualReceipt); File.Delete(pending); }
        return result;
    }

    private static void Commit(string folder, string key, Receipt? receipt) {
        var file = Path.Combine(folder, key + ".json");
        if (receipt is null) File.Delete(file); else SaveJson(file, receipt);
    }

    /// <summary>
    /// Compares as doubles within 1e-7, so 1 and 1.0 count as equal; unparseable raw text never
    /// does.
    /// </summary>
    private static bool Same(decimal v, string raw) => decimal.TryParse(raw, NumberStyles.Float, Invariant, out var o) && Math.Abs((double)v - (double)o) <= 0.0000001;
    /// <summary>
    /// For example, .../Standard-1.json maps to .../BellaRo Backups/Standard-1 beside the saves.
    /// </summary>
    private static string BackupFolder(string path) => Path.Combine(Path.GetDirectoryName(path)!, "BellaRo Backups", Path.GetFileNameWithoutExtension(path));
    private static void CheckBackupFolder(string path) { RejectLink(Path.GetDirectoryName(BackupFolder(path))!); RejectLink(BackupFolder(path)); }

    private static T? LoadJson<T>(string path) where T : class {
        if (!File.Exists(path)) return null; RejectLink(path);
        // Receipts over 4096 bytes and a JSON null are rejected instead of returned.
        return new FileInfo(path).Length > 4096 ? throw new InvalidDataException("Unexpected world setting receipt.") : JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Invalid world setting receipt.");
    }

    private static void SaveJson<T>(string path, T value) {
        // Writing to a unique temp name and then moving it keeps a partly written file away from
        // the target path.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { WriteNew(temp, JsonSerializer.SerializeToUtf8Bytes(value)); File.Move(temp, path, true); }
        finally { File.Delete(temp); }
    }

    private static void WriteNew(string path, byte[] bytes) {
        // CreateNew fails if the name exists, and Flush(true) pushes the data to disk before the
        // caller moves or replaces the file.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(true);
    }

    /// <summary>
    /// GetFullPath normalizes relative input before the slot-name test; RejectLink's GetAttributes
    /// call throws when the file is missing.
    /// </summary>
    private static string CheckPath(string path) { path = Path.GetFullPath(path); if (!IsSlot(path)) throw new InvalidDataException("Choose a numbered Planet Crafter save slot."); RejectLink(path); RejectLink(Path.GetDirectoryName(path)!); return path; }
    private static void RejectLink(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked save locations are unsupported."); }
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    private static byte[] ReadFile(string path) { using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return ReadStream(s); }
    private static byte[] ReadStream(FileStream s) { if (s.Length <= 0 || s.Length > SizeLimit) throw new InvalidDataException("Unsupported world file size."); var data = new byte[(int)s.Length]; s.ReadExactly(data); return data; }
    /// <summary>
    /// Any running process with the game's name blocks the edit; the handles are disposed before
    /// the count is checked.
    /// </summary>
    private static void EnsureOffline() { var p = Process.GetProcessesByName("Planet Crafter"); foreach (var x in p) x.Dispose(); if (p.Length != 0) throw new InvalidOperationException("Close The Planet Crafter before changing this world."); }
    /// <summary>
    /// Splits the file at lines that hold only '@'; the one section under 256 KiB containing both
    /// marker keys is parsed with its absolute start offset. At least eight separators, and only
    /// whitespace after the last one, are required.
    /// </summary>
    private static Config Parse(byte[] bytes) {
        Config? result = null;
        int start = 0, separators = 0;
        for (int i = 0; i < bytes.Length; i++) {
            // An '@' inside text such as a@b is skipped because its neighbours are not CR or LF.
            if (bytes[i] != (byte)'@' || i > 0 && bytes[i-1] is not (10 or 13) || i + 1 < bytes.Length && bytes[i+1] is not (10 or 13)) continue;
            var part = bytes.AsSpan(start, i - start);
            if (part.Length < 262144 && part.IndexOf("\"modifierGaugeDrain\""u8) >= 0 && part.IndexOf("\"dyingConsequencesLabel\""u8) >= 0) {
                if (result is not null) throw new InvalidDataException("Duplicate world settings sections.");
                result = ParseConfig(part, start);
            }
            // start moves past the '@', so the next section begins with the following line break,
            // which the JSON reader treats as whitespace.
            separators++; start = i + 1;
        }
        if (separators < 8 || bytes.AsSpan(start).IndexOfAnyExcept((byte)10, (byte)13, (byte)' ') >= 0 || result is null)
            throw new InvalidDataException("This world does not contain a supported modern settings section.");
        return result;
    }

    /// <summary>
    /// Walks the top-level object once and rejects repeated names; each rate value must be a
    /// decimal-readable number and is recorded at section offset plus TokenStartIndex, with
    /// overflow checked. Other values are skipped whole.
    /// </summary>
    private static Config ParseConfig(ReadOnlySpan<byte> section, int offset) {
        var reader = new Utf8JsonReader(section);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("Invalid world settings section.");
        var numbers = new Dictionary<string, Number>(); var keys = new HashSet<string>();
        string? saveName = null; string? mode = null, label = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName) {
            var key = reader.GetString()!; if (!keys.Add(key) || !reader.Read()) throw new InvalidDataException("Invalid or duplicate world setting.");
            if (Rates.Any(r => r.Key == key)) { if (reader.TokenType != JsonTokenType.Number || !reader.TryGetDecimal(out var n)) throw new InvalidDataException("Invalid world multiplier."); numbers.Add(key, new Number(checked(offset + (int)reader.TokenStartIndex), reader.ValueSpan.Length, Encoding.ASCII.GetString(reader.ValueSpan), n)); }
            else if (key == "saveDisplayName") saveName = reader.GetString(); else if (key == "mode") mode = reader.GetString();
            else if (key == "dyingConsequencesLabel") label = reader.GetString();
            else reader.Skip();
        }
        // Requires a closed object with no further token, every rate key present, and a non-empty
        // mode and label; the name falls back to mode when blank.
        return reader.TokenType == JsonTokenType.EndObject && !reader.Read() && numbers.Count == Rates.Length && !string.IsNullOrEmpty(mode) && !string.IsNullOrEmpty(label)
            ? new Config(string.IsNullOrWhiteSpace(saveName) ? mode : saveName, numbers)
            : throw new InvalidDataException("Unsupported world settings. Start and save the world using the current game first.");
    }
}
