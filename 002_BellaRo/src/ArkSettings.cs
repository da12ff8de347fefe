using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BellaRo;

/// <summary>
/// Local rates of ARK: Survival Evolved and Ascended: the multipliers of the [ServerSettings]
/// section of GameUserSettings.ini, which a locally hosted world reads at its start. A record
/// beside the file keeps the value each rate had before BellaRo switched it on.
/// </summary>
internal static class ArkSettings
{
    internal sealed record Rate(string Key, string Label);
    internal sealed record State(bool Enabled, double Value);
    private sealed record Receipt(double Applied, string? Original);
    private sealed record Ini(byte[] Bytes, byte[] Bom, string Text, string Ending, int Header, Match? Line);

    internal static readonly Rate[] Rates =
    [
        new("XPMultiplier", "Experience"),
        new("TamingSpeedMultiplier", "Taming speed"),
        new("HarvestAmountMultiplier", "Harvest amount"),
    ];
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly Regex Section = new(@"^\[ServerSettings\][ \t]*(?=\r?$)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NextSection = new(@"^[ \t]*\[", RegexOptions.Multiline);

    /// <summary>
    /// Survival Evolved (346110) keeps its config under WindowsNoEditor, Ascended (2399830) under
    /// Windows. Null when there is no game folder or no local world has written the file yet.
    /// </summary>
    internal static string? Find(string? folder, uint steamId)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var path = Path.Combine(folder, "ShooterGame", "Saved", "Config", steamId == 346110 ? "WindowsNoEditor" : "Windows", "GameUserSettings.ini");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The box's text in the user's culture; only a finite number above 0 is a multiplier.</summary>
    internal static double Parse(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && double.IsFinite(value) && value > 0
            ? value : throw new ArgumentException("Enter a multiplier above 0, such as 2.");

    internal static State Read(string path, Rate rate)
    {
        if (File.Exists(path + ".bellaro.pending") || File.Exists(Record(path, rate) + ".bellaro.pending"))
        {
            using var readLock = VrisingPreset.Lock(path);
            VrisingPreset.RecoverPending(path);
            VrisingPreset.RecoverPending(Record(path, rate));
        }
        var raw = Load(path, rate).Line?.Groups["value"].Value;
        // A file without the key runs at the game's value, 1.
        return new(On(raw, GetReceipt(Record(path, rate), out _)), raw is null ? 1 : Number(raw));
    }

    /// <summary>
    /// Switching on writes the value and keeps the value from before in the record; switching off
    /// writes that value back, or removes the key when there was none. All other text is kept.
    /// </summary>
    internal static State Set(string path, Rate rate, bool enabled, double value)
    {
        var record = Record(path, rate);
        using (VrisingPreset.Lock(path))
        {
            VrisingPreset.RecoverPending(path);
            VrisingPreset.RecoverPending(record);
            var file = Load(path, rate);
            var raw = file.Line?.Groups["value"].Value;
            var receipt = GetReceipt(record, out var receiptBytes);
            // A record whose value the file no longer holds is stale: the game or the player set
            // the rate since, so the file's value is the one to restore.
            var original = On(raw, receipt) ? receipt!.Original : raw;
            var target = enabled ? value.ToString(CultureInfo.InvariantCulture) : original;
            if (enabled)
            {
                // The record is written before the file, so an interrupted switch still restores.
                var next = Utf8.GetBytes(target + (original is null ? "" : "\n" + original));
                if (receiptBytes is null) VrisingPreset.WriteNew(record, next);
                else VrisingPreset.ReplaceIfUnchanged(record, receiptBytes, next);
            }
            if (target != raw) VrisingPreset.ReplaceIfUnchanged(path, file.Bytes, [.. file.Bom, .. Utf8.GetBytes(Edit(file, rate, target))]);
            if (!enabled && receipt is not null) File.Delete(record);
        }
        return Read(path, rate);
    }

    private static string Record(string path, Rate rate) => $"{path}.bellaro-{rate.Key}";

    /// <summary>The game rewrites "3" as "3.000000", so the applied value is compared as a number.</summary>
    private static bool On(string? raw, Receipt? receipt) => receipt is not null && raw is not null && Number(raw) == receipt.Applied;

    private static double Number(string raw) => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        ? value : throw new InvalidDataException($"GameUserSettings.ini holds a rate that is not a number: {raw}");

    /// <summary>The record is the applied value, then on a second line the original when the key existed.</summary>
    private static Receipt? GetReceipt(string record, out byte[]? bytes)
    {
        bytes = File.Exists(record) ? File.ReadAllBytes(record) : null;
        if (bytes is null) return null;
        var lines = Utf8.GetString(bytes).Split('\n');
        if (lines.Length > 2 || !double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var applied))
            throw new InvalidDataException("The rate's restore record could not be read.");
        return new(applied, lines.Length == 2 ? lines[1] : null);
    }

    private static Ini Load(string path, Rate rate)
    {
        var bytes = File.ReadAllBytes(path);
        byte[] bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.GetPreamble() : [];
        var text = Utf8.GetString(bytes, bom.Length, bytes.Length - bom.Length);
        // UTF-16 text in the ASCII range is valid UTF-8 full of NULs.
        if (text.Contains('\0')) throw new InvalidDataException("GameUserSettings.ini must be UTF-8 text.");
        var ending = text.Contains("\r\n") ? "\r\n" : "\n";
        var header = Section.Match(text);
        if (!header.Success) return new(bytes, bom, text, ending, -1, null);
        // The section runs from its header to the next header or the end of the file.
        int start = header.Index + header.Length, end = NextSection.Match(text, start) is { Success: true } next ? next.Index : text.Length;
        var lines = new Regex($@"^[ \t]*{rate.Key}[ \t]*=[ \t]*(?<value>[^\r\n]*?)[ \t]*(?=\r?$)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Matches(text[..end], start);
        if (lines.Count > 1) throw new InvalidDataException($"{rate.Key} appears more than once in [ServerSettings].");
        return new(bytes, bom, text, ending, start, lines.Count == 1 ? lines[0] : null);
    }

    /// <summary>
    /// A new key goes on its own line right after the header, and a removed key takes the line
    /// break before it, so on then off gives back the same text.
    /// </summary>
    private static string Edit(Ini file, Rate rate, string? value)
    {
        if (file.Line is { } line && value is null)
        {
            int from = line.Index - (file.Text[..line.Index].EndsWith("\r\n") ? 2 : 1);
            return file.Text.Remove(from, line.Index + line.Length - from);
        }
        if (file.Line is { } found) return file.Text.Remove(found.Groups["value"].Index, found.Groups["value"].Length).Insert(found.Groups["value"].Index, value!);
        if (file.Header >= 0) return file.Text.Insert(file.Header, file.Ending + rate.Key + "=" + value);
        var gap = file.Text.Length == 0 || file.Text.EndsWith('\n') ? "" : file.Ending;
        return file.Text + gap + "[ServerSettings]" + file.Ending + rate.Key + "=" + value + file.Ending;
    }
}
