using System.IO;

namespace BellaRo;

/// <summary>
/// Finds the settings files of the world presets: V Rising private worlds in the user's saves,
/// Enshrouded and Palworld dedicated servers inside or beside the installed game folders.
/// </summary>
internal static class WorldPresetDiscovery
{
    static readonly string PalworldServer = Path.Combine("Pal", "Saved", "Config", "WindowsServer");

    /// <summary>
    /// Missing folders give an empty array. saves is V Rising's folder in the user's LocalLow unless
    /// given.
    /// </summary>
    internal static string[] Find(uint id, IEnumerable<string?> installFolders, string? saves = null)
    {
        if (id == ManagedWorldPreset.VRising)
        {
            saves ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Stunlock Studios", "VRising");
            return Directory.Exists(saves) ? Directory.GetFiles(saves, "ServerGameSettings.json", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }) : [];
        }
        var relative = id == ManagedWorldPreset.Palworld ? Path.Combine(PalworldServer, "PalWorldSettings.ini") : WorldPresetExport.ExpectedFile(id);
        // A dedicated server is its own install, so the folders beside each game folder count too.
        return [.. installFolders.OfType<string>().Where(Directory.Exists).Select(Path.GetFullPath)
            .SelectMany(folder => Path.GetDirectoryName(folder) is { } parent ? Directory.GetDirectories(parent) : [folder])
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(folder => Path.Combine(folder, relative)).Where(File.Exists)];
    }

    /// <summary>
    /// A world by its save folder, a server by its install folder (above Pal/Saved/Config/WindowsServer
    /// for Palworld).
    /// </summary>
    internal static string DisplayName(uint id, string path)
    {
        var folder = Path.GetDirectoryName(path) ?? path;
        if (id == ManagedWorldPreset.Palworld && folder.EndsWith(PalworldServer, StringComparison.OrdinalIgnoreCase)) folder = folder[..^PalworldServer.Length].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.GetFileName(folder) is { Length: > 0 } name ? name : path;
    }
}
