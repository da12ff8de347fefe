/*
 * Locates, checks and parses a demo save's Money.json so the base class can rewrite its one
 * balance value. Find lists the Money.json files that already exist in numbered slot folders under
 * the user's save root. CheckPath rejects any path outside the expected Saves layout, or one that
 * passes through a reparse point, and returns a fixed id. Load checks the JSON header fields, then
 * records where the OnlineBalance number starts and its raw text.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaRo;

internal sealed class ScheduleDemoBalance : PrivateWorldRates
{
    internal static readonly ScheduleDemoBalance Instance = new();
    /// <summary>
    /// Matches SaveGame_ followed by a number with no leading zero, so SaveGame_3 and SaveGame_12
    /// pass but SaveGame_0 and SaveGame_03 do not.
    /// </summary>
    private static readonly Regex Slot = new("^SaveGame_[1-9][0-9]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const string GameFolder = "Schedule I Free Sample";
    internal override string TargetLabel => "Local Free Sample save";
    internal override string WorldFilter =>
        "Demo bank balance (Money.json)|Money.json";
    internal override string BrowseHint =>
        "Save once in Free Sample, then choose the save slot’s Money.json.";
    internal override string ApplyHint =>
        "Close Free Sample before changing the balance. Off restores the original amount until the balance changes in play.";
    internal override string EffectiveOn => "next save load";

    protected override bool RetireOnProgress(Field field) => true;

    internal override string[] Find(string install)
    {
        var root = Path.Combine(
            [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData",
             "LocalLow", "TVGS", GameFolder, "Saves"]);
        if (!Directory.Exists(root)) return [];
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        // Slots may sit directly under Saves or under a numeric account folder.
        var roots = Directory.EnumerateDirectories(root, "*", opts)
            .Where(p => Path.GetFileName(p).All(char.IsAsciiDigit)).Prepend(root);
        // Prepend(root) searches slots directly under Saves as well as under digit-only account
        // folders; the options skip unreadable folders and reparse points.
        return roots.SelectMany(r => Directory.EnumerateDirectories(r, "SaveGame_*", opts))
            .Where(p => Slot.IsMatch(Path.GetFileName(p)))
            .Select(p => Path.Combine(p, "Money.json")).Where(File.Exists)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    protected override uint CheckPath(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw WrongFile();
        var file = new FileInfo(path);
        var slot = file.Directory;
        var saves = slot?.Parent;
        // One digit-only account folder between the slot and Saves is stepped over, so
        // Saves/12345/SaveGame_1/Money.json still resolves saves to the Saves folder.
        if (saves?.Name.All(char.IsAsciiDigit) == true) saves = saves.Parent;
        if (!file.Name.Equals("Money.json", StringComparison.OrdinalIgnoreCase)
            || slot is null || !Slot.IsMatch(slot.Name)
            || saves?.Name.Equals("Saves", StringComparison.OrdinalIgnoreCase) != true
            || saves.Parent?.Name.Equals(GameFolder, StringComparison.OrdinalIgnoreCase) != true)
            throw WrongFile();
        // Refuse symbolic links and junctions anywhere below the publisher folder.
        var steam = saves.Parent.Parent;
        // Checks from the slot upward, stopping before the folder above the game folder; if that
        // folder is null the walk runs to the root.
        for (DirectoryInfo? d = slot; d is not null && d.FullName != steam?.FullName; d = d.Parent)
            if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw WrongFile();
        // A missing file has no attributes to check, so only an existing file is tested.
        if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw WrongFile();
        return 3205720u;
    }

    private static InvalidDataException WrongFile() =>
        new("Choose Money.json in an existing Free Sample save slot.");

    protected override Document Load(string path, uint id)
    {
        using var stream = File.OpenRead(path);
        // Files under 2 bytes or over 1 MiB are refused before reading, which also keeps the int
        // cast below in range.
        if (stream.Length is < 2 or > 1_048_576) throw WrongFile();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
        // A leading UTF-8 byte order mark is skipped for parsing, and start is kept so the
        // Document knows where the JSON text begins.
        int start = bytes.AsSpan().StartsWith(encoding.Preamble) ? encoding.Preamble.Length : 0;
        // Duplicate properties are refused so the reader below cannot find a different
        // OnlineBalance from the one validated here.
        using var json = JsonDocument.Parse(bytes.AsMemory(start),
            new JsonDocumentOptions { AllowDuplicateProperties = false });
        var root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("DataType", out var dataType)
            || dataType.ValueKind != JsonValueKind.String || dataType.GetString() != "MoneyData"
            || !root.TryGetProperty("DataVersion", out var version)
            || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int v) || v != 0
            || !root.TryGetProperty("GameVersion", out var game)
            || game.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(game.GetString())
            || !root.TryGetProperty("OnlineBalance", out var balance)
            || balance.ValueKind != JsonValueKind.Number || !balance.TryGetDecimal(out decimal _))
            throw new InvalidDataException("This demo slot does not contain a supported bank balance.");

        var span = bytes.AsSpan(start);
        var reader = new Utf8JsonReader(span);
        // This first Read consumes the root object's opening brace, so the loop sees only
        // top-level property names; Skip jumps over nested values.
        reader.Read();
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            bool hit = reader.ValueTextEquals("OnlineBalance");
            reader.Read();
            if (!hit) { reader.Skip(); continue; }
            // TokenStartIndex counts bytes, so the preceding bytes are decoded to get a char
            // offset; one two-byte character earlier makes it one less than the byte offset.
            var token = new Token(encoding.GetCharCount(span[..checked((int)reader.TokenStartIndex)]),
                Encoding.ASCII.GetString(reader.ValueSpan));
            return new Document(bytes, encoding.GetString(span), encoding, start, id,
                Directory.GetParent(path)!.Name,
                new Dictionary<string, Token> { [Fields[0].Key] = token });
        }
        // Reached only if no top-level OnlineBalance property is found.
        throw WrongFile();
    }

    /// <summary>
    /// Load stores its token under Fields[0].Key, so the balance field must stay first in this
    /// array.
    /// </summary>
    internal override Field[] Fields { get; } =
    {
        new("OnlineBalance", "Bank balance", "dollars", 0m, 1_000_000m, true, 5000m,
            "Choose the balance for this demo save. Later purchases or earnings are kept.")
    };

    protected override string[] HostProcesses { get; } = { "Schedule I Free Sample" };
}
