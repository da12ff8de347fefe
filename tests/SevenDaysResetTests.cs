/*
 * Sets up one of each change: a hunger modlet, the installed inventory mod, a live speed value,
 * the duplicate flag and a world with raised loot. Inspect must count them, and Apply must undo
 * them while copying each one into a single backup folder. An inventory mod folder with a foreign
 * manifest must stop inspection.
 */
namespace BellaRo.Tests;

[Collection("User folders")]
public class SevenDaysResetTests : SevenDaysInbox
{
    [Fact]
    public void Reset_DisablesEverythingAndKeepsABackup()
    {
        // The mods, saves and backups roots are inside the temporary folder; the inbox is the
        // shared static one.
        var paths = new SevenDaysReset.Paths(Path.Combine(folder, "Mods"), SevenDaysInventory.Inbox, Path.Combine(folder, "Saves"), Path.Combine(folder, "Backups"));
        string game = SevenDaysModifiersTests.WriteGame(folder);
        SevenDaysModifiers.SetEnabled(game, "hunger", true, modsRoot: paths.ModsRoot);
        SevenDaysInventory.Install(Path.Combine(paths.ModsRoot, "BellaRoInventory"));
        SevenDaysModifiers.SetEnabled(game, "speed", true, 2, paths.ModsRoot);
        SevenDaysInventory.SetDuplicate(true);
        string file = LootAbundanceTests.WriteWorld(paths.SavesRoot);
        byte[] before = File.ReadAllBytes(file);
        // Raising loot changes the world file, which the reset must restore to the exact bytes
        // read before.
        LootAbundance.Apply(LootAbundance.Read(file), 300);

        // The live speed file is a flag, not a mod folder: two folders (hunger, inventory) and two flags.
        Assert.Equal(new SevenDaysReset.Preview(2, 2, 1, 0), SevenDaysReset.Inspect(paths));
        string message = SevenDaysReset.Apply(game, paths);
        Assert.StartsWith("Reset complete. Disabled 2 BellaRo mod folders and 2 local flags; restored loot in 1 world(s) and death drops in 0 world(s).", message);

        Assert.Equal(new SevenDaysReset.Preview(0, 0, 0, 0), SevenDaysReset.Inspect(paths));
        Assert.False(SevenDaysModifiers.ReadState("hunger", paths.ModsRoot).Enabled);
        Assert.True(File.Exists(Path.Combine(paths.ModsRoot, "BellaRoInventory", "ModInfo.disabled.xml")));
        Assert.Equal(before, File.ReadAllBytes(file));
        // Apply makes one backup directory, and its path ends the returned message.
        string backup = Assert.Single(Directory.GetDirectories(paths.BackupsRoot));
        Assert.EndsWith(backup, message);
        Assert.True(File.Exists(Path.Combine(backup, "Mods", "BellaRoPlayer_hunger", "ModInfo.xml")));
        Assert.True(File.Exists(Path.Combine(backup, "Mods", "BellaRoInventory", "ModInfo.xml")));
        Assert.True(File.Exists(Path.Combine(backup, "SevenDays", "duplicate.on")));
        Assert.True(File.Exists(Path.Combine(backup, "WorldOptions", "Navezgane_MyGame", "loot.original.sdf")));

        // A missing game folder makes Apply throw.
        Assert.Throws<DirectoryNotFoundException>(() => SevenDaysReset.Apply(Path.Combine(folder, "NoGame"), paths));
    }

    [Fact]
    public void Reset_RefusesAnInventoryModItDoesNotOwn()
    {
        var paths = new SevenDaysReset.Paths(Path.Combine(folder, "Mods"), SevenDaysInventory.Inbox, Path.Combine(folder, "Saves"), Path.Combine(folder, "Backups"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(paths.ModsRoot, "BellaRoInventory")).FullName, "ModInfo.xml"),
            "<xml><Name value=\"SomeoneElse\"/></xml>");
        // A BellaRoInventory folder whose manifest names another mod makes even Inspect throw.
        Assert.Throws<IOException>(() => SevenDaysReset.Inspect(paths));
    }
}
