using System.Text;

namespace BellaRo.Tests;

public class AlchemyLoreTests : TempFolder
{
    // The stand-in codec's save: the CHAF header with the three coin fields, then the lore lines.
    string Save(string name, string lore)
    {
        // The prefix counts the trailing zero, so "Gold" becomes 5, the four letters, then 0.
        static byte[] F(string s) => [.. BitConverter.GetBytes(s.Length + 1), .. Encoding.ASCII.GetBytes(s), 0];
        // The same byte run the codec's Header searches for, followed by the int32 it reads after
        // it.
        static byte[] Int(string name, int value) => [.. F(name), .. F("IntProperty"), 0, 0, 0, 0, 4, 0, 0, 0, 0, .. BitConverter.GetBytes(value)];
        var path = Path.Combine(folder, "76561", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 1 + 4 + 4 + 3 bytes put the first header field at offset 12, where the codec starts
        // looking for "None" "None".
        File.WriteAllBytes(path, [213, .. "CHAF"u8, 0, 0, 0, 0, .. "OKG"u8, .. Int("Gold", 300), .. Int("GoldSilver", 20),
            .. Int("GoldGold", 2), .. F("None"), .. F("None"), .. Encoding.UTF8.GetBytes(lore)]);
        return path;
    }

    [Fact]
    public void SetThenSwitchOff_EditsThroughTheCodecAndRestoresTheSave()
    {
        var path = Save("SaveGame1.sav", "points=7\nexperience=12.5\nrefunds=1\n");
        Save("SaveGame.sav", "points=1\n");
        // SaveGame.sav holds a lore line too, yet only SaveGame1.sav is expected.
        Assert.Equal([path], AlchemyLore.Find(folder));
        var before = File.ReadAllBytes(path);
        var world = AlchemyLore.Read(path);
        // Level is absent, so it reads -1; the last three are the coin fields.
        Assert.Equal([7, 12.5, 1, -1, 300, 20, 2], world.Values);

        var edited = AlchemyLore.Set(world, 1, 4000.25);
        Assert.Equal([7, 4000.25, 1, -1, 300, 20, 2], edited.Values);
        Assert.Equal(new AlchemyLore.Mark("experience", 12.5, 4000.25), edited.Override("experience"));
        var reread = AlchemyLore.Read(path);
        Assert.Equal(edited.Values, reread.Values);
        Assert.Equal(edited.Override("experience"), reread.Override("experience"));

        var off = AlchemyLore.Set(edited, 1, null);
        Assert.Null(off.Session);
        // Switching off must give back the save byte for byte.
        Assert.Equal(before, File.ReadAllBytes(path));
        // Coins can only be switched off; a level the save lacks cannot be set.
        Assert.Throws<IOException>(() => AlchemyLore.Set(off, 4, 500));
        Assert.Throws<IOException>(() => AlchemyLore.Set(off, 3, 2));
    }

    [Fact]
    public void GameProgressAfterAnEdit_WinsOverTheMark()
    {
        var path = Save("AutoSave3.sav", "points=7\nexperience=0\nrefunds=0\nlevel=2\n");
        var edited = AlchemyLore.Set(AlchemyLore.Read(path), 0, 100);
        // The game spends points and saves: the edit can no longer be changed, only switched off.
        var played = Save("AutoSave3.sav", "points=40\nexperience=0\nrefunds=0\nlevel=3\n");
        Assert.Throws<IOException>(() => AlchemyLore.Set(edited, 0, 200));
        var world = AlchemyLore.Read(played);
        Assert.True(world.Session!.Changed);
        Assert.Throws<IOException>(() => AlchemyLore.Set(world, 0, 200));
        Assert.Null(AlchemyLore.Set(world, 0, null).Session);
        Assert.EndsWith("points=40\nexperience=0\nrefunds=0\nlevel=3\n", File.ReadAllText(played));

        // The codec's own refusal reaches the caller as its message.
        var broken = Save("SaveGame2.sav", "points=many\n");
        Assert.Contains("many", Assert.Throws<IOException>(() => AlchemyLore.Read(broken)).Message);
    }
}
