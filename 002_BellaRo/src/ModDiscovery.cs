/*
 * Scans a fully qualified game install for mod folders and INI configuration files, returning each
 * existing location once. Find checks fixed subfolders under the root and under up to 32 immediate
 * subfolders that hold both Content and Binaries. It reads the start of up to 32 INI files per
 * Config folder or root to find a section header, and looks for a Steam Workshop folder whose app
 * manifest names this install folder. Paths are rejected when they or any parent folder is a
 * reparse point. A file-system error stops the scan but keeps what was found so far.
 */
namespace BellaRo;

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Finds mod locations already present in a selected game install.
/// </summary>
static class ModDiscovery
{
    /// <summary>
    /// Skipping reparse points during enumeration means symbolic links and junctions are not
    /// followed, and IgnoreInaccessible stops access failures from throwing mid-enumeration.
    /// </summary>
    static readonly EnumerationOptions LocalEntries = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true
    };

    /// <summary>
    /// Lists known mod folders and mod configuration files that actually exist.
    /// Installation-root INI discovery is shallow and capped to avoid surprising scans.
    /// </summary>
    public static IReadOnlyList<ModLocation> Find(string installPath)
    {
        // Keyed by full path, ignoring case, so TryAdd keeps the first label when the same folder
        // or file is reached twice.
        var found = new Dictionary<string, ModLocation>(StringComparer.OrdinalIgnoreCase);

        void AddFolder(string path, string label, string description)
        {
            var directory = new DirectoryInfo(path);
            if (directory.Exists && IsPhysicalPath(directory))
                found.TryAdd(directory.FullName, new ModLocation(label, directory.FullName, description));
        }

        void FindConfigs(DirectoryInfo folder)
        {
            if (!folder.Exists || !IsPhysicalPath(folder)) return;
            // At most 32 INI files are inspected, and a file is listed only when a section header
            // appears in its first 8192 characters.
            foreach (var file in folder.EnumerateFiles("*.ini", LocalEntries).Take(32))
            {
                var section = FirstSection(ReadPrefix(file));
                if (section is not null)
                    found.TryAdd(
                        file.FullName,
                        new ModLocation(
                            file.Name,
                            file.FullName,
                            "INI configuration with a [" + section + "] section."));
            }
        }

        void CheckGameFolder(DirectoryInfo folder)
        {
            AddFolder(Path.Combine(folder.FullName, "Mods"), "Mods folder", "Local directory for game modifications.");
            AddFolder(Path.Combine(folder.FullName, "Content", "Paks", "~mods"), "Unreal mod packages", "Local ~mods package directory.");
            FindConfigs(new DirectoryInfo(Path.Combine(folder.FullName, "Config")));
        }

        // Relative or blank paths return an empty list before any disk access.
        if (string.IsNullOrWhiteSpace(installPath) || !Path.IsPathFullyQualified(installPath))
            return Array.Empty<ModLocation>();

        try
        {
            var root = new DirectoryInfo(installPath);
            if (!root.Exists || !IsPhysicalPath(root)) return Array.Empty<ModLocation>();

            CheckGameFolder(root);
            FindConfigs(root);

            AddFolder(
                Path.Combine(root.FullName, "BepInEx", "plugins"), "BepInEx plugins",
                "Installed BepInEx plugin directory.");
            AddFolder(
                Path.Combine(root.FullName, "BepInEx", "config"), "BepInEx configuration",
                "Local settings for BepInEx and its plugins.");
            AddFolder(
                Path.Combine(root.FullName, "Profiles"), "Profiles folder",
                "Local Profiles directory in the game installation.");
            AddFolder(
                Path.Combine(root.FullName, "GAMEDATA", "PCBANKS", "MODS"), "Mod packages",
                "Local MODS directory inside PCBANKS.");

            // Only the first 32 subfolders are enumerated. Engine is skipped, and a folder with
            // both Content and Binaries gets the same Mods, ~mods and Config checks as the root.
            foreach (var candidate in root.EnumerateDirectories("*", LocalEntries).Take(32))
            {
                if (candidate.Name.Equals("Engine", StringComparison.OrdinalIgnoreCase)) continue;
                if (Directory.Exists(Path.Combine(candidate.FullName, "Content")) &&
                    Directory.Exists(Path.Combine(candidate.FullName, "Binaries")))
                    CheckGameFolder(candidate);
            }

            var workshop = FindWorkshop(root);
            if (workshop is not null)
                AddFolder(
                    workshop, "Steam Workshop content",
                    "Local Workshop directory for this game's Steam app ID.");
        }
        catch (Exception error) when (IsFileError(error)) { }

        return found.Values.ToArray();
    }

    /// <summary>
    /// Works only when the install sits at steamapps/common/&lt;game&gt;. For example, with
    /// .../steamapps/common/Foo, a folder workshop/content/123 and appmanifest_123.acf containing
    /// "installdir" "Foo", it returns .../workshop/content/123. It checks up to 2048 folders.
    /// </summary>
    static string? FindWorkshop(DirectoryInfo game)
    {
        var common = game.Parent;
        var steamApps = common?.Parent;
        if (steamApps is null ||
            !common!.Name.Equals("common", StringComparison.OrdinalIgnoreCase) ||
            !steamApps.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) return null;

        var workshop = new DirectoryInfo(Path.Combine(steamApps.FullName, "workshop", "content"));
        if (!workshop.Exists || !IsPhysicalPath(workshop)) return null;
        foreach (var candidate in workshop.EnumerateDirectories("*", LocalEntries).Take(2048))
        {
            // NumberStyles.None rejects signs, spaces and separators, so only plain digit names
            // become manifest file names.
            if (!uint.TryParse(candidate.Name, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                continue;
            var manifest = new FileInfo(
                Path.Combine(steamApps.FullName, "appmanifest_" + candidate.Name + ".acf"));
            if (!manifest.Exists) continue;
            var match = Regex.Match(
                ReadPrefix(manifest), @"(?im)^[ \t]*""installdir""[ \t]+""([^""\r\n]+)""");
            if (match.Success &&
                match.Groups[1].Value.Equals(game.Name, StringComparison.OrdinalIgnoreCase))
                return candidate.FullName;
        }
        return null;
    }

    static bool IsPhysicalPath(FileSystemInfo entry)
    {
        // Starts at the folder itself, or a file's directory, and walks up to the drive root,
        // rejecting the entry if any ancestor is a reparse point.
        for (DirectoryInfo? folder = entry as DirectoryInfo ?? ((FileInfo)entry).Directory;
            folder is not null;
            folder = folder.Parent)
        {
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        }
        return (entry.Attributes & FileAttributes.ReparsePoint) == 0;
    }

    static string ReadPrefix(FileInfo file)
    {
        try
        {
            if (!IsPhysicalPath(file)) return "";
            // Sharing read, write and delete lets files that another process holds open still be
            // read.
            using var stream = new FileStream(
                file.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            // Reads at most 8192 characters; on a listed file error the empty result makes
            // FirstSection return null.
            var buffer = new char[8192];
            var count = reader.ReadBlock(buffer, 0, buffer.Length);
            return new string(buffer, 0, count);
        }
        catch (Exception error) when (IsFileError(error))
        {
            return "";
        }
    }

    static string? FirstSection(string prefix)
    {
        // Matches a line holding only a bracketed name of 1 to 100 characters without brackets or
        // control characters, optionally followed by a ; or # comment. For example, "
        // [Core.System] ; note" gives "Core.System".
        var match = Regex.Match(
            prefix,
            @"(?m)^[ \t]*\[([^\[\]\p{C}]{1,100})\][ \t]*(?:[;#].*)?\r?$");
        return match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value)
            ? match.Groups[1].Value.Trim()
            : null;
    }

    /// <summary>
    /// Exceptions of other types are not caught here and propagate to the caller.
    /// </summary>
    static bool IsFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or ArgumentException or NotSupportedException;
}
