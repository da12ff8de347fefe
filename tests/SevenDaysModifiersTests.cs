/*
 * Tests SevenDaysModifiers in two modes. Speed is a live value written to effect-speed.txt in the
 * inventory inbox. Hunger is a modlet folder under Mods, patched from the entity and buff
 * definitions that WriteGame fakes. The tests toggle both, check that edits to generated files are
 * detected, and rebuild an older hash-stamped speed modlet so MigrateLegacySpeed can turn it into
 * the live file plus a backup.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace BellaRo.Tests;

[Collection("User folders")]
public class SevenDaysModifiersTests : SevenDaysInbox
{
    /// <summary>
    /// Passed as modsRoot so every modlet is written inside the temporary folder.
    /// </summary>
    string Mods => Path.Combine(folder, "Mods");
    static string SpeedFlag => Path.Combine(SevenDaysInventory.Inbox, "effect-speed.txt");

    /// <summary>A game folder with the player and status-buff definitions the hunger option patches.</summary>
    internal static string WriteGame(string root)
    {
        string config = Directory.CreateDirectory(Path.Combine(root, "Game", "Data", "Config")).FullName;
        File.WriteAllText(Path.Combine(config, "entityclasses.xml"), """
            <entity_classes>
              <entity_class name="playerMale">
                <property name="Buffs" value="buffStatusCheck01,buffOther"/>
                <effect_group>
                  <passive_effect name="FoodChangeOT" operation="base_subtract" value="0.01"/>
                  <passive_effect name="FoodLossPerStaminaPointGained" operation="base_set" value="0.5"/>
                </effect_group>
              </entity_class>
              <entity_class name="playerFemale" extends="playerMale"/>
            </entity_classes>
            """);
        File.WriteAllText(Path.Combine(config, "buffs.xml"), """
            <buffs>
              <buff name="buffStatusCheck01"><update_rate value="1"/></buff>
              <buff name="god"><effect_group><triggered_effect trigger="onSelfBuffUpdate" action="ModifyStats" stat="Food" operation="set" value="100"/></effect_group></buff>
            </buffs>
            """);
        return Path.Combine(root, "Game");
    }

    [Fact]
    public void Speed_IsALiveFlagFile()
    {
        // Speed reads no game files, so an empty game path is accepted.
        Assert.Equal("Movement speed applied live at 2.5×.", SevenDaysModifiers.SetEnabled("", "speed", true, 2.5, Mods));
        Assert.Equal("2.5", File.ReadAllText(SpeedFlag));
        Assert.Equal(new SevenDaysModifiers.State(true, 2.5), SevenDaysModifiers.ReadState("speed", Mods));

        SevenDaysModifiers.SetEnabled("", "speed", false, 2.5, Mods);
        Assert.Equal(new SevenDaysModifiers.State(false, null), SevenDaysModifiers.ReadState("speed", Mods));
        Assert.Throws<ArgumentOutOfRangeException>(() => SevenDaysModifiers.SetEnabled("", "speed", true, 1.3, Mods));
        File.WriteAllText(SpeedFlag, "fast");
        // Content that is not a number raises an error instead of reading as off.
        Assert.Throws<InvalidDataException>(() => SevenDaysModifiers.ReadState("speed", Mods));
    }

    [Fact]
    public void Modlet_OnThenOff()
    {
        string game = WriteGame(folder);
        Assert.Equal("Enabled. Restart the game to load the change.", SevenDaysModifiers.SetEnabled(game, "hunger", true, modsRoot: Mods));
        Assert.Equal(new SevenDaysModifiers.State(true, null), SevenDaysModifiers.ReadState("hunger", Mods));
        string buffs = File.ReadAllText(Path.Combine(Mods, "BellaRoPlayer_hunger", "Config", "buffs.xml"));
        Assert.Contains("<append xpath=\"/buffs/buff[@name='buffStatusCheck01']\">", buffs);
        Assert.Contains("stat=\"Food\" operation=\"set\" value=\"100\"", buffs);

        Assert.Equal("Disabled. Restart the game to load the change.", SevenDaysModifiers.SetEnabled(game, "hunger", false, modsRoot: Mods));
        Assert.Equal(new SevenDaysModifiers.State(false, null), SevenDaysModifiers.ReadState("hunger", Mods));
        // The kept patches come back on without the game folder.
        SevenDaysModifiers.SetEnabled("", "hunger", true, modsRoot: Mods);
        Assert.True(SevenDaysModifiers.ReadState("hunger", Mods).Enabled);

        File.AppendAllText(Path.Combine(Mods, "BellaRoPlayer_hunger", "Config", "buffs.xml"), "<!-- edited -->");
        // Appending only an XML comment still makes ReadState throw, so it checks the raw file and
        // not just the parsed patch.
        Assert.Throws<IOException>(() => SevenDaysModifiers.ReadState("hunger", Mods));
    }

    [Fact]
    public void MigrateLegacySpeed_MovesTheOldFolderOutAndKeepsItsRate()
    {
        // The startup speed modlet of earlier versions, at 2×.
        var option = SevenDaysModifiers.Options[0];
        string folder = Path.Combine(Mods, "BellaRoPlayer_speed");
        new XElement("xml", new XElement("Name", new XAttribute("value", "BellaRoPlayer_speed")),
            new XElement("DisplayName", new XAttribute("value", "BellaRo • " + option.Title)), new XElement("Version", new XAttribute("value", "1.0.0")),
            new XElement("Author", new XAttribute("value", "TalmeRio")), new XElement("Description", new XAttribute("value", option.Description)))
            .Save(Path.Combine(Directory.CreateDirectory(folder).FullName, "ModInfo.xml"));
        var patch = new XElement("configs", new XElement("set", new XAttribute("xpath", "/entity_classes/entity_class[@name='playerMale']/@value"), "8"));
        // The hash is SHA-256 over "speed/entityclasses.xml/2/" followed by the unformatted patch.
        // The header comment carries option, rate and hash, and ReadState takes rate 2 from it.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("speed/entityclasses.xml/2/" + patch.ToString(SaveOptions.DisableFormatting))));
        new XDocument(new XComment("BellaRoV1|speed|2|" + hash), patch).Save(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Config")).FullName, "entityclasses.xml"));
        Assert.Equal(new SevenDaysModifiers.State(true, 2), SevenDaysModifiers.ReadState("speed", Mods));

        Assert.True(SevenDaysModifiers.MigrateLegacySpeed(Mods));
        Assert.False(Directory.Exists(folder));
        // The rate from the modlet becomes the live file's text, "2".
        Assert.Equal("2", File.ReadAllText(SpeedFlag));
        // Exactly one moved copy of the folder lands in the per-user local application data
        // backups.
        Assert.Single(Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalmeRio", "BellaRo", "Backups", "7DaysSpeed"), "BellaRoPlayer_speed-*"));
        // With the folder gone, a second migration has nothing to do and returns false.
        Assert.False(SevenDaysModifiers.MigrateLegacySpeed(Mods));
    }
}
