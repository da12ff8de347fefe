/*
 * Checks the training mod. Set writes setup.mjs and manifest.json under the mod folder, and Read
 * returns each rule's multiplier. Clearing the second rule returns setup.mjs to the bytes it had
 * with only the first rule set.
 */
namespace BellaRo.Tests;

public class MelvorModTests : TempFolder
{
    [Fact]
    public void MelvorModRules_SetAndRestore()
    {
        var mod = Path.Combine(folder, "Melvor Idle");
        var script = Path.Combine(mod, "setup.mjs");
        MelvorMod.Set(mod, MelvorMod.Rules[0], 3);
        var original = File.ReadAllBytes(script);

        MelvorMod.Set(mod, MelvorMod.Rules[1], 5);
        Assert.Equal(new Dictionary<string, int> { ["skill"] = 3, ["mastery"] = 5 }, MelvorMod.Read(mod));
        // With the mastery rule at 5, the generated script multiplies the xp argument by 5.
        Assert.Contains("action, xp * 5, ...rest", File.ReadAllText(script));

        MelvorMod.Set(mod, MelvorMod.Rules[1], null);
        Assert.Equal(original, File.ReadAllBytes(script));
        Assert.Equal("{\"namespace\":\"bellaRoTraining\",\"setup\":\"setup.mjs\"}\n", File.ReadAllText(Path.Combine(mod, "manifest.json")));
    }
}
