/*
 * Checks a career savegame setting edit. The first option sets timeScale inside the settings block
 * of careerSavegame.xml. Clearing it with null restores the original text byte for byte and leaves
 * no extra file in the save slot.
 */
namespace BellaRo.Tests;

public class FarmingSimulatorSettingsTests : TempFolder
{
    [Fact]
    public void CareerSettings_SetAndRestore()
    {
        var slot = Directory.CreateDirectory(Path.Combine(folder, "FarmingSimulator2022", "savegame1")).FullName;
        var path = Path.Combine(slot, "careerSavegame.xml");
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\" ?>\r\n<careerSavegame revision=\"2\" valid=\"true\">\r\n"
            + "    <settings>\r\n        <savegameName>My farm</savegameName>\r\n        <creationDate>2024-05-01</creationDate>\r\n"
            + "        <mapId>MapUS</mapId>\r\n        <timeScale>1.000000</timeScale>\r\n        <weedsEnabled>true</weedsEnabled>\r\n"
            + "    </settings>\r\n</careerSavegame>\r\n");
        var original = File.ReadAllBytes(path);
        // Options[0] is the option that controls the timeScale element, as the Fields lookups
        // below show.
        var option = FarmingSimulatorSettings.Options[0];

        var world = FarmingSimulatorSettings.Set(FarmingSimulatorSettings.Read(path), option, "5.000000");
        // After a set, the field holds the written raw text and is marked on. The third flag stays
        // false.
        Assert.Equal(new FarmingSimulatorSettings.Field("5.000000", true, false), world.Fields["timeScale"]);
        Assert.Equal("My farm", world.Name);

        // Null undoes the edit. The field reads the file's own 1.000000 again and is marked off.
        world = FarmingSimulatorSettings.Set(world, option, null);
        Assert.Equal(new FarmingSimulatorSettings.Field("1.000000", false, false), world.Fields["timeScale"]);
        Assert.Equal(original, File.ReadAllBytes(path));
        // Only careerSavegame.xml remains in the slot, so the edit leaves no backup file there.
        Assert.Equal([path], Directory.GetFiles(slot));
    }
}
