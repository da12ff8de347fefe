/*
 * Lets a maintainer edit numeric settings inside a private-server world file while keeping a way
 * back to each setting's earlier value. Subclasses supply the editable fields, the host process
 * names, path checking and parsing into a Document of located value tokens. Read and Set both
 * reload the file under VrisingPreset.Lock after RecoverPending. Set keeps a small JSON journal
 * per setting beside the world file. It saves that journal as pending before the world is
 * rewritten, then finishes it, so ReadRecord can settle a run that stopped between the two writes.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace BellaRo;

abstract class PrivateWorldRates
{
    internal abstract Field[] Fields { get; }
    internal abstract string WorldFilter { get; }
    internal abstract string BrowseHint { get; }
    internal abstract string[] Find(string install);
    protected abstract string[] HostProcesses { get; }
    protected abstract uint CheckPath(string path);
    protected abstract Document Load(string path, uint id);

    internal virtual string TargetLabel => "Private server world";

    internal virtual string ApplyHint => "Stop your private server before editing. Changes take effect on its next start.";
    internal virtual string EffectiveOn => "next server start";

    /// <summary>
    /// Parses with the invariant culture and only an exact numeric 1 gives "enabled". So "1.0" is
    /// enabled, "2" is disabled, and non-numeric text makes decimal.Parse throw.
    /// </summary>
    internal virtual string SwitchValue(Field field, string value) =>
        decimal.Parse(value, Invariant) == 1 ? "enabled" : "disabled";

    /// <summary>
    /// With false, a setting edited elsewhere raises Conflict. A subclass returning true makes
    /// ReadRecord delete the stale record and report the setting as not applied.
    /// </summary>
    protected virtual bool RetireOnProgress(Field field) => false;

    /// <summary>
    /// For example, with Min 0, Max 10 and Whole, 2.5 is rejected. With Decimals 1, 1.25 is
    /// rejected because rounding to one place changes it.
    /// </summary>
    internal bool Accepts(Field field, decimal value) =>
        Fields.Contains(field) && value >= field.Min && value <= field.Max &&
        (!field.Whole || decimal.Truncate(value) == value) &&
        (field.Decimals is not { } places || decimal.Round(value, places) == value);

    internal World Read(string path)
    {
        // The id from CheckPath is later matched against the journal's WorldId.
        uint id = CheckPath(path);
        using var locked = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        return State(path, Load(path, id));
    }

    internal World Set(World selected, Field field, decimal? value)
    {
        // A null value means restore the recorded original rather than apply a new one.
        if (!Fields.Contains(field) || value is { } requested && !Accepts(field, requested))
            throw new ArgumentOutOfRangeException(nameof(value), "The value is outside this setting’s supported range.");
        // Every matching process handle is disposed in finally, even when the check throws.
        foreach (string name in HostProcesses)
        {
            var running = System.Diagnostics.Process.GetProcessesByName(name);
            try { if (running.Length > 0) throw new IOException("Stop the game or private server before changing this world."); }
            finally { foreach (var process in running) process.Dispose(); }
        }
        string path = selected.Path;
        uint id = CheckPath(path);
        using var locked = VrisingPreset.Lock(path);
        VrisingPreset.RecoverPending(path);
        var doc = Load(path, id);
        if (!doc.Tokens.TryGetValue(field.Key, out var token) || !selected.Settings.TryGetValue(field.Key, out var known))
            throw new InvalidDataException("This world does not contain a supported value for that setting.");
        string file = path + ".bellaro-" + field.Key + ".json";
        var original = ReadRecord(file, id, field, token.Raw);
        // The caller's World must still match the disk: no Issue, the same raw text, and a record
        // present exactly when it was shown as On.
        if (known.Issue is not null || token.Raw != known.Raw || known.On != (original is not null))
            throw new IOException("This setting changed. Choose the world again to refresh its value.");
        if (value is null && original is null) return State(path, doc);

        // When a record exists, its Raw is kept, so repeated edits still restore the first
        // pre-edit value. The new value is formatted with the invariant culture.
        var replacement = value is null ? null : new Original(original?.Raw ?? token.Raw, value.Value.ToString("G29", Invariant));
        string target = replacement?.Applied ?? original!.Raw;
        // The records compare by value, so applying the already-recorded value writes nothing.
        if (original == replacement) return State(path, doc);
        var journal = new Journal(1, field.Key, id, original, replacement, token.Raw, target, true);
        // When the file already holds the target text, only the journal changes.
        var changed = token.Raw == target ? null : Rewrite(doc, field, token, target);
        // The journal is written before the world so that an interrupted rewrite leaves Was and
        // Next to decide the outcome.
        SaveRecord(file, journal);
        if (changed is not null) VrisingPreset.ReplaceIfUnchanged(path, doc.Bytes, changed);
        Finish(file, journal, replacement);
        return State(path, Load(path, id));
    }

    protected virtual byte[] Rewrite(Document doc, Field field, Token token, string target)
    {
        // Splices the target text in at the token's character offset. The BOM bytes are copied
        // unchanged and the rest is re-encoded with the document's codec.
        string next = doc.Text.Remove(token.Offset, token.Raw.Length).Insert(token.Offset, target);
        var bytes = new byte[doc.Bom + doc.Codec.GetByteCount(next)];
        doc.Bytes.AsSpan(0, doc.Bom).CopyTo(bytes);
        doc.Codec.GetBytes(next.AsSpan(), bytes.AsSpan(doc.Bom));
        return bytes;
    }

    private World State(string path, Document doc)
    {
        // Failures in a per-field record become that Setting's Issue instead of aborting the read.
        // Fields absent from the document are left out.
        var settings = new Dictionary<string, Setting>();
        foreach (var shown in Fields)
            if (doc.Tokens.TryGetValue(shown.Key, out var token))
                try { var saved = ReadRecord(path + ".bellaro-" + shown.Key + ".json", doc.Id, shown, token.Raw); settings[shown.Key] = new(token.Raw, saved is not null, null); }
                catch (Exception error) when (error is IOException or InvalidDataException or JsonException) { settings[shown.Key] = new(token.Raw, false, error.Message); }
        return new(path, doc.Title, settings);
    }

    private Original? ReadRecord(string file, uint id, Field field, string raw)
    {
        VrisingPreset.RecoverPending(file);
        if (!File.Exists(file)) return null;
        if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint) || new FileInfo(file).Length > 8192)
            throw new InvalidDataException("The existing world restore record is not supported.");
        var saved = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(file));
        if (saved is null || saved.Version != 1 || saved.WorldId != id || saved.Key != field.Key ||
            !IsKnown(saved.Before) || !IsKnown(saved.After) || !IsNumber(saved.Was) || !IsNumber(saved.Next))
            throw new InvalidDataException("The existing world restore record is not recognized.");
        // Raw equal to Was means the world write never landed, so Before holds. Raw equal to Next
        // means it did, so After holds. Any other text is an outside edit.
        if (saved.Pending)
        {
            if (raw != saved.Was && raw != saved.Next) throw Conflict();
            var result = raw == saved.Next ? saved.After : saved.Before;
            Finish(file, saved, result);
            return result;
        }
        if (saved.After is null) throw Conflict();
        // A completed record whose applied text no longer matches means the world was changed
        // elsewhere.
        if (raw != saved.After.Applied)
        {
            if (!RetireOnProgress(field)) throw Conflict();
            File.Delete(file);
            return null;
        }
        return saved.After;
    }

    private static IOException Conflict() => new("This setting was edited outside BellaRo. The external value has been preserved.");

    private static void SaveRecord(string file, Journal rec)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(rec);
        // An existing record is replaced through ReplaceIfUnchanged against the bytes just read.
        if (File.Exists(file)) VrisingPreset.ReplaceIfUnchanged(file, File.ReadAllBytes(file), payload);
        else VrisingPreset.WriteNew(file, payload);
    }

    private static void Finish(string file, Journal rec, Original? result)
    {
        // A null result means the original is back in place, so no record is kept.
        if (result is null) { File.Delete(file); return; }
        SaveRecord(file, rec with { Before = null, After = result, Was = result.Applied, Next = result.Applied, Pending = false });
    }

    protected static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Accepts 1 to 64 characters that parse under NumberStyles.Float, which allows a sign, a
    /// decimal point and an exponent.
    /// </summary>
    internal static bool IsNumber(string? v) => v is { Length: > 0 and <= 64 } && decimal.TryParse(v, System.Globalization.NumberStyles.Float, Invariant, out _);
    static bool IsKnown(Original? v) => v is null || IsNumber(v.Raw) && IsNumber(v.Applied);

    internal sealed record Field(string Key, string Label, string Unit, decimal Min, decimal Max, bool Whole, decimal Suggested, string? Hint = null, int? Decimals = null);

    /// <summary>
    /// On is true when a finished restore record exists for this value. Issue holds the message
    /// that kept the record from being read.
    /// </summary>
    internal sealed record Setting(string Raw, bool On, string? Issue);

    internal sealed record World(string Path, string Title, IReadOnlyDictionary<string, Setting> Settings);

    /// <summary>
    /// Raw is the value before any edit through this class. Applied is the text last written in its
    /// place.
    /// </summary>
    private sealed record Original(string Raw, string Applied);

    private sealed record Journal(int Version, string Key, uint WorldId, Original? Before, Original? After, string? Was, string? Next, bool Pending);

    internal sealed record Token(int Offset, string Raw);

    /// <summary>
    /// Bom is the count of leading bytes copied verbatim when the text is rewritten.
    /// </summary>
    internal sealed record Document(byte[] Bytes, string Text, Encoding Codec, int Bom, uint Id, string Title, IReadOnlyDictionary<string, Token> Tokens);
}
