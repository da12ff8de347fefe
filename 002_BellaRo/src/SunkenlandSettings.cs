// BellaRo - Sunkenland difficulty settings.
//
// The profile stores four integers; unknown profiles and unsafe paths are
// refused.

using System.Text;
using System.Text.Json;

namespace BellaRo;

/// <summary>
/// Finds Sunkenland world setting files, checks the chosen path, and loads one file into a Document
/// that holds four difficulty integers. Find builds the per-user LocalLow root and passes it to
/// FindWorlds. FindWorlds scans the local Worlds folder and the Worlds folder of each numerically
/// named SteamCloudData account. CheckPath refuses paths that are not fully qualified, not named
/// WorldSetting.json, or are reparse points. Load reads the bytes and verifies the profile envelope
/// with JsonDocument. It then walks the same bytes with a Utf8JsonReader to record the character
/// position and raw text of each accepted field.
/// </summary>
internal sealed class SunkenlandSettings : PrivateWorldRates
{
    private const string Filename = "WorldSetting.json";

    internal static readonly SunkenlandSettings Instance = new();
    /// <summary>
    /// With these settings the encoding throws on malformed UTF-8, so Load rejects a damaged file
    /// instead of silently substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);

    internal override string[] Find(string install) {
        string[] metadata = [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "Vector3 Studio", "Sunkenland"];
        return FindWorlds(Path.Combine(metadata));
    }

    internal static string[] FindWorlds(string root) {
        List<string> roots = [Path.Combine(root, "Worlds")];
        string cloud = Path.Combine(root, "SteamCloudData");
        // Skipping reparse points keeps enumeration from following links out of the save tree, and
        // unreadable folders are passed over instead of aborting the whole scan.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        if (Directory.Exists(cloud)) {
            foreach (string account in Directory.EnumerateDirectories(cloud, "*", options)) {
                // A folder counts as an account only if its name parses as an unsigned 64-bit
                // integer: "12345" qualifies, "backup" or "-1" does not.
                if (ulong.TryParse(Path.GetFileName(account), out _))
                    roots.Add(Path.Combine(account, "Worlds"));
            }
        }
        List<string> paths = [];
        foreach (string worlds in roots) {
            if (!Directory.Exists(worlds)) continue;
            foreach (string world in Directory.EnumerateDirectories(worlds, "*", options)) {
                string path = Path.Combine(world, Filename);
                // A world with only a .bellaro.pending file beside the expected path is still
                // listed.
                if (File.Exists(path) || File.Exists(path + ".bellaro.pending"))
                    paths.Add(path);
            }
        }
        // Sorting case-insensitively makes the list order independent of file system enumeration
        // order.
        return [.. paths.Order(StringComparer.OrdinalIgnoreCase)];
    }

    protected override string[] HostProcesses { get; } = ["Sunkenland", "Sunkenland-DedicatedServer"];
    internal override string WorldFilter => $"Sunkenland world settings ({Filename})|{Filename}";
    internal override string BrowseHint => $"Choose {Filename} inside the world you host.";

    /// <summary>
    /// Load matches JSON property names to each Field's first argument with ordinal equality, so
    /// these keys must match the file's casing exactly.
    /// </summary>
    internal override Field[] Fields { get; } =
    [
        new Field("enemyDifficulty", "Enemy strength", "", 0m, 3m, true, 0m, "0–3 · higher is harder", null),
        new Field("enemyGarrisonDifficulty", "Garrison size", "", 0m, 3m, true, 0m, "0–3 · higher adds more enemies", null),
        new Field("enemyRaidDifficulty", "Raid frequency", "", 0m, 4m, true, 0m, "0 disables raids · 4 most frequent", null),
        new Field("survivalDifficulty", "Sustenance drain", "", 0m, 2m, true, 0m, "0–2 · higher increases survival difficulty", null)
    ];

    protected override uint CheckPath(string path) {
        if (!Path.IsPathFullyQualified(path) ||
            !Path.GetFileName(path).Equals(Filename, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Choose {Filename} inside the world you host.");
        // A symbolic link cannot be read safely before opening, but
        // overwriting the link would replace it with an ordinary file and
        // leave the real target serving the old host-only settings. Reject
        // it explicitly instead of checking the path or writing through it.
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Choose the world configuration directly.");
        return 2080690u;
    }

    protected override Document Load(string path, uint id) {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files over 4 MiB (4 << 20 = 4,194,304 bytes) are refused before allocation, which also
        // keeps the int cast below in range.
        if (stream.Length > 4L << 20)
            throw new InvalidDataException("The world configuration is too large.");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A leading byte-order mark is excluded, so the parser and the character offsets see only
        // the JSON body; the offset itself is passed on to Document.
        int offset = bytes.AsSpan().StartsWith(Utf8.Preamble) ? Utf8.Preamble.Length : 0;
        var body = bytes.AsSpan(offset);
        string original = Utf8.GetString(body);
        // Rejecting duplicate property names keeps the envelope check and the token walk below
        // from seeing different values for the same key.
        using var document = JsonDocument.Parse(bytes.AsMemory(offset),
            new JsonDocumentOptions { AllowDuplicateProperties = false });
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("WorldSettingProfile", out var profile) ||
            profile.ValueKind != JsonValueKind.Object ||
            !profile.TryGetProperty("__type", out var type) ||
            type.ValueKind != JsonValueKind.String ||
            type.GetString()?.Replace(", ", ",") != "WorldSettingProfile,Assembly-CSharp")
            throw new InvalidDataException("The file has no recognized Sunkenland world settings profile.");
        // The body is read a second time because JsonDocument gives no byte positions; the first
        // Read consumes the root StartObject.
        var json = new Utf8JsonReader(body);
        json.Read();
        // The envelope check did not confirm that "value" exists, so Enter throws here if it is
        // missing or is not an object.
        Enter(ref json, "WorldSettingProfile");
        Enter(ref json, "value");
        var tokens = new Dictionary<string, Token>();
        // The loop ends at the value object's EndObject; nested containers are stepped over whole
        // by Skip, so only its direct properties are examined.
        while (json.Read() && json.TokenType == JsonTokenType.PropertyName) {
            string key = json.GetString()!;
            json.Read();
            // Only a known key whose value is a number that fits Int32 and passes Accepts is
            // recorded; any other property stays untouched in the file.
            if (Fields.FirstOrDefault(f => f.Key == key) is { } field &&
                json.TokenType == JsonTokenType.Number &&
                json.TryGetInt32(out int value) &&
                Accepts(field, value)) {
                // TokenStartIndex is a byte offset, but the offset into original must count
                // characters: with one "é" (two bytes, one char) earlier in the body, byte 10
                // becomes character 9.
                int start = Utf8.GetCharCount(body[..checked((int)json.TokenStartIndex)]);
                // ValueSpan holds the number's raw bytes, so the exact literal from the file is
                // kept rather than a reformatted value.
                tokens.Add(key, new Token(start, Utf8.GetString(json.ValueSpan)));
            }
            json.Skip();
        }
        if (tokens.Count == 0)
            throw new InvalidDataException("This world has no supported difficulty fields.");
        // The display name is the world folder that contains the file.
        string name = Directory.GetParent(path)?.Name ?? "Sunkenland world";
        return new(bytes, original, Utf8, offset, id, name, tokens);
    }

    /// <summary>
    /// Reads properties of the current object until key has an object value, leaving the reader on
    /// that StartObject. A matching key with a non-object value is skipped and the search
    /// continues. Reaching the object's end or the end of input throws.
    /// </summary>
    private static void Enter(ref Utf8JsonReader json, string key) {
        while (json.Read() && json.TokenType == JsonTokenType.PropertyName) {
            bool wanted = json.ValueTextEquals(key);
            json.Read();
            if (wanted && json.TokenType == JsonTokenType.StartObject) return;
            json.Skip();
        }
        throw new InvalidDataException("The Sunkenland world settings envelope is incomplete.");
    }
}
