/*
 * Tests the editing of server settings files for V Rising, Enshrouded and Palworld through
 * ManagedWorldPreset, plus WorldPresetExport and WorldPresetDiscovery. Each test creates files
 * with the TempFolder helpers Write and folder, then calls Read, Set or SetField. It checks the
 * result either by parsing the file again or by comparing raw bytes against a snapshot. Several
 * tests edit the file by hand between calls to check that changes made outside the preset code
 * survive, or are refused.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace BellaRo.Tests;

public class WorldPresetTests : TempFolder
{
    /// <summary>
    /// Parses through VrisingPreset.Parse rather than a plain JSON parse, so the assertions read
    /// the file the same way the code under test reads it.
    /// </summary>
    static JsonObject Json(string path) => VrisingPreset.Parse(File.ReadAllBytes(path));

    [Fact]
    public void VRising_RatesSwitchIndependentlyAndKeepOutsideEdits()
    {
        var path = Write("ServerGameSettings.json", """{"GameModeType":"PvE","MaterialYieldModifier_Global":1.0,"CraftRateModifier":1.5}""");
        // SetField takes the preset, the path, a field index, on or off, and a value. Index 0 is
        // MaterialYieldModifier_Global and index 1 is CraftRateModifier, as the assertion below
        // shows.
        ManagedWorldPreset.SetField(ManagedWorldPreset.VRising, path, 0, true, 3);
        ManagedWorldPreset.SetField(ManagedWorldPreset.VRising, path, 1, true, 4);
        // A hand edit between calls: GameModeType must still read PvP after the later SetField.
        File.WriteAllText(path, File.ReadAllText(path).Replace("PvE", "PvP"));
        ManagedWorldPreset.SetField(ManagedWorldPreset.VRising, path, 0, false, 3);

        var json = Json(path);
        // Switching field 0 off brings it back from 3 to its first value 1.0. Field 1 keeps 4.0
        // instead of its earlier 1.5, so each field is tracked on its own.
        Assert.Equal(("PvP", 1.0, 4.0), (json["GameModeType"]!.GetValue<string>(), json["MaterialYieldModifier_Global"]!.GetValue<double>(), json["CraftRateModifier"]!.GetValue<double>()));
        var state = ManagedWorldPreset.Read(ManagedWorldPreset.VRising, path);
        // Enabled stays true while any single field is on.
        Assert.True(state.Enabled && !state.IsOn(0) && state.IsOn(1));

        // An active rate edited outside is refused and the file kept.
        File.WriteAllText(path, File.ReadAllText(path).Replace("4", "5"));
        // A byte snapshot taken before the refused call, so the test can show the failed SetField
        // wrote nothing.
        var edited = File.ReadAllBytes(path);
        Assert.Throws<IOException>(() => ManagedWorldPreset.SetField(ManagedWorldPreset.VRising, path, 1, false, 4));
        Assert.Equal(edited, File.ReadAllBytes(path));
    }

    [Fact]
    public void VRising_LegacyPresetReadsEnabledAndRestoresItsBackup()
    {
        var path = Write("ServerGameSettings.json", """{"MaterialYieldModifier_Global":2,"CraftRateModifier":2}""");
        // A backup file named with the .bellaro.bak suffix next to the settings file makes Read
        // report the preset as enabled.
        var backup = Write("ServerGameSettings.json.bellaro.bak", """{"MaterialYieldModifier_Global":1,"CraftRateModifier":1}""");
        var original = File.ReadAllBytes(backup);
        Assert.True(ManagedWorldPreset.Read(ManagedWorldPreset.VRising, path).Enabled);

        ManagedWorldPreset.Set(ManagedWorldPreset.VRising, path, false, new(2, 2));
        // Switching off copies the backup's bytes back over the settings file and then deletes the
        // backup.
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void Enshrouded_MiningMultiplierOnAndOff()
    {
        // The file begins with a UTF-8 byte order mark, and the assertion below checks that it is
        // kept.
        var path = Write("enshrouded_server.json", [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes("""{"name":"Keep","gameSettingsPreset":"Default","gameSettings":{"miningDamageFactor":1,"playerHealthFactor":1}}""")]);
        var original = File.ReadAllBytes(path);
        // Only the first rate is given; null leaves the second one unset.
        ManagedWorldPreset.Set(ManagedWorldPreset.Enshrouded, path, true, new(1.5, null));

        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(path)[..3]);
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        // gameSettingsPreset changes from Default to Custom, and playerHealthFactor is left at 1.
        Assert.Equal(("Custom", 1.5, 1.0), (json["gameSettingsPreset"]!.GetValue<string>(), json["gameSettings"]!["miningDamageFactor"]!.GetValue<double>(), json["gameSettings"]!["playerHealthFactor"]!.GetValue<double>()));
        Assert.Equal(1.5, ManagedWorldPreset.Read(ManagedWorldPreset.Enshrouded, path).Rates.First);

        ManagedWorldPreset.Set(ManagedWorldPreset.Enshrouded, path, false, new(1.5, null));
        // Switching off gives back the original bytes exactly, including the byte order mark and
        // the Default preset name.
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void Palworld_ExperienceAndStaminaOnAndOffInOptionSettings()
    {
        // Stamina drain is absent at first: switching it off removes it again, after an outside edit.
        const string Text = "[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(Difficulty=None,ExpRate=1.000000,ServerName=\"A, (b)\",CrossplayPlatforms=(Steam,Xbox))\r\n";
        var path = Write("PalWorldSettings.ini", Text);
        ManagedWorldPreset.SetField(ManagedWorldPreset.Palworld, path, 0, true, 3);
        ManagedWorldPreset.SetField(ManagedWorldPreset.Palworld, path, 1, true, 0.5);
        // Values are written with six decimals, and a missing key is added just before the outer
        // closing parenthesis.
        Assert.Equal(Text.Replace("ExpRate=1.000000", "ExpRate=3.000000").Replace("Xbox))", "Xbox),PlayerStaminaDecreaceRate=0.500000)"), File.ReadAllText(path));

        File.WriteAllText(path, File.ReadAllText(path).Replace("None", "Hard"));
        ManagedWorldPreset.SetField(ManagedWorldPreset.Palworld, path, 1, false, 0.5);
        ManagedWorldPreset.SetField(ManagedWorldPreset.Palworld, path, 0, false, 3);
        // After both fields are off, ExpRate is 1.000000 again and PlayerStaminaDecreaceRate is
        // gone, while the outside edit to Hard is kept.
        Assert.Equal(Text.Replace("None", "Hard"), File.ReadAllText(path));
        Assert.False(ManagedWorldPreset.Read(ManagedWorldPreset.Palworld, path).Enabled);
    }

    [Fact]
    public void ExportCopy_HasDefaultRatesAndNeverOverwrites()
    {
        var source = Write("server/PalWorldSettings.ini", "OptionSettings=(ExpRate=1.000000,PlayerStaminaDecreaceRate=1.000000)\n");
        var copy = Path.Combine(folder, WorldPresetExport.ExpectedFile(ManagedWorldPreset.Palworld));
        WorldPresetExport.Write(ManagedWorldPreset.Palworld, source, copy);
        // Whatever the source holds, the copy gets the default rates: 2 for ExpRate and 0.5 for
        // stamina.
        Assert.Equal("OptionSettings=(ExpRate=2.000000,PlayerStaminaDecreaceRate=0.500000)\n", File.ReadAllText(copy));
        // A second export to the same path throws IOException instead of overwriting the copy.
        Assert.Throws<IOException>(() => WorldPresetExport.Write(ManagedWorldPreset.Palworld, source, copy));
    }

    [Fact]
    public void Read_RefusesFilesItCannotEdit()
    {
        // The cases in order: a wrong file name, a duplicate JSON key, a null JSON root, and an
        // ini file with no OptionSettings line.
        Assert.Throws<InvalidDataException>(() => ManagedWorldPreset.Read(ManagedWorldPreset.VRising, Write("world/settings.json", "{}")));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ManagedWorldPreset.Read(ManagedWorldPreset.VRising, Write("world/ServerGameSettings.json", """{"CraftRateModifier":1,"CraftRateModifier":2}""")));
        Assert.Throws<InvalidDataException>(() => ManagedWorldPreset.Read(ManagedWorldPreset.Enshrouded, Write("server/enshrouded_server.json", "null")));
        Assert.Throws<InvalidDataException>(() => ManagedWorldPreset.Read(ManagedWorldPreset.Palworld, Write("server/PalWorldSettings.ini", "[/Script/Pal.PalGameWorldSettings]\n")));
    }

    [Fact]
    public void Discovery_FindsWorldsAndServersInOrBesideGameFolders()
    {
        var world = Write("LocalLow/Saves/v3/Castle/ServerGameSettings.json", "{}");
        var pal = Write("common/PalServer/Pal/Saved/Config/WindowsServer/PalWorldSettings.ini", "");
        var enshrouded = Write("common/EnshroudedServer/enshrouded_server.json", "{}");
        // The null entry and the missing folder must be skipped without throwing.
        string[] games = [Path.Combine(folder, "common", "PalServer"), null!, Path.Combine(folder, "missing")];
        Directory.CreateDirectory(Path.Combine(folder, "common", "Palworld"));

        Assert.Equal([world], WorldPresetDiscovery.Find(ManagedWorldPreset.VRising, [], Path.Combine(folder, "LocalLow")));
        Assert.Equal([pal], WorldPresetDiscovery.Find(ManagedWorldPreset.Palworld, games));
        // Given the empty Palworld game folder, Find still finds the Enshrouded server in a
        // sibling folder under common.
        Assert.Equal([enshrouded], WorldPresetDiscovery.Find(ManagedWorldPreset.Enshrouded, [Path.Combine(folder, "common", "Palworld")]));
        Assert.Empty(WorldPresetDiscovery.Find(ManagedWorldPreset.Enshrouded, [Path.Combine(folder, "missing")]));
        Assert.Empty(WorldPresetDiscovery.Find(ManagedWorldPreset.VRising, [], Path.Combine(folder, "missing")));
        // DisplayName gives the save folder name for V Rising and the game folder name for
        // Palworld.
        Assert.Equal(("Castle", "PalServer"), (WorldPresetDiscovery.DisplayName(ManagedWorldPreset.VRising, world), WorldPresetDiscovery.DisplayName(ManagedWorldPreset.Palworld, pal)));
    }
}
