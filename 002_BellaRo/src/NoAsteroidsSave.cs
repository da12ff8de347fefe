/*
 * Edits saves for the process named "No Asteroids Demo" by running bundled Node.js helper scripts
 * and parsing the JSON each one prints. BuildControls fixes the editable values and their maxima,
 * and Apply and Export check a value against that list before any script runs. ListSlots, Apply,
 * Restore, Read and Export refuse to run while the game process exists, but Backups does not.
 * Every script call goes through RunScript, which turns a timeout, a failed start or a nonzero
 * exit into an IOException.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BellaRo;

internal static class NoAsteroidsSave
{
    /// <summary>
    /// Id is either a plain name or "group:key". Max is the inclusive upper bound, and an Unlock
    /// row accepts only the value 1.
    /// </summary>
    internal sealed record Control(string Id, string Label, int Max, bool Unlock = false);

    internal sealed record Summary(string Folder, string SaveKey, int Day, int Credits);
    internal sealed record Slot(string Key, string Label, int Day, int Credits, bool Selected)
    {
        /// <summary>
        /// In an English culture, Label "Slot 1", Day 3, Credits 12500 and Selected true display as
        /// "Slot 1 · Day 3 · 12,500 credits · current".
        /// </summary>
        public string Display => $"{Label} · Day {Day} · {Credits:N0} credits{(Selected ? " · current" : "")}";
    }
    internal sealed record Backup(string Folder, string CreatedAt, string Reason)
    {
        public string Display => CreatedAt + " · " + Reason;
    }

    /// <summary>
    /// Built once when the type initializes. Apply and Export look controls up in this list.
    /// </summary>
    internal static readonly IReadOnlyList<Control> Controls = BuildControls();
    internal static readonly string BackupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "Backups", "No Asteroids");

    private static IReadOnlyList<Control> BuildControls()
    {
        // Money comes first and open slots are added last, so the list order follows the order of
        // these calls.
        var rows = new List<Control> { new("credits", "Money · credits", 1_000_000_000) };
        AddLevels("skill", new[] { ("air", 12), ("cargo", 16), ("compact", 6), ("jet", 12), ("legs", 10), ("tether", 4), ("scan", 6), ("lamp", 3), ("phones", 1), ("nav", 1), ("hop", 1), ("luck", 20), ("yield", 20), ("buyers", 10) });
        AddUnlocks("tool", ["hammer", "drill", "laser", "plasma", "swarm", "lance", "slicer"]);
        AddLevels("gear", new[] { ("shaped", 6), ("rig", 3), ("quake", 4), ("singularity", 3), ("beacon", 3) });
        AddLevels("chargeUp", new[] { ("blast", 10), ("stock", 3) });
        AddLevels("toolUp", new[] { ("power", 20), ("rate", 20), ("radius", 20) });
        AddUnlocks("drone", ["digger", "miner", "oxygen", "sapper"]);
        AddLevels("droneUp:digger", new[] { ("power", 8), ("rate", 8), ("swarm", 3) });
        AddLevels("droneUp:miner", new[] { ("power", 8), ("range", 6), ("swarm", 3) });
        AddLevels("droneUp:oxygen", new[] { ("tank", 4), ("reload", 4) });
        AddLevels("droneUp:sapper", new[] { ("blast", 8), ("reload", 6), ("swarm", 3) });
        AddUnlocks("module", ["turret", "autocannon", "oxygen", "seismic", "tractor", "railgun", "driver", "rockets", "beam", "strike", "collapsar"]);
        AddLevels("gunUp", new[] { ("caliber", 10), ("power", 10), ("rate", 10), ("hold", 10) });
        rows.Add(new Control("slotsOpen", "Ship · open slots", 6));
        return rows;

        // For example, ("air", 12) in group "skill" gives Id "skill:air", Label "skill · air" and
        // Max 12.
        void AddLevels(string group, (string K, int M)[] values)
        {
            foreach (var v in values) rows.Add(new Control(group + ":" + v.K, group + " · " + v.K, v.M));
        }
        // Unlock rows get Max 1 and Unlock true, so RequireInRange accepts only 1 for them.
        void AddUnlocks(string group, string[] keys)
        {
            foreach (var k in keys) rows.Add(new Control(group + ":" + k, group + " · " + k, 1, true));
        }
    }

    /// <summary>
    /// bridge.cjs serves Read and Export.
    /// </summary>
    private static string Run(params string[] arguments) => RunScript("bridge.cjs", arguments);
    /// <summary>
    /// live-bridge.cjs serves list, backups, apply and restore.
    /// </summary>
    private static string RunLive(params string[] arguments) => RunScript("live-bridge.cjs", arguments);

    // Input is passed through argv, so save names, credits, and file
    // contents never become shell code.
    private static string RunScript(string scriptName, params string[] arguments)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Assets", "NoAsteroids", scriptName);
        if (!File.Exists(script)) throw new IOException("No Asteroids beta bridge is missing.");
        // The bundled runtime makes editor use independent from the
        // player's PATH.
        var runtime = Path.Combine(AppContext.BaseDirectory, "Assets", "NoAsteroids", "runtime", "node.exe");
        if (!File.Exists(runtime)) throw new IOException("The bundled No Asteroids runtime is missing. Reinstall BellaRo.");
        var start = new ProcessStartInfo(runtime) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(script)! };
        // The script path must be node's first argument, and the bridge reads the remaining
        // arguments by position.
        start.ArgumentList.Add(script);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start) ?? throw new IOException("Could not start Node.js."); }
        catch (System.ComponentModel.Win32Exception exception) { throw new IOException("The bundled No Asteroids runtime could not start. Reinstall BellaRo.", exception); }
        using (process)
        {
            // Both pipes are drained asynchronously while waiting, so a hung helper still meets the timeout.
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var errorRead = process.StandardError.ReadToEndAsync();
            // Killing after a short wait keeps a damaged helper from
            // hanging the UI indefinitely.
            if (!process.WaitForExit(30000))
            {
                process.Kill(true);
                throw new IOException("No Asteroids bridge timed out.");
            }
            // Result is read only after the process exits, so each read has already finished or
            // completes shortly after.
            var output = outputRead.Result; var error = errorRead.Result;
            // On failure, the helper's trimmed stderr becomes the exception message whenever it
            // has text.
            if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(error) ? "No Asteroids bridge failed." : error.Trim());
            return output.Trim();
        }
    }

    private static void RequireClosed()
    {
        // Matches on the process name without ".exe", so any running instance blocks the change.
        if (Process.GetProcessesByName("No Asteroids Demo").Length > 0)
            throw new IOException("Close No Asteroids Demo before changing or restoring a save.");
    }

    internal static IReadOnlyList<Slot> ListSlots(string folder)
    {
        RequireClosed();
        using var document = JsonDocument.Parse(RunLive("list", folder));
        return document.RootElement.GetProperty("slots").EnumerateArray().Select(row => new Slot(
            row.GetProperty("key").GetString()!, row.GetProperty("label").GetString()!,
            row.GetProperty("day").GetInt32(), row.GetProperty("credits").GetInt32(),
            row.GetProperty("selected").GetBoolean())).ToArray();
    }

    internal static IReadOnlyList<Backup> Backups(string saveKey)
    {
        // The "-" placeholders keep BackupRoot in the sixth position, the same position apply and
        // restore use.
        using var document = JsonDocument.Parse(RunLive("backups", "-", saveKey, "-", "-", BackupRoot));
        return document.RootElement.EnumerateArray().Select(row => new Backup(
            row.GetProperty("folder").GetString()!, row.GetProperty("createdAt").GetString()!,
            row.GetProperty("reason").GetString()!)).ToArray();
    }

    internal static string Apply(string folder, string saveKey, string controlId, int value)
    {
        RequireClosed();
        // "max-all" is accepted without being in Controls. Because of that, the range check below
        // finds no row for it, and its value reaches the bridge unchecked.
        if (controlId != "max-all" && !Controls.Any(x => x.Id == controlId)) throw new ArgumentException("Choose a listed control.");
        // A listed control's value is held to the range Export applies, before the bridge writes.
        if (Controls.FirstOrDefault(x => x.Id == controlId) is { } control) RequireInRange(control, value);
        // Invariant culture keeps the number free of group separators, for example "1000000"
        // rather than "1,000,000".
        using var document = JsonDocument.Parse(RunLive("apply", folder, saveKey, controlId,
            value.ToString(System.Globalization.CultureInfo.InvariantCulture), BackupRoot));
        // Returns the backup path the bridge reports for the save before this change.
        return document.RootElement.GetProperty("backup").GetString()!;
    }

    internal static string Restore(string folder, string saveKey, string backupFolder)
    {
        RequireClosed();
        using var document = JsonDocument.Parse(RunLive("restore", folder, saveKey, "-", "-", BackupRoot, backupFolder));
        // Returns the backup of the current save that the bridge made before restoring.
        return document.RootElement.GetProperty("currentVersionBackup").GetString()!;
    }

    internal static Summary Read(string folder, string saveKey)
    {
        RequireClosed();
        var output = Run("read", folder, saveKey);
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        // Only version 1 with rev 7 is accepted. Any other pair stops the read before a Summary
        // exists, which also blocks Export from that source.
        if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("rev").GetInt32() != 7)
            throw new InvalidDataException("Unsupported No Asteroids save revision.");
        // Storing the full path means Export later passes an absolute folder to the bridge.
        return new Summary(Path.GetFullPath(folder), saveKey, root.GetProperty("day").GetInt32(), root.GetProperty("credits").GetInt32());
    }

    private static void RequireInRange(Control control, int value)
    {
        // "slotsOpen" must be at least 1, and every other row at least 0. For example, "gear:rig"
        // accepts 0 to 3 and rejects 4, while "tool:hammer" rejects 0 because unlock rows require
        // exactly 1.
        if (value < (control.Id == "slotsOpen" ? 1 : 0) || value > control.Max || (control.Unlock && value != 1))
            throw new ArgumentOutOfRangeException(null, "Enter a whole number within this row's range.");
    }

    internal static string Export(Summary source, string destination, Control control, int value)
    {
        // Records compare by value, so an equal Control built elsewhere still passes this check.
        if (!Controls.Contains(control)) throw new ArgumentOutOfRangeException(nameof(control));
        RequireInRange(control, value);
        RequireClosed();
        // The bridge reads from the source save and writes to destination. The reported folder is
        // returned, and a null folder raises InvalidDataException.
        using var document = JsonDocument.Parse(Run("export", source.Folder, source.SaveKey, control.Id,
            value.ToString(System.Globalization.CultureInfo.InvariantCulture), destination));
        return document.RootElement.GetProperty("folder").GetString()
            ?? throw new InvalidDataException("No export path returned.");
    }
}
