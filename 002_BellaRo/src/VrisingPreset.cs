using System.IO;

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
}
