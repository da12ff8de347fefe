/*
 * Tests reading a Steam library export. ReadExport picks JSON or XML by file extension, ignoring
 * case, and returns app id and trimmed name pairs in file order. It refuses a game_count that does
 * not match the rows, a repeated app id, a padded id and any other extension. An export with no
 * games list gives an empty result.
 */
namespace BellaRo.Tests;

public class OwnedLibraryTests : TempFolder
{
    [Fact]
    public void ImportSteamLibrary_ReadsJsonAndXmlExports()
    {
        // The spaces around the name are trimmed.
        var json = Write("owned.json", """{"response":{"game_count":2,"games":[{"appid":251570,"name":" 7 Days to Die "},{"appid":730,"name":"Counter-Strike 2"}]}}""");
        Assert.Equal([new SteamLibraryGame(251570, "7 Days to Die"), new SteamLibraryGame(730, "Counter-Strike 2")], OwnedLibrary.ReadExport(json));

        // The upper-case .XML extension is still read as XML.
        var xml = Write("games.XML", "<gamesList><steamID64>7656</steamID64><games><game><appID>648800</appID><name>Raft</name></game></games></gamesList>");
        Assert.Equal([new SteamLibraryGame(648800, "Raft")], OwnedLibrary.ReadExport(xml));
    }

    [Fact]
    public void ImportSteamLibrary_RefusesMistakes()
    {
        // A count that does not match the rows, a repeated app, a padded app id and a foreign extension.
        Assert.Throws<InvalidDataException>(() => OwnedLibrary.ReadExport(Write("count.json", """{"response":{"game_count":2,"games":[{"appid":730,"name":"CS2"}]}}""")));
        Assert.Throws<InvalidDataException>(() => OwnedLibrary.ReadExport(Write("twice.json", """{"response":{"game_count":2,"games":[{"appid":730,"name":"CS2"},{"appid":730,"name":"CS"}]}}""")));
        Assert.Throws<InvalidDataException>(() => OwnedLibrary.ReadExport(Write("space.xml", "<gamesList><steamID64>7656</steamID64><games><game><appID> 440</appID><name>TF2</name></game></games></gamesList>")));
        Assert.Throws<InvalidDataException>(() => OwnedLibrary.ReadExport(Write("games.txt", "730")));
        // With game_count 0 and no games array, the result is empty.
        Assert.Empty(OwnedLibrary.ReadExport(Write("none.json", """{"response":{"game_count":0}}""")));
    }
}
