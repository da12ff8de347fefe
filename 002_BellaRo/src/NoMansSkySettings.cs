/*
 * Presents two No Man’s Sky gameplay assists as switchable fields on top of PrivateWorldRates.
 * Find looks for the settings file under an install folder, and CheckPath vets a path that was
 * chosen by hand. Load parses the file as XML and checks its root. For each assist whose property
 * can be tied to an exact character position, it records a token with that position and the index
 * of the current value in its choice table. Rewrite turns both the stored index and the requested
 * index back into words through SwitchValue before the base rewrite, so tokens carry indices while
 * the file keeps its literal words.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BellaRo;

sealed class NoMansSkySettings : PrivateWorldRates
{
    internal static readonly NoMansSkySettings Instance = new();

    private const string Filename = "GCUSERSETTINGSDATA.MXML";
    /// <summary>
    /// Load refuses files above this size and also uses it as the XmlReader character cap; 8 * 1024
    /// * 1024 is 8,388,608.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// No BOM is emitted, and invalid byte sequences throw instead of becoming replacement
    /// characters, so a damaged file fails to load.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    // Matches the value attribute at the given position, with the same
    // delimiter at both ends, without matching another attribute by accident.
    private static readonly Regex Literal = new(
        "\\Gvalue\\s*=\\s*(?<q>[\"'])(?<value>[A-Za-z]+)\\k<q>", RegexOptions.CultureInvariant);

    internal override PrivateWorldRates.Field[] Fields { get; } = new[]
    {
        new PrivateWorldRates.Field("AutoScanDiscoveries", "Hands-free discovery scans", "",
            1, 1, true, 1,
            "Centre the Analysis Visor on a plant, animal or mineral to scan it."),
        new PrivateWorldRates.Field("SpaceCombatFollowMode", "One-press starship auto-follow", "",
            1, 1, true, 1,
            "Press the game's follow control once to track a ship. Press again to release.")
    };

    /// <summary>
    /// Position matters because tokens store the index: 0 means false or Disabled, and 1 means true
    /// or Toggle.
    /// </summary>
    private static readonly string[] Scan = ["false", "true"];
    private static readonly string[] Follow = ["Disabled", "Toggle", "Hold"];
    /// <summary>
    /// Any key other than AutoScanDiscoveries gets the follow table.
    /// </summary>
    private static string[] Choices(PrivateWorldRates.Field f)
        => f.Key == "AutoScanDiscoveries" ? Scan : Follow;

    internal override string TargetLabel => "Local gameplay settings";
    internal override string WorldFilter => "No Man’s Sky user settings|GCUSERSETTINGSDATA.MXML";
    internal override string BrowseHint => "Start No Man’s Sky once, then select its user settings from Binaries/SETTINGS.";
    internal override string ApplyHint => "These assists apply to this PC on the next launch. Off restores your previous preference.";
    internal override string EffectiveOn => "next game launch";
    protected override string[] HostProcesses { get; } = ["NMS"];

    internal override string SwitchValue(PrivateWorldRates.Field f, string value)
    {
        var choices = Choices(f);
        // NumberStyles.None accepts digits only, so "1" on the follow field yields Toggle, while
        // "-1", " 1" or "3" throw.
        if (!int.TryParse(value, NumberStyles.None, Invariant, out int i)
            || i < 0 || i >= choices.Length)
            throw new InvalidDataException("The original No Man’s Sky preference could not be verified.");
        return choices[i];
    }

    internal override string[] Find(string? install)
    {
        // An empty or relative install path yields no candidates instead of a guessed location.
        if (string.IsNullOrEmpty(install) || !Path.IsPathFullyQualified(install)) return [];
        string path = Path.Combine(install, "Binaries", "SETTINGS", Filename);
        return File.Exists(path) ? [path] : [];
    }

    protected override uint CheckPath(string path)
    {
        // Only a fully qualified path passes, and only if its file name matches Filename in any
        // casing and it is not a reparse point; every accepted path returns the same value.
        if (!Path.IsPathFullyQualified(path)
            || !string.Equals(Path.GetFileName(path), Filename, StringComparison.OrdinalIgnoreCase)
            || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Choose the original GCUSERSETTINGSDATA.MXML file.");
        return 275850u;
    }

    protected override PrivateWorldRates.Document Load(string path, uint id)
    {
        using var file = File.OpenRead(path);
        // Files under 16 bytes or above MaxBytes are refused before reading, which also keeps the
        // int cast below in range.
        if (file.Length < 16 || file.Length > MaxBytes)
            throw new InvalidDataException("Unsupported No Man’s Sky settings size.");

        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        // Accept an optional UTF-8 BOM before the declaration; every other
        // leading character must still be absent.
        int start = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble)
            ? Encoding.UTF8.Preamble.Length : 0;
        // start skips the BOM bytes when they are present, so the decoded text, and every offset
        // later taken in it, begins after the BOM.
        string text = Utf8.GetString(bytes, start, bytes.Length - start);
        // DTDs are prohibited, no resolver is set and the document is capped at MaxBytes
        // characters.
        using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = MaxBytes
        });

        XDocument document;
        // SetLineInfo is required: each attribute's line and column are later turned into a
        // character offset in text.
        try { document = XDocument.Load(reader, LoadOptions.SetLineInfo); }
        catch (XmlException ex)
        {
            throw new InvalidDataException("The game settings XML could not be read.", ex);
        }
        var data = document.Root;
        // The root must be Data with template GcUserSettingsData; a declaration may leave out the
        // encoding, but one that names anything other than utf-8 is refused.
        if (data?.Name != "Data" || (string?)data.Attribute("template") != "GcUserSettingsData"
            || document.Declaration?.Encoding
                is { } declared && !string.Equals(declared, "utf-8", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This is not a supported No Man’s Sky user-settings file.");

        // lines[n] holds the offset where line n+1 starts; CRLF counts as one break, and a lone CR
        // or LF counts as one break each, so "a\r\nb\nc" gives 0, 3, 5.
        var lines = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if (text[i] is '\n' or '\r') lines.Add(i + 1);
        }

        var tokens = new Dictionary<string, PrivateWorldRates.Token>();
        foreach (var f in Fields)
        {
            var matches = data.Elements("Property").Where(e => (string?)e.Attribute("name") == f.Key).ToArray();
            // A property that appears more than once, has child elements, lacks a value or holds a
            // word outside the choice table is skipped rather than guessed at.
            if (matches.Length != 1 || matches[0].HasElements) continue;
            var attr = matches[0].Attribute("value");
            if (attr is null) continue;
            int choice = Array.IndexOf(Choices(f), attr.Value);
            if (choice < 0) continue;
            var li = (IXmlLineInfo)attr;
            var m = Literal.Match(text, lines[li.LineNumber - 1] + li.LinePosition - 1);
            // XDocument does not disclose whether a presentation quote was
            // single or double. The preceding regular expression therefore
            // requires the same quote at both ends; character positions and
            // the exact source value remain an independent consistency check.
            if (m.Success && m.Groups["value"].Value == attr.Value)
                tokens.Add(f.Key, new PrivateWorldRates.Token(m.Groups["value"].Index,
                    choice.ToString(Invariant)));
        }
        // An exception is thrown only when no assist could be pinned down; a single valid token is
        // enough.
        if (tokens.Count == 0)
            throw new InvalidDataException("This settings file contains neither supported gameplay assist.");
        return new PrivateWorldRates.Document(bytes, text, Utf8, start, id, "No Man’s Sky", tokens);
    }

    protected override byte[] Rewrite(PrivateWorldRates.Document doc, PrivateWorldRates.Field field,
        PrivateWorldRates.Token token, string target)
    {
        // Both values arrive as choice indices; converting them here means the base rewrite
        // receives the literal words that appear in the file.
        token = token with { Raw = SwitchValue(field, token.Raw) };
        target = SwitchValue(field, target);
        return base.Rewrite(doc, field, token, target);
    }
}
