/*
 * Exercises RaftSettings on hand-built world saves placed under a temporary user folder. Payload
 * writes a minimal binary-serialized record, and Host stores it where Find searches. The tests
 * read the game mode, switch it to a preset and back byte for byte, and check what is refused:
 * creative worlds, files changed since reading, truncated streams and layouts where the mode
 * appears twice.
 */
namespace BellaRo.Tests;

public class RaftSettingsTests : TempFolder
{
    /// <summary>
    /// Find is pointed at this folder, so every save Host writes must sit below it.
    /// </summary>
    string Users => Path.Combine(folder, "Redbeet Interactive", "Raft", "User");

    /// <summary>An RGD_Game with a world Guid, a GameMode and a name, written record by record as NRBF.</summary>
    static byte[] Payload(int mode, string name = "w")
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // Serialization header record: root object id 1, header id -1, format version 1.0.
        w.Write((byte)0); w.Write(1); w.Write(-1); w.Write(1); w.Write(0);
        // Library record 2, which the RGD_Game and GameMode class records refer to.
        w.Write((byte)12); w.Write(2); w.Write("Assembly-CSharp, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null");
        w.Write((byte)5); w.Write(1); w.Write("RGD_Game"); w.Write(3); w.Write("worldGuid"); w.Write("gameMode"); w.Write("name");
        // Member kinds follow (system class, class, string), then the type of each non-primitive
        // member, then the library id of RGD_Game itself.
        w.Write([3, 4, 1]); w.Write("System.Guid"); w.Write("GameMode"); w.Write(2); w.Write(2);
        w.Write((byte)4); w.Write(3); w.Write("System.Guid"); w.Write(11);
        foreach (var field in "abcdefghijk") w.Write("_" + field);
        // Eleven primitive members, typed Int32, two Int16 and eight Byte, as the Guid fields are
        // laid out.
        w.Write(new byte[11]); w.Write([8, 7, 7, 2, 2, 2, 2, 2, 2, 2, 2]);
        w.Write(0x12345678); w.Write((short)1); w.Write((short)2); w.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        // The GameMode object holds one Int32 value__ and comes before the name string, so a
        // different name never moves the mode bytes.
        w.Write((byte)5); w.Write(4); w.Write("GameMode"); w.Write(1); w.Write("value__"); w.Write([0, 8]); w.Write(2); w.Write(mode);
        w.Write((byte)6); w.Write(5); w.Write(name);
        w.Write((byte)11);
        return stream.ToArray();
    }

    string Host(string world, byte[] payload)
    {
        // Find expects the save inside a folder ending in "-Latest" under World/<world> of a User_
        // folder.
        var latest = Directory.CreateDirectory(Path.Combine(Users, "User_1", "World", world, "2026.01.01-10.00.00-Latest"));
        var file = Path.Combine(latest.FullName, world + ".rgd");
        File.WriteAllBytes(file, payload);
        return file;
    }

    [Fact]
    public void WorldDifficulty_SetsPeacefulAndRestoresTheOriginal()
    {
        var original = Payload(0);
        var file = Host("w", original);
        Assert.Equal([file], RaftSettings.Find(Users));

        var world = RaftSettings.Read(file);
        Assert.Equal((0, false, false), (world.Mode, world.On, world.Conflict));
        // Switching on writes exactly what Payload(5) holds, so only the four mode bytes change.
        var peaceful = RaftSettings.Set(world, true, 5);
        Assert.Equal((5, true), (peaceful.Mode, peaceful.On));
        Assert.Equal(Payload(5), File.ReadAllBytes(file));

        // Switching off writes back the mode 0 read at first even though 5 is passed again, so the
        // returned world must carry the original mode.
        var restored = RaftSettings.Set(peaceful, false, 5);
        Assert.Equal((0, false), (restored.Mode, restored.On));
        Assert.Equal(original, File.ReadAllBytes(file));
    }

    [Fact]
    public void WorldDifficulty_RefusesCreativeChangedAndForeignFiles()
    {
        var creative = RaftSettings.Read(Host("c", Payload(RaftSettings.PresetMode.Creative)));
        // A creative world is refused outright rather than being given the preset.
        Assert.Throws<IOException>(() => RaftSettings.Set(creative, true, 5));

        var file = Host("w", Payload(0));
        var world = RaftSettings.Read(file);
        // The file changes after Read, so Set sees a different mode on disk and refuses instead of
        // overwriting it.
        File.WriteAllBytes(file, Payload(1));
        Assert.Throws<IOException>(() => RaftSettings.Set(world, true, 5));

        // A torn payload, and a name that repeats the GameMode definition so the mode is not located once.
        Assert.Throws<InvalidDataException>(() => RaftSettings.Read(Host("x", Payload(0)[..60])));
        Assert.Throws<InvalidDataException>(() => RaftSettings.Read(Host("y", Payload(0, "\bGameMode\u0001\0\0\0\avalue__\0\b"))));
    }
}
