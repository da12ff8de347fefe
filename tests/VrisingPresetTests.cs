/*
 * Tests the guarded file writes. A pending copy left by an interrupted swap is folded back on the
 * next edit. Replacing, creating or locking a file fails when the file changed, already exists, or
 * is already locked.
 */
using System.Text;

namespace BellaRo.Tests;

public class VrisingPresetTests : TempFolder
{
    [Fact]
    public void SafeWrites_RecoverAnInterruptedSwapOnTheNextEdit()
    {
        // A swap stopped after the old content was moved aside: only the pending copy is left.
        var path = Path.Combine(folder, "gamemode_casual_server.cfg");
        var original = Encoding.UTF8.GetBytes("sv_cheats 0\r\n");
        // Only the pending copy holds the original content; the target file itself does not exist.
        File.WriteAllBytes(path + ".bellaro.pending", original);

        CasualPractice.Set(path, CasualPractice.Rules[2], 5);
        Assert.False(File.Exists(path + ".bellaro.pending"));
        Assert.Equal(5, CasualPractice.Read(path)["mp_freezetime"]);

        CasualPractice.Set(path, CasualPractice.Rules[2], null);
        // Turning the rule off gives back the exact bytes of the recovered original.
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void SafeWrites_RefuseAndKeepAFileChangedBetweenReadAndWrite()
    {
        var path = Path.Combine(folder, "settings.txt");
        var read = Encoding.UTF8.GetBytes("read");
        File.WriteAllText(path, "changed outside");

        Assert.Throws<IOException>(() => VrisingPreset.ReplaceIfUnchanged(path, read, Encoding.UTF8.GetBytes("ours")));
        Assert.Equal("changed outside", File.ReadAllText(path));
        Assert.Equal([path], Directory.GetFiles(folder));
        // WriteNew refuses a path that already exists.
        Assert.Throws<IOException>(() => VrisingPreset.WriteNew(path, read));

        using (VrisingPreset.Lock(path)) Assert.Throws<IOException>(() => VrisingPreset.Lock(path));
    }
}
