using System.Diagnostics;
using System.Text;

namespace BellaRo.Tests;

/// <summary>Points LocalApplicationData (XDG_DATA_HOME) at a temp folder for the Digbound tests.</summary>
public sealed class DigboundHome : IDisposable
{
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    internal readonly string Root = Directory.CreateTempSubdirectory("bellaro-digbound-").FullName;

    public DigboundHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(Root, true);
    }
}

[Collection("User folders")]
public class DigboundTests : IClassFixture<DigboundHome>
{
    readonly DigboundHome home;
    readonly string saves;

    public DigboundTests(DigboundHome home)
    {
        this.home = home;
        foreach (var folder in Directory.GetDirectories(home.Root)) Directory.Delete(folder, true);
        saves = Directory.CreateDirectory(Path.Combine(home.Root, "DigboundGame", "Saved", "SaveGames")).FullName;
    }

    /// <summary>
    /// A fresh save in the GVAS layout DigboundSave reads: no player yet, PlayerRotation, then
    /// DigVolumes with the nine chunks of the cleared-mine data, eight densities each.
    /// </summary>
    static byte[] Save(float density)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        void Name(string text) { writer.Write(text.Length + 1); writer.Write(Encoding.ASCII.GetBytes(text + "\0")); }
        writer.Write("GVAS"u8);
        Name("PlayerRotation");
        writer.Write(new byte[2500]);
        Name("DigVolumes");
        for (var chunk = 0; chunk < 9; chunk++)
        {
            Name(chunk.ToString("X32"));
            Name("savedDensityField");
            Name("ArrayProperty");
            writer.Write(1);
            Name("FloatProperty");
            writer.Write(0);
            // Payload size (count and floats), a flag byte, then the count.
            writer.Write(36);
            writer.Write((byte)0);
            writer.Write(8);
            for (var i = 0; i < 8; i++) writer.Write(density);
        }
        writer.Write(new byte[1500]);
        return data.ToArray();
    }

    string Write(string slot, byte[] data)
    {
        var path = Path.Combine(saves, "Game_Save_" + slot + ".sav");
        File.WriteAllBytes(path, data);
        return path;
    }

    string[] Backups() => Directory.GetFiles(Path.Combine(saves, "BellaRoBackups"));

    /// <summary>Runs an edit that changes the save and checks the save as it was is among the backups.</summary>
    DigboundSave.Slot Backed(string path, Func<string, DigboundSave.Slot> edit)
    {
        var before = File.ReadAllBytes(path);
        var slot = edit(path);
        Assert.NotEqual(before, File.ReadAllBytes(path));
        Assert.Contains(Backups(), backup => File.ReadAllBytes(backup).SequenceEqual(before));
        return slot;
    }

    /// <summary>A game folder with the executable, prepared by Install.</summary>
    string Game(params string[] mods)
    {
        var game = Path.Combine(home.Root, "Digbound");
        var win64 = Directory.CreateDirectory(Path.Combine(game, "DigboundGame", "Binaries", "Win64", "ue4ss", "Mods")).Parent!.Parent!.FullName;
        File.WriteAllText(Path.Combine(win64, "DigboundGame-Win64-Shipping.exe"), "");
        File.WriteAllLines(Path.Combine(win64, "ue4ss", "Mods", "mods.txt"), mods);
        DigboundRuntime.Install(game);
        return game;
    }

    [Fact]
    public void SaveEdits_FillAFreshSaveThenSetFieldsItemsAndGems()
    {
        var path = Write("1", Save(0));
        var fresh = DigboundSave.Read(path);
        Assert.True(fresh.Fresh);
        Assert.All(fresh.Values.Values, value => Assert.Equal(0, value));

        // Money is 0 in the player template too, so this only adds the player block.
        var slot = Backed(path, p => DigboundSave.Set(p, "Money", 0));
        Assert.False(slot.Fresh);
        Assert.Equal(["Coal", "Esmerald", "Gold", "Rock"], slot.Items.Keys.Order());
        Assert.Equal(3, Backed(path, p => DigboundSave.Set(p, "DigRadius", 3)).Values["DigRadius"]);
        Assert.Equal(40, Backed(path, p => DigboundSave.SetItem(p, "Rock", 40)).Items["Rock"]);

        // The held Esmerald is raised to 1 in place; Ruby and Diamond are added.
        slot = Backed(path, DigboundSave.AddGemSet);
        Assert.Equal(new Dictionary<string, double> { ["Rock"] = 40, ["Coal"] = 0, ["Gold"] = 0, ["Esmerald"] = 1, ["Ruby"] = 1, ["Diamond"] = 1 }, slot.Items);
        Assert.Equal(3, DigboundSave.Read(path).Values["DigRadius"]);
    }

    [Fact]
    public void SaveEdits_RefuseOutOfLimitValuesUnknownItemsAndOtherFiles()
    {
        var path = Write("1", Save(0));
        DigboundSave.Set(path, "Money", 0);
        var before = File.ReadAllBytes(path);

        Assert.Throws<ArgumentOutOfRangeException>(() => DigboundSave.Set(path, "DigRadius", 6));
        Assert.Throws<InvalidOperationException>(() => DigboundSave.SetItem(path, "Ruby", 1));
        Assert.Throws<InvalidOperationException>(() => DigboundSave.Read(Path.Combine(home.Root, "Game_Save_1.sav")));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void ClearMine_RaisesTheDensitiesToTheClearedMineOnce()
    {
        var path = Write("1", Save(0.25f));

        Assert.True(Backed(path, DigboundSave.ClearMine).Fresh);
        Assert.Equal(Save(1), File.ReadAllBytes(path));

        // Nothing is left to raise: no write and no second backup.
        DigboundSave.ClearMine(path);
        Assert.Single(Backups());
    }

    [Fact]
    public void CollectAll_AddsTheGemsAndPutsBackAMissingMissionsBlockThenRefusesTheMarking()
    {
        var first = Write("1", Save(0));
        var second = Write("2", Save(0));
        DigboundSave.Set(first, "Money", 0);
        DigboundSave.Set(second, "Money", 0);
        // The first save loses its Missions block, which ends where Money's length prefix starts.
        var bytes = File.ReadAllBytes(first);
        int missions = bytes.AsSpan().IndexOf("Missions\0"u8) - 4, money = bytes.AsSpan().IndexOf("Money\0"u8) - 4;
        File.WriteAllBytes(first, [.. bytes[..missions], .. bytes[money..]]);
        DigboundSave.AddGemSet(second);
        var expected = File.ReadAllBytes(second);

        // The skulls and door keys are not marked, and the user is told so.
        Assert.Throws<InvalidOperationException>(() => DigboundSave.CollectAll(first));
        Assert.Equal(expected, File.ReadAllBytes(first));

        // A save with the gems and a Missions block is left as it is.
        Assert.Throws<InvalidOperationException>(() => DigboundSave.CollectAll(second));
        Assert.Equal(expected, File.ReadAllBytes(second));
    }

    [Fact]
    public void RuntimeInstall_PutsTheFilesInPlaceAndLeavesOneModLine()
    {
        var game = Game("OtherMod : 1", "  bellarodigbound : 0", "BellaRoDigboundProbe : 1");
        // A second install finds the same runtime and keeps it.
        DigboundRuntime.Install(game);

        var win64 = Path.Combine(game, "DigboundGame", "Binaries", "Win64");
        foreach (var file in new[] { "dwmapi.dll", "ue4ss/UE4SS.dll", "ue4ss/LICENSE", "ue4ss/UE4SS-settings.ini", "ue4ss/UE4SS_SDK_Backends/UE4SS.json", "ue4ss/Mods/BellaRoDigbound/Scripts/main.lua" })
            Assert.True(File.Exists(Path.Combine(win64, file)), file);
        Assert.Equal(["OtherMod : 1", "BellaRoDigbound : 1"], File.ReadAllLines(Path.Combine(win64, "ue4ss", "Mods", "mods.txt")));

        // Another runtime already in place is refused and kept.
        File.WriteAllText(Path.Combine(win64, "dwmapi.dll"), "another runtime");
        Assert.Throws<IOException>(() => DigboundRuntime.Install(game));
        Assert.Equal("another runtime", File.ReadAllText(Path.Combine(win64, "dwmapi.dll")));
    }

    [Fact]
    public async Task RuntimeRun_SendsTheRequestReturnsTheGamesAnswerAndRefusesAStaleRequest()
    {
        var save = Write("1", Save(0));
        var games = new[] { new InstalledGame("Digbound", "Steam", Game(), 5130880, null) };
        // The running game: sleep under the game's process name.
        var exe = Path.Combine(home.Root, "DigboundGame-Win64-Shipping");
        File.CreateSymbolicLink(exe, "/bin/sleep");
        using var running = Process.Start(exe, "60");
        try
        {
            var runtime = Path.Combine(home.Root, "TalmeRio", "BellaRo", "Digbound Runtime");
            var request = Path.Combine(runtime, "request.tsv");
            var action = Task.Run(() => DigboundRuntime.Run("clear", games));
            SpinWait.SpinUntil(() => File.Exists(request) || action.IsCompleted, TimeSpan.FromSeconds(30));
            Assert.False(action.IsCompleted, action.Exception?.ToString());

            // The game's side: take the request and answer with its nonce.
            var sent = File.ReadAllText(request).Split('\t');
            Assert.Equal("clear", sent[1]);
            File.Delete(request);
            File.WriteAllText(Path.Combine(runtime, "result.tsv"), sent[0] + "\tOK\tMine cleared.");
            Assert.Equal("Mine cleared.", await action);
            Assert.Equal(File.ReadAllBytes(save), File.ReadAllBytes(Assert.Single(Backups())));

            // A request the game has not taken is refused.
            File.WriteAllText(request, "0\tcollect");
            Assert.Throws<IOException>(() => DigboundRuntime.Run("collect", games));
        }
        finally { running.Kill(); }
    }
}
