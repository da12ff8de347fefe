/*
 * Checks that the solo settings read the NXT balance and personal credits from a built SpaceCraft
 * save, write a new NXT value into the file, and restore the exact original bytes when the setting
 * is turned off.
 */
using SpaceCraft.Tests;

namespace BellaRo.Tests;

public class SpacecraftSoloSettingsTests : TempFolder
{
    [Fact]
    public void SoloBalances_SetAndRestore()
    {
        var settings = SpacecraftSoloSettings.Instance;
        var nxt = settings.Fields.Single(f => f.Key == "NXT");
        string path = Path.Combine(folder, "latest.db");
        byte[] original = SpaceCraftSaves.Solo(5, 12345);
        File.WriteAllBytes(path, original);

        var world = settings.Read(path);
        Assert.Equal("5", world.Settings["NXT"].Raw);
        // Credits are stored in hundredths, so 12345 reads as 123.45.
        Assert.Equal("123.45", world.Settings["PersonalCredits"].Raw);

        world = settings.Set(world, nxt, 1000m);
        Assert.True(world.Settings["NXT"].On);
        Assert.Equal(1000m, CosmicSpacecraftSolo.Inspect(File.ReadAllBytes(path))["NXT"]);

        world = settings.Set(world, nxt, null);
        Assert.False(world.Settings["NXT"].On);
        Assert.Equal(original, File.ReadAllBytes(path));
    }
}
