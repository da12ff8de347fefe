namespace BellaRo;

/// <summary>
/// The verified copy of one 7 Days to Die world taken before a trial starts, and its restore.
/// Each backup is a folder Root/{UTC time}/{world name} with source.txt beside it naming the world.
/// </summary>
internal static class TrialSaveBackup
{
    internal static string SaveDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Saves");
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "Backups", "Pretrial 7 Days to Die");

    internal static bool Available => ActiveLocations is not null;

    internal static (string Backup, string Source)? ActiveLocations => Locations(Root);

    /// <summary>
    /// The newest backup with a source record. The record is written last, so a copy that stopped
    /// halfway is never offered.
    /// </summary>
    internal static (string Backup, string Source)? Locations(string root)
    {
        string? folder = Directory.Exists(root) ? Directory.GetDirectories(root).Order(StringComparer.Ordinal)
            .LastOrDefault(dir => File.Exists(Path.Combine(dir, "source.txt"))) : null;
        if (folder is null) return null;
        string source = File.ReadAllText(Path.Combine(folder, "source.txt"));
        return (Path.Combine(folder, Path.GetFileName(source)), source);
    }

    internal static void Create(string worldFolder) => Create(worldFolder, Root);

    /// <summary>Earlier backups are kept; the new one becomes the active one.</summary>
    internal static void Create(string worldFolder, string root)
    {
        string source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(worldFolder));
        string folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
        SevenDaysReset.CopyTree(source, Path.Combine(folder, Path.GetFileName(source)));
        Verify(source, Path.Combine(folder, Path.GetFileName(source)));
        File.WriteAllText(Path.Combine(folder, "source.txt"), source);
    }

    internal static string Restore() => Restore(Root);

    /// <summary>
    /// The world as it is now is renamed beside the original, outside the backup folder, and that
    /// path is returned; the backup stays in place and is copied back under the original name.
    /// </summary>
    internal static string Restore(string root)
    {
        if (LootAbundance.IsGameRunning())
            throw new InvalidOperationException("Close 7 Days to Die before restoring the pretrial save.");
        var (backup, source) = Locations(root) ?? throw new InvalidOperationException("No trial backup is available.");
        string recovered = source + " (after trial " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ")";
        if (Directory.Exists(source)) Directory.Move(source, recovered);
        SevenDaysReset.CopyTree(backup, source);
        Verify(backup, source);
        return recovered;
    }

    internal static void DeleteAppBackups() => DeleteAppBackups(Root);

    internal static void DeleteAppBackups(string root)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>Every file of the source must be in the copy with the same bytes, and no other file.</summary>
    private static void Verify(string source, string copy)
    {
        string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        if (files.Length != Directory.GetFiles(copy, "*", SearchOption.AllDirectories).Length || !files.All(file =>
            File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(copy, Path.GetRelativePath(source, file))))))
            throw new IOException("The copy at " + copy + " does not match " + source + ".");
    }
}
