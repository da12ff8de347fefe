/*
 * Lists game worlds under the saves folder, parses each world's gameOptions.sdf, and rewrites
 * options inside its Base64 sandbox code: the loot option, or the drop and loss pair. Settings
 * parses the binary record file, decodes the sandbox code into an id-to-index map, and rebuilds
 * the file with new code and preset strings while copying every other byte unchanged. Change ties
 * these together: it checks the game is closed, takes a lock file, confirms the file still matches
 * the Revision hash captured by Read, saves first-time snapshots into a backup folder, then swaps
 * the file in with File.Replace. Edits therefore need a LootWorld freshly returned by Read,
 * FindWorlds or a previous edit.
 */
using System.IO;

namespace BellaRo;

/// <summary>
/// Revision is the SHA-256 hex of the file bytes at read time; OriginalPercent and
/// OriginalDropNothing come from snapshot files and are null when no snapshot exists.
/// </summary>
record LootWorld(string Name, string FilePath, int Percent, string Revision, int? OriginalPercent, bool DropNothing, bool? OriginalDropNothing, bool PermanentDeath);

static class LootAbundance
{
    /// <summary>
    /// Percentages indexed by the loot option's value; index 7 gives 100, the value Default assumes
    /// when the option is absent.
    /// </summary>
    static readonly int[] Values = [0, 25, 35, 50, 65, 75, 85, 100, 125, 150, 200, 300, 400, 500];
    public static IReadOnlyList<int> Supported => Array.AsReadOnly(Values);
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: invalid bytes throw DecoderFallbackException instead
    /// of being replaced.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Option ids found in the sandbox code, plus a 262144-byte ceiling on any file ReadBytes will
    /// load.
    /// </summary>
    const int Loot = 78, Drop = 27, Loss = 22, DeathPenalty = 26, Limit = 262144;

    public static IReadOnlyList<LootWorld> FindWorlds()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Saves");
        return FindWorlds(root);
    }

    internal static IReadOnlyList<LootWorld> FindWorlds(string root)
    {
        var worlds = new List<LootWorld>();
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        if (!Directory.Exists(root)) return worlds;
        // Worlds sit two levels down (save folder, then world folder), and reparse points are
        // skipped so links are not followed.
        foreach (var save in Directory.EnumerateDirectories(root, "*", options))
            foreach (var world in Directory.EnumerateDirectories(save, "*", options))
            {
                var file = Path.Combine(world, "gameOptions.sdf");
                // A world whose file is unreadable or malformed is left out instead of aborting
                // the whole listing.
                if (File.Exists(file)) try { worlds.Add(Read(file)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or FormatException or System.Text.DecoderFallbackException) { }
            }
        return worlds.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public static LootWorld Read(string filePath)
    {
        var path = SettingsPath(filePath);
        var current = new Settings(ReadBytes(path));
        var directory = new DirectoryInfo(Path.GetDirectoryName(path)!);
        var loot = Snapshot(path, "loot");
        var drops = Snapshot(path, "death");
        // PermanentDeath is true only when option 26 holds index 3; an absent option counts as
        // index 1.
        return new LootWorld(directory.Parent?.Name + " / " + directory.Name, path, current.Percent, Hash(current.Bytes), loot?.Percent, current.NoDrop, drops?.NoDrop, current.Index(DeathPenalty, 1) == 3);
    }

    public static LootWorld Apply(LootWorld world, int percent)
    {
        var index = Array.IndexOf(Values, percent);
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(percent), "Choose a supported game percentage.");
        return Change(world, true, false, index);
    }

    /// <summary>
    /// Arguments to Change are loot-or-drop, restore, and value; the value is ignored when
    /// restoring, and drop edits set both options to 0.
    /// </summary>
    public static LootWorld Restore(LootWorld world) => Change(world, true, true, 0);
    public static LootWorld ApplyDropNothing(LootWorld world) => Change(world, false, false, 0);
    public static LootWorld RestoreDropNothing(LootWorld world) => Change(world, false, true, 0);

    public static bool IsGameRunning()
    {
        foreach (var name in new[] { "7DaysToDie", "7DaysToDie_EAC", "7DaysToDieServer" })
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            // Handles are released at once because only the count matters.
            foreach (var p in processes) p.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Takes the lock, checks the revision, builds the new code, snapshots the pre-edit file on the
    /// first edit of this kind, rechecks the disk, then replaces the file; every failure throws
    /// before or rolls back after the swap.
    /// </summary>
    static LootWorld Change(LootWorld world, bool loot, bool restore, int value)
    {
        var path = SettingsPath(world.FilePath);
        EnsureOffline();
        var directory = BackupDirectory(path);
        Directory.CreateDirectory(directory);
        RejectLink(directory);
        // Opening the lock with no sharing serializes concurrent edits of the same world; it
        // deletes itself on dispose.
        using var guard = new FileStream(Path.Combine(directory, "world-options.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        // Held for the whole edit so other writers are refused, while sharing Delete still lets
        // File.Replace swap the file.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var live = new Settings(ReadBytes(input));
        // Revision mismatch means the file differs from what the caller last read.
        if (Hash(live.Bytes) != world.Revision) throw new IOException("World settings changed. Refresh the world and try again.");
        var owned = loot ? "loot" : "death"; var other = loot ? "death" : "loot";
        var original = Snapshot(path, owned);
        var inverse = Snapshot(path, other);
        if (restore && original is null) throw new InvalidOperationException("There is no saved setting to restore.");
        var updates = new Dictionary<int, int?>();
        // On restore a null value means the snapshot lacked the option, so WithOptions drops it
        // from the code.
        if (loot) updates[Loot] = restore ? original!.Explicit(Loot) : value;
        else { updates[Drop] = restore ? original!.Explicit(Drop) : 0; updates[Loss] = restore ? original!.Explicit(Loss) : 0; }
        // Nothing to change: return a fresh read without creating snapshots.
        if (!restore && updates.All(p => live.Index(p.Key, Default(p.Key)) == p.Value)) return Read(path);
        var code = live.WithOptions(updates);
        var preset = "Custom";
        var baseline = Snapshot(path, "baseline");
        // When restoring leaves no other snapshot and the options match the baseline, its exact
        // code string and preset name are reused instead of "Custom".
        if (restore && inverse is null && baseline is not null && baseline.Equivalent(code)) { code = baseline.Code; preset = baseline.Preset; }
        var bytes = live.WithFields(code, preset);
        var verified = new Settings(bytes);
        // Reparsing the output proves the rewritten records still decode to the intended strings.
        if (verified.Code != code || verified.Preset != preset) throw new InvalidDataException("Edited world settings failed verification.");
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        // A timestamp plus a random suffix makes each displaced copy unique, so earlier backups
        // are never overwritten.
        var replacedBackup = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".sdf");
        bool createdOriginal = false, replaced = false;
        try
        {
            WriteNew(temporary, bytes);
            if (!restore && original is null)
            {
                // The baseline is written only when neither snapshot exists, so it holds the file
                // from before the first edit of either kind.
                if (inverse is null) WriteBaseline(path, live.Bytes);
                WriteNew(SnapshotPath(path, owned), live.Bytes);
                createdOriginal = true;
            }
            EnsureOffline();
            // Rechecked after the slow steps in case the game wrote the file meanwhile.
            if (!ReadBytes(path).AsSpan().SequenceEqual(live.Bytes)) throw new IOException("The game saved new settings. Refresh before applying.");
            if (!bytes.AsSpan().SequenceEqual(live.Bytes))
            {
                // File.Replace keeps the displaced file as a backup; if that backup differs from
                // the bytes checked above, a write slipped in, and the edit is swapped back only
                // if the path still holds our bytes.
                File.Replace(temporary, path, replacedBackup); replaced = true;
                if (!ReadBytes(replacedBackup).AsSpan().SequenceEqual(live.Bytes))
                {
                    if (ReadBytes(path).AsSpan().SequenceEqual(bytes)) { File.Replace(replacedBackup, path, null); replaced = false; }
                    throw new IOException("World settings changed during the edit. Refresh before retrying.");
                }
            }
            // Set even when no swap was needed so the finally block keeps a snapshot created here.
            replaced = true;
            if (restore) File.Delete(SnapshotPath(path, owned));
            return Read(path);
        }
        finally
        {
            // A snapshot created for an edit that never landed is removed so it cannot later claim
            // a false original.
            if (!replaced && createdOriginal) File.Delete(SnapshotPath(path, owned));
            File.Delete(temporary);
        }
    }

    static void EnsureOffline() { if (IsGameRunning()) throw new InvalidOperationException("Close 7 Days to Die and its dedicated server before editing world settings."); }
    /// <summary>
    /// Only a full path ending in gameOptions.sdf that is not a link is accepted.
    /// </summary>
    static string SettingsPath(string file) { var path = Path.GetFullPath(file); if (!Path.GetFileName(path).Equals("gameOptions.sdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose the world's gameOptions.sdf."); RejectLink(path); return path; }
    static void RejectLink(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The settings path is a link."); }
    static string BackupDirectory(string path) => Path.Combine(Path.GetDirectoryName(path)!, "BellaRo Backups");
    static string SnapshotPath(string path, string name) => Path.Combine(BackupDirectory(path), name + ".original.sdf");
    static Settings? Snapshot(string path, string name) { var file = SnapshotPath(path, name); if (!File.Exists(file)) return null; RejectLink(BackupDirectory(path)); RejectLink(file); return new(ReadBytes(file)); }
    static string Hash(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    static byte[] ReadBytes(string path) { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return ReadBytes(input); }
    /// <summary>
    /// Rejects empty files and files over Limit before allocating, then reads every byte or throws.
    /// </summary>
    static byte[] ReadBytes(FileStream stream) { if (stream.Length <= 0 || stream.Length > Limit) throw new InvalidDataException("Unsupported world settings size."); var data = new byte[(int)stream.Length]; stream.ReadExactly(data); return data; }
    static void WriteNew(string path, byte[] data) { using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); output.Write(data); output.Flush(true); }
    static void WriteBaseline(string path, byte[] data) { var file = SnapshotPath(path, "baseline"); var temporary = file + "." + Guid.NewGuid().ToString("N"); try { WriteNew(temporary, data); File.Move(temporary, file, true); } finally { File.Delete(temporary); } }
    /// <summary>
    /// Values a missing option is treated as having: drop 1, loss 0, loot 7 (100 percent).
    /// </summary>
    static int Default(int id) => id == Drop ? 1 : id == Loss ? 0 : id == Loot ? 7 : throw new ArgumentOutOfRangeException(nameof(id));

    /// <summary>
    /// Records are a type byte, a name string and a typed value; only the two sandbox strings are
    /// decoded, and their value spans are remembered for WithFields.
    /// </summary>
    sealed class Settings
    {
        public byte[] Bytes { get; }
        public string Code { get; }
        public string Preset { get; }
        public int Percent => Values[Index(Loot, 7)];
        public bool NoDrop => Index(Drop, 1) == 0 && Index(Loss, 0) == 0;
        readonly Dictionary<int, int> options;
        public int? Explicit(int id) => options.TryGetValue(id, out var value) ? value : null;
        public int Index(int id, int fallback) => Explicit(id) ?? fallback;

        public Settings(byte[] bytes)
        {
            Bytes = bytes;
            using var stream = new MemoryStream(bytes, false); using var r = new BinaryReader(stream, Utf8);
            var fields = new HashSet<string>(StringComparer.Ordinal); string? code = null, preset = null;
            while (stream.Position < stream.Length)
            {
                // Names must be 1 to 256 characters and unique, so each sandbox field is found
                // once.
                var type = r.ReadByte(); var name = ReadString(r); if (name.Length is 0 or > 256 || !fields.Add(name)) throw new InvalidDataException("Invalid or duplicate world setting.");
                // Offset marks where the value starts, after the name, so a replacement keeps the
                // type byte and name.
                var offset = (int)stream.Position;
                switch (type)
                {
                    case 1: case 6: r.ReadInt32(); break;
                    case 3: if (r.ReadByte() > 1) throw new InvalidDataException("Invalid boolean world setting."); break;
                    case 2: case 7:
                        var value = ReadString(r);
                        if (name is "SandboxCode" or "SandboxPreset")
                        {
                            if (type != 2) throw new InvalidDataException("Wrong sandbox field type.");
                            // The value is Base64 of UTF-8 text; bad Base64 throws
                            // FormatException.
                            var text = Utf8.GetString(Convert.FromBase64String(value));
                            if (name == "SandboxCode") code = text; else preset = text;
                            strings.Add((name, offset, (int)stream.Position));
                        }
                        break;
                    default: throw new InvalidDataException("Unsupported world settings record type.");
                }
            }
            if (code is null || string.IsNullOrWhiteSpace(preset)) throw new InvalidDataException("This world has no supported sandbox preset.");
            Code = code; Preset = preset; options = Decode(code);
        }
        readonly List<(string Name, int Offset, int End)> strings = [];
        /// <summary>
        /// Each string has a 16-bit UTF-16 length then a 7-bit-encoded UTF-8 byte count; both must
        /// agree with the decoded text.
        /// </summary>
        static string ReadString(BinaryReader r) { var utf16 = r.ReadInt16(); var utf8 = r.Read7BitEncodedInt(); if (utf16 < 0 || utf8 < 0 || utf8 > short.MaxValue * 3 || utf8 > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Invalid world settings string length."); var value = Utf8.GetString(r.ReadBytes(utf8)); if (value.Length != utf16) throw new InvalidDataException("Mismatched world settings string lengths."); return value; }

        static Dictionary<int, int> Decode(string code)
        {
            // Codes are 'A' followed by three-letter groups of capitals, at most 676 groups (2029
            // characters), one per possible two-letter id.
            if (code.Length > 2029 || code.Length == 0 || code[0] != 'A' || (code.Length - 1) % 3 != 0 || !code.All(c => c >= 'A' && c <= 'Z')) throw new InvalidDataException("Unsupported sandbox code version or structure.");
            var result = new Dictionary<int, int>();
            for (var i = 1; i < code.Length; i += 3)
            {
                // The first two letters are a base-26 id and the third the index; "DAH" gives id
                // 3*26+0 = 78 with index 7, or 100 percent loot.
                var id = (code[i] - 'A') * 26 + code[i + 1] - 'A'; var value = code[i + 2] - 'A';
                // Duplicate ids and out-of-range indexes for the four known options are rejected.
                if (!result.TryAdd(id, value) || (id == Loot && value >= Values.Length) || (id == Drop && value > 6) || (id == Loss && value > 5) || (id == DeathPenalty && value > 3)) throw new InvalidDataException("Invalid sandbox option index.");
            }
            return result;
        }

        public string WithOptions(Dictionary<int, int?> updates)
        {
            var result = new System.Text.StringBuilder("A"); var remaining = new Dictionary<int, int?>(updates);
            for (var i = 1; i < Code.Length; i += 3)
            {
                var id = (Code[i] - 'A') * 26 + Code[i + 1] - 'A';
                // Groups without an update are copied verbatim; updated groups keep their id
                // letters and get a new index, or vanish when the update is null.
                if (!remaining.Remove(id, out var value)) result.Append(Code, i, 3);
                else if (value is not null) result.Append(Code, i, 2).Append((char)('A' + value.Value));
            }
            // Updates for ids the code lacked are appended at the end.
            foreach (var pair in remaining)
                if (pair.Value is not null)
                    result.Append((char)('A' + pair.Key / 26)).Append((char)('A' + pair.Key % 26)).Append((char)('A' + pair.Value.Value));
            return result.ToString();
        }

        /// <summary>
        /// Compares decoded options regardless of group order, so reordered codes still match.
        /// </summary>
        public bool Equivalent(string code) => options.OrderBy(p => p.Key).SequenceEqual(Decode(code).OrderBy(p => p.Key));

        public byte[] WithFields(string code, string preset)
        {
            using var output = new MemoryStream();
            using (var writer = new BinaryWriter(output, Utf8, true))
            {
                var copied = 0;
                foreach (var replacement in strings)
                {
                    writer.Write(Bytes, copied, replacement.Offset - copied);
                    var text = Convert.ToBase64String(Utf8.GetBytes(replacement.Name == "SandboxCode" ? code : preset));
                    // Base64 is ASCII, so its character count equals the byte count BinaryWriter
                    // prefixes; checked throws if the text outgrows a short.
                    writer.Write(checked((short)text.Length)); writer.Write(text); copied = replacement.End;
                }
                // Bytes after the last replaced value are copied unchanged.
                writer.Write(Bytes, copied, Bytes.Length - copied);
            }
            return output.ToArray();
        }
    }
}
