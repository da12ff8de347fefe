/*
 * Applies the app's multiplier settings to three managed world configuration formats and takes
 * them back out again. Apply writes the enabled rates into a baseline copy: Enshrouded goes
 * through WorldPresetExport.Transform, VRising through VrisingPreset JSON, and Palworld through
 * text setting replacement. UpdatedBaseline works in reverse on the current file: if the file
 * equals exactly what Apply would produce, the original is returned. Otherwise it checks that each
 * active key still holds its rate, throws the Conflict IOException if not, and restores the old
 * values while keeping other edits. Decode and Write keep the file's encoding and byte-order mark
 * across the round trip.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;

namespace BellaRo;

static class ManagedWorldFields
{
    /// <summary>
    /// Key order matches the state's slot indices used by IsOn and Rates.At; any id other than
    /// VRising and Palworld falls to the single mining key.
    /// </summary>
    static string[] Keys(uint id) => id switch
    {
        ManagedWorldPreset.VRising => ["MaterialYieldModifier_Global", "CraftRateModifier"],
        ManagedWorldPreset.Palworld => ["ExpRate", "PlayerStaminaDecreaceRate"],
        _ => ["miningDamageFactor"],
    };
    internal static byte[] Apply(uint id, byte[] baseline, ManagedWorldPreset.State state)
    {
        // When disabled, the baseline array itself is returned unchanged.
        if (!state.Enabled) return baseline;
        if (id == ManagedWorldPreset.Enshrouded) return WorldPresetExport.Transform(id, baseline, state.Rates.First, null, true);
        string[] keys = Keys(id);
        if (id == ManagedWorldPreset.VRising)
        {
            var json = VrisingPreset.Parse(baseline);
            for (int i = 0; i < keys.Length; i++) if (state.IsOn(i)) json[keys[i]] = state.Rates.At(i);
            return VrisingPreset.Encode(json, baseline);
        }
        Dictionary<string, string> changes = new(StringComparer.OrdinalIgnoreCase);
        // Palworld values use six decimals in the invariant culture, for example 1.5 becomes
        // "1.500000".
        for (int i = 0; i < keys.Length; i++) if (state.IsOn(i)) changes[keys[i]] = state.Rates.At(i).ToString("0.000000", CultureInfo.InvariantCulture);
        return Pal(baseline, changes, null);
    }
    internal static byte[] UpdatedBaseline(uint id, byte[] original, byte[] current, ManagedWorldPreset.State state)
    {
        if (!state.Enabled) return current;
        // Fast path: a byte-identical match means nothing outside the app changed, so the original
        // bytes are returned as is.
        if (current.AsSpan().SequenceEqual(Apply(id, original, state))) return original;
        string[] keys = Keys(id);
        if (id == ManagedWorldPreset.Palworld)
        {
            Dictionary<string, string> capturedOld = new(StringComparer.OrdinalIgnoreCase), capturedNew = new(StringComparer.OrdinalIgnoreCase), changes = new(StringComparer.OrdinalIgnoreCase);
            // These two calls pass no changes and only capture the settings: old values from the
            // original, active values from the current file.
            Pal(original, changes, capturedOld); Pal(current, changes, capturedNew);
            for (int i = 0; i < keys.Length; i++) if (state.IsOn(i))
            {
                // Each active key must parse and equal its rate exactly, otherwise it was edited
                // elsewhere and a Conflict is thrown.
                if (!capturedNew.TryGetValue(keys[i], out string newValue) || !double.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double actual) || actual != state.Rates.At(i)) throw Conflict();
                // Queues the original value for restore; if the original lacked the key, the
                // queued value is null.
                changes[keys[i]] = capturedOld.GetValueOrDefault(keys[i]);
            }
            return Pal(current, changes);
        }
        if (id == ManagedWorldPreset.VRising)
        {
            JsonObject previous = VrisingPreset.Parse(original), actual = VrisingPreset.Parse(current);
            for (int i = 0; i < keys.Length; i++) if (state.IsOn(i))
            {
                if (actual[keys[i]] is not JsonValue v || !v.TryGetValue<double>(out double value) || value != state.Rates.At(i)) throw Conflict();
                VrisingPreset.RestoreRate(actual, previous, keys[i]);
            }
            return VrisingPreset.Encode(actual, current);
        }
        JsonObject previousJson = ReadJson(original), actualJson = ReadJson(current);
        double rate = state.Rates.First;
        // Accepts only the state Apply leaves behind: a "Custom" preset, a gameSettings object,
        // and miningDamageFactor equal to the rate.
        if (actualJson["gameSettingsPreset"]?.GetValue<string>() is not "Custom" || actualJson["gameSettings"] is not JsonObject target || target["miningDamageFactor"]?.GetValue<double>() != rate) throw Conflict();
        JsonObject? source = previousJson["gameSettings"] as JsonObject;
        var oldMining = source?["miningDamageFactor"];
        if (oldMining is not null) target["miningDamageFactor"] = oldMining.DeepClone(); else target.Remove("miningDamageFactor");
        // An emptied gameSettings object is dropped only when the original had none.
        if (source is null && target.Count == 0) actualJson.Remove("gameSettings");
        var oldPreset = previousJson["gameSettingsPreset"];
        if (oldPreset is not null) actualJson["gameSettingsPreset"] = oldPreset.DeepClone(); else actualJson.Remove("gameSettingsPreset");
        // The JSON is rewritten indented, so the original whitespace is not kept.
        return Write(current, actualJson.ToJsonString(new() { WriteIndented = true }));
    }
    static IOException Conflict() => new("An active multiplier was edited outside BellaRo. Your configuration and backup were kept.");
    /// <summary>
    /// Duplicate property names are rejected, and a non-object root also raises Conflict.
    /// </summary>
    static JsonObject ReadJson(byte[] bytes) => JsonNode.Parse(Decode(bytes), null, new() { AllowDuplicateProperties = false }) as JsonObject ?? throw Conflict();
    /// <summary>
    /// Strips the preamble before decoding, so a byte-order mark never reaches the parser as a
    /// character.
    /// </summary>
    internal static string Decode(byte[] bytes) { Encoding encoding = WorldPresetExport.GetEncoding(bytes); int offset = bytes.AsSpan().StartsWith(encoding.Preamble) ? encoding.Preamble.Length : 0; return encoding.GetString(bytes, offset, bytes.Length - offset); }
    /// <summary>
    /// The preamble is written back only if the original bytes started with it.
    /// </summary>
    internal static byte[] Write(byte[] original, string text) { Encoding encoding = WorldPresetExport.GetEncoding(original); var output = encoding.GetBytes(text); return original.AsSpan().StartsWith(encoding.Preamble) ? [.. encoding.Preamble, .. output] : output; }
    static byte[] Pal(byte[] original, IReadOnlyDictionary<string, string> changes, IDictionary<string, string>? capture = null) => Write(original, WorldPresetExport.ChangePalSettings(Decode(original), changes, capture));
}
