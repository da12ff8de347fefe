/*
 * Loads a Steam library list that the user exported, as JSON or XML chosen by file extension, into
 * app ID and title records sorted by title. Both parsers check the document shape before reading
 * rows and route every row through ReadGame. ReadGame shares one set of seen IDs per read and
 * rejects zeros, duplicates and blank titles. Any shape or row problem throws InvalidDataException
 * instead of returning a partial list.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BellaRo;

/// <summary>A Steam library row identified by its app ID.</summary>
sealed record SteamLibraryGame(uint AppId, string Title);

/// <summary>Reads a user-exported list of their own Steam-library rows.</summary>
static class OwnedLibrary
{
    // Bounds only a manual file import and never fetches anything.
    const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Reads an official Steam Web API IPlayerService/GetOwnedGames JSON
    /// response or Steam Community's all-games XML export.
    /// </summary>
    internal static IReadOnlyList<SteamLibraryGame> ReadExport(string path)
    {
        using var file = File.OpenRead(path);
        // The size comes from the stream length before any parsing, so a 65 MB file fails without
        // being read.
        if (file.Length > MaxBytes)
            throw new InvalidDataException("The Steam library export exceeds 64 MB.");
        // Extension matching ignores case, so .JSON and .Xml are accepted; any other extension
        // throws.
        var games = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".json" => ReadJson(file),
            ".xml" => ReadXml(file),
            _ => throw new InvalidDataException("Choose a Steam library JSON or XML export.")
        };
        // Titles are sorted by ordinal comparison that ignores case, so "alpha" comes before
        // "Beta" regardless of culture.
        return [.. games.OrderBy(game => game.Title, StringComparer.OrdinalIgnoreCase)];
    }

    static List<SteamLibraryGame> ReadJson(Stream file)
    {
        using var document = JsonDocument.Parse(file);
        // game_count must be a non-negative Int32; later it must equal the array length, which
        // rejects truncated or filtered exports.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("response", out var response)
            || response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("game_count", out var count)
            || count.ValueKind != JsonValueKind.Number
            || !count.TryGetInt32(out int declared) || declared < 0)
            throw new InvalidDataException("Steam did not return a game count. Check the export's account and game visibility.");

        var games = new List<SteamLibraryGame>();
        if (!response.TryGetProperty("games", out var rows) && declared == 0)
            return games;                         // Steam omits the element
        // When games is missing but the count is nonzero, rows stays an undefined element, so this
        // check throws.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != declared)
            throw new InvalidDataException("The Steam export's game count does not match its entries.");

        var seen = new HashSet<uint>();
        foreach (var row in rows.EnumerateArray())
        {
            // Every row needs a uint32 appid and a string name; one malformed row rejects the
            // whole file.
            if (row.ValueKind != JsonValueKind.Object
                || !row.TryGetProperty("appid", out var appId)
                || appId.ValueKind != JsonValueKind.Number
                || !appId.TryGetUInt32(out uint id)
                || !row.TryGetProperty("name", out var name)
                || name.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Export Steam's owned games with game names included.");
            games.Add(ReadGame(seen, id, name.GetString()));
        }
        return games;
    }

    static List<SteamLibraryGame> ReadXml(Stream file)
    {
        // XmlResolver stays null: no caller URI can dereference a network or
        // local path, and DTDs are prohibited outright.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(file, settings);
        var root = XDocument.Load(reader).Root;
        // The root must be gamesList with no error element, a games container and a non-blank
        // steamID64.
        if (root?.Name != "gamesList" || root.Element("error") is not null
            || root.Element("games") is not { } rows
            || string.IsNullOrWhiteSpace((string?)root.Element("steamID64")))
            throw new InvalidDataException("Choose a Steam Community all-games XML export.");

        var games = new List<SteamLibraryGame>();
        var seen = new HashSet<uint>();
        foreach (var row in rows.Elements())
        {
            // Every child of games must be a game element; NumberStyles.None parses "440" but
            // rejects " 440" or "+440".
            if (row.Name != "game"
                || !uint.TryParse((string?)row.Element("appID"), NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out uint id))
                throw new InvalidDataException("A Steam game is missing its app ID.");
            games.Add(ReadGame(seen, id, (string?)row.Element("name")));
        }
        return games;
    }

    static SteamLibraryGame ReadGame(HashSet<uint> ids, uint id, string? title)
    {
        // ids belongs to the calling parser, so a second row with the same app ID throws; the
        // title is trimmed only after the blank check passes.
        if (id == 0 || !ids.Add(id) || string.IsNullOrWhiteSpace(title))
            throw new InvalidDataException("The Steam library export contains an invalid or duplicate game.");
        return new(id, title.Trim());
    }
}
