/*
 * Tests that CasualPractice adds host rules to a server cfg inside a marked block and reads them
 * back. Removing the rules must return the file to its original bytes, byte order mark included. A
 * file created only by the rules is deleted with its last rule, and a value out of range is
 * refused before anything is written.
 */
using System.Text;

namespace BellaRo.Tests;

public class CasualPracticeTests : TempFolder
{
    [Fact]
    public void CasualHostRules_SetAndRestore()
    {
        var path = Path.Combine(folder, "gamemode_casual_server.cfg");
        byte[] original = [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes("mp_maxmoney 16000\r\n")];
        File.WriteAllBytes(path, original);

        CasualPractice.Set(path, CasualPractice.Rules[1], 10_000);
        CasualPractice.Set(path, CasualPractice.Rules[0], 1);
        // Although rule 1 was set before rule 0, the block lists mp_buy_anywhere first, and its
        // header marks the file as existing.
        Assert.EndsWith("// BellaRo - Casual host rules [v1] existing\r\nmp_buy_anywhere 1\r\nmp_startmoney 10000\r\n// End BellaRo - Casual host rules\r\n", File.ReadAllText(path));
        Assert.Equal(new Dictionary<string, int> { ["mp_buy_anywhere"] = 1, ["mp_startmoney"] = 10_000 }, CasualPractice.Read(path));

        CasualPractice.Set(path, CasualPractice.Rules[1], null);
        CasualPractice.Set(path, CasualPractice.Rules[0], null);
        Assert.Equal(original, File.ReadAllBytes(path));

        // A file the rules created is deleted again when its last rule goes.
        File.Delete(path);
        CasualPractice.Set(path, CasualPractice.Rules[3], 240);
        CasualPractice.Set(path, CasualPractice.Rules[3], null);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void CasualHostRules_RefuseAValueOutsideTheRange()
    {
        var path = Path.Combine(folder, "gamemode_casual_server.cfg");
        // 10,000 was accepted above, so 10,001 lies just past the limit.
        Assert.Throws<ArgumentException>(() => CasualPractice.Set(path, CasualPractice.Rules[1], 10_001));
        Assert.False(File.Exists(path));
    }
}
