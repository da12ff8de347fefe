/*
 * Maintains a two-file local mod folder for Melvor Idle: a fixed manifest.json and a setup.mjs.
 * The script's first line is a prefix plus a JSON map of multipliers, and the remaining lines are
 * generated from that map. Read and Set treat the script as theirs only if re-rendering its JSON
 * reproduces the file's text exactly, so an outside edit is preserved and reported. Set validates
 * the request, holds the VrisingPreset lock, recovers any pending write, reads, updates the map,
 * and writes only when the content changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Globalization;

namespace BellaRo;
/// Melvor's documented local mod script. The stable first line identifies BellaRo data.
static class MelvorMod
{
    const string Manifest = "{\"namespace\":\"bellaRoTraining\",\"setup\":\"setup.mjs\"}\n";
    const string Prefix = "// BellaRo training rates v1 ";
    internal static readonly CasualPractice.Rule[] Rules =
    [
        new("skill", "Skill XP multiplier", "Multiply ordinary skill XP as you earn it.", 1, 20, 2),
        new("mastery", "Mastery XP multiplier", "Multiply the mastery XP earned for an action.", 1, 20, 2),
    ];
    /// <summary>
    /// No byte order mark is written, and invalid UTF-8 throws on decoding, so a corrupt script
    /// fails instead of being misread.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    internal static string Folder => Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "BellaRo", "Mods", "Melvor Idle");

    static string Render(Dictionary<string, int> values)
    {
        // For {"skill":3} the first line is the prefix followed by {"skill":3}, and setup gets one
        // patch line multiplying xp by 3; a key missing from the map gets no line.
        string json = Prefix + JsonSerializer.Serialize(values);
        List<string> lines = [json, "export function setup(ctx) {"];
        if (values.TryGetValue("skill", out int skill))
            lines.Add("  ctx.patch(Skill, 'addXP').before((xp, ...rest) => ["
                + $"xp * {skill.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                + ", ...rest]);");
        if (values.TryGetValue("mastery", out int mastery))
            lines.Add("  ctx.patch(SkillWithMastery, 'addMasteryXP').before((action, xp, ...rest) => ["
                + $"action, xp * {mastery.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                + ", ...rest]);");
        lines.Add("}");
        // Lines are joined with a newline and end with one, so a copy saved with CRLF endings no
        // longer matches in ReadScript.
        return string.Join('\n', lines) + "\n";
    }

    static void ValidateFolder(string folder)
    {
        // The folder must be absolute and not a reparse point. An existing manifest must be at
        // most 1024 bytes, not a reparse point, and exactly equal Manifest; otherwise the folder
        // is refused as holding a different mod.
        if (!Path.IsPathFullyQualified(folder)
            || Directory.Exists(folder) && File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Choose the BellaRo local mod directory directly.");
        string manifest = Path.Combine(folder, "manifest.json");
        if (File.Exists(manifest) && (new FileInfo(manifest).Length > 1024
                || File.GetAttributes(manifest).HasFlag(FileAttributes.ReparsePoint)
                || File.ReadAllText(manifest, Utf8) != Manifest))
            throw new IOException("This folder contains a different mod. Existing files were preserved.");
    }

    internal static Dictionary<string, int> Read(string folder)
    {
        ValidateFolder(folder);
        string script = Path.Combine(folder, "setup.mjs");
        // The lock is taken only when a pending file sits beside the script, so a plain read
        // normally does not lock.
        if (File.Exists(script + ".bellaro.pending"))
        {
            using var locked = VrisingPreset.Lock(script);
            VrisingPreset.RecoverPending(script);
        }
        return ReadScript(script, out _);
    }

    static Dictionary<string, int> ReadScript(string script, out byte[]? bytes)
    {
        bytes = null;
        if (!File.Exists(script)) return [];
        FileInfo info = new(script);
        if (info.Length > 4096 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The existing mod script was preserved.");
        bytes = File.ReadAllBytes(script);
        string text = Utf8.GetString(bytes);
        // A script with no newline gives end = -1, which fails the length check.
        int end = text.IndexOf('\n');
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || end < Prefix.Length)
            throw new IOException("The existing script is not a BellaRo mod.");
        Dictionary<string, int>? values;
        try { values = JsonSerializer.Deserialize<Dictionary<string, int>>(text[Prefix.Length..end]); }
        catch (JsonException error) { throw new InvalidDataException("The mod settings were edited outside BellaRo.", error); }
        // Every key must be a known rule with a value within that rule's Minimum and Maximum, and
        // re-rendering must give back the exact text.
        if (values is null || values.Any(pair => !Rules.Any(
            rule => rule.Key == pair.Key && pair.Value >= rule.Minimum && pair.Value <= rule.Maximum))
            || Render(values) != text)
            throw new IOException("This mod script was edited outside BellaRo. It was preserved.");
        return values;
    }

    internal static Dictionary<string, int> Set(string folder, CasualPractice.Rule? rule, int? value)
    {
        // A null rule only rewrites the current values. A null value passes the range check, since
        // lifted comparisons with null are false, and removes the key.
        if (rule is not null && (!Rules.Contains(rule) || value < rule.Minimum || value > rule.Maximum))
            throw new ArgumentException("Choose a multiplier from 1 to 20.");
        // The folder is created before validation so the reparse-point check sees an existing
        // directory.
        Directory.CreateDirectory(folder);
        ValidateFolder(folder);
        string script = Path.Combine(folder, "setup.mjs"), manifest = Path.Combine(folder, "manifest.json");
        using var locked = VrisingPreset.Lock(script);
        VrisingPreset.RecoverPending(script);
        var values = ReadScript(script, out byte[]? previous);
        if (rule is not null)
        {
            if (value is null) values.Remove(rule.Key);
            else values[rule.Key] = value.Value;
        }
        byte[] content = Utf8.GetBytes(Render(values));
        // A missing script is created new. An existing one is replaced only when its content
        // differs, passing the bytes read earlier as the expected current content.
        if (previous is null) VrisingPreset.WriteNew(script, content);
        else if (!previous.AsSpan().SequenceEqual(content))
            VrisingPreset.ReplaceIfUnchanged(script, previous, content);
        // The manifest is written only when missing; an existing one has already passed
        // ValidateFolder.
        if (!File.Exists(manifest)) VrisingPreset.WriteNew(manifest, Utf8.GetBytes(Manifest));
        return values;
    }
}
