using System.Windows.Media.Imaging;

namespace BellaRo;

/// <summary>Tile and banner images from the Steam client's local library cache.</summary>
internal static class GameArt
{
    static readonly string? Cache = GameDiscovery.SteamRoot() is { } steam ? Path.Combine(steam, "appcache", "librarycache") : null;

    // Tiles are rebuilt on every search keystroke, so each image is decoded once per run.
    static readonly Dictionary<(uint, bool), BitmapSource?> Loaded = new();

    /// <summary>
    /// The cached cover (tile) or hero image (banner), falling back to the store header, or null
    /// when Steam has none. Fortnite is not on Steam and its launcher keeps no art at a known
    /// path, so it gets the glyph like other games without art.
    /// </summary>
    internal static BitmapSource? Get(uint steamId, bool banner, bool fortnite)
    {
        if (steamId == 0 || fortnite || Cache is null) return null;
        if (Loaded.TryGetValue((steamId, banner), out var known)) return known;
        // Older clients name files <appid>_<name>; newer ones keep them in an <appid> folder.
        string[] names = banner ? ["library_hero.jpg", "header.jpg"] : ["library_600x900.jpg", "header.jpg"];
        var file = names.SelectMany(name => new[] { Path.Combine(Cache, steamId.ToString(), name), Path.Combine(Cache, steamId + "_" + name) }).FirstOrDefault(File.Exists);
        BitmapSource? art = null;
        try
        {
            if (file is not null)
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (!banner) image.DecodePixelWidth = 96;
                image.UriSource = new Uri(file);
                image.EndInit();
                image.Freeze();
                art = image;
            }
        }
        // A damaged or locked cache file shows the glyph; the callers have no catch.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or ArgumentException) { }
        return Loaded[(steamId, banner)] = art;
    }
}
