/*
 * Tests NoAsteroidsSave, which edits save slots in saves.json through a bundled Node.js runtime
 * and backs each change up under BackupRoot. The static constructor points XDG_DATA_HOME at a temp
 * profile while NoAsteroidsSave's static state is built, then puts the variable back. If no
 * runtime is bundled, it links the bundled node.exe path to the machine's node. Each test starts
 * from the same three slots, and one of them has an older revision.
 */
using System.Runtime.CompilerServices;

namespace BellaRo.Tests;

[Collection("User folders")]
public class NoAsteroidsSaveTests : TempFolder
{
    // BackupRoot is fixed when the class first loads, so the profile it lies under is redirected then.
    static readonly string Profile = Directory.CreateTempSubdirectory("bellaro-noasteroids-profile-").FullName;

    static NoAsteroidsSaveTests()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The variable is set only around RunClassConstructor. BackupRoot then falls under Profile
        // without the change lasting for other tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Profile);
        RuntimeHelpers.RunClassConstructor(typeof(NoAsteroidsSave).TypeHandle);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // The bundled runtime is the machine's Node.js.
        var runtime = Path.Combine(AppContext.BaseDirectory, "Assets", "NoAsteroids", "runtime", "node.exe");
        if (File.Exists(runtime)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(runtime)!);
        // Takes the first node found on PATH. First throws if there is none, which fails the class
        // setup.
        var node = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(p => Path.Combine(p, OperatingSystem.IsWindows() ? "node.exe" : "node")).First(File.Exists);
        File.CreateSymbolicLink(runtime, node);
    }

    /// <summary>
    /// Slot b is selected. Slot old is at rev 6, while the others are at rev 7.
    /// </summary>
    public NoAsteroidsSaveTests() => File.WriteAllText(Path.Combine(folder, "saves.json"), """
        {"selected": "b", "slots": {
          "a": {"version": 1, "rev": 7, "label": "First", "day": 3, "credits": 120, "levels": {"skill:air": 2}},
          "b": {"version": 1, "rev": 7, "label": "Second", "day": 9, "credits": 4000, "levels": {}},
          "old": {"version": 1, "rev": 6, "label": "Old", "day": 1, "credits": 0, "levels": {}}}}
        """);

    public override void Dispose()
    {
        base.Dispose();
        // The temp backup profile is removed along with the test folder.
        if (Directory.Exists(Profile)) Directory.Delete(Profile, true);
    }

    [Fact]
    public void ApplyBackupsRestoreAndExport_GoThroughTheBridge()
    {
        Assert.StartsWith(Profile, NoAsteroidsSave.BackupRoot);
        // Index 1 of ListSlots is slot b, marked as the selected one.
        Assert.Equal(new NoAsteroidsSave.Slot("b", "Second", 9, 4000, true), NoAsteroidsSave.ListSlots(folder)[1]);

        // Apply returns the folder of the backup made before this change.
        var first = NoAsteroidsSave.Apply(folder, "a", "credits", 5000);
        NoAsteroidsSave.Apply(folder, "a", "max-all", 0);
        var summary = NoAsteroidsSave.Read(folder, "a");
        Assert.Equal(new NoAsteroidsSave.Summary(folder, "a", 3, 5000), summary);
        Assert.Contains("\"skill:luck\": 20", File.ReadAllText(Path.Combine(folder, "saves.json")));
        var backups = NoAsteroidsSave.Backups("a");
        // There are exactly two backups, newest first: the one made before max-all, then the one
        // returned by the credits edit.
        Assert.Equal([first], backups.Skip(1).Select(b => b.Folder));
        // A backup's reason names the action and the value it was given.
        Assert.Equal("before max-all 0", backups[0].Reason);

        // Restore saves the current state as a new newest backup and returns that folder. The
        // credits are then back to 120.
        var current = NoAsteroidsSave.Restore(folder, "a", first);
        Assert.Equal(current, NoAsteroidsSave.Backups("a")[0].Folder);
        Assert.Equal(120, NoAsteroidsSave.Read(folder, "a").Credits);

        var luck = NoAsteroidsSave.Controls.Single(c => c.Id == "skill:luck");
        // Export writes a copy of the slot with luck set to 7 into the export folder and returns
        // that folder.
        var export = NoAsteroidsSave.Export(summary, Path.Combine(folder, "export"), luck, 7);
        Assert.Contains("\"skill:luck\": 7", File.ReadAllText(Path.Combine(export, "saves.json")));
    }

    [Fact]
    public void RefusesOtherRevisionsUnknownSavesAndOutOfRangeValues()
    {
        // Slot old, at rev 6, is refused as invalid data.
        Assert.Throws<InvalidDataException>(() => NoAsteroidsSave.Read(folder, "old"));
        Assert.Equal("No save \"c\" in this folder.", Assert.Throws<IOException>(() => NoAsteroidsSave.Apply(folder, "c", "credits", 1)).Message);
        // skill:flight is not a known control id.
        Assert.Throws<ArgumentException>(() => NoAsteroidsSave.Apply(folder, "a", "skill:flight", 1));
        // The panel passes -1 for a box that is not a number.
        Assert.Throws<ArgumentOutOfRangeException>(() => NoAsteroidsSave.Apply(folder, "a", "skill:air", -1));
        var summary = NoAsteroidsSave.Read(folder, "a");
        var hammer = NoAsteroidsSave.Controls.Single(c => c.Id == "tool:hammer");
        // 0 is out of range for the hammer control, and also for the last control.
        Assert.Throws<ArgumentOutOfRangeException>(() => NoAsteroidsSave.Export(summary, folder, hammer, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => NoAsteroidsSave.Export(summary, folder, NoAsteroidsSave.Controls[^1], 0));
    }
}
