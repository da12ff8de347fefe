/*
 * Checks world modifier edits in a save whose sections are JSON objects separated by @ lines, with
 * the world config second. Set writes one modifier and lists it as enabled. Clearing it brings
 * back the original bytes.
 */
namespace BellaRo.Tests;

public class PlanetCrafterSettingsTests : TempFolder
{
    [Fact]
    public void WorldModifiers_OnThenRestore()
    {
        var path = Path.Combine(folder, "Survival-1.json");
        var config = """{"saveDisplayName":"Home","mode":"Standard","dyingConsequencesLabel":"DropSome","modifierGaugeDrain":1,"modifierTerraformationPace":1,"modifierPowerConsumption":1.0}""";
        // Builds a save with a first object, the config, then seven empty objects, and ends with a
        // final @ line.
        File.WriteAllText(path, "{\"terraformUnitsGrowth\":1}\r\n@\r\n" + config + "\r\n" + string.Concat(Enumerable.Repeat("@\r\n{}\r\n", 7)) + "@\r\n");
        var original = File.ReadAllBytes(path);
        Assert.Equal([path], PlanetCrafterSettings.FindPaths(folder));
        // Rates[1] is the terraformation pace modifier, as the written key shows.
        var pace = PlanetCrafterSettings.Rates[1];

        var world = PlanetCrafterSettings.Set(PlanetCrafterSettings.Read(path), pace, 1.5m);
        Assert.Equal(1.5m, world.Values[pace.Key]);
        Assert.Equal([pace.Key], world.Enabled);
        // 1.5m is written as 1.5 in place, and the comma before the next field is kept.
        Assert.Contains("\"modifierTerraformationPace\":1.5,", File.ReadAllText(path));

        world = PlanetCrafterSettings.Set(world, pace, null);
        Assert.Empty(world.Enabled);
        Assert.Equal(original, File.ReadAllBytes(path));
    }
}
