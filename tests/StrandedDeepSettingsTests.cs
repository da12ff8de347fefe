/*
 * Writes a minimal slot file, turns the Difficulty rule on and then off, and checks the rule state
 * and the file text. It also checks that turning the rule off gives back the original bytes with
 * no other file left in the slot.
 */
namespace BellaRo.Tests;

public class StrandedDeepSettingsTests : TempFolder
{
    [Fact]
    public void SoloSaveRules_OnThenOff()
    {
        var slot = Directory.CreateDirectory(Path.Combine(folder, "Stranded Deep", "Data", "Slot0")).FullName;
        var path = Path.Combine(slot, "data.json");
        File.WriteAllText(path, """
            {"Version":"1.0.38","Persistent":{"PlayerRegistry":[{"Name":"Survivor"}],"StrandedWorld":{"WorldSeed":12345}},
             "CustomSettings":{"Difficulty":"Normal","Extra":{"Wildlife":"x"},"Wildlife":"Normal"}}
            """);
        var original = File.ReadAllBytes(path);
        var difficulty = StrandedDeepSettings.Options[0];

        var save = StrandedDeepSettings.Set(StrandedDeepSettings.Read(path), difficulty, true);
        // The folder Slot0 is shown to the user as Slot 1.
        Assert.Equal("Slot 1", save.Title);
        Assert.Equal(new StrandedDeepSettings.Setting("Creative", true, false), save.Settings["Difficulty"]);
        Assert.Contains("\"Difficulty\":\"Creative\",", File.ReadAllText(path));

        save = StrandedDeepSettings.Set(save, difficulty, false);
        Assert.Equal(new StrandedDeepSettings.Setting("Normal", false, false), save.Settings["Difficulty"]);
        Assert.Equal(original, File.ReadAllBytes(path));
        // Only data.json remains in the slot, so no backup or temporary file is left beside it.
        Assert.Equal([path], Directory.GetFiles(slot));
    }
}
