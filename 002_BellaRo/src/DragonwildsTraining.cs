/*
 * Finds Dragonwilds character JSON files and reads or sets one experience bonus that is added to a
 * fixed set of skills. Update parses a save twice: JsonDocument checks version 80 and the
 * character id, and Utf8JsonReader records the byte position and length of each skill's Xp number.
 * The new file splices fresh digits in at those positions, leaving every other byte untouched, and
 * is reparsed to confirm that only the intended values moved. The applied amount and skill list
 * live in a sidecar grant file, and a pending journal of before and after hashes settles an
 * interrupted run on the next call.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaRo;

// Reversible experience-grant workflow for Dragonwilds characters. Exact-byte edits,
// journaled and verified, applied to the skills that already have experience.
internal static class DragonwildsTraining
{
    /// <summary>
    /// Upper bound for a requested bonus and for any stored grant amount.
    /// </summary>
    internal const int MaxBonus = 25_000;

    /// <summary>
    /// Returns an empty array when the folder is absent; only top-level files are listed, skipping
    /// reparse points and inaccessible entries, sorted case-insensitively.
    /// </summary>
    internal static string[] Find()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RSDragonwilds", "Saved", "SaveCharacters");
        if (!Directory.Exists(root)) return [];
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return Directory.EnumerateFiles(root, "*.json", options).Order(StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Read writes no new experience, but it still runs journal recovery, which can commit or
    /// delete sidecar files.
    /// </summary>
    public static State Read(string path) => Update(path, null);
    public static State Set(string path, int bonus) => Update(path, bonus);

    private static State Update(string path, int? desired)
    {
        // Accepts only absolute .json paths whose parent folder is SaveCharacters, matching what
        // Find returns.
        if (!Path.IsPathFullyQualified(path) || !Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Directory.GetParent(path)?.Name, "SaveCharacters", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a local Dragonwilds character in SaveCharacters.");
        // A null desired value matches neither relational pattern, so reads pass this check.
        if (desired is < 0 or > MaxBonus) throw new ArgumentOutOfRangeException(nameof(desired));
        if (desired is not null)
        {
            // Process checks apply only to writes; each handle is disposed before the count is
            // tested.
            foreach (var name in new[] { "RSDragonwilds", "RSDragonwilds-Win64-Shipping" })
            {
                var running = System.Diagnostics.Process.GetProcessesByName(name);
                foreach (var process in running) process.Dispose();
                if (running.Length > 0) throw new IOException("Save and close Dragonwilds before changing character experience.");
            }
        }

        // The lock is held until the method returns, so recovery, reading and writing all happen
        // under it.
        using var guard = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        var info = new FileInfo(path);
        if (info.Length is <= 0 or > 16L * 1024 * 1024 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Unsupported Dragonwilds character file.");
        var bytes = File.ReadAllBytes(path);
        var character = Parse(bytes);
        var backup = path + ".bellaro-training";
        var journal = backup + ".pending";
        // If the save already hashes to After, the write landed and its grant is committed; if it
        // hashes to Before, the write never happened and the old grant stands; any other hash
        // throws and keeps both files.
        if (File.Exists(journal))
        {
            var previous = ReadRecord<Journal>(journal);
            var currentHash = Hash(bytes);
            if (currentHash == previous.After) Commit(backup, previous.Next);
            else if (currentHash != previous.Before) throw new IOException("This character changed during a previous edit. The backup and current file have been preserved.");
            File.Delete(journal);
        }

        var grant = File.Exists(backup) ? ReadRecord<Grant>(backup) : null;
        // A grant must name this character, hold 1 to MaxBonus, and list 1 to 256 distinct skills
        // that still exist.
        if (grant != null && (grant.Character != character.Id || !(grant.Amount is > 0 and <= MaxBonus)
                              || grant.Skills == null || grant.Skills.Length is 0 or > 256
                              || grant.Skills.Distinct().Count() != grant.Skills.Length
                              || grant.Skills.Any(id => !character.Skills.ContainsKey(id))))
            throw new InvalidDataException("This character's training record no longer matches its skills.");
        // With no grant, the bonus is 0 and the targets are the skills with Xp above 0; later
        // calls reuse the stored list, so removal subtracts from the same skills.
        var current = grant?.Amount ?? 0;
        var selected = grant?.Skills
                       ?? [.. character.Skills.Where(x => x.Value.Number > 0).Select(x => x.Key)];
        if (desired is null || desired == current) return new State(character.Name, current, selected.Length);
        if (selected.Length == 0) throw new InvalidDataException("Earn experience in at least one skill before applying a training bonus.");
        // Example: current 1000, desired 250 gives delta -750, so Xp 5000 becomes 4250, while Xp
        // 500 would reach -250 and throw; long arithmetic keeps the sum from overflowing.
        var delta = desired.Value - current;
        var changes = new List<(Experience Entry, int Value)>();
        foreach (var id in selected)
        {
            var old = character.Skills[id];
            var next = (long)old.Number + delta;
            if (next is < 0 or > int.MaxValue) throw new InvalidDataException("The current experience no longer supports that bonus adjustment.");
            changes.Add((old, (int)next));
        }

        using var output = new MemoryStream();
        var offset = 0;
        // Edits go in file order; for Xp "1200" at position 100, bytes 0 to 99 are copied, "1700"
        // is written, and copying resumes at 104.
        foreach (var (entry, next) in changes.OrderBy(e => e.Entry.Position))
        {
            output.Write(bytes.AsSpan(offset, entry.Position - offset));
            output.Write(Encoding.ASCII.GetBytes(next.ToString(CultureInfo.InvariantCulture)));
            offset = entry.Position + entry.Length;
        }
        output.Write(bytes.AsSpan(offset));
        var replacement = output.ToArray();
        var verified = Parse(replacement);
        // Every skill is compared, so unselected skills must come out unchanged.
        if (verified.Id != character.Id || character.Skills.Any(s => verified.Skills[s.Key].Number != s.Value.Number + (selected.Contains(s.Key) ? delta : 0)))
            throw new InvalidDataException("The training change did not verify.");
        // A zero bonus stores no grant, and Commit then deletes the grant file.
        var nextGrant = desired == 0 ? null : new Grant(character.Id, desired.Value, selected);
        var original = path + ".bellaro-training.original";
        // Only the first edit writes this copy, so it keeps the bytes from before any bonus.
        if (!File.Exists(original)) VrisingPreset.WriteNew(original, bytes);
        // The journal is written before the save is replaced and deleted only after the grant is
        // committed, so a stop between steps is resolved at the next call.
        VrisingPreset.WriteNew(journal, JsonSerializer.SerializeToUtf8Bytes(new Journal(Hash(bytes), Hash(replacement), nextGrant)));
        VrisingPreset.ReplaceIfUnchanged(path, bytes, replacement);
        Commit(backup, nextGrant);
        File.Delete(journal);
        return new State(character.Name, desired.Value, selected.Length);
    }

    /// <summary>
    /// Uppercase hex SHA-256, compared as strings against the journal.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static T ReadRecord<T>(string path) where T : class
    {
        // Records over 64 KiB are refused before reading, and a null result throws.
        if (new FileInfo(path).Length > 65_536) throw new InvalidDataException("Unexpected training record length.");
        return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Invalid training record.");
    }
    private static void Commit(string path, Grant? grant)
    {
        // A null grant removes the record; an existing record is replaced with its current bytes
        // passed as the expected content.
        if (grant is null) { File.Delete(path); return; }
        var value = JsonSerializer.SerializeToUtf8Bytes(grant);
        if (File.Exists(path)) VrisingPreset.ReplaceIfUnchanged(path, File.ReadAllBytes(path), value);
        else VrisingPreset.WriteNew(path, value);
    }

    private static Character Parse(byte[] bytes)
    {
        // A UTF-8 byte order mark is skipped, and the offset is added to each Xp position so
        // positions index the original array.
        var offset = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? 3 : 0;
        // Duplicate property names are rejected so this parse and the reader walk below cannot see
        // different values.
        using var doc = JsonDocument.Parse(bytes.AsMemory(offset), new JsonDocumentOptions { AllowDuplicateProperties = false });
        var root = doc.RootElement;
        // Both the root Version and GameProgress.Version must be 80.
        if (!root.TryGetProperty("Version", out var rootVersion) || !rootVersion.TryGetInt32(out var version) || version != 80
            || !root.TryGetProperty("meta_data", out var meta) || !meta.TryGetProperty("char_guid", out var id)
            || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString())
            || !root.TryGetProperty("GameProgress", out var progress)
            || !progress.TryGetProperty("Version", out var nestedVersion) || !nestedVersion.TryGetInt32(out var nested) || nested != version)
            throw new InvalidDataException("This training control supports Dragonwilds character save version 80.");
        var name = meta.TryGetProperty("char_name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        var reader = new Utf8JsonReader(bytes.AsSpan(offset));
        // Moves the reader onto the root StartObject that Enter expects.
        reader.Read();
        // The skill array must sit at GameProgress.Skills.Skills.
        if (!Enter(ref reader, "GameProgress") || !Enter(ref reader, "Skills") || !Enter(ref reader, "Skills") || reader.TokenType != JsonTokenType.StartArray)
            throw new InvalidDataException("This character has no supported skills table.");
        Dictionary<string, Experience> skills = new(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // The 256-entry cap matches the grant limit.
            if (reader.TokenType != JsonTokenType.StartObject || skills.Count >= 256) throw new InvalidDataException("Unrecognized skill entry.");
            string? skillId = null; Experience? experience = null;
            // After each name the value is read; Skip steps over nested containers, leaving the
            // reader at the value's end.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var prop = reader.GetString(); reader.Read();
                if (prop == "Id" && reader.TokenType == JsonTokenType.String) skillId = reader.GetString();
                // Position comes from TokenStartIndex plus the byte order mark offset, and Length
                // is the raw digit count, 4 for 1200; a negative or non-integer Xp leaves
                // experience null.
                if (prop == "Xp" && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var amount) && amount >= 0)
                    experience = new(amount, checked(offset + (int)reader.TokenStartIndex), reader.ValueSpan.Length);
                reader.Skip();
            }
            // An entry without an Id or a usable Xp, or one with a repeated Id, throws.
            if (string.IsNullOrWhiteSpace(skillId) || experience is null || !skills.TryAdd(skillId, experience))
                throw new InvalidDataException("An experience entry is missing or ambiguous.");
        }
        return new Character(id.GetString()!, name ?? "Character", skills);
    }
    /// <summary>
    /// Scans only the current object's properties, skipping other values; on a match the reader
    /// sits on that value's first token.
    /// </summary>
    private static bool Enter(ref Utf8JsonReader reader, string wanted)
    {
        if (reader.TokenType != JsonTokenType.StartObject) return false;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var match = reader.ValueTextEquals(wanted); reader.Read();
            if (match) return true; reader.Skip();
        }
        return false;
    }

    /// <summary>
    /// Name, current bonus and count of targeted skills, returned to callers.
    /// </summary>
    internal sealed record State(string Name, int Bonus, int Skills);
    private sealed record Grant(string Character, int Amount, string[] Skills);
    /// <summary>
    /// Before and After are save hashes; Next is the grant to commit once the save matches After.
    /// </summary>
    private sealed record Journal(string Before, string After, Grant? Next);
    /// <summary>
    /// Number is the Xp value; Position and Length locate its digits in the whole file.
    /// </summary>
    private sealed record Experience(int Number, int Position, int Length);
    private sealed record Character(string Id, string Name, Dictionary<string, Experience> Skills);
}
