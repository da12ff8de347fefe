using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace BellaRo;

/// <summary>
/// The shared safe-write toolkit: an exclusive lock beside a file, an interrupted swap settled on
/// the next edit, a compare-and-swap replace and a create-only write. Every failure is an
/// IOException, UnauthorizedAccessException or InvalidDataException.
/// </summary>
internal static class VrisingPreset
{
    /// <summary>
    /// Holds an exclusive, self-deleting lock file beside the path; the path itself is never
    /// opened, so callers may read, move and delete it while the lock is held. A second holder
    /// fails with IOException until this one is disposed.
    /// </summary>
    internal static FileStream Lock(string path)
        => new(path + ".bellaro.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);

    /// <summary>
    /// The pending copy holds the old content moved aside during a swap. Without the file it is
    /// moved back; with the file the swap had finished, so it is deleted.
    /// </summary>
    internal static void RecoverPending(string path)
    {
        var pending = path + ".bellaro.pending";
        if (!File.Exists(pending)) return;
        if (File.Exists(path)) File.Delete(pending);
        else File.Move(pending, path);
    }

    /// <summary>
    /// Replaces the file only while it still holds the expected bytes. A file changed elsewhere is
    /// moved back untouched and refused.
    /// </summary>
    internal static void ReplaceIfUnchanged(string path, byte[] expected, byte[] replacement)
    {
        var pending = path + ".bellaro.pending";
        var temporary = WriteTemporary(path, replacement);
        try
        {
            File.Move(path, pending);
            if (!File.ReadAllBytes(pending).AsSpan().SequenceEqual(expected))
            {
                File.Move(pending, path);
                throw new IOException("The file changed outside BellaRo. Refresh it and try again.");
            }
            File.Move(temporary, path);
            File.Delete(pending);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Creates a file that must not exist yet; a crash never leaves it half written.</summary>
    internal static void WriteNew(string path, byte[] bytes)
    {
        if (File.Exists(path)) throw new IOException("The file already exists: " + path);
        var temporary = WriteTemporary(path, bytes);
        try { File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static string WriteTemporary(string path, byte[] bytes)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
        return temporary;
    }

    const string Gathering = "MaterialYieldModifier_Global", Crafting = "CraftRateModifier";

    /// <summary>
    /// Reads a private world's flat settings object: strict UTF-8 with or without a BOM; duplicate
    /// keys or another root are refused.
    /// </summary>
    internal static JsonObject Parse(byte[] bytes)
    {
        int bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? 3 : 0;
        return JsonNode.Parse(new UTF8Encoding(false, true).GetString(bytes, bom, bytes.Length - bom), null, new() { AllowDuplicateProperties = false }) as JsonObject
            ?? throw new InvalidDataException("ServerGameSettings.json does not hold a settings object.");
    }

    /// <summary>Writes the settings indented, with a BOM only when the template had one.</summary>
    internal static byte[] Encode(JsonObject json, byte[] template)
    {
        var body = Encoding.UTF8.GetBytes(json.ToJsonString(new() { WriteIndented = true }));
        return template.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? [.. Encoding.UTF8.Preamble, .. body] : body;
    }

    /// <summary>Puts back the source's value, or removes the key when the source had none.</summary>
    internal static void RestoreRate(JsonObject target, JsonObject source, string key)
    {
        if (source.TryGetPropertyValue(key, out var value)) target[key] = value?.DeepClone();
        else target.Remove(key);
    }

    /// <summary>The settings with both rates set; it throws for a file that is no settings object.</summary>
    internal static byte[] WithRates(byte[] settings, double gathering, double crafting)
    {
        var json = Parse(settings);
        json[Gathering] = gathering;
        json[Crafting] = crafting;
        return Encode(json, settings);
    }

    /// <summary>
    /// Both rates at 2 are the values of the older fixed preset "2× gathering and crafting", which
    /// kept a full backup beside the file.
    /// </summary>
    internal static bool HasLegacyRates(byte[] settings)
    {
        var json = Parse(settings);
        return new[] { Gathering, Crafting }.All(key => json[key] is JsonValue value && value.TryGetValue(out double rate) && rate == 2);
    }

    /// <summary>
    /// Puts the older preset's full backup back over the file and deletes it. The caller holds the
    /// lock and has recovered any pending swap.
    /// </summary>
    internal static void RestoreLocked(string path)
    {
        var backup = path + ".bellaro.bak";
        ReplaceIfUnchanged(path, File.ReadAllBytes(path), File.ReadAllBytes(backup));
        File.Delete(backup);
    }

    /// <summary>
    /// A private world's ServerGameSettings.json as a full path. It may be missing while a pending
    /// copy stands in for it.
    /// </summary>
    internal static string ValidatePath(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Path.GetFileName(path).Equals("ServerGameSettings.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose the ServerGameSettings.json file in your private world's save folder.");
        return Path.GetFullPath(path);
    }
}
