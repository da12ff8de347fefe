/*
 * Reads and edits Digbound save files in the local save folder by patching bytes at offsets found
 * by searching for property names. Parse and ParseInventory locate each stat and inventory entry,
 * check the surrounding layout, and return the byte offset of every value alongside the value
 * itself. The edit methods (Set, SetItem, AddGemSet, ClearMine, CollectAll) follow the same order:
 * check that the path is in the save list, check that the game is closed, and add the player block
 * to a fresh save. They then patch a copy of the bytes and parse it again. A verified backup goes
 * into BellaRoBackups, and a temporary file replaces the save only after it reads back byte for
 * byte.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace BellaRo;

/// <summary>Digbound player stats persisted in Unreal's uncompressed GVAS/SAV format.</summary>
internal static partial class DigboundSave
{
    /// <summary>
    /// Key is the exact property name searched for in the save; Label is never read in this class.
    /// </summary>
    internal sealed record Field(string Key, string Label);

    /// <summary>
    /// Values is keyed by Field.Key and Items by inventory item name. Fresh is true only when the
    /// save has no PlayerStats block yet, and then every value is zero and Items is empty.
    /// </summary>
    internal sealed record Slot(
        string Path,
        IReadOnlyDictionary<string, double> Values,
        IReadOnlyDictionary<string, double> Items,
        bool Fresh = false);

    /// <summary>
    /// Set rejects any key not listed here. Read of a fresh save creates one zero entry for each
    /// field.
    /// </summary>
    internal static readonly Field[] Fields =
    [
        new("DigRadius", "Dig radius"),
        new("DigInterval", "Dig speed"),
        new("DigStrength", "Dig strength"),
        new("InventorySize", "Inventory size"),
        new("ProcessingSpeed", "Processing time"),
        new("CartSpeed", "Minecart speed"),
        new("Money", "Money"),
        new("LampCount", "Lamps available")
    ];

    /// <summary>
    /// Returns an empty array when %LocalAppData%\DigboundGame\Saved\SaveGames is missing. Only
    /// top-level Game_Save_*.sav files count, sorted by path.
    /// </summary>
    internal static string[] Find()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "DigboundGame", "Saved", "SaveGames");
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "Game_Save_*.sav", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToArray() : [];
    }

    internal static Slot Read(string path)
    {
        // Read and every editor accept only paths that resolve to a file in Find's list.
        ValidatePath(path);
        var data = File.ReadAllBytes(path);
        // A save without "PlayerStats\0" is treated as fresh. It is checked for the general GVAS
        // shape and reported with all stats at zero, with no parsing of offsets.
        if (data.AsSpan().IndexOf("PlayerStats\0"u8) < 0)
        {
            ValidateFresh(data);
            return new(path, Fields.ToDictionary(field => field.Key, _ => 0d), new Dictionary<string, double>(), true);
        }

        var values = Parse(data).ToDictionary(x => x.Key, x => x.Value.Value);
        var items = ParseInventory(data).ToDictionary(x => x.Key, x => x.Value.Value);
        return new(path, values, items);
    }

    /// <summary>
    /// Changes one stat by overwriting its 8-byte double in place, so the file length and every
    /// other byte stay the same.
    /// </summary>
    internal static Slot Set(string path, string key, double value)
    {
        ValidatePath(path);
        // Either process name counts as running; the save is not touched while the game could
        // overwrite it.
        if (Process.GetProcessesByName(ExeName).Length != 0 || Process.GetProcessesByName("DigboundGame").Length != 0)
            throw new InvalidOperationException("Close Digbound before editing its save.");
        if (!Fields.Any(x => x.Key == key)) throw new ArgumentException("Unknown Digbound field.", nameof(key));
        // Money is capped at one billion, LampCount at MaxLampCount, and every upgrade,
        // InventorySize included, at MaxUpgrade, which is below the 1000 that Parse accepts for
        // InventorySize.
        var maximum = key switch
        {
            "Money" => 1000000000,
            "LampCount" => MaxLampCount,
            _ => MaxUpgrade
        };
        // NaN, infinities, negatives and fractions are rejected, so 2.5 fails while 3 passes for
        // an upgrade.
        if (!double.IsFinite(value) || value < 0 || value > maximum || value != Math.Truncate(value))
            throw new ArgumentOutOfRangeException(nameof(value), $"Enter a whole number from 0 to {maximum:N0}.");
        // A fresh save gets its player block inserted and committed first, so the file is read
        // again afterwards rather than reused.
        EnsureInitialized(path);
        var bytes = File.ReadAllBytes(path);
        var offsets = Parse(bytes);
        var offset = offsets[key].Offset;
        // Setting the current value changes no file and only re-reads the save.
        if (offsets[key].Value == value) return Read(path);
        var original = (byte[])bytes.Clone();
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(offset, 8), BitConverter.DoubleToInt64Bits(value));
        var verified = Parse(bytes);
        // The patched bytes must parse to the new value and match the original everywhere except
        // the 8 written bytes.
        if (verified[key].Value != value || bytes.Length != original.Length ||
            !bytes.AsSpan(0, offset).SequenceEqual(original.AsSpan(0, offset)) ||
            !bytes.AsSpan(offset + 8).SequenceEqual(original.AsSpan(offset + 8)))
            throw new InvalidDataException("Digbound save validation failed. No save was changed.");
        var folder = Path.GetDirectoryName(path)!;
        var backups = Path.Combine(folder, "BellaRoBackups");
        Directory.CreateDirectory(backups);
        // The millisecond timestamp keeps backups from the same second apart; the backup is read
        // back and compared before the save is touched.
        var backup = Path.Combine(backups, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".sav");
        File.WriteAllBytes(backup, original);
        if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(original))
            throw new IOException("Backup verification failed. No save was changed.");
        // The temporary file sits beside the save, so the final move stays in one folder. The
        // finally block removes it whenever the move did not happen.
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + ".bellaro.tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            var readback = File.ReadAllBytes(temporary);
            if (!readback.AsSpan().SequenceEqual(bytes) || Parse(readback)[key].Value != value)
                throw new IOException("Written save verification failed. The original is unchanged.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return Read(path);
    }

    /// <summary>
    /// Changes the count of one inventory item already present in the save. The item is overwritten
    /// in place, and items that do not exist yet cannot be added here.
    /// </summary>
    internal static Slot SetItem(string path, string item, double value)
    {
        ValidatePath(path);
        if (Process.GetProcessesByName(ExeName).Length != 0 || Process.GetProcessesByName("DigboundGame").Length != 0)
            throw new InvalidOperationException("Close Digbound before editing its save.");
        EnsureInitialized(path);
        var bytes = File.ReadAllBytes(path);
        // Capacity bounds both the single value and the total of all item counts.
        var capacity = InventoryCapacity(bytes);
        if (!double.IsFinite(value) || value < 0 || value > capacity || value != Math.Truncate(value))
            throw new ArgumentOutOfRangeException(nameof(value), $"Enter a whole item count from 0 to {capacity:N0}.");
        var items = ParseInventory(bytes);
        if (!items.TryGetValue(item, out var entry))
            throw new InvalidOperationException("That item is not recorded in this save yet. Refresh after finding it in-game.");
        // The new total is the other items plus the requested value. For example, with capacity
        // 60, other items at 55 and a request of 6, the total of 61 is refused.
        if (items.Where(x => x.Key != item).Sum(x => x.Value.Value) + value > capacity)
            throw new InvalidOperationException($"The total inventory amount cannot exceed {capacity:N0}.");
        if (entry.Value == value) return Read(path);
        var original = (byte[])bytes.Clone();
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(entry.Offset, 8), BitConverter.DoubleToInt64Bits(value));
        var verified = ParseInventory(bytes);
        if (verified[item].Value != value || bytes.Length != original.Length ||
            !bytes.AsSpan(0, entry.Offset).SequenceEqual(original.AsSpan(0, entry.Offset)) ||
            !bytes.AsSpan(entry.Offset + 8).SequenceEqual(original.AsSpan(entry.Offset + 8)))
            throw new InvalidDataException("Digbound inventory validation failed. No save was changed.");
        var folder = Path.GetDirectoryName(path)!;
        var backups = Path.Combine(folder, "BellaRoBackups");
        Directory.CreateDirectory(backups);
        var backup = Path.Combine(backups, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".sav");
        File.WriteAllBytes(backup, original);
        if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(original))
            throw new IOException("Backup verification failed. No save was changed.");
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + ".bellaro.tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            var readback = File.ReadAllBytes(temporary);
            if (!readback.AsSpan().SequenceEqual(bytes) || ParseInventory(readback)[item].Value != value)
                throw new IOException("Written save verification failed. The original is unchanged.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return Read(path);
    }

    /// <summary>
    /// Makes sure Esmerald, Ruby and Diamond each have a count of at least 1. Missing gems are
    /// appended as new map entries, and gems already present with a count below 1 are raised to 1.
    /// </summary>
    internal static Slot AddGemSet(string path)
    {
        ValidatePath(path);
        if (Process.GetProcessesByName(ExeName).Length != 0 || Process.GetProcessesByName("DigboundGame").Length != 0)
            throw new InvalidOperationException("Close Digbound before editing its save.");
        EnsureInitialized(path);
        var bytes = File.ReadAllBytes(path);
        var items = ParseInventory(bytes, out var sizeOffset, out var countOffset, out var endOffset);
        string[] gems = ["Esmerald", "Ruby", "Diamond"];
        // Missing gems must be inserted, which changes the file length; toSet also counts present
        // gems below 1, since each one needed adds one unit to the total.
        var missing = gems.Where(x => !items.ContainsKey(x)).ToArray();
        var toSet = gems.Count(x => !items.TryGetValue(x, out var item) || item.Value < 1);
        var capacity = InventoryCapacity(bytes);
        // With capacity 60, a total of 58 and two gems to set, 60 is allowed; a third gem would be
        // refused.
        if (items.Values.Sum(x => x.Value) + toSet > capacity)
            throw new InvalidOperationException($"Free inventory space for the gem set first. The total cannot exceed {capacity:N0}.");
        if (toSet == 0) return Read(path);
        using var insertion = new MemoryStream();
        Span<byte> number = stackalloc byte[4];
        Span<byte> amount = stackalloc byte[8];
        // Each new entry is an int32 byte length, the NUL-terminated UTF-8 name and a double of 1.
        // "Ruby" takes 4 + 5 + 8 = 17 bytes.
        foreach (var gem in missing)
        {
            var name = System.Text.Encoding.UTF8.GetBytes(gem + "\0");
            BinaryPrimitives.WriteInt32LittleEndian(number, name.Length);
            insertion.Write(number);
            insertion.Write(name);
            BinaryPrimitives.WriteInt64LittleEndian(amount, BitConverter.DoubleToInt64Bits(1));
            insertion.Write(amount);
        }
        var inserted = insertion.ToArray();
        var edited = new byte[bytes.Length + inserted.Length];
        // The new entries go at endOffset, right after the last existing entry and before the next
        // property. Every later byte shifts by the inserted length.
        bytes.AsSpan(0, endOffset).CopyTo(edited);
        inserted.CopyTo(edited, endOffset);
        bytes.AsSpan(endOffset).CopyTo(edited.AsSpan(endOffset + inserted.Length));
        // The map's declared size grows by the inserted length and its entry count by the number
        // of missing gems. Without both changes ParseInventory rejects the boundaries.
        BinaryPrimitives.WriteInt32LittleEndian(edited.AsSpan(sizeOffset, 4),
                                                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(sizeOffset, 4)) + inserted.Length);
        BinaryPrimitives.WriteInt32LittleEndian(edited.AsSpan(countOffset, 4), items.Count + missing.Length);
        // Present gems are patched at their original offsets, which are still valid because they
        // lie before endOffset.
        foreach (var gem in gems.Where(items.ContainsKey))
            if (!(items[gem].Value >= 1))
                BinaryPrimitives.WriteInt64LittleEndian(edited.AsSpan(items[gem].Offset, 8), BitConverter.DoubleToInt64Bits(1));
        var verified = ParseInventory(edited);
        // The tail after the insertion must equal the original tail, and the total must still fit
        // the capacity.
        if (gems.Any(x => !verified.TryGetValue(x, out var item) || item.Value < 1) ||
            verified.Values.Sum(x => x.Value) > capacity ||
            !edited.AsSpan(endOffset + inserted.Length).SequenceEqual(bytes.AsSpan(endOffset)))
            throw new InvalidDataException("Gem set validation failed. No save was changed.");
        var folder = Path.GetDirectoryName(path)!;
        var backups = Path.Combine(folder, "BellaRoBackups");
        Directory.CreateDirectory(backups);
        var backup = Path.Combine(backups, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".sav");
        // The backup holds the unedited bytes, since the edited array has a different length.
        File.WriteAllBytes(backup, bytes);
        if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(bytes))
            throw new IOException("Backup verification failed. No save was changed.");
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + ".bellaro.tmp");
        try
        {
            File.WriteAllBytes(temporary, edited);
            if (!File.ReadAllBytes(temporary).AsSpan().SequenceEqual(edited) || gems.Any(x => ParseInventory(edited)[x].Value < 1))
                throw new IOException("Written save verification failed. The original is unchanged.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return Read(path);
    }

    /// <summary>
    /// Both paths are made absolute and compared without regard to case, so relative paths and
    /// different letter case still match.
    /// </summary>
    private static void ValidatePath(string path)
    {
        if (!Find().Any(x => string.Equals(Path.GetFullPath(x), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Choose a Digbound save from the local save list.");
    }

    /// <summary>
    /// Finds the six upgrade levels and the Money and LampCount doubles, returning each value with
    /// the offset of its 8 bytes. Any layout surprise throws instead of guessing.
    /// </summary>
    private static Dictionary<string, (int Offset, double Value)> Parse(byte[] bytes)
    {
        // Files under 4096 bytes or without the "GVAS" magic are refused.
        if (bytes.Length < 4096 || !bytes.AsSpan(0, 4).SequenceEqual("GVAS"u8))
            throw new InvalidDataException("This is not a supported Digbound save.");
        var result = new Dictionary<string, (int, double)>(StringComparer.Ordinal);
        var upgrades = new[] { "DigRadius", "DigInterval", "InventorySize", "DigStrength", "ProcessingSpeed", "CartSpeed" };
        var previous = -1;
        // Upgrade entries must follow in this fixed order with no gaps. Each is an int32 length,
        // the name with NUL, then a double, and the next entry's length prefix starts right after
        // that double.
        for (var index = 0; index < upgrades.Length; index++)
        {
            var pattern = System.Text.Encoding.ASCII.GetBytes(upgrades[index] + "\0");
            var offset = Unique(bytes, pattern);
            // The prefix must equal the name length including NUL; "DigRadius\0" is 10 bytes, so
            // the int32 before it must read 10.
            if (offset < 4 || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset - 4, 4)) != pattern.Length)
                throw new InvalidDataException("Digbound upgrade map layout changed.");
            if (index > 0 && offset - 4 != previous) throw new InvalidDataException("Digbound upgrade map fields are not contiguous.");
            var value = offset + pattern.Length;
            if (value + 8 > bytes.Length) throw new InvalidDataException("Digbound upgrade value is truncated.");
            var level = BitConverter.ToDouble(bytes, value);
            if (!double.IsFinite(level) || level < 0 || level > (upgrades[index] == "InventorySize" ? 1000 : MaxUpgrade) || level != Math.Truncate(level))
                throw new InvalidDataException("Digbound upgrade level is outside the expected range.");
            result.Add(upgrades[index], (value, level));
            // previous is where the next key's length prefix has to begin.
            previous = value + 8;
        }
        var doubleType = System.Text.Encoding.ASCII.GetBytes("DoubleProperty\0");
        // Money and LampCount are standalone properties. After the name come the length 15,
        // "DoubleProperty\0", nine fixed bytes and then the double. For "Money\0" at offset o, the
        // value sits at o + 6 + 4 + 15 + 9 = o + 34.
        foreach (var field in new[] { ("Money", 1000000000d), ("LampCount", MaxLampCount) })
        {
            var pattern = System.Text.Encoding.ASCII.GetBytes(field.Item1 + "\0");
            var offset = Unique(bytes, pattern);
            var typeOffset = offset + pattern.Length;
            var header = typeOffset + 4;
            var size = header + doubleType.Length;
            var value = size + 9;
            if (offset < 4 || value + 8 > bytes.Length || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset - 4, 4)) != pattern.Length ||
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(typeOffset, 4)) != doubleType.Length ||
                !bytes.AsSpan(header, doubleType.Length).SequenceEqual(doubleType) ||
                !bytes.AsSpan(size, 9).SequenceEqual(new byte[] { 0, 0, 0, 0, 8, 0, 0, 0, 0 }))
                throw new InvalidDataException("Digbound " + field.Item1 + " property layout changed.");
            var amount = BitConverter.ToDouble(bytes, value);
            if (!double.IsFinite(amount) || amount < 0 || amount > field.Item2 || amount != Math.Truncate(amount))
                throw new InvalidDataException("Digbound " + field.Item1 + " is outside the expected range.");
            result.Add(field.Item1, (value, amount));
        }
        return result;
    }

    /// <summary>
    /// Convenience overload for callers that only need the entries.
    /// </summary>
    private static Dictionary<string, (int Offset, double Value)> ParseInventory(byte[] bytes) =>
        ParseInventory(bytes, out _, out _, out _);

    /// <summary>
    /// Walks the PlayerInventory map and returns each item name with the offset and value of its
    /// count. The out offsets let AddGemSet patch the size and count fields and insert new entries
    /// at the end.
    /// </summary>
    private static Dictionary<string, (int Offset, double Value)> ParseInventory(
        byte[] bytes, out int sizeOffset, out int countOffset, out int endOffset)
    {
        var offset = Unique(bytes, "PlayerInventory\0"u8.ToArray());
        // "PlayerInventory\0" is 16 bytes, so its length prefix must read 16.
        if (offset < 4 || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset - 4, 4)) != 16)
            throw new InvalidDataException("Digbound inventory layout changed.");
        var cursor = offset + 16;
        // ReadInt and ReadString advance the shared cursor and throw on truncation. Strings must
        // be 1 to 256 bytes including a trailing NUL.
        int ReadInt()
        {
            if (cursor + 4 > bytes.Length) throw new InvalidDataException("Digbound inventory is truncated.");
            var value = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(cursor, 4));
            cursor += 4;
            return value;
        }
        string ReadString()
        {
            var length = ReadInt();
            if (length < 1 || length > 256 || cursor + length > bytes.Length || bytes[cursor + length - 1] != 0)
                throw new InvalidDataException("Digbound item name is invalid.");
            var value = System.Text.Encoding.UTF8.GetString(bytes, cursor, length - 1);
            cursor += length;
            return value;
        }
        void ReadName(string expected)
        {
            if (ReadString() != expected) throw new InvalidDataException("Digbound inventory map type changed.");
        }

        ReadName("MapProperty");
        // The header is checked field by field: map type, key type and value type, each followed
        // by the integer this layout expects.
        if (ReadInt() != 2) throw new InvalidDataException("Digbound inventory map header changed.");
        ReadName("NameProperty");
        if (ReadInt() != 0) throw new InvalidDataException("Digbound inventory key header changed.");
        ReadName("DoubleProperty");
        if (ReadInt() != 0) throw new InvalidDataException("Digbound inventory value header changed.");
        // sizeOffset marks the declared size. It is followed by a zero int32 and a zero byte, and
        // then by the entry count at countOffset, nine bytes later.
        sizeOffset = cursor;
        var declaredSize = ReadInt();
        if (declaredSize < 8 || ReadInt() != 0 || cursor >= bytes.Length || bytes[cursor++] != 0)
            throw new InvalidDataException("Digbound inventory map data changed.");
        countOffset = cursor;
        var count = ReadInt();
        if (count < 0 || count > 1000) throw new InvalidDataException("Digbound item count is invalid.");
        var result = new Dictionary<string, (int, double)>(StringComparer.Ordinal);
        for (var index = 0; index < count; index++)
        {
            var name = ReadString();
            if (string.IsNullOrWhiteSpace(name) || cursor + 8 > bytes.Length)
                throw new InvalidDataException("Digbound inventory entry is truncated.");
            var amountOffset = cursor;
            var amount = BitConverter.ToDouble(bytes, cursor);
            cursor += 8;
            // Counts may be fractional but must be finite and between 0 and one billion; a
            // duplicate name is an error.
            if (!double.IsFinite(amount) || amount < 0 || amount > 1000000000 || !result.TryAdd(name, (amountOffset, amount)))
                throw new InvalidDataException("Digbound inventory entry is invalid.");
        }
        // The map must end exactly at the length prefix of the next property, which is Missions
        // when the save has one and Money otherwise.
        var missions = bytes.AsSpan().IndexOf("Missions\0"u8);
        var next = missions >= 0 ? Unique(bytes, "Missions\0"u8.ToArray()) : Unique(bytes, "Money\0"u8.ToArray());
        // The declared size equals the bytes from countOffset to the end plus 4. An empty map ends
        // at countOffset + 4, so it must declare 8, the minimum allowed.
        if (cursor != next - 4 || declaredSize != cursor - sizeOffset - 5)
            throw new InvalidDataException("Digbound inventory boundaries changed.");
        endOffset = cursor;
        return result;
    }

    /// <summary>
    /// Returns the only offset of the pattern. Throws when it is absent or occurs again anywhere
    /// after the first match.
    /// </summary>
    private static int Unique(byte[] bytes, byte[] pattern)
    {
        var offset = bytes.AsSpan().IndexOf(pattern);
        if (offset < 0 || bytes.AsSpan(offset + pattern.Length).IndexOf(pattern) >= 0)
            throw new InvalidDataException("Digbound save field is missing or ambiguous.");
        return offset;
    }

    /// <summary>
    /// The bytes are not read; the capacity is 10000 when DigboundRuntime.Expanded is set and 60
    /// otherwise.
    /// </summary>
    internal static int InventoryCapacity(byte[] bytes) => DigboundRuntime.Expanded ? 10000 : 60;

    private const string ExeName = "DigboundGame-Win64-Shipping";
    private const int MaxLampCount = 100000;
    private const int MaxUpgrade = 5;

    private static void RequireClosed(string path)
    {
        ValidatePath(path);
        if (Process.GetProcessesByName(ExeName).Length != 0 || Process.GetProcessesByName("DigboundGame").Length != 0)
            throw new InvalidOperationException("Close Digbound before editing its save.");
    }

    /// <summary>
    /// A fresh save must still have the GVAS magic, at least 4096 bytes, a DigVolumes name with
    /// room for its length prefix, and terrain density data.
    /// </summary>
    private static void ValidateFresh(byte[] bytes)
    {
        if (bytes.Length < 4096 || !bytes.AsSpan(0, 4).SequenceEqual("GVAS"u8) ||
            bytes.AsSpan().IndexOf("DigVolumes\0"u8) < 4 || bytes.AsSpan().IndexOf("savedDensityField\0"u8) < 0)
            throw new InvalidDataException("This is not a supported Digbound save.");
    }

    /// <summary>
    /// Adds the player block that a fresh save lacks, by copying the embedded template in front of
    /// the DigVolumes property. Saves that already contain PlayerStats are left alone.
    /// </summary>
    private static void EnsureInitialized(string path)
    {
        var original = File.ReadAllBytes(path);
        if (original.AsSpan().IndexOf("PlayerStats\0"u8) >= 0) return;
        ValidateFresh(original);
        var volumes = Unique(original, "DigVolumes\0"u8.ToArray()) - 4;
        // The insertion point must lie between 2000 and 4000 bytes and come after PlayerRotation;
        // any other layout is refused.
        if (volumes < 2000 || volumes > 4000 || original.AsSpan(0, volumes).IndexOf("PlayerRotation\0"u8) < 0)
            throw new InvalidDataException("This fresh Digbound save has an unknown layout.");
        using var stream = typeof(DigboundSave).Assembly.GetManifestResourceStream("BellaRo.DigboundInitialPlayer")
                     ?? throw new InvalidDataException("The initial Digbound player template is unavailable.");
        using var template = new MemoryStream();
        stream.CopyTo(template);
        var player = template.ToArray();
        // The template must be exactly 591 bytes, and the result must parse with every stat at
        // zero and four inventory entries.
        if (player.Length != 591) throw new InvalidDataException("The Digbound player template changed.");
        var edited = new byte[original.Length + player.Length];
        original.AsSpan(0, volumes).CopyTo(edited);
        player.CopyTo(edited, volumes);
        original.AsSpan(volumes).CopyTo(edited.AsSpan(volumes + player.Length));
        if (Parse(edited).Values.Any(value => value.Value != 0) || ParseInventory(edited).Count != 4)
            throw new InvalidDataException("Digbound player initialization failed validation.");
        Commit(path, original, edited);
    }

    /// <summary>
    /// Writes edited over the save only after a backup of original has been verified. Identical
    /// arrays change nothing and create no backup.
    /// </summary>
    private static void Commit(string path, byte[] original, byte[] edited)
    {
        if (original.AsSpan().SequenceEqual(edited)) return;
        var folder = Path.GetDirectoryName(path)!;
        var backups = Path.Combine(folder, "BellaRoBackups");
        Directory.CreateDirectory(backups);
        var backup = Path.Combine(backups, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".sav");
        File.WriteAllBytes(backup, original);
        if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(original))
            throw new IOException("Backup verification failed. The save was not changed.");
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + ".bellaro.tmp");
        try
        {
            File.WriteAllBytes(temporary, edited);
            // The temporary copy is compared byte for byte before the move replaces the save.
            if (!File.ReadAllBytes(temporary).AsSpan().SequenceEqual(edited))
                throw new IOException("Edited save verification failed. The original is unchanged.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Raises terrain density toward an embedded cleared-mine template. A value is written only
    /// where the template is higher, so cells that are already higher stay as they are.
    /// </summary>
    internal static Slot ClearMine(string path)
    {
        RequireClosed(path);
        var original = File.ReadAllBytes(path);
        var edited = (byte[])original.Clone();
        // The save must hold exactly nine density chunks, matching the template's count.
        var density = ParseDensity(edited);
        using var source = typeof(DigboundSave).Assembly.GetManifestResourceStream("BellaRo.DigboundClearedDensity")
                           ?? throw new InvalidDataException("The cleared mine template is unavailable.");
        using var decompressed = new BrotliStream(source, CompressionMode.Decompress);
        using var reader = new BinaryReader(decompressed, System.Text.Encoding.ASCII);
        // The Brotli-compressed template starts with "DBCT" and a chunk count of 9. Each chunk
        // then has a 32-byte ASCII name, an int32 count and that many floats.
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DBCT" || reader.ReadInt32() != 9 || density.Count != 9)
            throw new InvalidDataException("Digbound terrain template changed.");
        var changed = 0;
        for (var chunk = 0; chunk < 9; chunk++)
        {
            var name = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(32));
            var count = reader.ReadInt32();
            // Chunks are matched by name, and their float counts must agree exactly.
            if (!density.TryGetValue(name, out var section) || section.Count != count)
                throw new InvalidDataException("This save's terrain does not match the known Digbound mine.");
            for (var i = 0; i < count; i++)
            {
                var target = reader.ReadSingle();
                var observed = BinaryPrimitives.ReadSingleLittleEndian(edited.AsSpan(section.Offset + i * 4, 4));
                // Both template and save values must lie between 0 and 1.
                if (!float.IsFinite(target) || target < 0 || target > 1 || !float.IsFinite(observed) || observed < 0 || observed > 1)
                    throw new InvalidDataException("Digbound terrain values changed.");
                if (target <= observed) continue;
                BinaryPrimitives.WriteSingleLittleEndian(edited.AsSpan(section.Offset + i * 4, 4), target);
                changed++;
            }
        }
        // Bytes left over in the template, or no value raised, leave the file untouched and only
        // re-read the save.
        if (reader.Read() != -1 || changed == 0) return Read(path);
        if (ParseDensity(edited).Count != 9) throw new InvalidDataException("Edited terrain failed validation.");
        Commit(path, original, edited);
        return Read(path);
    }

    /// <summary>
    /// Maps each terrain chunk's 32-character hex name to the offset and count of its float array.
    /// It scans every "savedDensityField\0" from the end of the previous array onward.
    /// </summary>
    private static Dictionary<string, (int Offset, int Count)> ParseDensity(byte[] bytes)
    {
        var result = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        ReadOnlySpan<byte> pattern = "savedDensityField\0"u8;
        for (var start = 0; start < bytes.Length;)
        {
            var match = bytes.AsSpan(start).IndexOf(pattern);
            if (match < 0) break;
            var offset = start + match;
            // The name is read 37 bytes before the match, which is the 32 name bytes, a NUL and
            // the 4-byte length prefix.
            if (offset < 37 || offset + pattern.Length + 50 >= bytes.Length ||
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset - 4, 4)) != pattern.Length)
                throw new InvalidDataException("Digbound terrain header changed.");
            var name = System.Text.Encoding.ASCII.GetString(bytes, offset - 37, 32);
            if (name.Length != 32 || name.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Digbound terrain chunk changed.");
            var cursor = offset + pattern.Length;
            int ReadInt()
            {
                if (cursor + 4 > bytes.Length) throw new InvalidDataException("Digbound terrain is truncated.");
                var value = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(cursor, 4));
                cursor += 4;
                return value;
            }
            void ReadName(string expected)
            {
                var length = ReadInt();
                if (length != expected.Length + 1 || cursor + length > bytes.Length ||
                    !bytes.AsSpan(cursor, length).SequenceEqual(System.Text.Encoding.ASCII.GetBytes(expected + "\0")))
                    throw new InvalidDataException("Digbound terrain type changed.");
                cursor += length;
            }
            // The skipped 4-byte fields and the single byte are not checked; only the type names,
            // the payload size and the count are.
            ReadName("ArrayProperty");
            cursor += 4;
            ReadName("FloatProperty");
            cursor += 4;
            var payload = ReadInt();
            cursor++;
            var count = ReadInt();
            // The payload is the count field plus four bytes per float, so a count of 1000 needs a
            // payload of 4004. Counts range from 1 to 524288, and chunk names must be unique.
            if (count < 1 || count > 32768 * 16 || payload != count * 4 + 4 || cursor + count * 4L > bytes.Length ||
                !result.TryAdd(name, (cursor, count)))
                throw new InvalidDataException("Digbound terrain section changed.");
            start = cursor + count * 4;
        }
        return result;
    }

    /// <summary>
    /// Checks up front that the gems fit, writes them with AddGemSet, then goes on to
    /// MarkCollectibles. That step always throws, so CollectAll ends with its message even after
    /// the gems are saved.
    /// </summary>
    internal static Slot CollectAll(string path)
    {
        RequireClosed(path);
        EnsureInitialized(path);
        var bytes = File.ReadAllBytes(path);
        string[] gems = ["Esmerald", "Ruby", "Diamond"];
        var items = ParseInventory(bytes);
        // Counts the same gems AddGemSet will set, so this check gives a clearer message before
        // AddGemSet repeats it.
        var newSlots = gems.Count(gem => !items.TryGetValue(gem, out var item) || item.Value < 1);
        if (items.Values.Sum(item => item.Value) + newSlots > InventoryCapacity(bytes))
            throw new InvalidOperationException("Inventory is full. Expand inventory first or free three slots.");
        AddGemSet(path);
        return MarkCollectibles(path);
    }

    /// <summary>
    /// The skulls-and-door-keys step of CollectAll: a save without a Missions block gets the player
    /// template's one in front of Money. A save that already has one is left as it is. Nothing in
    /// this repository names the skull and door key entries, so the marking then refuses with a
    /// message the panel shows.
    /// </summary>
    private static Slot MarkCollectibles(string path)
    {
        EnsureMissions(path);
        throw new InvalidOperationException("Added the gem set, but BellaRo cannot mark Digbound's skulls and door keys yet.");
    }

    /// <summary>
    /// Copies the template's Missions block into a save that lacks one, placing it in front of
    /// Money's length prefix.
    /// </summary>
    private static void EnsureMissions(string path)
    {
        var original = File.ReadAllBytes(path);
        if (original.AsSpan().IndexOf("Missions\0"u8) >= 0) return;
        var money = Unique(original, "Money\0"u8.ToArray()) - 4;
        if (money < 0 || ParseInventory(original).Count > 1000) throw new InvalidDataException("Digbound mission insertion point changed.");
        using var stream = typeof(DigboundSave).Assembly.GetManifestResourceStream("BellaRo.DigboundInitialPlayer")
                     ?? throw new InvalidDataException("The Digbound player template is unavailable.");
        using var template = new MemoryStream();
        stream.CopyTo(template);
        var player = template.ToArray();
        // The block runs from the Missions length prefix up to the Money length prefix and must be
        // 87 bytes.
        var missions = Unique(player, "Missions\0"u8.ToArray()) - 4;
        var playerMoney = Unique(player, "Money\0"u8.ToArray()) - 4;
        if (missions < 0 || playerMoney <= missions || playerMoney - missions != 87)
            throw new InvalidDataException("The Digbound mission template changed.");
        var updated = new byte[original.Length + playerMoney - missions];
        original.AsSpan(0, money).CopyTo(updated);
        player.AsSpan(missions, playerMoney - missions).CopyTo(updated.AsSpan(money));
        original.AsSpan(money).CopyTo(updated.AsSpan(money + playerMoney - missions));
        // The inventory must now end right before the new Missions prefix, so this parse rejects a
        // wrong insertion point before Commit.
        ParseInventory(updated);
        Commit(path, original, updated);
    }
}
