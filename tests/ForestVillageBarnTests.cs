/*
 * Checks the barn capacity mod script. Find returns mod folders under mods beside
 * ForestVillage.exe. Set with true writes a two-line script that assigns the capacity. Set with
 * false moves that script to a .disabled copy instead of deleting it.
 */
namespace BellaRo.Tests;

public class ForestVillageBarnTests : TempFolder
{
    [Fact]
    public void BarnCapacity_OnThenOff()
    {
        File.WriteAllText(Path.Combine(folder, "ForestVillage.exe"), "");
        var mod = Directory.CreateDirectory(Path.Combine(folder, "mods", "3141592")).FullName;
        // The folder holds icon, version and localization files before any script is added.
        foreach (var name in new[] { "icon.png", "version.txt", "localization.csv" }) File.WriteAllText(Path.Combine(mod, name), "");
        Assert.Equal([mod], ForestVillageBarn.Find(folder));
        var script = Path.Combine(mod, ForestVillageBarn.FileName);

        Assert.Equal(new ForestVillageBarn.State(true, 5000), ForestVillageBarn.Set(mod, true, 5000));
        Assert.Equal("-- BellaRo / Forest Village / Barn capacity v1\nfv.core.Barn.config.capacity = 5000\n", File.ReadAllText(script));
        var applied = File.ReadAllBytes(script);

        // Turning off with 0 still reports capacity 5000, the value in the kept script.
        Assert.Equal(new ForestVillageBarn.State(false, 5000), ForestVillageBarn.Set(mod, false, 0));
        Assert.False(File.Exists(script));
        Assert.Equal(applied, File.ReadAllBytes(script + ".disabled"));
        // Four files remain: the three mod files plus the .disabled script.
        Assert.Equal(4, Directory.GetFiles(mod).Length);
    }
}
