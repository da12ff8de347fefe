/*
 * Tests the loot and death-drop settings in two ways. The first edits a world's gameOptions.sdf on
 * disk with Apply and Restore. Those calls record original values so a restore gives identical
 * bytes, refuse a world record read before a later edit, and skip worlds that fail to parse. The
 * second sends a live change to the running game through files in SevenDaysInventory.Inbox: it
 * reads loot-state.txt, writes loot-request.txt and waits for loot-result.txt.
 */
using System.Text;

namespace BellaRo.Tests;

/// <summary>
/// The User folders collection keeps these tests from running in parallel with others that use the
/// same shared folders.
/// </summary>
[Collection("User folders")]
public class LootAbundanceTests : SevenDaysInbox
{
    /// <summary>
    /// World and game names and the sandbox code are stored as Base64 of UTF-8 text.
    /// </summary>
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>A world's gameOptions.sdf: loot 100% (DAH), drop on death index 1 (BBB), loss 0 (AWA).</summary>
    internal static string WriteWorld(string saves, string map = "Navezgane", string game = "MyGame")
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(saves, map, game)).FullName, "gameOptions.sdf");
        using var writer = new BinaryWriter(File.Create(path));
        // Each string is a 16-bit length followed by BinaryWriter's own length-prefixed string, so
        // the length is written twice in two forms.
        void Text(string text) { writer.Write((short)text.Length); writer.Write(text); }
        // A field is a type byte followed by its name. Type 1 is then followed by an int, 2 by
        // text and 3 by a bool.
        void Field(byte type, string name) { writer.Write(type); Text(name); }
        Field(1, "GameDifficulty"); writer.Write(2);
        Field(2, "SandboxCode"); Text(B64("ADAHBBBAWA"));
        Field(2, "SandboxPreset"); Text(B64("Default"));
        Field(3, "BuildCreate"); writer.Write(false);
        return path;
    }

    [Fact]
    public void LootAndDeathDrops_ApplyThenRestoreEndsByteIdentical()
    {
        string file = WriteWorld(folder);
        byte[] before = File.ReadAllBytes(file);
        // FindWorlds names each world "map / game" after its two folder levels.
        var world = Assert.Single(LootAbundance.FindWorlds(folder));
        Assert.Equal(("Navezgane / MyGame", 100, false, null), (world.Name, world.Percent, world.DropNothing, world.OriginalPercent));

        // Apply records the earlier 100 as OriginalPercent and ApplyDropNothing records false.
        // Each call takes the world returned by the call before it.
        world = LootAbundance.ApplyDropNothing(LootAbundance.Apply(world, 200));
        Assert.Equal((200, 100, true, false), (world.Percent, world.OriginalPercent, world.DropNothing, world.OriginalDropNothing));
        Assert.NotEqual(before, File.ReadAllBytes(file));

        // Restores in reverse order. Both calls clear their recorded originals, and the file
        // matches the first read.
        world = LootAbundance.RestoreDropNothing(LootAbundance.Restore(world));
        Assert.Equal((100, null, false, null), (world.Percent, world.OriginalPercent, world.DropNothing, world.OriginalDropNothing));
        Assert.Equal(before, File.ReadAllBytes(file));
    }

    [Fact]
    public void LootAndDeathDrops_RefuseUnsupportedMissingOriginalsAndStaleWorlds()
    {
        var world = LootAbundance.Read(WriteWorld(folder));
        // A world whose settings do not parse is left out of the list.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Navezgane", "Broken")).FullName, "gameOptions.sdf"), "junk");
        Assert.Single(LootAbundance.FindWorlds(folder));

        // 110 is rejected as out of range, while 50 and 200 are accepted elsewhere in these tests.
        Assert.Throws<ArgumentOutOfRangeException>(() => LootAbundance.Apply(world, 110));
        // Restore throws when no original value has been recorded.
        Assert.Throws<InvalidOperationException>(() => LootAbundance.Restore(world));
        LootAbundance.Apply(world, 50);
        // The world read before that edit no longer matches the file.
        Assert.Throws<IOException>(() => LootAbundance.ApplyDropNothing(world));
    }

    static void Publish(string state) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(SevenDaysInventory.Inbox).FullName, "loot-state.txt"), state);

    [Fact]
    public void LiveLoot_ReadsThePublishedStateOrNothing()
    {
        // Before any loot-state.txt exists, Read gives null.
        Assert.Null(SevenDaysLiveLoot.Read());
        // The state line holds the Base64 map, the Base64 game, the percent and a 0 or 1 drop
        // flag, separated by tabs.
        Publish(B64("Navezgane") + "\t" + B64("MyGame") + "\t200\t1");
        Assert.Equal(new LiveLootState("Navezgane", "MyGame", 200, true), SevenDaysLiveLoot.Read());
        // A field that is not Base64, or a flag such as yes, makes Read return null instead of
        // throwing.
        Publish("not Base64\t" + B64("MyGame") + "\t200\t1");
        Assert.Null(SevenDaysLiveLoot.Read());
        Publish(B64("Navezgane") + "\t" + B64("MyGame") + "\t200\tyes");
        Assert.Null(SevenDaysLiveLoot.Read());
    }

    [Fact]
    public async Task LiveLoot_SendIsAnsweredByTheGame()
    {
        var world = LootAbundance.Read(WriteWorld(folder));
        // No world loaded in the game.
        Assert.Throws<InvalidOperationException>(() => SevenDaysLiveLoot.Send(world, 150));

        Publish(B64("Navezgane") + "\t" + B64("MyGame") + "\t100\t0");
        // Send waits for the game's answer, so it runs on another task while the test writes that
        // answer.
        var sent = Task.Run(() => SevenDaysLiveLoot.Send(world, 150));
        // The test plays the game: it takes the request and answers.
        string request = Path.Combine(SevenDaysInventory.Inbox, "loot-request.txt");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(request), 5000));
        // The request is the Base64 map and game, the word set, and the percent.
        Assert.Equal(B64("Navezgane") + "\t" + B64("MyGame") + "\tset\t150", File.ReadAllText(request));
        File.Delete(request);
        // An Applied answer carries the percent and the drop flag, which become the returned
        // state.
        File.WriteAllText(Path.Combine(SevenDaysInventory.Inbox, "loot-result.txt"), "Applied\t150\t1");
        Assert.Equal(new LiveLootState("Navezgane", "MyGame", 150, true), await sent);

        // A null percent is sent too. An Error answer becomes an InvalidOperationException
        // carrying the game's message.
        sent = Task.Run(() => SevenDaysLiveLoot.Send(world, null));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(request), 5000));
        File.Delete(request);
        File.WriteAllText(Path.Combine(SevenDaysInventory.Inbox, "loot-result.txt"), "Error\tThat world is not loaded.");
        Assert.Equal("That world is not loaded.", (await Assert.ThrowsAsync<InvalidOperationException>(() => sent)).Message);
    }
}
