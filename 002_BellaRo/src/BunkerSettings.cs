/*
 * Lets the shop balance in one unranked One Million Coins vault file be read as a single editable
 * number. Find offers the fixed vault path. CheckPath vets any chosen path before Load reads it.
 * Load refuses any file that is not a version 41 vault already marked as not ranking-eligible. It
 * then locates the top-level money value and returns a Document with the decoded text, that
 * value's character offset and its digits. The base class PrivateWorldRates supplies everything
 * else.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;

namespace BellaRo;

internal sealed class BunkerSettings : PrivateWorldRates
{
    /// <summary>
    /// Shared instance. Every member here returns fixed values or works only from its arguments, so
    /// one object serves all callers.
    /// </summary>
    internal static readonly BunkerSettings Instance = new();
    internal override string TargetLabel => "Unranked vault save";
    internal override string WorldFilter => "One Million Coins vault (bunker-save.json)|bunker-save.json";
    internal override string BrowseHint => "Choose the unranked vault’s bunker-save.json.";
    internal override string ApplyHint => "Save and close One Million Coins. Turning the switch off restores your previous balance until you earn or spend money.";
    internal override string EffectiveOn => "next vault load";
    internal override Field[] Fields { get; } =
    [
        new("money", "Shop spending money", "coins", 0, 1_000_000, true, 1_000, "Sets the shop balance in an existing unranked vault. Earned or spent money is kept after play.")
    ];
    protected override string[] HostProcesses { get; } = ["One Million Coins", "OneMillionCoins"];
    /// <summary>
    /// Returns true for every field it is given, which here is only money.
    /// </summary>
    protected override bool RetireOnProgress(Field field) => true;

    internal override string[] Find(string install)
    {
        string path = Path.Combine([
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "OyenUmiGames", "One Million Coins",
            "bunker-save.json"]);
        // A leftover .bellaro.pending copy still counts, so the vault is listed even when only
        // that copy remains.
        return File.Exists(path) || File.Exists(path + ".bellaro.pending") ? [path] : [];
    }

    protected override uint CheckPath(string path)
    {
        // Accepts only a fully qualified path whose file name is bunker-save.json
        // (case-insensitive). An existing file that is a reparse point, such as a symbolic link,
        // is refused. A path whose file does not exist yet passes this check.
        if (!Path.IsPathFullyQualified(path) || !Path.GetFileName(path).Equals("bunker-save.json", StringComparison.OrdinalIgnoreCase) || File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("Choose the local bunker-save.json vault.");
        }
        return 5_258_340;
    }

    protected override Document Load(string path, uint id)
    {
        using FileStream file = File.OpenRead(path);
        // Rejects an empty file and anything above 32 MiB (33,554,432 bytes). This also keeps the
        // cast to int on the next line in range.
        if (file.Length is <= 0 or > 32L * 1024 * 1024)
        {
            throw new InvalidDataException("Unsupported vault file size.");
        }
        byte[] data = new byte[(int)file.Length];
        file.ReadExactly(data);
        var strict = new UTF8Encoding(true, true);
        // The 3-byte UTF-8 BOM is skipped for both the parse and the token scan below. All offsets
        // are therefore counted from the first character after the BOM.
        int bom = data.AsSpan().StartsWith(strict.Preamble) ? 3 : 0;
        using JsonDocument document = JsonDocument.Parse(data.AsMemory(bom), new() { AllowDuplicateProperties = false });
        var root = document.RootElement;
        // Every listed condition must hold: version is exactly the integer 41, rankingEligible is
        // the literal false, and both ownedItems and upgradeLevels are arrays.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out JsonElement version)
            || !version.TryGetInt32(out int number) || number != 41
            || !root.TryGetProperty("rankingEligible", out JsonElement ranking)
            || ranking.ValueKind != JsonValueKind.False
            || !root.TryGetProperty("ownedItems", out JsonElement items) || items.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("upgradeLevels", out JsonElement upgrades) || upgrades.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("This control requires a version 41 vault the game already marks as unranked.");
        }

        var span = data.AsSpan(bom);
        var reader = new Utf8JsonReader(span);
        // This first Read lands on the root's StartObject, which the check above already
        // confirmed.
        reader.Read();
        // Walks only the root's own properties. Skip on a nested object or array value moves past
        // it whole, so a money key inside one is never examined.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            bool match = reader.ValueTextEquals("money");
            reader.Read();
            // Only a non-negative value that fits in Int32 is accepted. A negative, fractional or
            // oversized money value is skipped, and because duplicates were refused the loop then
            // ends at the throw below.
            if (match && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int value) && value >= 0)
            {
                // Converts the byte offset into a UTF-16 character offset within the decoded text.
                // For example, in {"é":1,"money":5} the token starts at byte 17 but at character
                // 16, because é takes two bytes and one char.
                int at = strict.GetCharCount(span[..checked((int)reader.TokenStartIndex)]);
                var token = new Token(at, Encoding.ASCII.GetString(reader.ValueSpan));
                return new Document(data, strict.GetString(span), strict, bom, id, "Unranked vault", new Dictionary<string, Token> { ["money"] = token });
            }
            reader.Skip();
        }
        throw new InvalidDataException("This vault has no supported shop balance.");
    }
}
