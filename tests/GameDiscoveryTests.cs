/*
 * Covers the scan of installed games. Steam library folders come from libraryfolders.vdf, and each
 * library's appmanifest files give the name, app id and install folder under steamapps/common.
 * Epic Games manifests under the data folder add the rest. Invalid manifests and add-ons are left
 * out, and launchers that are not present give an empty list rather than an error.
 */
namespace BellaRo.Tests;

public class GameDiscoveryTests : TempFolder
{
    [Fact]
    public void InstalledGameScan_ReadsSteamLibrariesAndEpicManifests()
    {
        string steam = Path.Combine(folder, "Steam"), games = Path.Combine(folder, "Games");
        // The Steam folder is listed too (once in the result), and an "apps" block of id/size pairs is no library.
        Write("Steam/steamapps/libraryfolders.vdf", $$"""
            "libraryfolders"
            {
            	"0"
            	{
            		"path"		"{{steam}}"
            	}
            	"1"
            	{
            		"path"		"{{games}}"
            		"apps"
            		{
            			"648800"		"1024"
            		}
            	}
            }
            """);
        Write("Steam/steamapps/appmanifest_251570.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"251570\"\n\t\"name\"\t\t\"7 Days to Die\"\n\t\"installdir\"\t\t\"7 Days To Die\"\n}\n");
        Write("Games/steamapps/appmanifest_648800.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"648800\"\n\t\"name\"\t\t\"Raft\"\n\t\"installdir\"\t\t\"Raft\"\n}\n");
        // An app id of -1 is not a usable id, so this manifest is dropped from the result.
        Write("Games/steamapps/appmanifest_1.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"-1\"\n}\n");
        string epic = "Data/Epic/EpicGamesLauncher/Data/Manifests/";
        // Only this base game gets a launch link. It joins CatalogNamespace, CatalogItemId and
        // AppName with an escaped colon (%3A).
        Write(epic + "A.item", """{"DisplayName":"Fortnite","InstallLocation":"D:/Fortnite","AppName":"Fortnite","CatalogNamespace":"fn","CatalogItemId":"4fe7","MainGameAppName":"Fortnite"}""");
        // This manifest's MainGameAppName differs from its AppName, and it does not appear in the
        // result. The unparsable C.item is skipped as well.
        Write(epic + "B.item", """{"DisplayName":"Some DLC","InstallLocation":"D:/Dlc","AppName":"Dlc","MainGameAppName":"Base"}""");
        Write(epic + "C.item", "{ not json");

        // Steam games come first in library order, then the Epic game. The Steam entries carry no
        // Epic link, and the Epic entry has app id 0.
        Assert.Equal(
        [
            new InstalledGame("7 Days to Die", "Steam", Path.Combine(steam, "steamapps", "common", "7 Days To Die"), 251570, null),
            new InstalledGame("Raft", "Steam", Path.Combine(games, "steamapps", "common", "Raft"), 648800, null),
            new InstalledGame("Fortnite", "Epic Games", "D:/Fortnite", 0, new EpicApp("Fortnite", "com.epicgames.launcher://apps/fn%3A4fe7%3AFortnite?action=launch&silent=true")),
        ], GameDiscovery.Find(steam, Path.Combine(folder, "Data")));
    }

    [Fact]
    public void InstalledGameScan_MissingLaunchersGiveAnEmptyList()
    {
        Assert.Empty(GameDiscovery.Find(Path.Combine(folder, "no Steam"), Path.Combine(folder, "no ProgramData")));
        // A null Steam path is accepted. The temp folder has no Epic manifests, so the list is
        // empty.
        Assert.Empty(GameDiscovery.Find(null, folder));
    }
}
