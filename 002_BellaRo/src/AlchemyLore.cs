/*
 * Reads and edits lore and currency values in local save slots, keeping a per-slot backup and a
 * JSON journal so edits can later be switched off. Read and Set hash the save with SHA-256, then
 * decode it through Worker, which extracts an embedded codec executable into a temporary folder
 * and parses the six lines it prints. Currency offsets are found by scanning a bounded header
 * prefix for typed integer tags, and silver is patched in place. Set writes the journal before
 * replacing the save and finalizes it afterwards, and ReadState matches the save's current hash
 * against the journal's before and after hashes to decide which override state applies.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaRo;

internal static class AlchemyLore
{
    /// <summary>
    /// Returns matching slot files up to three directory levels below the root, newest write time
    /// first, or an empty array when the root does not exist.
    /// </summary>
    internal static string[] Find(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "AlchemyFactory", "Saved", "SaveGames");
        if (!Directory.Exists(root)) return [];
        // Reparse points are skipped and inaccessible entries ignored, so enumeration neither
        // follows links nor stops on a permission error.
        var options = new EnumerationOptions { IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = true,
            MaxRecursionDepth = 3 };
        return Directory.EnumerateFiles(root, "*.sav", options).Where(Slot)
            .OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
    }

    /// <summary>
    /// Accepts only "SaveGame" or "AutoSave" followed by one or more ASCII digits, so "SaveGame3"
    /// and "AutoSave01" pass while "SaveGame" and "SaveGameX" fail.
    /// </summary>
    private static bool Slot(string path)
    {
        if (!Path.GetExtension(path).Equals(".sav", StringComparison.OrdinalIgnoreCase)) return false;
        var stem = Path.GetFileNameWithoutExtension(path);
        // Both prefixes are eight characters long, so stem[8..] is the part after either prefix.
        var number = stem.StartsWith("SaveGame", StringComparison.OrdinalIgnoreCase) ? stem[8..]
            : stem.StartsWith("AutoSave", StringComparison.OrdinalIgnoreCase) ? stem[8..] : "";
        return number.Length > 0 && number.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Validates the path, hashes the bytes and decodes them, then attaches whatever override state
    /// the journal records for that exact hash.
    /// </summary>
    internal static World Read(string path)
    {
        path = Validate(path);
        var bytes = Bytes(path);
        var hash = Hash(bytes);
        using var work = new Worker();
        return new World(path, hash, work.Run(bytes), ReadState(path, hash));
    }

    /// <summary>
    /// Sets or clears one override, where a null value means switch it off and restore the
    /// original. It returns the unchanged world when there is nothing to do.
    /// </summary>
    internal static World Set(World old, int field, double? value)
    {
        // Casting to uint makes a negative index fail the same range check.
        if ((uint)field >= Rules.Length) throw new ArgumentException("Unknown lore setting.");
        if (field >= 4 && value is not null)
            throw new IOException("Currency edits are unavailable because the game did not apply header-only changes.");
        var rule = Rules[field];
        // Experience may be fractional, up to 9,007,199,254,740,991 (2^53 − 1, the largest integer
        // a double holds exactly). Every other field must be a whole number no larger than
        // int.MaxValue.
        if (value is { } requested && (!double.IsFinite(requested) || requested < 0d
            || (field != 1 && (requested > int.MaxValue || requested != Math.Truncate(requested)))
            || (field == 1 && requested > 9_007_199_254_740_991d)))
            throw new ArgumentException("Enter a nonnegative value within the displayed limit.");

        var path = Validate(old.Path);
        var folder = Folder(path);
        // The game check runs here and again just before writing, because the game may start while
        // the codec runs.
        EnsureOffline();
        Directory.CreateDirectory(folder);
        CheckFolder(folder);
        // Everything up to the return runs while the lock from VrisingPreset.Lock is held.
        using (VrisingPreset.Lock(Path.Combine(folder, "save")))
        {
            VrisingPreset.RecoverPending(path);
            var journalPath = Path.Combine(folder, "lore.json");
            VrisingPreset.RecoverPending(journalPath);
            var bytes = Bytes(path);
            var hash = Hash(bytes);
            var state = ReadState(path, hash);
            // The save changed since the caller read it. Switching off is still allowed against a
            // fresh decode, but setting a value is refused.
            if (hash != old.Hash)
            {
                if (value is not null) throw new IOException("The world changed. Refresh before editing it.");
                using var readWork = new Worker();
                old = new World(path, hash, readWork.Run(bytes), state);
            }
            var marks = state?.Marks.ToList() ?? [];
            var mark = marks.SingleOrDefault(m => m.Key == rule.Key);
            var current = old.Values[field];
            // A negative decoded value marks the control as unsupported for this save.
            if (current < 0d) throw new IOException("This save format does not support that lore control.");
            // A conflict means the saved value no longer equals what the earlier override wrote.
            var conflict = mark is not null && mark.Expected != current;
            if (conflict && value is not null)
                throw new IOException("The game changed this lore value. Switch off to keep its current progress.");
            // Nothing to do when the requested value is already in force under an existing mark,
            // or when switching off a value that has no mark.
            if (value == current && mark is not null || (value is null && mark is null)) return old;
            // The value changed since the override was written, so the mark is dropped without
            // touching the save. Changed = true keeps later switch-offs from restoring the backup
            // over that newer progress.
            if (conflict)
            {
                marks.Remove(mark!);
                var restored = marks.Count == 0 ? null : state! with { Changed = true, Marks = [.. marks] };
                if (restored is null) File.Delete(journalPath);
                else VrisingPreset.ReplaceIfUnchanged(journalPath, File.ReadAllBytes(journalPath),
                    JsonSerializer.SerializeToUtf8Bytes(new Journal(hash, restored, hash, restored)));
                return old with { Session = restored };
            }
            // An existing mark keeps the value from before the first override, so repeated edits
            // still switch back to the true original.
            var original = mark?.Original ?? current;
            var wanted = value ?? original;
            if (mark is not null) marks.Remove(mark);
            if (value is not null) marks.Add(new Mark(rule.Key, original, wanted));
            var backupName = state?.Backup ?? $"{Guid.NewGuid():N}.bak";
            // The backup name comes from the journal, so anything with directory parts is rejected
            // before it is combined with the folder.
            if (Path.GetFileName(backupName) != backupName) throw new InvalidDataException("Invalid lore backup reference.");
            var backupPath = Path.Combine(folder, backupName);
            var originalHash = state?.OriginalHash ?? hash;
            // A backup is written only when no session exists, so it always holds the save as it
            // was before the first override.
            if (state is null) VrisingPreset.WriteNew(backupPath, bytes);
            using var work = new Worker();
            double[] values;
            byte[] output;
            if (wanted == current)
            {
                output = bytes;
                values = old.Values;
            }
            else if (marks.Count == 0 && state?.Changed != true)
            {
                output = Bytes(backupPath);
                if (Hash(output) != originalHash) throw new IOException("Original backup verification failed.");
                values = work.Run(output);
            }
            else
            {
                // Re-encodes through the codec, or for silver through a direct header patch.
                // Either way the result is written to work.Output.
                values = work.Run(bytes, rule.Key, wanted);
                output = Bytes(work.Output);
            }
            // Each decoded field must equal the requested value for the edited field and its
            // previous value for every other field.
            for (var i = 0; i < Rules.Length; i++) if (values[i] != (i == field ? wanted : old.Values[i]))
                throw new InvalidDataException("Whole-save lore verification failed.");
            var changed = Hash(output);
            var session = marks.Count == 0 ? null : new State(backupName, originalHash, state?.Changed == true, [.. marks]);
            // The journal first records both the old state and hash and the new state and hash. An
            // interruption after the save is replaced can then still be resolved by ReadState from
            // whichever hash is on disk.
            var pending = JsonSerializer.SerializeToUtf8Bytes(new Journal(hash, state, changed, session));
            EnsureOffline();
            if (File.Exists(journalPath)) VrisingPreset.ReplaceIfUnchanged(journalPath, File.ReadAllBytes(journalPath), pending);
            else VrisingPreset.WriteNew(journalPath, pending);
            // The save is rewritten only when the bytes actually differ.
            if (!output.AsSpan().SequenceEqual(bytes)) VrisingPreset.ReplaceIfUnchanged(path, bytes, output);
            // Once the save is in place the journal collapses to the new state on both sides, or
            // is deleted when no overrides remain.
            if (session is null) File.Delete(journalPath);
            else VrisingPreset.ReplaceIfUnchanged(journalPath, pending, JsonSerializer.SerializeToUtf8Bytes(new Journal(changed, session, changed, session)));
            return new World(path, changed, values, session);
        }
    }

    internal sealed record Rule(string Key, string Label, string Detail, double Suggested);

    internal static readonly Rule[] Rules =
    [
        new("points", "Unspent lore points", "Points available to spend on skills", 100),
        new("experience", "Research experience", "Stored experience for the lore system", 10_000),
        new("refunds", "Skill refunds used", "Number of skill refunds recorded in this world", 0),
        new("level", "Lore level (test)", "Set the saved lore level. Gameplay behavior needs an in-game test.", 1),
        new("gold", "Copper coins (unavailable)", "The saved header count does not change coins in the loaded game. Existing BellaRo edits can be switched off.", 10_000),
        new("silver", "Silver coins (unavailable)", "The saved header count does not change coins in the loaded game. Existing BellaRo edits can be switched off.", 100),
        new("goldcoins", "Gold coins (unavailable)", "The saved header count does not change coins in the loaded game. Existing BellaRo edits can be switched off.", 10),
    ];
    internal sealed record Mark(string Key, double Original, double Expected);
    internal sealed record State(string Backup, string OriginalHash, bool Changed, Mark[] Marks);
    internal sealed record World(string Path, string Hash, double[] Values, State? Session)
    {
        /// <summary>
        /// Finds the override for one rule key in the current session, or returns null when there
        /// is no session or no mark for that key.
        /// </summary>
        internal Mark? Override(string key) => Session?.Marks.SingleOrDefault(m => m.Key == key);
    }

    private sealed record Journal(string BeforeHash, State? Before, string AfterHash, State? After);

    /// <summary>
    /// Chooses the state whose hash matches the save. If both journal hashes are equal but neither
    /// matches, the save changed outside an edit, so the state is kept and flagged Changed.
    /// </summary>
    private static State? ReadState(string path, string hash)
    {
        var folder = Folder(path);
        if (!Directory.Exists(folder)) return null;
        CheckFolder(folder);
        var journal = Path.Combine(folder, "lore.json");
        // Falls back to the ".bellaro.pending" sibling when the journal itself is absent.
        if (!File.Exists(journal)) journal += ".bellaro.pending";
        if (!File.Exists(journal)) return null;
        // The journal must not be a reparse point and is limited to 64 KiB.
        if (Linked(journal) || new FileInfo(journal).Length > 65_536)
            throw new InvalidDataException("Invalid lore override receipt.");
        var edit = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journal))
            ?? throw new InvalidDataException("Invalid lore override receipt.");
        if (edit.AfterHash == hash) return edit.After;
        if (edit.BeforeHash == hash) return edit.Before;
        if (edit.BeforeHash == edit.AfterHash && edit.After is not null) return edit.After with { Changed = true };
        throw new IOException("The save changed during a previous edit. Your current save and backup were preserved.");
    }

    /// <summary>
    /// Owns a temporary folder for the codec, its input and the changed save. Dispose deletes the
    /// folder recursively.
    /// </summary>
    private sealed class Worker : IDisposable
    {
        private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory("BellaRo-Alchemy-");
        internal string Output => Path.Combine(dir.FullName, "changed.sav");
        /// <summary>
        /// Returns seven values in Rules order. The codec's six output lines fill indices 0–4 and
        /// 6, and silver at index 5 is read straight from the header.
        /// </summary>
        internal double[] Run(byte[] bytes, string? key = null, double? value = null)
        {
            var offsets = CurrencyFields(bytes);
            var silver = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offsets[1], 4));
            // Silver is written directly into a cloned buffer, so the caller's array stays intact
            // for the later comparison with the original. The codec then only decodes that patched
            // copy.
            if (key == "silver")
            {
                if (value is not { } amount || amount < 0 || amount > int.MaxValue || amount != Math.Truncate(amount))
                    throw new ArgumentException("Use a nonnegative 32-bit whole number.");
                bytes = (byte[])bytes.Clone();
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offsets[1], 4), (int)amount);
                File.WriteAllBytes(Output, bytes);
                silver = (int)amount;
                key = null;
            }
            var codec = Path.Combine(dir.FullName, "alchemy-codec.exe");
            var input = Path.Combine(dir.FullName, "source.sav");
            using (var raw = typeof(AlchemyLore).Assembly.GetManifestResourceStream("BellaRo.AlchemyCodec") ?? throw new IOException("Alchemy save codec is missing."))
            using (var zip = new ZipArchive(raw)) (zip.GetEntry("alchemy-codec.exe") ?? throw new InvalidDataException("Invalid Alchemy codec.")).ExtractToFile(codec);
            File.WriteAllBytes(input, bytes);
            var start = new System.Diagnostics.ProcessStartInfo(codec)
                { WorkingDirectory = dir.FullName, UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(input);
            // With a key the codec gets an output path, a key and the value in round-trip format.
            // Without a key it only decodes.
            if (key is not null)
            {
                start.ArgumentList.Add(Output); start.ArgumentList.Add(key);
                start.ArgumentList.Add(value!.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("The Alchemy save codec could not start.");
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child process.
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            // After 180,000 ms (three minutes) the whole process tree is killed and the edit
            // fails.
            if (!process.WaitForExit(180_000)) { process.Kill(entireProcessTree: true); process.WaitForExit(); throw new IOException("The save took too long to verify. Its original was preserved."); }
            System.Threading.Tasks.Task.WaitAll(output, error);
            // Codec error text is shown only when it is 1 to 1,199 characters long.
            if (process.ExitCode != 0) { var text = error.Result.Trim(); throw new IOException(text is { Length: > 0 and < 1_200 } ? text : "The Alchemy codec rejected the save."); }
            var values = output.Result.Trim().Split('\n').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != 6 || values.Any(x => !double.IsFinite(x))) throw new InvalidDataException("Invalid lore record.");
            return [values[0], values[1], values[2], values[3], values[4], silver, values[5]];
        }
        /// <summary>
        /// Builds a length-prefixed ASCII string: a little-endian int32 of length plus one, the
        /// characters, then a zero byte. "None" becomes 9 bytes starting with 5.
        /// </summary>
        internal static byte[] FStr(string s) { var b = Encoding.ASCII.GetBytes(s); var r = new byte[b.Length + 5]; BinaryPrimitives.WriteInt32LittleEndian(r, b.Length + 1); b.CopyTo(r.AsSpan(4)); return r; }

        private static int[] CurrencyFields(byte[] source)
        {
            // The file must be at least 12 bytes long, carry the expected leading byte and "CHAF",
            // and have one of two three-byte markers at offset 9.
            if (source.Length < 12 || source[0] != 213 || !source.AsSpan(1).StartsWith("CHAF"u8)
                || (!source.AsSpan(9).StartsWith("OKG"u8) && !source.AsSpan(9).StartsWith("PKG"u8)))
                throw new InvalidDataException("Unrecognized CHAF save.");
            var none = FStr("None"); byte[] terminator = [.. none, .. none];
            // Account headers sit immediately after the package prefix. Scanning a deliberately bounded
            // prefix avoids confusing the duplicated player state later in the container with a header.
            var scanEnd = Math.Min(source.Length, 1_048_576);
            // The header ends at the first double "None" (18 bytes) after offset 12.
            var headerEnd = source.AsSpan(12, scanEnd - 12).IndexOf(terminator);
            if (headerEnd < 0) throw new InvalidDataException("Missing CHAF header terminator.");
            var end = 12 + headerEnd + terminator.Length;
            // Returns the offset of a field's int32 value. Its tag must occur exactly once inside
            // the header, and the value must fit before the header end and be nonnegative.
            int At(string name)
            {
                var tag = Tag(name); var found = source.AsSpan(12, end - 12).IndexOf(tag);
                if (found < 0) throw new InvalidDataException("Missing typed currency header field.");
                var offset = 12 + found + tag.Length;
                if (offset + 4 > end || source.AsSpan(offset, end - offset).IndexOf(tag) >= 0)
                    throw new InvalidDataException("Ambiguous currency header field.");
                if (BinaryPrimitives.ReadInt32LittleEndian(source.AsSpan(offset, 4)) < 0)
                    throw new InvalidDataException("Unsupported currency value.");
                return offset;
            }
            // The tag is the name, "IntProperty", four zero bytes, the int32 4 and a zero byte.
            // For "Gold" that is 9 + 16 + 9 = 34 bytes, and the length prefix keeps "Gold" from
            // matching inside "GoldSilver".
            byte[] Tag(string name) { var n = FStr(name); var t = FStr("IntProperty"); var r = new byte[n.Length + t.Length + 9]; n.CopyTo(r, 0); t.CopyTo(r, n.Length); BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(n.Length + t.Length + 4), 4); return r; }
            // A second terminator inside the scanned prefix would make the header end uncertain.
            if (source.AsSpan(end, scanEnd - end).IndexOf(terminator) >= 0)
                throw new InvalidDataException("Ambiguous CHAF header terminator.");
            return [At("Gold"), At("GoldSilver"), At("GoldGold")];
        }
        public void Dispose() { if (dir.Exists) dir.Delete(true); }
    }

    /// <summary>
    /// Backups and the journal live in "BellaRo Backups/&lt;slot name&gt;" beside the save, one
    /// folder per slot.
    /// </summary>
    private static string Folder(string path) => Path.Combine(Path.GetDirectoryName(path)!, "BellaRo Backups", Path.GetFileNameWithoutExtension(path));
    /// <summary>
    /// True when the path is a reparse point such as a symbolic link or junction.
    /// </summary>
    private static bool Linked(string p) => (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// Rejects a backup folder that is, or sits directly in, a reparse point.
    /// </summary>
    private static void CheckFolder(string p)
    { if (Linked(p) || Linked(Path.GetDirectoryName(p)!)) throw new IOException("Choose the original save directory."); }
    /// <summary>
    /// Normalizes to a full path and requires a slot file name, a save that is not a link if it
    /// exists, and a parent folder that is not a link.
    /// </summary>
    private static string Validate(string path)
    {
        path = Path.GetFullPath(path);
        if (!Slot(path) || File.Exists(path) && Linked(path) || Linked(Path.GetDirectoryName(path)!))
            throw new InvalidDataException("Choose a local Alchemy Factory save slot.");
        return path;
    }
    /// <summary>
    /// Reads the save, or its ".bellaro.pending" sibling when the save itself is absent. Files that
    /// are empty or larger than 256 MiB are refused.
    /// </summary>
    private static byte[] Bytes(string path)
    {
        if (!File.Exists(path)) path += ".bellaro.pending";
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Reparse points can make provenance look right while reading another filesystem object.
        if (Linked(path) || f.Length is <= 0 or > 268_435_456) throw new IOException("Unsupported game file size or location.");
        var bytes = new byte[f.Length]; f.ReadExactly(bytes); return bytes;
    }
    /// <summary>
    /// Uppercase hex SHA-256. Every comparison of saves and journal entries uses this form.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Fails if any listed game or server process is running, disposing each Process handle before
    /// deciding.
    /// </summary>
    private static void EnsureOffline()
    {
        foreach (var name in new[] { "AlchemyFactory", "AlchemyFactory-Win64-Shipping",
            "AlchemyFactoryServer", "AlchemyFactoryServer-Win64-Shipping" })
        {
            var found = System.Diagnostics.Process.GetProcessesByName(name);
            foreach (var process in found) process.Dispose();
            if (found.Length != 0) throw new IOException("Close Alchemy Factory before changing a world.");
        }
    }
}
