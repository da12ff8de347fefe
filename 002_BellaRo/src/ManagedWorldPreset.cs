/*
 * Keeps a JSON receipt file next to a game server configuration file and uses it to apply, change
 * and remove multiplier presets for three supported games. SetCore reads the config and any
 * receipt, then works out the saved state. It writes the receipt before it writes the new config,
 * and then moves the receipt's Before snapshot up to After. Read and Resolve match the config's
 * SHA-256 hash against those snapshots, so a write cut off between the two steps still resolves. A
 * VRising-only legacy ".bellaro.bak" backup is adopted as the original when no receipt exists yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BellaRo;

internal static class ManagedWorldPreset
{
    internal const uint VRising = 1604030u;
    internal const uint Enshrouded = 1203620u;
    internal const uint Palworld = 1623730u;
    private const string Suffix = ".bellaro-preset.json";
    /// <summary>
    /// Min and Max are inclusive bounds that Validate checks user multipliers against.
    /// </summary>
    internal sealed record Field(string Label, double Default, double Min, double Max);
    internal sealed record Values(double First, double? Second)
    {
        /// <summary>
        /// Index 1 reads Second through Value, so it throws when Second is null, as it is for
        /// single-field games.
        /// </summary>
        internal double At(int index) => index == 0 ? First : Second!.Value;
        internal Values With(int index, double value) => index == 0 ? this with { First = value } : this with { Second = value };
    }
    internal sealed record State(bool Enabled, Values Rates, int? EnabledFields = null)
    {
        /// <summary>
        /// Bit i set means field i is on; without an explicit mask, a disabled state gives 0, one
        /// rate gives 1 and two rates give 3.
        /// </summary>
        internal int Mask => EnabledFields ?? (!Enabled ? 0 : Rates.Second is null ? 1 : 3);
        internal bool IsOn(int index) => (Mask & (1 << index)) != 0;
    }
    private sealed record Snapshot(string Hash, State State);
    /// <summary>
    /// Original holds the config bytes before any preset, checked against OriginalHash on load;
    /// Before and After hash the config on each side of a pending write.
    /// </summary>
    private sealed record Receipt(int Version, uint Game, byte[] Original, string OriginalHash, Snapshot Before, Snapshot After, bool LegacyBackup, string? LegacyHash = null);

    internal static Field[] Fields(uint id) => id switch
    {
        VRising => [new("Gathering", 2, 0.25, 3), new("Craft speed", 2, 0.25, 6)],
        Enshrouded => [new("Mining damage", 2, 0.5, 2)],
        Palworld => [new("Experience", 2, 0.1, 20), new("Stamina drain", 0.5, 0.1, 5)],
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };
    internal static string FileName(uint id) => id == VRising ? "ServerGameSettings.json" : WorldPresetExport.ExpectedFile(id);
    private static Values Defaults(uint id) => new(Fields(id)[0].Default, Fields(id).ElementAtOrDefault(1)?.Default);

    internal static State Read(uint id, string path)
    {
        path = CheckPath(id, path);
        // Falls back to the ".bellaro.pending" copy when the config itself is missing.
        var current = ReadLimited(File.Exists(path) ? path : path + ".bellaro.pending");
        var receipt = LoadReceipt(id, ReceiptBytes(path));
        if (receipt is not null) return Resolve(id, receipt, current);
        // The transformed bytes are discarded, so the only effect of this call is a throw from it.
        Transform(id, current, Defaults(id));
        // With no receipt, the state counts as enabled only when a VRising legacy backup exists
        // and the current file still holds legacy rates.
        return new State(id == VRising && File.Exists(path + ".bellaro.bak") && VrisingPreset.HasLegacyRates(current), Defaults(id));
    }

    internal static void Set(uint id, string path, bool enabled, Values values) => SetCore(id, path, enabled, values, null);
    internal static void SetField(uint id, string path, int field, bool enabled, double value)
    {
        if (field < 0 || field >= Fields(id).Length) throw new ArgumentOutOfRangeException(nameof(field));
        // The other fields take their defaults here, so Validate still sees a complete Values.
        SetCore(id, path, enabled, Defaults(id).With(field, value), field);
    }
    private static void SetCore(uint id, string path, bool enabled, Values values, int? field)
    {
        path = CheckPath(id, path);
        if (enabled) Validate(id, values);
        // Throws before the lock is taken if any matching game or server process is running.
        EnsureStopped(id);
        using var _ = VrisingPreset.Lock(path);
        // Pending copies of both the config and the receipt are recovered before either one is
        // read.
        VrisingPreset.RecoverPending(path);
        var receiptPath = path + Suffix;
        VrisingPreset.RecoverPending(receiptPath);
        var current = ReadLimited(path);
        var savedBytes = ReceiptBytes(path);
        var receipt = LoadReceipt(id, savedBytes);
        var legacyPath = path + ".bellaro.bak";
        var legacyBackup = receipt?.LegacyBackup ?? (id == VRising && File.Exists(legacyPath));
        // Turning off with no receipt changes nothing, apart from restoring a legacy backup on a
        // whole-preset call.
        if (receipt is null && !enabled && (!legacyBackup || field is null)) { if (legacyBackup) VrisingPreset.RestoreLocked(path); return; }
        var original = receipt?.Original ?? current;
        // A legacy backup takes the place of the current file as the pristine original.
        if (legacyBackup && receipt is null) original = ReadLimited(legacyPath);
        var saved = receipt is null ? new State(legacyBackup && VrisingPreset.HasLegacyRates(current), Defaults(id)) : Resolve(id, receipt, current);
        // The file matching neither the backup nor legacy rates means it was edited by hand, so
        // the code stops before overwriting it.
        if (legacyBackup && receipt is null && !saved.Enabled && !original.AsSpan().SequenceEqual(current)) throw new IOException("This world's older preset values were changed. The settings and backup were kept.");
        var baseline = ManagedWorldFields.UpdatedBaseline(id, original, current, saved);
        // With two fields, enabling everything gives (1<<2)-1 = 3; enabling field 1 on a saved
        // mask of 1 gives 3, and disabling field 0 from 3 gives 2.
        int mask = field is int i ? enabled ? saved.Mask | 1 << i : saved.Mask & ~(1 << i) : enabled ? (1 << Fields(id).Length) - 1 : 0;
        var rates = field is not null && enabled ? saved.Rates.With(field.Value, values.At(field.Value)) : field is not null ? saved.Rates : values;
        var state = new State(mask != 0, rates, mask);
        // Enabling again with the same mask and rates is a no-op once a receipt exists.
        if (enabled && saved.Mask == state.Mask && saved.Rates == state.Rates && receipt is not null) return;
        var applied = ManagedWorldFields.Apply(id, baseline, state);
        var actualLegacy = receipt?.LegacyHash ?? (legacyBackup && File.Exists(legacyPath) ? Hash(ReadLimited(legacyPath)) : null);
        var updated = new Receipt(1, id, baseline, Hash(baseline), new(Hash(current), saved), new(Hash(applied), state), legacyBackup, actualLegacy);
        var updatedBytes = JsonSerializer.SerializeToUtf8Bytes(updated);
        // The receipt is written before the config, with Before set to the current hash, so
        // Resolve can still match whichever file a failure leaves behind.
        if (receipt is null) VrisingPreset.WriteNew(receiptPath, updatedBytes);
        else VrisingPreset.ReplaceIfUnchanged(receiptPath, savedBytes!, updatedBytes);
        // Replaces the config only when the bytes changed, and only if it still equals what was
        // read.
        if (!applied.AsSpan().SequenceEqual(current)) VrisingPreset.ReplaceIfUnchanged(path, current, applied);
        if (!state.Enabled)
        {
            // The legacy backup is deleted only if its hash still matches the one recorded, so a
            // backup replaced since then is kept.
            if (legacyBackup && File.Exists(legacyPath) && Hash(ReadLimited(legacyPath)) == actualLegacy) File.Delete(legacyPath);
            File.Delete(receiptPath);
        }
        else VrisingPreset.ReplaceIfUnchanged(receiptPath, updatedBytes, JsonSerializer.SerializeToUtf8Bytes(updated with { Before = updated.After }));
    }

    private static string CheckPath(uint id, string path)
    {
        // Throws for an unknown id.
        _ = Fields(id);
        if (id == VRising) return VrisingPreset.ValidatePath(path);
        // Apart from VRising, the path must be absolute and name the expected file, with case
        // ignored.
        if (!Path.IsPathFullyQualified(path) || !Path.GetFileName(path).Equals(FileName(id), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose the existing " + FileName(id) + " file for your dedicated server.");
        return Path.GetFullPath(path);
    }
    private static byte[] ReadLimited(string path, int megabytes = 4)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The selected configuration file was not found.", path);
        // Links and files over the limit are refused; the default is 4 MB, and receipts get 8 MB.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > megabytes * 1024L * 1024L) throw new InvalidDataException("Choose the original configuration file directly.");
        return File.ReadAllBytes(path);
    }
    private static byte[]? ReceiptBytes(string path)
    {
        var receipt = path + Suffix;
        // Prefers the committed receipt and falls back to its pending copy.
        return File.Exists(receipt) ? ReadLimited(receipt, 8) : File.Exists(receipt + ".bellaro.pending") ? ReadLimited(receipt + ".bellaro.pending", 8) : null;
    }
    private static Receipt? LoadReceipt(uint id, byte[]? bytes)
    {
        if (bytes is null) return null;
        var receipt = JsonSerializer.Deserialize<Receipt>(bytes);
        // Rejects a receipt for another game or version, one missing snapshot rates, or one whose
        // original bytes no longer match their hash.
        if (receipt is null || receipt.Version != 1 || receipt.Game != id || receipt.Original is null || receipt.Before?.State?.Rates is null || receipt.After?.State?.Rates is null || receipt.OriginalHash != Hash(receipt.Original))
            throw new InvalidDataException("The BellaRo preset backup could not be verified.");
        return receipt;
    }
    private static State Resolve(uint id, Receipt saved, byte[] current)
    {
        var hash = Hash(current);
        // After is checked first so that a completed write wins over Before.
        if (hash == saved.After.Hash) return saved.After.State;
        if (hash == saved.Before.Hash) return saved.Before.State;
        // A committed receipt (Before equal to After) accepts an edited config only if
        // UpdatedBaseline does not throw for it.
        if (saved.Before == saved.After) { _ = ManagedWorldFields.UpdatedBaseline(id, saved.Original, current, saved.After.State); return saved.After.State; }
        throw new IOException("The configuration changed outside BellaRo. Your changes and the preset backup were kept.");
    }
    private static void Validate(uint id, Values values)
    {
        // Rounding to six places rejects extra precision: 1.25 passes and 1.2345678 fails.
        static bool InRange(double? value, Field field) => value is { } n && double.IsFinite(n) && n >= field.Min && n <= field.Max && Math.Round(n, 6) == n;
        var fields = Fields(id);
        if (!InRange(values.First, fields[0]) || (fields.Length == 2 ? !InRange(values.Second, fields[1]) : values.Second is not null))
            throw new ArgumentException("Enter a multiplier within the displayed range, using up to six decimal places.");
    }
    private static byte[] Transform(uint id, byte[] input, Values values) => id == VRising ? VrisingPreset.WithRates(input, values.First, values.Second!.Value) : WorldPresetExport.Transform(id, input, values.First, values.Second, true);
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    internal static void EnsureStopped(uint id)
    {
        var names = id switch
        {
            VRising => new[] { "VRising", "VRisingServer" },
            Enshrouded => new[] { "enshrouded", "enshrouded_server" },
            Palworld => new[] { "Palworld", "Pal", "Palworld-Win64-Shipping", "Palworld-WinGDK-Shipping", "PalServer", "PalServer-Win64-Shipping", "PalServer-Win64-Shipping-Cmd" },
            _ => throw new ArgumentOutOfRangeException(nameof(id)),
        };
        // Each process handle is disposed before the check, and any one match under any name
        // throws.
        foreach (var name in names) { var p = Process.GetProcessesByName(name); foreach (var process in p) process.Dispose(); if (p.Length > 0) throw new IOException("Close this game and its local server before changing the configuration."); }
    }
}
