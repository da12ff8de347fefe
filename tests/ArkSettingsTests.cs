/*
 * Tests ArkSettings switching one rate of a GameUserSettings.ini on and off in a temp folder.
 * Switching off must restore the file byte for byte, even after the game rewrites the value, and
 * duplicate or unreadable keys must be refused. Each test writes its file through Ini, then calls
 * Read and Set with one entry of ArkSettings.Rates.
 */
namespace BellaRo.Tests;

public class ArkSettingsTests : TempFolder
{
    /// <summary>
    /// Writes the text where ArkSettings.Find looks, under
    /// ShooterGame/Saved/Config/WindowsNoEditor. It returns the path Find gives for id 346110, and
    /// the null-forgiving operator asserts that Find locates it.
    /// </summary>
    string Ini(string text)
    {
        var config = Path.Combine(folder, "ShooterGame", "Saved", "Config", "WindowsNoEditor");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "GameUserSettings.ini"), text);
        return ArkSettings.Find(folder, 346110)!;
    }

    [Fact]
    public void SwitchOnThenOff_RestoresTheFile()
    {
        var path = Ini("[ServerSettings]\r\nDifficultyOffset=0.5\r\n\r\n[SessionSettings]\r\nSessionName=Mine\r\n");
        var before = File.ReadAllBytes(path);
        var rate = ArkSettings.Rates[0];
        // With the key absent, the rate reads as off at 1.
        Assert.Equal(new ArkSettings.State(false, 1), ArkSettings.Read(path, rate));

        Assert.Equal(new ArkSettings.State(true, 3), ArkSettings.Set(path, rate, true, 3));
        // Switching on inserts the key as the first line of the existing section and keeps the
        // file's CRLF endings.
        Assert.Contains($"[ServerSettings]\r\n{rate.Key}=3\r\nDifficultyOffset", File.ReadAllText(path));
        Assert.Equal(new ArkSettings.State(false, 1), ArkSettings.Set(path, rate, false, 3));
        // Off puts back the exact original bytes, and the single file in the folder shows no side
        // file is left.
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

        // A non-numeric rate is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ArkSettings.Parse("fast"));
    }

    [Fact]
    public void GameRewrite_KeepsTheOriginalAndStaleRecordsGiveWay()
    {
        var rate = ArkSettings.Rates[1];
        var path = Ini($"[ServerSettings]\n{rate.Key}=1.5\n");
        ArkSettings.Set(path, rate, true, 3);
        // The game writes its floats back with six decimals; the rate stays on and restores 1.5.
        File.WriteAllText(path, $"[ServerSettings]\n{rate.Key}=3.000000\n");
        Assert.Equal(new ArkSettings.State(true, 3), ArkSettings.Read(path, rate));
        ArkSettings.Set(path, rate, false, 3);
        // The restored 1.5 keeps the file's LF endings.
        Assert.Equal($"[ServerSettings]\n{rate.Key}=1.5\n", File.ReadAllText(path));

        // A value set in the game after BellaRo's counts as off and becomes the one to restore.
        ArkSettings.Set(path, rate, true, 2);
        File.WriteAllText(path, $"[ServerSettings]\n{rate.Key}=4.000000\n");
        Assert.False(ArkSettings.Read(path, rate).Enabled);
        // Switching on again records 4.000000 as the value to restore, so switching off returns
        // the game's text verbatim and not the earlier 1.5.
        ArkSettings.Set(path, rate, true, 5);
        ArkSettings.Set(path, rate, false, 5);
        Assert.Equal($"[ServerSettings]\n{rate.Key}=4.000000\n", File.ReadAllText(path));
    }

    [Fact]
    public void Refuses_AmbiguousOrUnreadableFiles()
    {
        var rate = ArkSettings.Rates[2];
        // Two lines with the same key make the value ambiguous, so Read throws rather than choose
        // one.
        Assert.Throws<InvalidDataException>(() => ArkSettings.Read(Ini($"[ServerSettings]\n{rate.Key}=2\n{rate.Key}=3\n"), rate));
        Assert.Throws<InvalidDataException>(() => ArkSettings.Read(Ini($"[ServerSettings]\n{rate.Key}=lots\n"), rate));
        // With no section yet, switching on starts one at the end.
        var path = Ini("[/Script/Engine.GameUserSettings]\nbUseVSync=False");
        ArkSettings.Set(path, rate, true, 2.5);
        // A newline is added after the last line, which had none, before the new section.
        Assert.Equal($"[/Script/Engine.GameUserSettings]\nbUseVSync=False\n[ServerSettings]\n{rate.Key}=2.5\n", File.ReadAllText(path));
    }
}
