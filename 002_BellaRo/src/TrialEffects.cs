// BellaRo 7D2D trial - effects over tools, ammunition, durability and combat.
//
// The trial publishes small policy files that the packaged mod applies.

using System.Text.Json;

namespace BellaRo;

/// <summary>
/// Manages small files in the SevenDaysInventory inbox: a deadline file, a fixed set of effect
/// files, and a JSON backup of their contents. SetDeadline writes a future UTC tick count. Disable
/// copies the effect files into the resume file and then deletes them. Resume writes them back and
/// removes the backup. ForgetResume and ClearDeadline simply delete their file. Deadline and backup
/// writes go through a uniquely named temporary file that is moved over the target.
/// </summary>
internal static class TrialEffects
{
    private static readonly string Inbox = SevenDaysInventory.Inbox;
    private static readonly string DeadlineFile = Path.Combine(Inbox, "trial-expiry.txt");
    private static readonly string ResumeFile = Path.Combine(Inbox, "trial-resume.json");

    /// <summary>
    /// Only these names are backed up, deleted or restored, and Resume rejects any other key.
    /// </summary>
    private static readonly string[] TrialFiles =
    [
        "effect-speed.txt",
        "effect-melee.txt",
        "effect-ranged.txt",
        "effect-harvest.txt",
        "effect-craft.txt",
        "unlimited-ammo.on",
        "no-damage.on",
        "duplicate.on"
    ];

    internal static void SetDeadline(long unixMilliseconds) {
        if (unixMilliseconds <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new InvalidOperationException("The trial has already ended.");
        Directory.CreateDirectory(Inbox);
        // The "N" GUID format gives each write its own temp name, and the move replaces the target
        // in one step, so the target never holds a partial write.
        string temp = DeadlineFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // Store an unambiguous UTC tick count.
            File.WriteAllText(temp,
                DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime.Ticks
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            File.Move(temp, DeadlineFile, overwrite: true);
        } finally {
            // The temp file is removed only if the write or move failed, since a successful move
            // leaves nothing behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static void Disable() {
        // Preserve the owner's settings before ending the session.
        var restore = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string file in TrialFiles) {
            string path = Path.Combine(Inbox, file);
            if (!File.Exists(path)) continue;
            string text = File.ReadAllText(path);
            // Texts over 64 characters are not backed up but are still deleted below.
            if (text.Length <= 64) restore[file] = text;
        }
        // When no file qualifies, any existing resume file is left as it was.
        if (restore.Count > 0) {
            string backup = ResumeFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(backup, JsonSerializer.Serialize(restore));
                File.Move(backup, ResumeFile, overwrite: true);
            } finally {
                if (File.Exists(backup)) File.Delete(backup);
            }
        }
        // Deletion comes after the backup, so a failed backup write throws before any effect file
        // is removed.
        foreach (string file in TrialFiles) {
            string path = Path.Combine(Inbox, file);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    internal static void Resume() {
        if (!File.Exists(ResumeFile)) return;
        // A literal JSON null deserializes to null and is rejected.
        var restore = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(ResumeFile))
            ?? throw new InvalidDataException("Trial settings cannot be restored.");
        Directory.CreateDirectory(Inbox);
        foreach (var (file, text) in restore) {
            // Entries are checked while writing, so a bad entry throws after earlier entries were
            // already restored and leaves the resume file in place.
            if (Array.IndexOf(TrialFiles, file) < 0 || text.Length > 64)
                throw new InvalidDataException("Trial settings contain an unexpected value.");
            File.WriteAllText(Path.Combine(Inbox, file), text);
        }
        File.Delete(ResumeFile);
    }

    internal static void ForgetResume() {
        if (File.Exists(ResumeFile)) File.Delete(ResumeFile);
    }

    internal static void ClearDeadline() {
        if (File.Exists(DeadlineFile)) File.Delete(DeadlineFile);
    }
}
