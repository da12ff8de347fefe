/*
 * Reads and toggles two custom rules in a Stranded Deep solo save, difficulty and wildlife, and
 * can put each back to the value it held before its first edit. Find lists slot files, and Check
 * accepts only a current SlotN/data.json or a legacy digit-named file. Read and Set both go
 * through Load, which validates the save's shape and records where each rule's string token sits
 * in the raw bytes, and through Record, which reads that rule's sidecar receipt. Set needs the
 * Version hash from an earlier Read and splices only the rule's token, so the other bytes are left
 * as they were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaRo;
internal static class StrandedDeepSettings
{
    internal sealed record Option(string Key, string Label, string Applied);
    internal sealed record Setting(string Value, bool On, bool Conflict);
    internal sealed record Slot(string Path, string Title, string Version, IReadOnlyDictionary<string, Setting> Settings);
    /// <summary>
    /// Start and Size are byte offsets into the whole file, including any BOM; Original is the raw
    /// JSON token with its quotes, and Value is the unescaped string.
    /// </summary>
    private sealed record Token(int Start, int Size, string Original, string Value);
    private sealed record Document(byte[] Bytes, string Seed, Dictionary<string, Token> Fields);
    /// <summary>
    /// Original is the token from before the first edit, After the token written last, and Before
    /// the token that After replaced, kept only while a write is in progress.
    /// </summary>
    private sealed record Receipt(string Seed, string Key, string Original, string After, string? Before, bool On, bool WasOn);
    internal static readonly Option[] Options =
    [
        new("Difficulty", "Creative difficulty", "Creative"),
        new("Wildlife", "Passive wildlife", "Passive")
    ];
    /// <summary>
    /// Lists the four slot files Slot0 to Slot3 under the user's LocalLow game folder.
    /// </summary>
    internal static string[] Find()
    {
        string games = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Beam Team Games", "Stranded Deep", "Data");
        var result = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            string path = Path.Combine(games, "Slot" + i, "data.json");
            // A slot also counts when only its pending copy exists.
            if (File.Exists(path) || File.Exists(path + ".bellaro.pending")) result.Add(path);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Returns the full path, or throws unless the file sits in a recognised save layout with no
    /// reparse point on the file, its folder or that folder's parent.
    /// </summary>
    private static string Check(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Choose a Stranded Deep solo save.");
        var file = new FileInfo(path);
        var slot = file.Directory;
        if (slot?.Parent is null) throw new InvalidDataException("Select data.json in a local save slot.");
        // Current layout: Data/SlotN/data.json with N from 0 to 3, under a folder named Stranded
        // Deep.
        bool current = slot.Name.Length == 5 && slot.Name.StartsWith("Slot", StringComparison.OrdinalIgnoreCase)
            && slot.Name[4] is >= '0' and <= '3' && file.Name.Equals("data.json", StringComparison.OrdinalIgnoreCase)
            && slot.Parent.Name.Equals("Data", StringComparison.OrdinalIgnoreCase) && slot.Parent.Parent?.Name.Equals("Stranded Deep", StringComparison.OrdinalIgnoreCase) == true;
        // Legacy layout: a 17-digit folder holding a file of the same name plus .json, under
        // Experimental or Data, with a Stranded Deep segment somewhere in the path.
        bool legacy = slot.Name.Length == 17 && slot.Name.All(char.IsAsciiDigit) && file.Name == slot.Name + ".json"
            && (slot.Parent.Name.Equals("Experimental", StringComparison.OrdinalIgnoreCase) || slot.Parent.Name.Equals("Data", StringComparison.OrdinalIgnoreCase))
            && slot.FullName.Split(Path.DirectorySeparatorChar).Contains("Stranded Deep", StringComparer.OrdinalIgnoreCase);
        if ((!current && !legacy) || new FileSystemInfo[] { file, slot, slot.Parent }.Any(x => x.Exists && (x.Attributes & FileAttributes.ReparsePoint) != 0))
            throw new InvalidDataException("Choose the single-player data.json under Stranded Deep/Data/Slot0–Slot3, or a matching legacy solo file.");
        return file.FullName;
    }
    internal static Slot Read(string path)
    {
        path = Check(path);
        var doc = Load(path);
        var settings = new Dictionary<string, Setting>();
        foreach (var option in Options)
        {
            var field = doc.Fields[option.Key];
            var receipt = Record(path, option, out _);
            // A receipt conflicts when it belongs to another world seed or when the current token
            // matches neither the value it wrote nor the value it replaced.
            bool conflict = receipt is not null && (doc.Seed != receipt.Seed || (field.Original != receipt.After && field.Original != receipt.Before));
            // A token still equal to Before means the write never reached the save, so the earlier
            // WasOn state holds.
            bool on = !conflict && receipt is not null && (field.Original == receipt.After ? receipt.On : receipt.WasOn);
            settings.Add(option.Key, new Setting(field.Value, on, conflict));
        }
        string name = new FileInfo(path).Directory!.Name;
        // Slot0 is shown as "Slot 1"; digit-named legacy folders never start with Slot.
        string title = name.StartsWith("Slot", StringComparison.OrdinalIgnoreCase) ? "Slot " + (name[4] - '0' + 1) : "Legacy solo save";
        // The hash of the exact bytes acts as a version that Set compares before writing.
        return new Slot(path, title, Convert.ToHexString(SHA256.HashData(doc.Bytes)), settings);
    }
    internal static Slot Set(Slot slot, Option option, bool on)
    {
        // Record equality compares values, so an equal Option built elsewhere also passes.
        if (!Options.Contains(option)) throw new ArgumentException("Unknown Stranded Deep rule.");
        // Editing is refused while any process with one of these names runs; handles are disposed
        // before the count is checked.
        foreach (var name in new[] { "Stranded_Deep", "Stranded_Deep_x64", "Stranded_Deep_x86", "Stranded Deep", "StrandedDeep" })
        {
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes) process.Dispose();
            if (processes.Length != 0) throw new IOException("Close Stranded Deep before editing a solo save.");
        }
        string path = Check(slot.Path);
        using var _lock = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        string sidecar = Sidecar(path, option);
        VrisingPreset.RecoverPending(sidecar);
        var doc = Load(path);
        // Any change to the save since the caller's Read makes the hashes differ.
        if (slot.Version != Convert.ToHexString(SHA256.HashData(doc.Bytes))) throw new IOException("The save changed. Refresh the slot and try again.");
        var field = doc.Fields[option.Key];
        var receipt = Record(path, option, out byte[]? oldBytes);
        if (receipt is not null && (doc.Seed != receipt.Seed || (field.Original != receipt.After && field.Original != receipt.Before)))
            throw new IOException("The game or another editor changed this rule. Its current value was preserved.");
        // With no receipt the rule was never applied, so turning it off has nothing to restore.
        if (receipt is null && !on) return Read(path);
        // Turning on writes the applied value as a quoted JSON string; turning off puts back the
        // receipt's raw Original token.
        string value = on ? JsonSerializer.Serialize(option.Applied) : receipt!.Original;
        bool? wasOn = receipt is null ? null : (field.Original == receipt.After ? receipt.On : receipt.WasOn);
        // Original is carried over from an older receipt, so repeated toggles still restore the
        // first value seen.
        var next = new Receipt(doc.Seed, option.Key, receipt?.Original ?? field.Original, value, field.Original, on, wasOn == true);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(next);
        // The receipt, Before included, is written before the save, so after an interruption the
        // save matches either Before or After and Read does not report a conflict.
        if (oldBytes is null) VrisingPreset.WriteNew(sidecar, bytes); else VrisingPreset.ReplaceIfUnchanged(sidecar, oldBytes, bytes);
        if (field.Original != value)
        {
            var change = Encoding.UTF8.GetBytes(value);
            // Example: a token "Normal" of 8 bytes at Start 100 replaced by "Creative" of 10 bytes
            // keeps bytes 0 to 99 and everything from 108 on, so the file grows by 2.
            byte[] payload = [.. doc.Bytes[..field.Start], .. change, .. doc.Bytes[(field.Start + field.Size)..]];
            VrisingPreset.ReplaceIfUnchanged(path, doc.Bytes, payload);
        }
        // Once the save holds After, Before is cleared; a rule turned off needs no receipt.
        if (on) VrisingPreset.ReplaceIfUnchanged(sidecar, bytes, JsonSerializer.SerializeToUtf8Bytes(next with { Before = null }));
        else File.Delete(sidecar);
        return Read(path);
    }
    private static string Sidecar(string path, Option o) => path + ".bellaro-" + o.Key + ".json";
    /// <summary>
    /// Returns null when neither the sidecar nor its pending copy exists; bytes gets the raw
    /// receipt so a later replacement can be checked against it.
    /// </summary>
    private static Receipt? Record(string path, Option option, out byte[]? bytes)
    {
        string name = Sidecar(path, option);
        if (!File.Exists(name)) name += ".bellaro.pending";
        bytes = File.Exists(name) ? ReadBytes(name, 4096) : null;
        if (bytes is null) return null;
        var receipt = JsonSerializer.Deserialize<Receipt>(bytes);
        // A valid seed is 64 characters, the length of Load's hex SHA-256, and each stored token
        // must be at most 128 characters and decode to a value Supported allows.
        if (receipt is null || receipt.Key != option.Key || receipt.Seed?.Length != 64 || new[] { receipt.Original, receipt.After, receipt.Before }.Any(v => v is not null && (v.Length > 128 || !Supported(option, JsonSerializer.Deserialize<string>(v)!)))) throw new InvalidDataException("The rule restore record could not be verified.");
        return receipt;
    }
    /// <summary>
    /// Throws when the file is missing, larger than limit bytes or a reparse point.
    /// </summary>
    private static byte[] ReadBytes(string path, int limit)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > limit || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The selected save file cannot be verified.");
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Difficulty allows Normal, Creative and Hard; any other key is checked against Normal,
    /// Passive and Removed.
    /// </summary>
    private static bool Supported(Option o, string value) => o.Key == "Difficulty"
        ? value is "Normal" or "Creative" or "Hard"
        : value is "Normal" or "Passive" or "Removed";
    /// <summary>
    /// Reads the save, or its pending copy, up to 128 MiB.
    /// </summary>
    private static Document Load(string path)
    {
        byte[] bytes = ReadBytes(File.Exists(path) ? path : path + ".bellaro.pending", 128 << 20);
        // TokenStartIndex later counts from after the BOM, so the offset is added back when
        // positions are recorded.
        int offset = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0;
        // Duplicate property names are rejected, so the first CustomSettings the reader reaches is
        // the only one.
        using var document = JsonDocument.Parse(bytes.AsMemory(offset), new JsonDocumentOptions { AllowDuplicateProperties = false, MaxDepth = 128 });
        var root = document.RootElement;
        // Only a save with exactly one entry in PlayerRegistry and a WorldSeed that fits in a long
        // is accepted.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Version", out var t) || t.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("Persistent", out var p) || p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("PlayerRegistry", out var r) || r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 1
            || !p.TryGetProperty("StrandedWorld", out var w) || w.ValueKind != JsonValueKind.Object
            || !w.TryGetProperty("WorldSeed", out var seedToken) || seedToken.ValueKind != JsonValueKind.Number || !seedToken.TryGetInt64(out long seed)
            || !root.TryGetProperty("CustomSettings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("This is not a recognized single-survivor Stranded Deep save.");
        var fields = new Dictionary<string, Token>();
        var reader = new Utf8JsonReader(bytes.AsSpan(offset), new JsonReaderOptions { MaxDepth = 128 });
        // Depth 1 means a property directly on the root object.
        while (reader.Read()) if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals("CustomSettings"))
        {
            reader.Read();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string key = reader.GetString()!;
                reader.Read();
                var option = Options.FirstOrDefault(x => x.Key == key);
                // Skip moves past a nested object or array of an unrelated setting.
                if (option is null) { reader.Skip(); continue; }
                if (reader.TokenType != JsonTokenType.String || !Supported(option, reader.GetString()!))
                    throw new InvalidDataException("Unsupported saved value for " + key + ".");
                // BytesConsumed ends just after the string token, so size covers both quotes and
                // any escapes.
                int start = offset + checked((int)reader.TokenStartIndex), size = checked((int)(reader.BytesConsumed - reader.TokenStartIndex));
                fields.Add(key, new Token(start, size, Encoding.UTF8.GetString(bytes, start, size), reader.GetString()!));
            }
            break;
        }
        // Both rules must be present, and only once each, for any edit to go ahead.
        if (fields.Count != Options.Length) throw new InvalidDataException("The save lacks a supported rules block.");
        // The seed is hashed as its invariant decimal text, which ties receipts to this world.
        return new Document(bytes, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed.ToString(System.Globalization.CultureInfo.InvariantCulture)))), fields);
    }
}
