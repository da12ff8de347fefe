/*
 * Inspect counts what a reset would touch: enabled BellaRo mod folders, flag files in the inbox,
 * and worlds holding stored original loot or death-drop values. Apply runs that count first,
 * copies the mod folders, the inbox and each affected world's option files into a new timestamped
 * backup, and only then makes changes. It turns off each mod, deletes the flags, restores each
 * world and renames the inventory manifest. Before each of these write phases it checks again that
 * the game is closed. A failure after the backup exists is rethrown with the backup path.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace BellaRo;

/// <summary>One local reset for controls installed by BellaRo.</summary>
internal static class SevenDaysReset
{
    /// <summary>
    /// Apply reports these counts in its message, so they describe the state before the reset, not
    /// what each later step actually changed.
    /// </summary>
    internal sealed record Preview(int EnabledMods, int ActiveFlags, int LootWorlds, int DeathWorlds);

    /// <summary>
    /// All reads and writes stay under these roots; callers may pass their own, otherwise
    /// CurrentPaths is used.
    /// </summary>
    internal sealed record Paths(string ModsRoot, string Inbox, string SavesRoot, string BackupsRoot);

    /// <summary>
    /// Built anew on each access from the current user's roaming and local application-data
    /// folders; mods and saves sit under 7DaysToDie, backups under a local BellaRo folder.
    /// </summary>
    private static Paths CurrentPaths => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Mods"),
        SevenDaysInventory.Inbox,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Saves"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "Backups", "7 Days to Die"));

    /// <summary>
    /// Inspect counts those of these names present in the inbox and Apply deletes them; other inbox
    /// files stay, though Backup copies the whole inbox first.
    /// </summary>
    private static readonly string[] Flags =
        ["duplicate.on", "unlimited-ammo.on", "no-damage.on", "effect-melee.txt", "effect-ranged.txt",
         "effect-harvest.txt", "effect-craft.txt", "effect-speed.txt", "next-loot-armed.txt", "request.txt",
         "loot-request.txt"];

    /// <summary>
    /// This only reads files. It throws if the game is running, or if the inventory mod's manifest
    /// is doubled, linked or not owned by BellaRo.
    /// </summary>
    internal static Preview Inspect(Paths? paths = null)
    {
        paths ??= CurrentPaths;
        // Checked first, so Inspect throws rather than returning counts while the game runs.
        EnsureClosed();
        // For example, resource stacks enabled, two modifier options enabled with their folders
        // present, and an owned inventory manifest give 1 + 2 + 1 = 4.
        int mods = (ResourceStacks.ReadState(Path.Combine(paths.ModsRoot, "BellaRoResourceStacks")).Enabled ? 1 : 0)
            // Speed also reads as enabled from the live flag file, which is counted with the flags
            // below, so only an existing modifier folder counts here.
            + SevenDaysModifiers.Options.Count(option => SevenDaysModifiers.ReadState(option.Id, paths.ModsRoot).Enabled
                && Directory.Exists(Path.Combine(paths.ModsRoot, "BellaRoPlayer_" + option.Id)))
            + (InventoryModActive(paths) ? 1 : 0);
        // A world with both stored originals counts toward both LootWorlds and DeathWorlds.
        IReadOnlyList<LootWorld> worlds = LootAbundance.FindWorlds(paths.SavesRoot);
        return new(mods,
            Flags.Count(name => File.Exists(Path.Combine(paths.Inbox, name))),
            worlds.Count(world => world.OriginalPercent is not null),
            worlds.Count(world => world.OriginalDropNothing != null));
    }

    internal static string Apply(string gameFolder, Paths? paths = null)
    {
        paths ??= CurrentPaths;
        // The folder is only checked to exist here, then handed to each SetEnabled call below.
        if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
            throw new DirectoryNotFoundException(
                "Install 7 Days to Die on this PC before resetting its controls.");

        // Run before any backup, so a running game or a doubtful inventory manifest throws before
        // anything is written.
        Preview preview = Inspect(paths);
        // Only worlds with at least one stored original are backed up and restored.
        LootWorld[] worlds = LootAbundance.FindWorlds(paths.SavesRoot)
            .Where(world => world.OriginalPercent is not null || world.OriginalDropNothing is not null).ToArray();
        // UTC time down to ten-millionths of a second keeps repeated resets in separate folders;
        // copies never overwrite, so a shared folder would throw.
        string backup = Path.Combine(paths.BackupsRoot,
            "Before reset " + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
        // Outside the try: a backup failure throws unwrapped, before any control has been changed.
        Backup(backup, worlds, paths);
        try
        {
            // Rechecked because copying the backup takes time and the game may have started
            // meanwhile.
            EnsureClosed();
            string resourceFolder = Path.Combine(paths.ModsRoot, "BellaRoResourceStacks");
            // Keeps the stored limit, or DefaultLimit when none is stored, while switching the mod
            // off.
            ResourceStacks.SetEnabled(gameFolder, ResourceStacks.ReadState(resourceFolder).Limit ?? ResourceStacks.DefaultLimit,
                false, resourceFolder);
            // Every option is switched off, including ones Inspect did not count as enabled.
            foreach (SevenDaysModifiers.Option option in SevenDaysModifiers.Options)
                SevenDaysModifiers.SetEnabled(gameFolder, option.Id, false, SevenDaysModifiers.DefaultSpeed, paths.ModsRoot);
            foreach (string name in Flags)
            {
                string path = Path.Combine(paths.Inbox, name);
                if (File.Exists(path)) File.Delete(path);
            }
            foreach (LootWorld original in worlds)
            {
                // Checked per world, so a game started mid-reset stops the loop before the next
                // save is written.
                EnsureClosed();
                // Re-read from disk; the loot restore's result feeds the death-drop step, so that
                // step works from the state after the loot restore.
                LootWorld current = LootAbundance.Read(original.FilePath);
                if (current.OriginalPercent is not null) current = LootAbundance.Restore(current);
                if (current.OriginalDropNothing != null) LootAbundance.RestoreDropNothing(current);
            }
            EnsureClosed();
            DisableInventoryMod(paths);
        }
        catch (Exception ex)
        {
            // Earlier steps are not rolled back; the backup path and the inner message let the
            // user see what was kept.
            throw new IOException("Reset stopped after an error. Some controls may already be off. Review the backup at " +
                backup + ". " + ex.Message, ex);
        }
        return $"Reset complete. Disabled {preview.EnabledMods} BellaRo mod folders and " +
            $"{preview.ActiveFlags} local flags; restored loot in {preview.LootWorlds} world(s) and death drops in " +
            $"{preview.DeathWorlds} world(s). Restart 7 Days to Die for XML mod changes. Backup: " + backup;
    }

    private static void EnsureClosed()
    {
        if (LootAbundance.IsGameRunning())
            throw new InvalidOperationException("Close 7 Days to Die before resetting its controls.");
    }

    /// <summary>
    /// Returns false when no ModInfo.xml exists. Throws when ModInfo.disabled.xml also exists or
    /// when the manifest is a reparse point. The XML is read with DTDs prohibited, no resolver and
    /// at most 65,536 characters.
    /// </summary>
    private static bool InventoryModActive(Paths paths)
    {
        string folder = Path.Combine(paths.ModsRoot, "BellaRoInventory");
        string manifest = Path.Combine(folder, "ModInfo.xml"), disabled = Path.Combine(folder, "ModInfo.disabled.xml");
        if (!File.Exists(manifest)) return false;
        if (File.Exists(disabled)) throw new IOException("BellaRo inventory mod has two manifests. It was preserved for review.");
        if ((File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("BellaRo inventory manifest is a linked file. It was preserved.");
        using XmlReader reader = XmlReader.Create(manifest, new()
        { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 });
        // Only a Name value of exactly BellaRoInventory counts as ours. Anything else throws
        // instead of returning false, which stops both Inspect and Apply.
        if ((string?)XDocument.Load(reader).Root?.Element("Name")?.Attribute("value") != "BellaRoInventory")
            throw new IOException("Inventory mod ownership could not be verified. Its files were preserved.");
        return true;
    }

    /// <summary>
    /// Repeats every InventoryModActive check, so a manifest changed after Inspect still throws
    /// here.
    /// </summary>
    private static void DisableInventoryMod(Paths paths)
    {
        if (!InventoryModActive(paths)) return;
        string folder = Path.Combine(paths.ModsRoot, "BellaRoInventory");
        // InventoryModActive has just confirmed the target name is free, so File.Move without
        // overwrite does not collide.
        File.Move(Path.Combine(folder, "ModInfo.xml"), Path.Combine(folder, "ModInfo.disabled.xml"));
    }

    /// <summary>
    /// Layout under root: Mods/&lt;folder name&gt;, SevenDays for the inbox, and
    /// WorldOptions/&lt;parent&gt;_&lt;folder&gt; per world.
    /// </summary>
    private static void Backup(string root, IReadOnlyList<LootWorld> worlds, Paths paths)
    {
        Directory.CreateDirectory(root);
        foreach (string name in SevenDaysModifiers.Options.Select(option => "BellaRoPlayer_" + option.Id)
            .Append("BellaRoResourceStacks").Append("BellaRoInventory"))
        {
            string mod = Path.Combine(paths.ModsRoot, name);
            if (Directory.Exists(mod)) CopyTree(mod, Path.Combine(root, "Mods", name));
        }
        if (Directory.Exists(paths.Inbox)) CopyTree(paths.Inbox, Path.Combine(root, "SevenDays"));
        foreach (LootWorld world in worlds)
        {
            // For a save file in Saves/Alpha/Beta, the directory is Beta and its parent Alpha,
            // giving Alpha_Beta.
            string name = new DirectoryInfo(Path.GetDirectoryName(world.FilePath)!).Parent!.Name + "_" +
                Path.GetFileName(Path.GetDirectoryName(world.FilePath)!);
            string folder = Path.Combine(root, "WorldOptions", name);
            Directory.CreateDirectory(folder);
            CopyFile(world.FilePath, Path.Combine(folder, "gameOptions.sdf"));
            // Originals kept in a BellaRo Backups folder beside the save; each of the three is
            // copied only if it exists.
            string store = Path.Combine(Path.GetDirectoryName(world.FilePath)!, "BellaRo Backups");
            foreach (string file in new[] { "loot.original.sdf", "death.original.sdf", "baseline.original.sdf" })
                if (File.Exists(Path.Combine(store, file))) CopyFile(Path.Combine(store, file), Path.Combine(folder, file));
        }
    }

    /// <summary>
    /// Recursive, so a linked folder at any depth cancels the copy; linked files are caught by
    /// CopyFile.
    /// </summary>
    internal static void CopyTree(string source, string destination)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("A BellaRo backup source is linked. Reset was canceled.");
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source)) CopyFile(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (string directory in Directory.EnumerateDirectories(source)) CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }

    private static void CopyFile(string source, string destination)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("A BellaRo backup file is linked. Reset was canceled.");
        // With overwrite false, an existing destination file throws instead of being replaced.
        File.Copy(source, destination, false);
    }
}
