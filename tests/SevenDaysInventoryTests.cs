/*
 * Drives SevenDaysInventory through its file inbox. The test plays the game's part by deleting
 * request files and writing tab-separated result files, and each result call consumes its answer.
 * Install writes and re-enables the mod folder, CatalogItems reads items and English names from
 * the game's config, and flags and effects are inbox files whose presence or content is the state.
 */
using System.Xml.Linq;

namespace BellaRo.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another, which keeps the tests that share the
/// static inbox location from overlapping.
/// </summary>
[Collection("User folders")]
public class SevenDaysInventoryTests : SevenDaysInbox
{
    /// <summary>
    /// Creates the inbox when missing and returns a path inside it, so a test can write the game's
    /// side of the exchange.
    /// </summary>
    static string At(string name) => Path.Combine(Directory.CreateDirectory(SevenDaysInventory.Inbox).FullName, name);

    [Fact]
    public void Install_WritesTheModIntoTheNamedFolder()
    {
        string folder = Path.Combine(this.folder, "Mods", "BellaRoInventory");
        SevenDaysInventory.Install(folder);
        Assert.True(SevenDaysInventory.InstalledAt(folder));
        // "MZ" opens every Windows executable image, so the DLL written is at least a PE file.
        Assert.Equal("MZ"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, "BellaRo7DaysMod.dll"))[..2]);
        Assert.Equal("configs", XDocument.Load(Path.Combine(folder, "Config", "buffs.xml")).Root!.Name);
        // Installing again finds the same bytes and keeps no backups.
        SevenDaysInventory.Install(folder);
        Assert.Empty(Directory.GetFiles(folder, "*.bak", SearchOption.AllDirectories));

        // A mod the reset disabled is enabled again, its disabled manifest kept as a backup.
        File.Move(Path.Combine(folder, "ModInfo.xml"), Path.Combine(folder, "ModInfo.disabled.xml"));
        SevenDaysInventory.Install(folder);
        Assert.True(SevenDaysInventory.InstalledAt(folder));
        Assert.Single(Directory.GetFiles(folder, "ModInfo.disabled.xml.*.bak"));

        // A disabled manifest it does not own is preserved and nothing is written.
        string other = Directory.CreateDirectory(Path.Combine(folder, "Mods", "Other")).FullName;
        File.WriteAllText(Path.Combine(other, "ModInfo.disabled.xml"), "<xml><Name value=\"Other\"/></xml>");
        Assert.Throws<IOException>(() => SevenDaysInventory.Install(other));
        // One entry means no manifest, DLL or backup was added before the refusal.
        Assert.Single(Directory.GetFileSystemEntries(other));
    }

    [Fact]
    public void CatalogItems_ListsTheGameItemsWithEnglishNames()
    {
        // Without Data/Config/items.xml the catalog throws instead of returning an empty list.
        Assert.Throws<IOException>(() => SevenDaysInventory.CatalogItems(folder));
        string config = Directory.CreateDirectory(Path.Combine(folder, "Data", "Config")).FullName;
        File.WriteAllText(Path.Combine(config, "items.xml"), """
            <items>
              <item name="resourceWood"><property name="Group" value="Resources,Basics"/></item>
              <item name="gunPistol"><property name="Group" value="Ammo, Ranged Weapons"/><property name="ShowQuality" value="True"/></item>
              <item name="gunPistolGold"><property name="Extends" value="gunPistol"/></item>
              <item name="gunPistolDev"><property name="Extends" value="gunPistol"/><property name="CreativeMode" value="Dev"/></item>
              <item name="bad name"/>
            </items>
            """);
        // A quoted CSV field keeps its comma, so the English name is "Pistol, 9mm".
        File.WriteAllText(Path.Combine(config, "Localization.csv"), "Key,File,english\nresourceWood,items,Wood\ngunPistol,items,\"Pistol, 9mm\"\n");

        var items = SevenDaysInventory.CatalogItems(folder);
        // Items come back sorted by name. gunPistolDev, marked CreativeMode Dev, and the item
        // whose name has a space are left out.
        Assert.Equal(["gunPistol", "gunPistolGold", "resourceWood"], items.Select(i => i.Name));
        // gunPistolGold has no localization row, so its internal name serves as the display name.
        Assert.Equal(["Pistol, 9mm", "gunPistolGold", "Wood"], items.Select(i => i.DisplayName));
        // gunPistolGold declares no ShowQuality but inherits it through Extends.
        Assert.Equal([true, true, false], items.Select(i => i.HasQuality));
        // items[1] is gunPistolGold, whose categories come from gunPistol; the entry written
        // "Ranged Weapons" is reported as Weapons.
        Assert.Equal(["Ammo", "Weapons"], items[1].Categories);
        Assert.Equal(["Resources", "Basics"], items[2].Categories);
    }

    [Fact]
    public void Add_IsAnsweredByTheGame()
    {
        // No ready.txt in the inbox means no world is loaded, so Add refuses.
        Assert.Throws<InvalidOperationException>(() => SevenDaysInventory.Add("resourceWood", 5));
        // The game publishes its version while a world is loaded.
        File.WriteAllText(At("ready.txt"), "1.0.17\tgame");
        SevenDaysInventory.Add("resourceWood", 5);
        // The request is item, count and quality separated by tabs, with quality 0 when none is
        // given.
        Assert.Equal("resourceWood\t5\t0", File.ReadAllText(At("request.txt")));
        // Only one request may be pending: a second Add throws while request.txt is still there.
        Assert.Throws<IOException>(() => SevenDaysInventory.Add("resourceWood", 5));
        Assert.Null(SevenDaysInventory.Result());

        // The game takes the request and answers.
        File.Delete(At("request.txt"));
        File.WriteAllText(At("result.txt"), "Added\tresourceWood\t5\t0");
        Assert.Equal("Added 5 × resourceWood to the live inventory.", SevenDaysInventory.Result());
        // Result deletes or consumes the answer, so a second call finds nothing.
        Assert.Null(SevenDaysInventory.Result());

        SevenDaysInventory.Add("gunPistol", 1, 4);
        File.Delete(At("request.txt"));
        File.WriteAllText(At("result.txt"), "Error\tThe backpack is full.");
        // For an Error line, the text after the tab is returned unchanged.
        Assert.Equal("The backpack is full.", SevenDaysInventory.Result());
        Assert.Throws<ArgumentException>(() => SevenDaysInventory.Add("resource Wood", 5));
    }

    [Fact]
    public void NextLoot_ArmAnswerAndCancel()
    {
        SevenDaysInventory.ArmNextLoot("gunPistol", 1, 3);
        Assert.True(SevenDaysInventory.NextLootArmed);
        Assert.Equal("gunPistol\t1\t3", File.ReadAllText(At("next-loot-armed.txt")));
        // Arming again while armed throws instead of replacing the pending item.
        Assert.Throws<InvalidOperationException>(() => SevenDaysInventory.ArmNextLoot("resourceWood", 5));

        // The game fills the next opened container and disarms.
        File.Delete(At("next-loot-armed.txt"));
        File.WriteAllText(At("next-loot-result.txt"), "Added\tgunPistol\t1\t3");
        Assert.Equal("Added 1 × gunPistol at quality 3 to the opened loot container. Next-loot is disarmed.", SevenDaysInventory.NextLootResult());
        Assert.Null(SevenDaysInventory.NextLootResult());

        SevenDaysInventory.ArmNextLoot("resourceWood", 5);
        SevenDaysInventory.CancelNextLoot();
        Assert.False(SevenDaysInventory.NextLootArmed);
        // A count of 30001 is above the accepted limit.
        Assert.Throws<ArgumentException>(() => SevenDaysInventory.ArmNextLoot("resourceWood", 30001));
    }

    [Fact]
    public void FlagsAndEffects_AreFilesInTheInbox()
    {
        SevenDaysInventory.SetDuplicate(true);
        SevenDaysInventory.SetFlag("unlimited-ammo.on", true);
        SevenDaysInventory.SetFlag("no-damage.on", true);
        Assert.True(SevenDaysInventory.Duplicate && SevenDaysInventory.UnlimitedAmmo && SevenDaysInventory.NoDamage);
        SevenDaysInventory.SetFlag("no-damage.on", false);
        Assert.False(SevenDaysInventory.NoDamage);
        // A flag name with path segments is refused, so flag files stay inside the inbox.
        Assert.Throws<ArgumentException>(() => SevenDaysInventory.SetFlag("../escape.on", true));

        SevenDaysInventory.SetEffect("melee", true, 2.5);
        Assert.True(SevenDaysInventory.EffectEnabled("melee"));
        Assert.Equal(2.5, SevenDaysInventory.EffectMultiplier("melee"));
        // An effect never set reads as 2.
        Assert.Equal(2, SevenDaysInventory.EffectMultiplier("craft"));
        SevenDaysInventory.SetEffect("melee", false, 1);
        Assert.False(SevenDaysInventory.EffectEnabled("melee"));
        // NaN is refused as a multiplier.
        Assert.Throws<ArgumentOutOfRangeException>(() => SevenDaysInventory.SetEffect("ranged", true, double.NaN));
        // SetEffect refuses speed, although SevenDaysModifiers writes effect-speed.txt into this
        // same inbox.
        Assert.Throws<ArgumentException>(() => SevenDaysInventory.SetEffect("speed", true, 2));
    }
}
