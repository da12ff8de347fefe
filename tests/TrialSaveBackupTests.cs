/*
 * Exercises the pre-trial backup of a world folder. It creates a copy under a backups root,
 * restores the copy while keeping the changed world beside it, and deletes the app's backups. It
 * also refuses a world that holds a symbolic link.
 */
namespace BellaRo.Tests;

public class TrialSaveBackupTests : TempFolder
{
    readonly string world, root;

    /// <summary>
    /// Each test starts with a world holding main.ttw at day 1 and one region file.
    /// </summary>
    public TrialSaveBackupTests()
    {
        world = Path.Combine(folder, "Saves", "Navezgane", "My Game");
        root = Path.Combine(folder, "Backups");
        Directory.CreateDirectory(Path.Combine(world, "Region"));
        File.WriteAllText(Path.Combine(world, "main.ttw"), "day 1");
        File.WriteAllText(Path.Combine(world, "Region", "r.0.0.7rg"), "blocks");
    }

    [Fact]
    public void PretrialBackup_CreateRestoreAndDeleteAppBackups()
    {
        TrialSaveBackup.Create(world, root);
        var (backup, source) = TrialSaveBackup.Locations(root)!.Value;
        // The backup sits two levels under root, in a folder named after the world, and Locations
        // also reports the world it came from.
        Assert.Equal((root, "My Game", world), (Path.GetDirectoryName(Path.GetDirectoryName(backup)), Path.GetFileName(backup), source));
        Assert.Equal("blocks", File.ReadAllText(Path.Combine(backup, "Region", "r.0.0.7rg")));

        File.WriteAllText(Path.Combine(world, "main.ttw"), "day 9");
        File.WriteAllText(Path.Combine(world, "Region", "r.1.0.7rg"), "new");
        // Restore puts the backup in the world's place and moves the changed world to a sibling
        // folder, whose path it returns. The region file added after the backup is gone from the
        // world.
        string recovered = TrialSaveBackup.Restore(root);
        Assert.Equal(Path.GetDirectoryName(world), Path.GetDirectoryName(recovered));
        Assert.Equal("day 9", File.ReadAllText(Path.Combine(recovered, "main.ttw")));
        Assert.Equal("day 1", File.ReadAllText(Path.Combine(world, "main.ttw")));
        Assert.False(File.Exists(Path.Combine(world, "Region", "r.1.0.7rg")));

        TrialSaveBackup.DeleteAppBackups(root);
        Assert.Null(TrialSaveBackup.Locations(root));
        Assert.False(Directory.Exists(root));
        Assert.True(File.Exists(Path.Combine(world, "main.ttw")) && File.Exists(Path.Combine(recovered, "main.ttw")));
    }

    [Fact]
    public void PretrialBackup_LinkedFileStopsTheCopyAndTheEarlierBackupStaysActive()
    {
        // Restore throws when no backup exists yet.
        Assert.Throws<InvalidOperationException>(() => TrialSaveBackup.Restore(root));
        TrialSaveBackup.Create(world, root);
        var first = TrialSaveBackup.Locations(root);
        File.CreateSymbolicLink(Path.Combine(world, "linked.ttw"), "main.ttw");
        Assert.Contains("linked", Assert.Throws<IOException>(() => TrialSaveBackup.Create(world, root)).Message);
        // The failed attempt leaves a second folder under root, yet Locations still points at the
        // first backup.
        Assert.Equal(2, Directory.GetDirectories(root).Length);
        Assert.Equal(first, TrialSaveBackup.Locations(root));
    }
}
