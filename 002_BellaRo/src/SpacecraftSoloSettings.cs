/*
 * Overrides the PrivateWorldRates members for one SpaceCraft Solo Offline .db save: two balance
 * fields, the host process name, the user-facing hints and where to look for the save. CheckPath
 * vets a chosen path. Load reads the bytes and turns CosmicSpacecraftSolo's inspected values into
 * tokens, and Rewrite hands one parsed target to CosmicSpacecraftSolo.Edit. Both wrap native
 * failures as InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace BellaRo;

/// <summary>Solo balances in one .db save.</summary>
internal sealed class SpacecraftSoloSettings : PrivateWorldRates
{
    /// <summary>
    /// One shared instance; the class holds no per-call state.
    /// </summary>
    internal static readonly SpacecraftSoloSettings Instance = new();
    /// <summary>
    /// NXT ranges from 0 to 2,147,483,647 and personal credits from 0 to 100,000,000,000.
    /// </summary>
    internal override Field[] Fields { get; } =
    {
        new("NXT", "NXT balance", "NXT", 0m, 2147483647m, true, 1000m, "Solo balance · whole NXT"),
        new("PersonalCredits", "Personal credits", "credits", 0m, 100000000000m, false, 10000m,
            "Solo balance · up to 2 decimal places", 2)
    };
    protected override string[] HostProcesses { get; } = { "SpaceCraft" };
    internal override string TargetLabel => "Solo Offline save";
    internal override string WorldFilter => "SpaceCraft Solo Offline save (*.db)|*.db";
    internal override string BrowseHint => "Choose your Solo Offline .db save.";
    internal override string ApplyHint => "Set a balance with SpaceCraft closed. Off restores the original until play changes that balance, then the switch clears and keeps your progress.";
    internal override string EffectiveOn => "next solo load";
    /// <summary>
    /// Every field answers true, whichever field is passed.
    /// </summary>
    protected override bool RetireOnProgress(Field field) => true;
    internal override string[] Find(string install)
    {
        // Case-insensitive set, so both roots resolving to one path list it once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
        {
            string candidate = Path.Combine(Environment.GetFolderPath(root), "SpaceCraft", "save", "latest.db");
            // A save counts as found if it exists or only its ".bellaro.pending" sibling does.
            if (File.Exists(candidate) || File.Exists(candidate + ".bellaro.pending")) found.Add(candidate);
        }
        return found.ToArray();
    }
    protected override uint CheckPath(string path)
    {
        // Rejects relative paths and any extension other than .db; a path that does not exist yet
        // still passes.
        if (!Path.IsPathFullyQualified(path) || !Path.GetExtension(path).Equals(".db", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a local Solo Offline .db save.");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Choose the actual save file directly.");
        // Every accepted path returns this same value, which Load receives as id.
        return 3276050u;
    }
    protected override Document Load(string path, uint id)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects empty files and anything over 128 MiB, which also keeps the length within int
        // for the cast.
        if (stream.Length is <= 0 or > 128L * 1024 * 1024) throw new InvalidDataException("Unsupported SpaceCraft save size.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        try
        {
            Dictionary<string, Token> tokens = CosmicSpacecraftSolo.Inspect(bytes)
                .ToDictionary(kv => kv.Key, kv => new Token(0, kv.Value.ToString("G29", Invariant)));
            return new(bytes, "", System.Text.Encoding.UTF8, 0, id, Path.GetFileName(path), tokens);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new InvalidDataException(
            "Choose a supported SpaceCraft Solo Offline save. Native validation failed.", ex); }
    }
    protected override byte[] Rewrite(Document doc, Field field, Token token, string target)
    {
        // Parsed with NumberStyles.Float, so a sign, decimal point and exponent are accepted but
        // thousands separators are not; a parse failure is wrapped too.
        try { return CosmicSpacecraftSolo.Edit(doc.Bytes, field.Key, decimal.Parse(target, NumberStyles.Float, Invariant)); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { throw new InvalidDataException("The native save edit did not pass verification.", ex); }
    }
}
