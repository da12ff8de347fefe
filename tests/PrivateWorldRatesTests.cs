/*
 * Runs the same set-then-restore check over several PrivateWorldRates games, each through its
 * shared Instance. The field's value is written and reads back as on. Clearing it must leave the
 * file byte-identical with no other file beside it. Each case builds a small save in that game's
 * own format: UTF-8 JSON, UTF-16 XML with a byte order mark, a binary property save,
 * attribute-based XML, and JSON with a byte order mark.
 */
using System.Text;

namespace BellaRo.Tests;

public class PrivateWorldRatesTests : TempFolder
{
    /// <summary>Sets one field through the game's Instance, checks the file shows it, then undoes it.</summary>
    static void SetAndRestore(PrivateWorldRates game, string path, string key, decimal value, string raw, string? written)
    {
        var original = File.ReadAllBytes(path);
        var field = game.Fields.Single(f => f.Key == key);
        var world = game.Set(game.Read(path), field, value);
        // After a set, the setting holds the written raw text, is on, and has a null third part.
        Assert.Equal(new PrivateWorldRates.Setting(raw, true, null), world.Settings[key]);
        if (written is not null) Assert.Contains(written, File.ReadAllText(path));

        world = game.Set(world, field, null);
        Assert.False(world.Settings[key].On);
        Assert.Equal(original, File.ReadAllBytes(path));
        // Only the edited file is in its folder, so no backup copy is left there.
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void Bunker_ShopMoney()
    {
        // A nested money inside ownedItems comes before the root money. The check therefore looks
        // for money just before the closing brace, which shows that the root value changed.
        var path = Write("bunker-save.json", Encoding.UTF8.GetBytes("""{"version":41,"name":"Vault é","rankingEligible":false,"ownedItems":[{"money":9}],"upgradeLevels":[],"money":250}"""));
        SetAndRestore(BunkerSettings.Instance, path, "money", 5000, "5000", "\"money\":5000}");
    }

    [Fact]
    public void Feudal_Utf16WorldRates()
    {
        // The spaces around 1.50 are kept when 10 is written.
        var text = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<config>\r\n  <ID>1</ID>\r\n  <name>Père</name>\r\n  <skillsStatsMult> 1.50 </skillsStatsMult>\r\n</config>\r\n";
        // Written as UTF-16 little-endian with its byte order mark, matching the declared
        // encoding.
        var path = Write(Path.Combine("config", "world_1.xml"), [.. Encoding.Unicode.Preamble, .. Encoding.Unicode.GetBytes(text)]);
        SetAndRestore(FeudalSettings.Instance, path, "skillsStatsMult", 10, "10", "<skillsStatsMult> 10 </skillsStatsMult>");
    }

    [Fact]
    public void MedievalDynasty_SaveMultipliers()
    {
        using var bytes = new MemoryStream();
        using (var w = new BinaryWriter(bytes))
        {
            // A name is a 32-bit length that counts a trailing zero byte, then the ASCII bytes and
            // that zero.
            void Name(string s) { w.Write(s.Length + 1); w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
            // A property tag is its name, its type name, a 32-bit size and a zero 32-bit word.
            void Tag(string key, string type, int size) { Name(key); Name(type); w.Write(size); w.Write(0); }
            w.Write(0x53415647u); w.Write(2); w.Write(522); w.Write((ushort)4); w.Write((ushort)27); w.Write(new byte[6]);
            Name("++UE4+Release-4.27"); w.Write(3); w.Write(0); Name("/Game/Blueprints/Saves/SAVE_Game.SAVE_Game_C");
            Tag("Version", "StrProperty", 12); w.Write((byte)0); Name("1.6.0.0");
            Tag("Time", "StructProperty", 0); Name("ST_Time"); w.Write(new byte[17]);
            Tag("Technology", "StructProperty", 0); Name("ST_SAVE_TechnologyData"); w.Write(new byte[17]);
            Tag("Buildings", "ArrayProperty", 0); Name("StructProperty"); w.Write((byte)0);
            // XPGainMultiplier is a 4-byte float of 1.5 that follows a zero byte.
            Tag("XPGainMultiplier", "FloatProperty", 4); w.Write((byte)0); w.Write(1.5f);
            // The bool property has size 0 and two zero bytes after its tag.
            Tag("UnlimitedStamina", "BoolProperty", 0); w.Write((byte)0); w.Write((byte)0);
            // A None name ends the property list.
            Name("None"); w.Write(0);
        }
        var path = Write("Private.sav", bytes.ToArray());
        // No text is checked in this binary file, so written is null.
        SetAndRestore(MedievalDynastySettings.Instance, path, "XPGainMultiplier", 250, "250", null);
        // The second field is tested on the same file, starting from the bytes the first restore
        // put back.
        SetAndRestore(MedievalDynastySettings.Instance, path, "UnlimitedStamina", 1, "1", null);
    }

    [Fact]
    public void NoMansSky_GameplayAssists()
    {
        var path = Write(Path.Combine("Binaries", "SETTINGS", "GCUSERSETTINGSDATA.MXML"), Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Data template=\"GcUserSettingsData\">\r\n  <Property name=\"AutoScanDiscoveries\" value=\"false\" />\r\n"
            + "  <Property name='SpaceCombatFollowMode' value='Hold' />\r\n</Data>\r\n"));
        // Single-quoted attributes are read too. The value 1 is written as Toggle in place of
        // Hold.
        SetAndRestore(NoMansSkySettings.Instance, path, "SpaceCombatFollowMode", 1, "1", "value='Toggle'");
    }

    [Fact]
    public void ScheduleFreeSample_BankBalance()
    {
        var path = Write(Path.Combine("Schedule I Free Sample", "Saves", "76561190000000000", "SaveGame_1", "Money.json"),
            Encoding.UTF8.GetBytes("{\r\n  \"DataType\": \"MoneyData\",\r\n  \"DataVersion\": 0,\r\n  \"GameVersion\": \"0.3.3\",\r\n  \"OnlineBalance\": 1500.50,\r\n  \"Networth\": 0.0\r\n}"));
        // 1500.50 becomes 5000, and the comma and the Networth line after it stay as they were.
        SetAndRestore(ScheduleDemoBalance.Instance, path, "OnlineBalance", 5000, "5000", "\"OnlineBalance\": 5000,");
    }

    [Fact]
    public void Sunkenland_WorldDifficulty()
    {
        // The file starts with a UTF-8 byte order mark, which must still be there after the
        // restore.
        var path = Write(Path.Combine("Worlds", "Île", "WorldSetting.json"), [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes(
            """{"WorldSettingProfile":{"__type":"WorldSettingProfile, Assembly-CSharp","value":{"worldName":"Île","enemyDifficulty":1,"survivalDifficulty":2}}}""")]);
        // FindWorlds finds WorldSetting.json under Worlds, even with a non-ASCII world folder
        // name.
        Assert.Equal([path], SunkenlandSettings.FindWorlds(folder));
        SetAndRestore(SunkenlandSettings.Instance, path, "enemyDifficulty", 3, "3", "\"enemyDifficulty\":3,");
    }
}
