/*
 * Finds, validates and loads a dedicated server's numbered world XML files. Find lists candidate
 * files from two config folders. CheckPath takes the world number from the chosen file name, and
 * Load rejects any file whose ID element differs from the number it is given. Load keeps the
 * original bytes, the decoded text, the encoding and the BOM length. For each supported setting it
 * also records where the number starts in that text and how it is spelled.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BellaRo;

/// <summary>Verified world-configuration paths and persistence contract for Life is Feudal.</summary>
internal sealed class FeudalSettings : PrivateWorldRates
{
    /// <summary>
    /// The 4,194,304 cap limits both the file length in bytes and the characters the XML reader
    /// accepts.
    /// </summary>
    private const int SizeLimit = 4194304;

    /// <summary>World configurations, OrdinalIgnoreCase. Casing intentionally matches the shipped configs.</summary>
    internal override string WorldFilter => "World configurations (world_*.xml)|world_*.xml";
    internal override string BrowseHint => "Choose world_N.xml from the private server’s config folder.";

    internal override string[] Find(string install)
    {
        // A blank or relative install path returns an empty list instead of being resolved against
        // the current directory.
        if (string.IsNullOrWhiteSpace(install) || !Path.IsPathFullyQualified(install)) return [];

        // The trailing separator is trimmed first so that GetParent returns the folder above
        // install, not install itself. A drive root has no parent, so install is used.
        string root = Directory.GetParent(Path.TrimEndingDirectorySeparator(install))?.FullName ?? install;
        string[] configDirectories =
            [
                Path.Combine(install, "config"),
                Path.Combine(root, "Life Is Feudal Your Own Dedicated Server", "config"),
            ];
        var configs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Distinct matters when install is itself the dedicated-server folder, because both
        // entries then name the same config directory.
        foreach (string directory in configDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory)) continue;
            var option = new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true,
            };
            // The wildcard also admits names such as world_a.xml, so each name is checked again
            // against Filename.
            foreach (string config in Directory.EnumerateFiles(directory, "world_*.xml", option))
                if (Filename.IsMatch(Path.GetFileName(config))) configs.Add(config);
        }
        // The sort is ordinal text, so world_10.xml comes before world_2.xml.
        return [.. configs.Order(StringComparer.OrdinalIgnoreCase)];
    }

    internal static readonly FeudalSettings Instance = new();

    private static readonly Regex Filename = new("^world_(?<id>[0-9]+)\\.xml$",
       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    protected override uint CheckPath(string path)
    {
        Match match = Filename.Match(Path.GetFileName(path));
        // For example, world_3.xml yields 3, while world_0.xml and a number too large for uint are
        // both rejected.
        if (!Path.IsPathFullyQualified(path) || !match.Success
           || !uint.TryParse(match.Groups["id"].Value, NumberStyles.None, Invariant, out uint id)
           || id == 0)
        { throw new InvalidDataException("Choose the private server’s world_N.xml file."); }
        // The reparse-point check applies only when the file already exists.
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Choose the private-server XML file directly.");
        return id;
    }

    protected override string[] HostProcesses { get; } = ["ddctd_cm_yo_server", "cm_yo_server"];

    protected override Document Load(string path, uint id)
    {
        // FileShare.Read lets other readers open the file but blocks writers while it is loaded.
        using var filestream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (filestream.Length > SizeLimit) throw new InvalidDataException("The world configuration is too large.");
        // The cast is safe because the length was just capped at SizeLimit.
        var bytes = new byte[(int)filestream.Length];
        filestream.ReadExactly(bytes);
        // A UTF-16 BOM selects that byte order; anything else is decoded as UTF-8. The
        // throwOnInvalid flags make malformed bytes raise an exception instead of being replaced.
        Encoding encoding = bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble)
           ? new UnicodeEncoding(false, true, true)
           : bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble)
              ? new UnicodeEncoding(true, true, true) : new UTF8Encoding(true, true);
        // Every chosen encoding has a non-empty Preamble, so for UTF-8 this detects an optional
        // BOM. Skipping it keeps offsets in text free of the BOM.
        int bom = bytes.AsSpan().StartsWith(encoding.Preamble) ? encoding.Preamble.Length : 0;
        string text = encoding.GetString(bytes, bom, bytes.Length - bom);
        // The reader parses the raw bytes and does its own encoding detection, which the
        // declaration check below compares against.
        using var stream = new MemoryStream(bytes);
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = SizeLimit, XmlResolver = null,
        });
        // SetLineInfo is what makes the IXmlLineInfo positions used for locating each setting
        // available.
        XDocument xml = XDocument.Load(reader, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        string? declaration = xml.Declaration?.Encoding;
        // A declared encoding must map to the detected code page. One exception is allowed: a
        // big-endian file (code page 1201) may declare "utf-16", which maps to 1200.
        if (declaration is not null && Encoding.GetEncoding(declaration).CodePage != encoding.CodePage)
        {
            if (!declaration.Equals("utf-16", StringComparison.OrdinalIgnoreCase)
               || encoding.CodePage != 1201)
                throw new InvalidDataException("Unknown world XML encoding.");
        }
        XElement? root = xml.Root;
        XElement[]? ids = root?.Elements("ID").ToArray();
        // A missing root also fails here, because a null Name differs from "config". Two ID
        // elements, or an ID other than the file number, are also refused.
        if (root?.Name != "config" || ids?.Length != 1
           || !uint.TryParse(ids[0].Value.Trim(), NumberStyles.None, Invariant, out uint body) || body != id)
            throw new InvalidDataException("The XML world ID must match its world_N.xml filename.");

        // lineStarts holds the text offset of each line's first character, counting CRLF, CR or LF
        // as one break. For example, "a\r\nb" gives [0, 3].
        var lineStarts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                lineStarts.Add(i + 1);
            }
            else if (text[i] == '\n') lineStarts.Add(i + 1);

        var tokens = new Dictionary<string, Token>();
        foreach (Field field in Fields)
        {
            // Only a single attribute-free element with exactly one text child qualifies. Anything
            // else is skipped silently rather than rejected.
            XElement[] matches = root.Elements(field.Key).ToArray();
            if (matches.Length != 1 || matches[0].HasAttributes || matches[0].Nodes().Count() != 1
               || matches[0].FirstNode is not XText || matches[0] is not IXmlLineInfo line) continue;
            int start = lineStarts[line.LineNumber - 1] + line.LinePosition - 2;
            // \G anchors the match at '<'. The capture's Index is an exact offset into text, and
            // its Value is the number as written, with the surrounding whitespace excluded.
            Match raw = new Regex(@"\G<" + field.Key
               + @"\s*>\s*(?<n>[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[Ee][+-]?\d+)?)\s*</" + field.Key
               + @"\s*>", RegexOptions.CultureInvariant).Match(text, start);
            Group group = raw.Groups["n"];
            // Numbers longer than 64 characters, or negative ones, are left out of tokens.
            if (raw.Success && group.Length <= 64
               && decimal.TryParse(group.Value, NumberStyles.Float, Invariant, out decimal number)
               && number >= 0) tokens[field.Key] = new Token(group.Index, group.Value);
        }
        if (tokens.Count == 0) throw new InvalidDataException(
           "No supported Life is Feudal world settings were found in this XML.");
        string? name = root.Element("name")?.Value.Trim();
        // A missing or blank name element falls back to, for example, "World 7".
        return new(bytes, text, encoding, bom, id, string.IsNullOrWhiteSpace(name)
           ? $"World {id}" : name, tokens);
    }

    /// <summary>
    /// Each Key is both the element name Load looks for under config and the key used in the tokens
    /// dictionary.
    /// </summary>
    internal override Field[] Fields { get; } =
        [
            new("skillsStatsMult", "Skill and stat gain", "×", 0.1M, 100M, false, 10M, null),
            new("terraformingSpeed", "Tunnel digging speed", "×", 0.1M, 5M, false, 4M, null),
            new("craftingPeriod", "Crafting tick", "seconds", 1, 3600, true, 30, null),
            new("animalBFPeriod", "Animal breeding check", "minutes", 1, 600, true, 30, null),
            new("dayCycle", "Game day length", "hours", 0.5M, 24M, false, 2M, null),
        ];
}
