/*
 * Manages a one-line Lua script in a numbered game mod folder that sets a barn capacity. Enabling
 * and disabling are done by renaming the script to or from a ".disabled" suffix. Find lists
 * qualifying mod folders and Read reports the current state. Set refuses to run while the game
 * process is up, works under the lock from VrisingPreset.Lock, and rereads the state afterwards.
 * Inspect accepts only files whose bytes equal what Render would produce, so a hand-edited script
 * raises an error instead of being overwritten.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace BellaRo;

/// <summary>BellaRo-owned Forest Village Lua capacity, which Forest Village itself does not expose.</summary>
internal static class ForestVillageBarn
{
    internal const string FileName = "BellaRo.BarnCapacity.lua";
    internal const int Minimum = 1000;
    internal const int Maximum = 15000;
    internal const int Default = 15000;

    /// <summary>
    /// Render emits this prefix followed by the number and "\n", for example "...capacity =
    /// 15000\n".
    /// </summary>
    private const string Prefix = "-- BellaRo / Forest Village / Barn capacity v1\nfv.core.Barn.config.capacity = ";
    /// <summary>
    /// No BOM is emitted, and invalid UTF-8 throws, so Inspect also rejects undecodable files.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static string[] Find(string? game)
    {
        if (game is null || !File.Exists(Path.Combine(game, "ForestVillage.exe"))) return [];
        string mods = Path.Combine(game, "mods");
        if (!Directory.Exists(mods)) return [];
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // Only the direct subfolders of mods that pass IsAuthorFolder are returned, in
        // case-insensitive order.
        return Directory.EnumerateDirectories(mods, "*", options)
           .Where(IsAuthorFolder).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static bool IsAuthorFolder(string path)
    {
        if (!Path.IsPathFullyQualified(path)) return false;
        var folder = new DirectoryInfo(path);
        // The folder must sit directly under a folder named mods whose parent holds the game
        // executable. Its name must be a nonzero decimal number, and it must contain the three
        // marker files. For example, mods\12345 qualifies, but mods\0 and mods\abc do not.
        if (!folder.Exists || folder.Parent?.Parent is not { } game
           || !folder.Parent.Name.Equals("mods", StringComparison.OrdinalIgnoreCase)
           || !ulong.TryParse(folder.Name, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id == 0
           || !File.Exists(Path.Combine(game.FullName, "ForestVillage.exe"))
           || !File.Exists(Path.Combine(path, "icon.png"))
           || !File.Exists(Path.Combine(path, "version.txt"))
           || !File.Exists(Path.Combine(path, "localization.csv"))) return false;
        // The mod folder, mods and the game folder must all be free of reparse points.
        return new[] { folder, folder.Parent, game }
           .All(directory => (directory.Attributes & FileAttributes.ReparsePoint) == 0);
    }

    internal static State Read(string path)
    {
        if (!IsAuthorFolder(path))
            throw new InvalidDataException("Choose the numbered mod folder created by Forest Village under its mods directory.");
        string active = Path.Combine(path, FileName), disabled = active + ".disabled";
        // If both names exist, the state is ambiguous, so nothing is chosen.
        if (File.Exists(active) && File.Exists(disabled))
            throw new IOException("The active and disabled scripts both exist. The mod folder was preserved.");
        // With neither file present, the mod reports disabled with Default capacity.
        if (!File.Exists(active) && !File.Exists(disabled)) return new(false, Default);
        string file = File.Exists(active) ? active : disabled;
        // Enabled reflects which name exists. Inspect throws if the content was edited.
        return new(file == active, Inspect(file).Value);
    }

    internal static State Set(string folder, bool enabled, int capacity)
    {
        if (!IsAuthorFolder(folder)) throw new InvalidDataException("Select your Forest Village mod folder.");
        // The range is enforced only when enabling; the capacity is ignored when disabling.
        if (enabled && capacity is < Minimum or > Maximum)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Enter 1,000 to 15,000 units.");
        Process[] running = Process.GetProcessesByName("ForestVillage");
        // The processes are only counted, so each handle is released immediately.
        foreach (Process process in running) process.Dispose();
        if (running.Length != 0) throw new IOException("Close Forest Village before changing this mod.");
        string active = Path.Combine(folder, FileName), disabled = active + ".disabled";
        using FileStream guard = VrisingPreset.Lock(active);
        // Both names are passed to RecoverPending, and Read runs only after both calls.
        VrisingPreset.RecoverPending(active);
        VrisingPreset.RecoverPending(disabled);
        State current = Read(folder);
        string source = current.Enabled ? active : disabled;
        // With no script present, enabling writes a new active file, while disabling leaves the
        // folder untouched.
        if (!File.Exists(source)) { if (enabled) VrisingPreset.WriteNew(active, Render(capacity)); return Read(folder); }
        byte[] sourceBytes = Inspect(source).Bytes;
        // Content is rewritten only when enabling with a different capacity, so a disabled script
        // keeps its stored value. ReplaceIfUnchanged receives the bytes Inspect just read.
        if (enabled && current.Capacity != capacity)
        {
            byte[] replacement = Render(capacity);
            VrisingPreset.ReplaceIfUnchanged(source, sourceBytes, replacement);
            sourceBytes = replacement;
        }
        // After the rename, the target must still hold the expected bytes. If it does not, the
        // file is moved back when the original name is free, and the method throws.
        if (current.Enabled != enabled)
        {
            string target = enabled ? active : disabled;
            File.Move(source, target);
            if (!File.ReadAllBytes(target).SequenceEqual(sourceBytes))
            {
                if (!File.Exists(source)) File.Move(target, source);
                throw new IOException("The Lua file changed during the update. Review the mod folder.");
            }
        }
        return Read(folder);
    }

    private static (int Value, byte[] Bytes) Inspect(string path)
    {
        var file = new FileInfo(path);
        // The size and reparse checks run before any bytes are read.
        if (file.Length > 256 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The Lua script was edited outside BellaRo.");
        byte[] bytes = File.ReadAllBytes(path);
        string text = Utf8.GetString(bytes);
        // The round-trip comparison with Render rejects non-canonical text. For example, "015000"
        // parses as 15000 but renders differently, and a CRLF ending leaves "\r" in the number so
        // parsing fails.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || !text.EndsWith('\n')
           || !int.TryParse(text.AsSpan(Prefix.Length, text.Length - Prefix.Length - 1),
              NumberStyles.None, CultureInfo.InvariantCulture, out int capacity)
           || capacity is < Minimum or > Maximum || !bytes.AsSpan().SequenceEqual(Render(capacity)))
            throw new IOException("The Lua script was edited outside BellaRo. Your changes were preserved.");
        return (capacity, bytes);
    }

    private static byte[] Render(int capacity)
       => Utf8.GetBytes(Prefix + capacity.ToString(CultureInfo.InvariantCulture) + "\n");

    /// <summary>Observed Barn state.</summary>
    /// <param name="Enabled">Whether the active script was found.</param>
    /// <param name="Capacity">Parsed item capacity, or <see cref="Default"/> when no script exists.</param>
    internal sealed record State(bool Enabled, int Capacity);
}
