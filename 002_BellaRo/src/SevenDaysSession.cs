/*
 * Picks the newest client output log by last write time, reads it while the game may still hold it
 * open, and collects the BellaRo mods it loaded, three sandbox options, GamePref settings and
 * whether Steam stats arrived. These become a multi-line summary headed by the world name and the
 * log's local write time. Without a log, or without a GameName setting, a single guidance line is
 * returned instead.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BellaRo;

/// <summary>One latest-session summary, read locally.</summary>
internal static class SevenDaysSession
{
    /// <summary>
    /// Captures the mod name between "Loaded Mod:" and " ("; names go into a set, so a mod logged
    /// twice counts once.
    /// </summary>
    private static readonly Regex LoadedMod = new(@"\[MODS\]\s+Loaded Mod:\s+(BellaRo[A-Za-z0-9_]+)\s+\(", RegexOptions.CultureInvariant);

    /// <summary>
    /// For "Option DropOnDeath: 1/Everything (default: ..." the name is DropOnDeath and the value
    /// is the text after the slash, "Everything".
    /// </summary>
    private static readonly Regex SandboxOption = new(
        @"^Option (?<name>GlobalLootCount|DropOnDeath|LoseItemsOnDeathType):\s*\d+/(?<value>.+?)\s+\(default:",
        RegexOptions.CultureInvariant);
    internal static string ReadLatest(string? logsFolder = null)
    {
        var folder = new DirectoryInfo(logsFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "logs"));
        FileInfo? newest = folder.Exists
            ? folder.EnumerateFiles("output_log_client*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest == null) return "No game session log found. Start a local game, then check again.";
        // Sharing read, write and delete lets the file open while the game is still writing it.
        using var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        var mods = new HashSet<string>(StringComparer.Ordinal);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        var sandbox = new Dictionary<string, string>(StringComparer.Ordinal);
        bool achievements = false; int scanned = 0; string? line;
        // scanned adds one per line for the break, so reading stops once about 8,000,000
        // characters have passed; later lines are ignored.
        while (scanned < 8_000_000 && (line = reader.ReadLine()) != null)
        {
            scanned += line.Length + 1;
            if (LoadedMod.Match(line) is { Success: true } mod) mods.Add(mod.Groups[1].Value);
            // Later matches overwrite earlier ones, so the last value in the log wins.
            if (SandboxOption.Match(line) is { Success: true } option)
                sandbox[option.Groups["name"].Value] = option.Groups["value"].Value;
            if (line.Contains("AchievementManager: Received stats and achievements from Steam", StringComparison.Ordinal))
                achievements = true;
            if (line.StartsWith("GamePref.", StringComparison.Ordinal))
            {
                int separator = line.IndexOf(" = ", StringComparison.Ordinal);
                // "GamePref." is 9 characters: "GamePref.GameName = Navezgane" gives key GameName
                // and value Navezgane; separator > 9 requires a non-empty key.
                if (separator > 9) settings[line[9..separator]] = line[(separator + 3)..].Trim();
            }
        }
        if (!settings.TryGetValue("GameName", out string? world)) return "The latest session has no world settings yet. Load your world and check again.";
        var lines = new List<string> { $"{world} · {newest.LastWriteTime:g}" };
        // The sandbox value wins over GamePref LootAbundance; "150%" trims to 150. If neither
        // parses as an integer, the line is left out.
        if (int.TryParse(sandbox.GetValueOrDefault("GlobalLootCount")?.TrimEnd('%') ?? settings.GetValueOrDefault("LootAbundance"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int loot))
            lines.Add($"Loot abundance: {loot}%");
        // Added only when both death options were found.
        if (sandbox.TryGetValue("DropOnDeath", out string? drop) && sandbox.TryGetValue("LoseItemsOnDeathType", out string? destroyed)) lines.Add($"Items dropped on death: {drop}   ·   Items destroyed: {destroyed}");
        lines.Add($"BellaRo mods loaded: {mods.Count}");
        lines.Add($"Creative menu: {FormatSwitch(settings.GetValueOrDefault("CreativeMenuEnabled"))}   ·   Debug mode: {FormatSwitch(settings.GetValueOrDefault("DebugMenuEnabled"))}");
        if (achievements) lines.Add("Steam achievement service connected.");
        lines.Add("Achievement eligibility has not been playtested for these modifiers.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// bool.TryParse ignores case, so "True" and "false" parse; null or any other text gives
    /// Unknown.
    /// </summary>
    internal static string FormatSwitch(string? raw) => !bool.TryParse(raw, out bool b) ? "Unknown" : b ? "On" : "Off";
}
