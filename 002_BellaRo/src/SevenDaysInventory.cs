/*
 * Builds a filtered item catalog from the game's data files, installs a bundled mod into the
 * game's mod folder, and exchanges small text files with that mod through a per-user inbox folder.
 * Toggles are marker files whose presence alone means on. Item and next-loot requests are
 * tab-separated lines written under a temporary name and then moved into place. The mod answers
 * with result files that Result and NextLootResult read once and delete. Capability checks read a
 * version prefix from ready.txt, which counts only while it is under three seconds old.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace BellaRo;

/// <summary>Installs and talks to the opt-in local 7 Days to Die inventory mod.</summary>
internal static class SevenDaysInventory
{
    private const string ModFile = "BellaRo7DaysMod.dll";
    private const string ManifestName = "ModInfo.xml";
    /// <summary>
    /// Shared folder between this class and the mod; every request, result, flag and effect file
    /// lives here, and it is created on demand before any write.
    /// </summary>
    internal static readonly string Inbox = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaRo",
        "SevenDays");
    /// <summary>
    /// Default install target under roaming application data; Install accepts an override folder
    /// instead.
    /// </summary>
    private static readonly string ModFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "7DaysToDie", "Mods", "BellaRoInventory");
    /// <summary>
    /// Written verbatim by Install; because WriteOwned compares bytes first, an unchanged manifest
    /// is not rewritten or backed up.
    /// </summary>
    private static readonly byte[] Manifest = System.Text.Encoding.UTF8.GetBytes(
        "<xml><Name value=\"BellaRoInventory\"/>" +
        "<DisplayName value=\"BellaRo Inventory\"/>" +
        "<Version value=\"1.0.17\"/><Author value=\"TalmeRio\"/>" +
        "<Description value=\"Local inventory, loot and combat actions for BellaRo\"/></xml>");

    /// <summary>
    /// HasQuality comes from the ShowQuality property, resolved through the item's Extends chain.
    /// </summary>
    internal sealed record CatalogItem(string Name, string DisplayName, IReadOnlyList<string> Categories, bool HasQuality);

    /// <summary>
    /// Throws IOException when items.xml is missing or is a reparse point, and InvalidDataException
    /// when it exceeds 16 MiB or its root element is not items. Only items with valid names that
    /// are not developer-only are returned, ordered by name.
    /// </summary>
    internal static IReadOnlyList<CatalogItem> CatalogItems(string gameFolder)
    {
        var catalog = new CatalogReader();
        string path = Path.Combine(gameFolder, "Data", "Config", "items.xml");
        // A reparse point is refused so that a link cannot redirect the read to some other file.
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Install 7 Days to Die to load its item catalog.");
        using var stream = File.OpenRead(path);
        if (stream.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Unexpected item catalog size.");
        // DTDs are prohibited and no resolver is set, so entities are never expanded or fetched;
        // the character cap matches the byte cap checked above.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 16 * 1024 * 1024
        };
        using var reader = XmlReader.Create(stream, settings);
        var document = System.Xml.Linq.XDocument.Load(reader);
        if (document.Root?.Name != "items") throw new InvalidDataException("Unexpected item catalog format.");

        // Names must be 1 to 120 ASCII letters, digits or underscores, the same rule Add and
        // ArmNextLoot enforce, so every listed item can be requested. When two item elements share
        // a name, only the first in document order is kept, and later Extends lookups use it.
        catalog.definitions = document.Root.Elements("item")
            .Select(x => (Name: (string?)x.Attribute("name") ?? "", Element: x))
            .Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Name.Length <= 120 &&
                x.Name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            .GroupBy(x => x.Name, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First().Element, StringComparer.Ordinal);
        // Only keys that survived the name filter are looked up, which keeps the returned map
        // small.
        catalog.names = ReadEnglishNames(
            Path.Combine(gameFolder, "Data", "Config", "Localization.csv"), catalog.definitions.Keys);

        // Ordering ignores case, so "apple" sorts before "Bolt"; ToItem then resolves each display
        // name and category list.
        return catalog.definitions.Keys
            .Where(catalog.IsListed)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(catalog.ToItem)
            .ToArray();
    }

    /// <summary>
    /// Returns an empty map when the file is absent, linked, larger than 32 MiB, or lacks Key and
    /// english headers. A malformed line or IO error clears everything read so far, so either every
    /// found name is used or none is.
    /// </summary>
    private static Dictionary<string, string> ReadEnglishNames(string path, IEnumerable<string> itemNames)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) ||
            new FileInfo(path).Length > 32 * 1024 * 1024)
            return names;
        var wanted = itemNames.ToHashSet(StringComparer.Ordinal);
        try
        {
            // Quoted fields are honoured, so a display name containing a comma stays one field;
            // the true argument lets the parser detect the encoding from the file.
            using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(
                path, System.Text.Encoding.UTF8, true);
            parser.HasFieldsEnclosedInQuotes = true;
            parser.SetDelimiters(",");
            var header = parser.ReadFields() ?? [];
            // Header names match case-insensitively and may sit in any column.
            int key = Array.FindIndex(header, x => x.Equals("Key", StringComparison.OrdinalIgnoreCase));
            int english = Array.FindIndex(header, x => x.Equals("english", StringComparison.OrdinalIgnoreCase));
            if (key < 0 || english < 0) return names;
            while (!parser.EndOfData)
            {
                var fields = parser.ReadFields();
                // A row must reach both columns; with Key at 0 and english at 5 it needs at least
                // six fields. TryAdd keeps the first non-blank name seen for a key.
                if (fields is not null && fields.Length > Math.Max(key, english) &&
                    wanted.Contains(fields[key]) && !string.IsNullOrWhiteSpace(fields[english]))
                    names.TryAdd(fields[key], fields[english].Trim());
            }
        }
        catch (Microsoft.VisualBasic.FileIO.MalformedLineException)
        {
            names.Clear();
        }
        catch (IOException)
        {
            names.Clear();
        }
        return names;
    }

    /// <summary>
    /// True only when both the manifest and the DLL exist, so a folder holding only
    /// ModInfo.disabled.xml counts as not installed.
    /// </summary>
    internal static bool Installed => InstalledAt(ModFolder);
    internal static bool InstalledAt(string folder) =>
        File.Exists(Path.Combine(folder, ManifestName)) && File.Exists(Path.Combine(folder, ModFile));
    /// <summary>
    /// These three toggles test presence only; the file contents are ignored.
    /// </summary>
    internal static bool Duplicate => File.Exists(Path.Combine(Inbox, "duplicate.on"));
    internal static bool UnlimitedAmmo => File.Exists(Path.Combine(Inbox, "unlimited-ammo.on"));
    internal static bool NoDamage => File.Exists(Path.Combine(Inbox, "no-damage.on"));
    /// <summary>
    /// Both times are UTC; a ready.txt last written four seconds ago reads as not ready.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            string file = Path.Combine(Inbox, "ready.txt");
            return File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(3);
        }
    }
    /// <summary>
    /// Each prefix includes the tab, so "1.0.1" in the file cannot match "1.0.10\t". An unreadable
    /// file yields false, and so does a stale one via Ready.
    /// </summary>
    internal static bool SupportsCombat
    {
        get
        {
            if (!Ready) return false;
            try
            {
                string s = File.ReadAllText(Path.Combine(Inbox, "ready.txt"));
                return s.StartsWith("1.0.8\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.9\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.10\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.12\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.15\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.17\t", StringComparison.Ordinal);
            }
            catch (IOException) { return false; }
        }
    }

    /// <summary>
    /// Accepts the versions listed below; earlier versions read as unsupported.
    /// </summary>
    internal static bool SupportsNextLoot
    {
        get
        {
            if (!Ready) return false;
            try
            {
                string s = File.ReadAllText(Path.Combine(Inbox, "ready.txt"));
                return s.StartsWith("1.0.9\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.10\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.12\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.15\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.17\t", StringComparison.Ordinal);
            }
            catch (IOException) { return false; }
        }
    }

    /// <summary>
    /// Gates quality values above zero in Add and ArmNextLoot.
    /// </summary>
    internal static bool SupportsQuality
    {
        get
        {
            if (!Ready) return false;
            try
            {
                string s = File.ReadAllText(Path.Combine(Inbox, "ready.txt"));
                return s.StartsWith("1.0.10\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.12\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.15\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.17\t", StringComparison.Ordinal);
            }
            catch (IOException) { return false; }
        }
    }

    /// <summary>
    /// Gates SetEffect while the game is running.
    /// </summary>
    internal static bool SupportsEffects
    {
        get
        {
            if (!Ready) return false;
            try
            {
                string s = File.ReadAllText(Path.Combine(Inbox, "ready.txt"));
                return s.StartsWith("1.0.12\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.15\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.17\t", StringComparison.Ordinal);
            }
            catch (IOException) { return false; }
        }
    }

    /// <summary>
    /// Accepts only the two newest prefixes in the lists above.
    /// </summary>
    internal static bool SupportsSpeed
    {
        get
        {
            if (!Ready) return false;
            try
            {
                string s = File.ReadAllText(Path.Combine(Inbox, "ready.txt"));
                return s.StartsWith("1.0.15\t", StringComparison.Ordinal) ||
                    s.StartsWith("1.0.17\t", StringComparison.Ordinal);
            }
            catch (IOException) { return false; }
        }
    }
    /// <summary>
    /// True while the request file exists; ArmNextLoot creates it and CancelNextLoot removes it.
    /// </summary>
    internal static bool NextLootArmed => File.Exists(Path.Combine(Inbox, "next-loot-armed.txt"));

    /// <summary>
    /// Validates like Add, then allows only one armed request at a time. Capability checks apply
    /// only when LootAbundance.IsGameRunning() returns true, so a request can be armed before
    /// launch.
    /// </summary>
    internal static void ArmNextLoot(string name, int quantity, int quality = 0)
    {
        if (quantity is < 1 or > 30000 || name.Length is < 1 or > 120 ||
            !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') || quality is < 0 or > 6)
            throw new ArgumentException("Choose a catalog item and a quantity from 1 to 30,000.");
        if (NextLootArmed) throw new InvalidOperationException("Cancel the armed loot item before choosing another.");
        if (LootAbundance.IsGameRunning() && !SupportsNextLoot)
            throw new InvalidOperationException("Restart through Play with local mods to load the next-loot control.");
        if (LootAbundance.IsGameRunning() && quality > 0 && !SupportsQuality)
            throw new InvalidOperationException("Restart through Play with local mods to load equipment quality control.");
        Directory.CreateDirectory(Inbox);
        string request = Path.Combine(Inbox, "next-loot-armed.txt");
        string result = Path.Combine(Inbox, "next-loot-result.txt");
        // An old result is removed so the next result read refers to this request.
        if (File.Exists(result)) File.Delete(result);
        string tmp = request + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The line holds name, quantity and quality separated by tabs, such as
            // "item_a\t300\t0". Moving the finished temp file means a reader never sees a partial
            // request, and a move onto an existing request file throws.
            File.WriteAllText(tmp, name + "\t" + quantity + "\t" + quality.ToString());
            File.Move(tmp, request);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    internal static void CancelNextLoot()
    {
        string path = Path.Combine(Inbox, "next-loot-armed.txt");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Consumes the result file once. "Added\tfoo\t5\t3" becomes "Added 5 × foo at quality 3 to the
    /// opened loot container…", and a quality of "0" or a missing fourth field drops the quality
    /// text. "Error\tmsg" is shown with a prefix; anything else reads as unreadable.
    /// </summary>
    internal static string? NextLootResult()
    {
        string path = Path.Combine(Inbox, "next-loot-result.txt");
        if (!File.Exists(path)) return null;
        // Trimming before the split keeps a trailing newline out of the last field.
        string value = File.ReadAllText(path).Trim();
        File.Delete(path);
        string[] parts = value.Split('\t');
        if (parts.Length >= 3 && parts[0] == "Added")
            return "Added " + parts[2] + " × " + parts[1] +
                (parts.Length >= 4 && parts[3] != "0" ? " at quality " + parts[3] : "") +
                " to the opened loot container. Next-loot is disarmed.";
        return parts.Length >= 2 && parts[0] == "Error" ? "Next-loot disarmed: " + parts[1] : "Next-loot finished with an unreadable result.";
    }

    /// <summary>
    /// Refuses while LootAbundance.IsGameRunning() returns true. Writes the DLL and buffs.xml
    /// before the manifest, so Installed turns true only after the payload is in place. When the
    /// effects resource is missing, the DLL has already been written but no manifest has, so
    /// Installed stays false.
    /// </summary>
    internal static void Install(string? modFolderOverride = null)
    {
        if (LootAbundance.IsGameRunning())
            throw new InvalidOperationException("Close 7 Days to Die before installing the local mod.");
        string folder = modFolderOverride ?? ModFolder;
        Directory.CreateDirectory(folder);
        string disabled = Path.Combine(folder, "ModInfo.disabled.xml");
        // An existing disabled manifest is reused only if it is a plain file naming
        // BellaRoInventory and no active manifest exists. Otherwise Install throws before
        // anything is written.
        if (File.Exists(disabled))
        {
            if (File.Exists(Path.Combine(folder, ManifestName)))
                throw new IOException("BellaRo has two mod manifests. Its files were preserved for review.");
            if ((File.GetAttributes(disabled) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The disabled mod manifest is a linked file. It was preserved.");
            // The 64K character cap limits how much of a foreign manifest is parsed.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 64 * 1024
            };
            using var reader = XmlReader.Create(disabled, settings);
            if ((string?)System.Xml.Linq.XDocument.Load(reader).Root
                    ?.Element("Name")?.Attribute("value") != "BellaRoInventory")
                throw new IOException("The disabled mod manifest is not owned by BellaRo. It was preserved.");
        }
        // A missing DLL resource throws before anything is written to the folder.
        using var dll = typeof(SevenDaysInventory).Assembly.GetManifestResourceStream("BellaRo.SevenDaysMod")
            ?? throw new IOException("The inventory mod is missing from this build.");
        using var dllMemory = new MemoryStream();
        dll.CopyTo(dllMemory);
        WriteOwned(Path.Combine(folder, ModFile), dllMemory.ToArray());
        using var effects = typeof(SevenDaysInventory).Assembly.GetManifestResourceStream("BellaRo.SevenDaysBuffs")
            ?? throw new IOException("The local effect definitions are missing from this build.");
        using var effectsMemory = new MemoryStream();
        effects.CopyTo(effectsMemory);
        var config = Path.Combine(folder, "Config");
        Directory.CreateDirectory(config);
        WriteOwned(Path.Combine(config, "buffs.xml"), effectsMemory.ToArray());
        if (File.Exists(disabled))
        {
            // The invariant-culture stamp goes down to ten-millionths of a second, giving each
            // backup a distinct name, and the disabled manifest is moved away right before the
            // active one is written.
            string backup = disabled + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture) + ".bak";
            File.Move(disabled, backup);
        }
        WriteOwned(Path.Combine(folder, ManifestName), Manifest);
    }

    /// <summary>
    /// Returns without touching the file when its bytes already match. Otherwise the old file is
    /// copied to a backup stamped to the second, then replaced through a temp file and an
    /// overwriting move. The copy does not overwrite, so a backup with the same stamp makes it
    /// throw before the file is replaced.
    /// </summary>
    private static void WriteOwned(string path, byte[] content)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(content)) return;
        if (File.Exists(path))
        {
            string backup = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
            File.Copy(path, backup, overwrite: false);
        }
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(tmp, content); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Goes through SetFlag, so the name is checked against the same list.
    /// </summary>
    internal static void SetDuplicate(bool enabled)
    {
        SetFlag("duplicate.on", enabled);
    }
    /// <summary>
    /// Only four fixed names are accepted, so callers cannot form other paths; "melee" maps to
    /// effect-melee.txt in the inbox.
    /// </summary>
    private static string EffectPath(string name)
    {
        if (name is not ("melee" or "ranged" or "harvest" or "craft"))
            throw new ArgumentException("Unknown local effect.");
        return Path.Combine(Inbox, "effect-" + name + ".txt");
    }
    /// <summary>
    /// Enabled means only that the file exists; its value is read separately.
    /// </summary>
    internal static bool EffectEnabled(string name) => File.Exists(EffectPath(name));
    /// <summary>
    /// Returns the stored value when it parses with the invariant culture and lies between 1 and 5,
    /// otherwise 2. For example, "3.5" gives 3.5, "7" gives 2, and a missing file gives 2.
    /// </summary>
    internal static double EffectMultiplier(string name)
    {
        string path = EffectPath(name);
        return File.Exists(path) && double.TryParse(File.ReadAllText(path), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double value) && value is >= 1 and <= 5 ? value : 2;
    }
    /// <summary>
    /// The multiplier is checked even when disabling, and the capability check comes before the
    /// name check. Disabling just deletes the file. Enabling writes the value in round-trip format
    /// through a temp file and an overwriting move.
    /// </summary>
    internal static void SetEffect(string name, bool enabled, double multiplier)
    {
        if (!double.IsFinite(multiplier) || multiplier is < 1 or > 5)
            throw new ArgumentOutOfRangeException(nameof(multiplier), "Choose a multiplier from 1 to 5.");
        if (LootAbundance.IsGameRunning() && !SupportsEffects)
            throw new InvalidOperationException("Restart through Play with local mods to load live effect controls.");
        string path = EffectPath(name);
        Directory.CreateDirectory(Inbox);
        if (!enabled) { if (File.Exists(path)) File.Delete(path); return; }
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, multiplier.ToString("R", CultureInfo.InvariantCulture)); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Only the three known marker names are accepted. Disabling a flag that is already off does
    /// nothing.
    /// </summary>
    internal static void SetFlag(string name, bool enabled)
    {
        if (name is not ("duplicate.on" or "unlimited-ammo.on" or "no-damage.on"))
            throw new ArgumentException("Unknown local control.");
        Directory.CreateDirectory(Inbox);
        string path = Path.Combine(Inbox, name);
        if (enabled) File.WriteAllText(path, "on");
        else if (File.Exists(path)) File.Delete(path);
    }
    /// <summary>
    /// Unlike ArmNextLoot, this always needs a fresh ready.txt, and it refuses while an earlier
    /// request file is still waiting.
    /// </summary>
    internal static void Add(string name, int quantity, int quality = 0)
    {
        if (!Ready) throw new InvalidOperationException(
            "Use Play with local mods, load a local world, then try Add again.");
        if (quality > 0 && !SupportsQuality)
            throw new InvalidOperationException("Restart through Play with local mods to load equipment quality control.");
        if (quantity is < 1 or > 30000 || name.Length is < 1 or > 120 ||
            !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') || quality is < 0 or > 6)
            throw new ArgumentException("Choose an item and a quantity from 1 to 30,000.");
        Directory.CreateDirectory(Inbox);
        string request = Path.Combine(Inbox, "request.txt");
        if (File.Exists(request)) throw new IOException("Wait for the previous item request to finish.");
        string result = Path.Combine(Inbox, "result.txt");
        // A stale result is deleted so that Result reports on this request.
        if (File.Exists(result)) File.Delete(result);
        string tmp = request + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, name + "\t" + quantity + "\t" + quality.ToString()); File.Move(tmp, request); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Uses the same Added layout as NextLootResult. For an error, the text after the six
    /// characters "Error\t" is returned from the untrimmed contents, so "Error\tNo world" gives "No
    /// world".
    /// </summary>
    internal static string? Result()
    {
        string path = Path.Combine(Inbox, "result.txt");
        if (!File.Exists(path)) return null;
        string value = File.ReadAllText(path);
        File.Delete(path);
        string[] parts = value.Trim().Split('\t');
        return parts.Length >= 3 && parts[0] == "Added"
            ? "Added " + parts[2] + " × " + parts[1] +
                (parts.Length >= 4 && parts[3] != "0" ? " at quality " + parts[3] : "") +
                " to the live inventory."
            : value.StartsWith("Error\t", StringComparison.Ordinal) ? value[6..] : "Unknown inventory response.";
    }
    /// <summary>
    /// Looks only at direct property children and never follows Extends; the first match wins.
    /// </summary>
    internal static string? OwnProperty(System.Xml.Linq.XElement item, string name)
        => (string?)item.Elements("property").FirstOrDefault(x => (string?)x.Attribute("name") == name)?.Attribute("value");
    /// <summary>
    /// Tokens match case-insensitively, and labels appear in the fixed order below, each at most
    /// once. "Ammo,Ranged Weapons" gives Ammo and Weapons, while null or an unmatched group gives
    /// Other.
    /// </summary>
    internal static IReadOnlyList<string> CategoriesOf(string? group)
    {
        var tokens = (group ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var categories = new List<string>();
        Include("Resources", ["Resources"]);
        Include("Ammo", ["Ammo"]);
        Include("Weapons", ["Ranged Weapons", "Melee Weapons"]);
        Include("Armor", ["Armor"]);
        Include("Clothing", ["Clothing"]);
        Include("Tools & traps", ["Tools/Traps"]);
        Include("Food & cooking", ["Food/Cooking", "CFFood/Cooking"]);
        Include("Drinks", ["CFDrink/Cooking"]);
        Include("Medical", ["Medical", "CFMedical", "TCMedical"]);
        Include("Books", ["Books", "BooksOnly", "TCReading"]);
        Include("Schematics", ["SchematicsOnly"]);
        Include("Science", ["Science", "TCScience"]);
        Include("Building", ["Building", "advBuilding"]);
        Include("Basics", ["Basics"]);
        Include("Decor", ["Decor/Miscellaneous"]);
        Include("Special items", ["Special Items"]);
        Include("Chemicals", ["Chemicals", "CFChemicals"]);
        Include("Robotics", ["Robotics"]);
        return categories.Count == 0 ? ["Other"] : categories;

        void Include(string label, string[] source)
        {
            if (source.Any(tokens.Contains)) categories.Add(label);
        }
    }

    /// <summary>
    /// Both fields must be assigned by CatalogItems before any member runs.
    /// </summary>
    private sealed class CatalogReader
    {
        public Dictionary<string, System.Xml.Linq.XElement> definitions = null!;
        public Dictionary<string, string> names = null!;

        /// <summary>
        /// Walks the Extends chain, so when A extends B and only B sets Group, B's value is
        /// returned. The seen set stops cycles and missing parents end the walk with null.
        /// </summary>
        internal string? Property(string name, string property, HashSet<string> seen)
        {
            // The name is added before the count check, so at most 24 items are visited in one
            // chain.
            if (!seen.Add(name) || seen.Count > 24 || !definitions.TryGetValue(name, out var item)) return null;
            var own = item.Elements("property").FirstOrDefault(x => (string?)x.Attribute("name") == property);
            if (own is not null) return (string?)own.Attribute("value");
            string? parent = OwnProperty(item, "Extends");
            return parent is null ? null : Property(parent, property, seen);
        }

        /// <summary>
        /// An item is hidden when its resolved CreativeMode is Dev or Console, or when its Tags
        /// include admin, debug or developer. The named test items are hidden only when their mode
        /// is None.
        /// </summary>
        internal bool IsDeveloperOnly(string name)
        {
            string? mode = Property(name, "CreativeMode", []);
            if (mode is "Dev" or "Console") return true;
            if ((Property(name, "Tags", []) ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Any(tag => tag.Equals("admin", StringComparison.OrdinalIgnoreCase) ||
                    tag.Equals("debug", StringComparison.OrdinalIgnoreCase) ||
                    tag.Equals("developer", StringComparison.OrdinalIgnoreCase))) return true;
            return mode == "None" && (name.StartsWith("TEST_ITEM_", StringComparison.Ordinal) ||
                name.Equals("adminQuestTicketMaster", StringComparison.Ordinal) ||
                name.Equals("meleeHandZombieTest", StringComparison.Ordinal));
        }

        internal bool IsListed(string name) => !IsDeveloperOnly(name);

        /// <summary>
        /// The display name falls back to the internal name, and HasQuality is true only when
        /// ShowQuality resolves to "true" in any letter case.
        /// </summary>
        internal CatalogItem ToItem(string name) => new(name,
            names.GetValueOrDefault(name, name),
            SevenDaysInventory.CategoriesOf(Property(name, "Group", [])),
            string.Equals(Property(name, "ShowQuality", []), "true",
                StringComparison.OrdinalIgnoreCase));
    }
}
