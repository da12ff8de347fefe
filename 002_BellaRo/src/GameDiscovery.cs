using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BellaRo;

/// <summary>A game found on this PC. AppId is 0 for games not on Steam.</summary>
internal sealed record InstalledGame(string Title, string Platform, string? InstallPath, uint AppId, EpicApp? Epic);

/// <summary>Finds the games installed through Steam and the Epic Games launcher.</summary>
internal static class GameDiscovery
{
    /// <summary>The fields of an Epic launcher .item manifest that the scan reads.</summary>
    sealed record EpicManifest(string? DisplayName, string? InstallLocation, string? AppName, string? CatalogNamespace, string? CatalogItemId, string? MainGameAppName);

    /// <summary>The Steam folder the client records in the registry; null without Steam or off Windows.</summary>
    internal static string? SteamRoot()
    {
        try { return OperatingSystem.IsWindows() ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string : null; }
        catch (Exception error) when (IsReadError(error)) { return null; }
    }

    /// <summary>
    /// Never throws: its callers have no catch. A missing launcher or an unreadable manifest only
    /// leaves its games out.
    /// </summary>
    internal static IReadOnlyList<InstalledGame> Find() =>
        Find(SteamRoot(), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    /// <summary>Scans the given Steam folder and ProgramData folder.</summary>
    internal static IReadOnlyList<InstalledGame> Find(string? steamRoot, string programData)
    {
        var games = new List<InstalledGame>();
        foreach (var library in SteamLibraries(steamRoot))
            foreach (var manifest in Files(Path.Combine(library, "steamapps"), "appmanifest_*.acf"))
            {
                var text = Read(manifest);
                if (uint.TryParse(Value(text, "appid"), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    && Value(text, "name") is { } name && Value(text, "installdir") is { } folder)
                    games.Add(new(name, "Steam", Path.Combine(library, "steamapps", "common", folder), id, null));
            }
        foreach (var item in Files(Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests"), "*.item"))
        {
            EpicManifest? app;
            try { app = JsonSerializer.Deserialize<EpicManifest>(Read(item)); }
            catch (JsonException) { continue; }
            // DLC carries its own manifest naming the main game; only the game itself is listed.
            if (app?.AppName is null || app.MainGameAppName is not null && app.MainGameAppName != app.AppName) continue;
            var uri = app.CatalogNamespace is null || app.CatalogItemId is null ? null
                : "com.epicgames.launcher://apps/" + Uri.EscapeDataString($"{app.CatalogNamespace}:{app.CatalogItemId}:{app.AppName}") + "?action=launch&silent=true";
            games.Add(new(app.DisplayName ?? app.AppName, "Epic Games", app.InstallLocation, 0, new(app.AppName, uri)));
        }
        return games;
    }

    /// <summary>
    /// The Steam folder itself and every "path" in its libraryfolders.vdf, each once. Paths are
    /// compared by full path, ignoring case, since the registry writes forward slashes.
    /// </summary>
    static IEnumerable<string> SteamLibraries(string? root)
    {
        if (string.IsNullOrEmpty(root)) return [];
        var listed = Regex.Matches(Read(Path.Combine(root, "steamapps", "libraryfolders.vdf")), @"(?im)^[ \t]*""path""[ \t]+""((?:[^""\\]|\\.)*)""");
        try { return listed.Select(match => Unescape(match.Groups[1].Value)).Prepend(root).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch (Exception error) when (IsReadError(error)) { return []; }
    }

    /// <summary>The first quoted value of a key in Valve's KeyValues text, or null.</summary>
    static string? Value(string text, string key)
    {
        var match = Regex.Match(text, @"(?im)^[ \t]*""" + key + @"""[ \t]+""((?:[^""\\]|\\.)*)""");
        return match.Success ? Unescape(match.Groups[1].Value) : null;
    }

    // KeyValues text escapes backslashes and quotes with a backslash.
    static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");

    static string[] Files(string folder, string pattern)
    {
        try { return Directory.GetFiles(folder, pattern); }
        catch (Exception error) when (IsReadError(error)) { return []; }
    }

    static string Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception error) when (IsReadError(error)) { return ""; }
    }

    static bool IsReadError(Exception error) =>
        error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException;
}
