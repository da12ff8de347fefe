/*
 * Checks the difficulty edit in a prospect JSON file. Find locates the file in the Prospects
 * folder under a numbered folder. Set writes Difficulty in place among its neighbours, and setting
 * null brings back Medium and the original bytes.
 */
namespace BellaRo.Tests;

public class IcarusProspectsTests : TempFolder
{
    [Fact]
    public void ProspectRules_SetAndRestore()
    {
        var prospects = Directory.CreateDirectory(Path.Combine(folder, "76561190000000000", "Prospects")).FullName;
        var path = Path.Combine(prospects, "Olympus.json");
        File.WriteAllText(path, """
            {"ProspectInfo":{"ProspectID":"Olympus","ProspectState":"Active","Difficulty":"Medium","NoRespawns":false,
             "CustomSettings":[{"SettingRowName":"Arachnophobia","SettingValue":0}]},"ProspectBlob":{"Data":[1,2]}}
            """);
        var original = File.ReadAllBytes(path);
        // Find goes from the given folder through the numbered folder into Prospects.
        Assert.Equal([path], IcarusProspects.Find(folder));

        var world = IcarusProspects.Set(IcarusProspects.Read(path), IcarusProspects.Difficulty, "Extreme");
        Assert.Equal(new IcarusProspects.Setting("Extreme", true, false), world.Settings[IcarusProspects.Difficulty]);
        // Only the value changes. The key order and the NoRespawns field that follows stay as they
        // were.
        Assert.Contains("\"Difficulty\":\"Extreme\",\"NoRespawns\":false", File.ReadAllText(path));

        world = IcarusProspects.Set(world, IcarusProspects.Difficulty, null);
        // After clearing, the setting reads the file's own Medium and is marked off.
        Assert.Equal(new IcarusProspects.Setting("Medium", false, false), world.Settings[IcarusProspects.Difficulty]);
        Assert.Equal(original, File.ReadAllBytes(path));
    }
}
