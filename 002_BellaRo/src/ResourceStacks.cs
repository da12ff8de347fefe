/*
 * Maintains a mod folder that overrides the stack limits of four resource items with XML "set"
 * patches, and reports or changes whether it is enabled. Each public entry point takes a named
 * mutex for the folder through WithLock before touching files. Inspect checks the folder against
 * the known manifests and a signed patch file, and throws on anything else. Apply then either
 * renames the manifest to disable the mod or regenerates the patches from the game's own
 * items.xml. Which manifest filename exists records whether the mod is enabled.
 */
namespace BellaRo;

using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;

internal static class ResourceStacks
{
    internal const string Title = "Larger resource stacks";
    internal const int MinLimit = 1, DefaultLimit = 12000, MaxLimit = 30000;
    /// <summary>
    /// Only one of the two manifest names may exist at a time: EnabledFile means enabled,
    /// DisabledFile means disabled.
    /// </summary>
    private const string ModName = "BellaRoResourceStacks", EnabledFile = "ModInfo.xml", DisabledFile = "ModInfo.disabled.xml";
    private static readonly string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "7DaysToDie", "Mods", "BellaRoResourceStacks");
    /// <summary>
    /// This order sets the patch order, and Inspect expects each material's XPath at most once.
    /// </summary>
    private static readonly string[] Materials = ["resourceWood", "resourceRockSmall", "resourceClayLump", "resourceScrapIron"];
    /// <summary>
    /// The legacy manifest is only accepted when reading; Apply replaces it with CurrentManifest
    /// when it enables the mod.
    /// </summary>
    private static readonly XElement LegacyManifest = Manifest("1.0.0", "Doubles supported resource stack limits for a local test world.");
    private static readonly XElement CurrentManifest = Manifest("2.0.0", "Sets the stack limits for wood, stone, clay and iron.");

    /// <summary>
    /// Limit is null when the patch values differ, which only a legacy doubled patch file allows.
    /// </summary>
    internal sealed record State(bool Enabled, int? Limit);

    /// <summary>
    /// A missing folder reads as disabled with no limit.
    /// </summary>
    internal static State ReadState(string? modFolder = null) => WithLock(modFolder, folder => Inspect(folder)?.State ?? new(false, null));
    internal static string SetEnabled(string gameFolder, int limit, bool enabled, string? modFolder = null)
    {
        if (limit is < MinLimit or > MaxLimit) throw new ArgumentOutOfRangeException(nameof(limit), "Enter a whole-number stack limit from 1 to 30,000.");
        return WithLock(modFolder, folder => Apply(folder, gameFolder, limit, enabled));
    }
    internal static bool IsEnabled => ReadState().Enabled;
    /// <summary>
    /// Keeps the stored limit, or uses DefaultLimit when there is none, and flips the enabled flag.
    /// </summary>
    internal static string Toggle(string gameFolder) => WithLock(null, folder =>
    {
        var mod = Inspect(folder);
        return Apply(folder, gameFolder, mod?.State.Limit ?? DefaultLimit, mod?.State.Enabled != true);
    });

    private static T WithLock<T>(string? path, Func<string, T> action)
    {
        // The path is normalized and upper-cased before hashing, so spellings that differ only in
        // case or a trailing separator share one mutex. The hex hash also keeps path characters
        // out of the mutex name.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path ?? DefaultFolder)), name;
        using (var sha = SHA256.Create()) name = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(folder.ToUpperInvariant())));
        using var mutex = new Mutex(false, "BellaRoResourceStacks-" + name);
        // An AbandonedMutexException means the previous owner exited without releasing the mutex.
        // The wait still acquires it, so the work goes ahead.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("Another BellaRo window is updating this mod."); }
        catch (AbandonedMutexException) { }
        try { return action(folder); }
        finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Inspect compares manifests with DeepEquals, so any change to these fields stops existing
    /// installs from being recognized.
    /// </summary>
    private static XElement Manifest(string version, string description)
    {
        static XElement Field(string key, string value) => new(key, new XAttribute("value", value));
        return new("xml", [
            Field("Name", ModName), Field("DisplayName", "BellaRo • Resource stacks"), Field("Version", version),
            Field("Author", "Example Modder"), Field("Description", description)]);
    }
    /// <summary>
    /// Returns false only when the path is missing, and throws for a reparse point, so the code
    /// never works through a link.
    /// </summary>
    private static bool ExistsWithoutLink(string path)
    {
        try
        {
            if (((File.GetAttributes(path)) & FileAttributes.ReparsePoint) != 0) throw new IOException("The mod contains a linked file or directory. Its files were preserved.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// IgnoreWhitespace keeps formatting differences out of the DeepEquals comparisons. The
    /// character cap limits the size of the document.
    /// </summary>
    private static XDocument ReadXml(string path, long max = 1_000_000) { using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true, MaxCharactersInDocument = max }); return XDocument.Load(reader); }
    private static IOException Changed() => new("This mod folder contains unrecognized or edited files. Its files were preserved.");
    private sealed record Mod(State State, XElement Patches, bool HasSignature, bool LegacyManifest);
    private static string XPath(string item) => $"/items/item[@name='{item}']/property[@name='Stacknumber']/@value";
    /// <summary>
    /// The hash covers the unformatted root and is stored as a leading comment, so any later edit
    /// to the patches breaks the match.
    /// </summary>
    private static string Signature(XElement root)
    { using var sha = SHA256.Create(); return "BellaRo resource stacks v2 " + Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting)))); }
    private static Mod? Inspect(string folder)
    {
        if (!ExistsWithoutLink(folder)) return null;
        bool enabled = ExistsWithoutLink(Path.Combine(folder, EnabledFile)), disabled = ExistsWithoutLink(Path.Combine(folder, DisabledFile));
        // Having both manifest names, or neither, counts as unrecognized.
        if (enabled == disabled) throw Changed();
        var manifest = ReadXml(Path.Combine(folder, enabled ? EnabledFile : DisabledFile), 1_000_000);
        bool legacy = XNode.DeepEquals(manifest, new XDocument(LegacyManifest));
        if (!legacy && !XNode.DeepEquals(manifest, new XDocument(CurrentManifest))) throw Changed();
        string config = Path.Combine(folder, "Config"), file = Path.Combine(config, "items.xml");
        if (!ExistsWithoutLink(config) || !ExistsWithoutLink(file)) throw Changed();
        var document = ReadXml(file, 1_000_000); var root = document.Root;
        if (root?.Name != "configs" || root.HasAttributes) throw Changed();
        // Remove fails for an unknown or repeated xpath, so each material can appear at most once.
        var required = Materials.Select(XPath).ToHashSet(StringComparer.Ordinal);
        var values = new List<int>();
        foreach (var node in root.Nodes())
        {
            // Each child must be a "set" element with only an xpath attribute and one text node.
            // NumberStyles.None rejects signs and spaces, and the value must lie from 1 to 30000.
            if (node is not XElement item || item.Name != "set" || item.Attributes().Count() != 1 ||
                !required.Remove((string?)item.Attribute("xpath") ?? "") || item.Nodes().Count() != 1 || item.FirstNode is not XText ||
                !int.TryParse(item.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) ||
                value is < MinLimit or > MaxLimit) throw Changed();
            values.Add(value);
        }
        bool signed = document.Nodes().OfType<XComment>().Any();
        // A signed document must be exactly the comment plus the root, with a matching hash and
        // four equal values. An unsigned one is accepted only with the legacy manifest and no
        // other nodes.
        if (!(signed ? XNode.DeepEquals(document, new XDocument(new XComment(Signature(root)), root)) :
            legacy && XNode.DeepEquals(document, new XDocument(root))) ||
            values.Count == 0 || (signed && (values.Count != Materials.Length || values.Distinct().Count() != 1))) throw Changed();
        // For example, four values of 12000 give Limit 12000, while legacy values of 8000 and 1000
        // give null.
        return new(new(enabled, values.Distinct().Count() == 1 ? values[0] : null), root, signed, legacy);
    }
    private static string Apply(string folder, string gameFolder, int limit, bool enable)
    {
        var current = Inspect(folder); string enabled = Path.Combine(folder, EnabledFile), disabled = Path.Combine(folder, DisabledFile);
        if (!enable)
        {
            // A missing folder also counts as already disabled. Disabling keeps the patch file for
            // a later enable.
            if (current?.State.Enabled != true) return "Already disabled.";
            File.Move(enabled, disabled); return "Disabled. Restart the game to restore its normal stack limits.";
        }
        // Nothing is skipped unless the folder is signed, has the current manifest, is enabled and
        // already uses this limit.
        if (current is not null && current.HasSignature && !current.LegacyManifest && current.State.Limit == limit && current.State.Enabled) return "Already enabled at this stack limit.";
        if (string.IsNullOrWhiteSpace(gameFolder)) throw new ArgumentException("Select an installed game folder.");
        var document = ReadXml(Path.Combine(gameFolder, "Data", "Config", "items.xml"), 100_000_000); var items = document.Root;
        if (items?.Name != "items") throw new InvalidDataException("This installation does not expose the expected item definitions.");
        // Unsigned legacy patches must equal what doubling the game's current values produces. For
        // example, a game wood value of 5000 must match a patch of 10000; otherwise the folder is
        // left alone.
        if (current is not null && !current.HasSignature && !XNode.DeepEquals(current.Patches, new XElement("configs", Patches(items, null)))) throw Changed();
        // Given a limit, Patches throws if any material lacks a value, so the written file always
        // holds all four sets.
        var root = new XElement("configs", Patches(items, limit));
        var content = new XDocument(new XComment(Signature(root)), root);
        if (current is null)
        {
            // A new install is built in a sibling staging folder and then moved into place, so the
            // mod folder appears only when complete.
            string parent = Directory.CreateDirectory(Path.GetDirectoryName(folder)!).FullName;
            string staging = Path.Combine(parent, ".BellaRoResourceStacks-" + Guid.NewGuid().ToString("N")), staged = Path.Combine(staging, "Config");
            Directory.CreateDirectory(staged);
            try { content.Save(Path.Combine(staged, "items.xml")); new XDocument(CurrentManifest).Save(Path.Combine(staging, EnabledFile));
                Directory.Move(staging, folder); }
            finally
            {
                // Runs only when the move did not happen, removing the partly built staging
                // folder.
                if (Directory.Exists(staging)) { File.Delete(Path.Combine(staging, EnabledFile)); File.Delete(Path.Combine(staged, "items.xml")); Directory.Delete(staged); Directory.Delete(staging); }
            }
        }
        else
        {
            // Inspecting again after the game file has been read confirms that the folder still
            // matches the first inspection before anything is overwritten.
            var proven = Inspect(folder);
            if (proven is null || proven.State != current.State || proven.HasSignature != current.HasSignature || proven.LegacyManifest != current.LegacyManifest ||
                !XNode.DeepEquals(proven.Patches, current.Patches)) throw Changed();
            // Enabling a signed mod at its stored limit needs only the rename below.
            if (!current.HasSignature || current.State.Limit != limit) ReplaceXml(Path.Combine(folder, "Config", "items.xml"), content);
            // The legacy manifest is replaced under whichever name it has now, before the rename.
            if (current.LegacyManifest) ReplaceXml(current.State.Enabled ? enabled : disabled, new XDocument(CurrentManifest));
            if (!current.State.Enabled) File.Move(disabled, enabled);
        }
        return $"Enabled. Restart the game to load the {limit:N0} stack limit for all four materials.";
    }
    private static void ReplaceXml(string target, XDocument content)
    {
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary file sits beside the target and is moved over it. After a successful move,
        // the delete in finally finds no file.
        try { content.Save(temporary); File.Move(temporary, target, true); }
        finally { File.Delete(temporary); }
    }
    internal static List<XElement> BuildPatches(string file)
    {
        var document = ReadXml(file, 100_000_000); var root = document.Root;
        if (root?.Name != "items") throw new InvalidDataException("This installation does not expose the expected item definitions.");
        return Patches(root, null);
    }
    /// <summary>
    /// With a null limit, each value is doubled and capped at MaxLimit: 5000 gives 10000 and 20000
    /// gives 30000. Values below 2 or at the cap are skipped. With a limit, a missing or
    /// non-positive value throws instead.
    /// </summary>
    private static List<XElement> Patches(XElement root, int? limit)
    {
        var patches = new List<XElement>();
        foreach (string name in Materials)
        {
            var item = root.Elements("item").FirstOrDefault(x => (string?)x.Attribute("name") == name);
            var property = item?.Elements("property").FirstOrDefault(x => (string?)x.Attribute("name") == "Stacknumber");
            if (!(int.TryParse((string?)property?.Attribute("value"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int current) && current > 0) ||
                (limit is null && current is < 2 or >= MaxLimit))
            {
                if (limit is not null) throw new InvalidDataException("This game's item definitions lack a supported stack limit for " + name + ". No changes were made.");
                continue;
            }
            patches.Add(new("set", new XAttribute("xpath", XPath(name)), limit ?? Math.Min(current * 2, MaxLimit)));
        }
        // An empty list is an error, so callers always get at least one patch.
        if (patches.Count == 0) throw new InvalidDataException("No compatible resource stack definitions were found.");
        return patches;
    }
}
