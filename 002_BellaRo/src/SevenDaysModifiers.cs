/*
 * Reads and toggles five player modifiers for the game. Movement speed is handed to a live mod
 * through a flag file in the inventory inbox. The other four are written as small XML patch mods
 * under the Mods folder, each in its own BellaRoPlayer_<id> folder. Every folder operation runs
 * under a per-folder named mutex, and Inspect checks a folder's manifest, file set and hashed
 * header comments before anything is reused, renamed or rewritten, throwing rather than touching
 * files it does not recognise. Apply builds new patch content from the installed game's own config
 * files; otherwise enabling and disabling only rename ModInfo.xml to ModInfo.disabled.xml and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace BellaRo;

internal static class SevenDaysModifiers
{
    internal sealed record Option(string Id, string Title, string Description);
    /// <summary>
    /// Enabled tells whether the game loads the modifier; Multiplier is set only for speed and is
    /// null for the other modifiers and when nothing is installed.
    /// </summary>
    internal sealed record State(bool Enabled, double? Multiplier);

    /// <summary>
    /// The Id values are used as folder suffixes, mutex keys and header fields, and Files and Build
    /// branch on them, so renaming one stops installed folders from being recognised.
    /// </summary>
    internal static IReadOnlyList<Option> Options { get; } = Array.AsReadOnly<Option>([
        new("speed", "Movement speed", "Multiply the player's base walking, running and swimming speeds."),
        new("stamina", "No stamina drain", "Remove standard sprint, swim, jump and tool stamina costs. The player status update also refills stamina; special effects may briefly lower it."),
        new("backpack", "Full backpack", "Unlock all 96 physical backpack slots on the current game version and raise base carry capacity to match. Empty the extra slots before disabling."),
        new("thirst", "No thirst", "Remove the player's ordinary water drain and refill water on each player status update."),
        new("hunger", "No hunger", "Remove the player's ordinary food drain and refill food on each player status update.")
    ]);

    private static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Mods");
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    /// <summary>
    /// ValidRate accepts MinSpeed to MaxSpeed in SpeedStep increments; FormerMaxSpeed is the
    /// highest multiplier Inspect accepts in the header of the older XML speed mod.
    /// </summary>
    internal const double MinSpeed = 0.25, DefaultSpeed = 1.5, MaxSpeed = 10, SpeedStep = 0.25;
    private const double FormerMaxSpeed = 5;

    /// <summary>
    /// Patches target playerMale only; Build refuses to run unless playerFemale extends it, so the
    /// female class inherits the same values.
    /// </summary>
    private const string Player = "/entity_classes/entity_class[@name='playerMale']";
    private const string Effects = "/entity_classes/entity_class[@name='playerMale']/effect_group/passive_effect";
    private const string Status = "/buffs/buff[@name='buffStatusCheck01']";
    /// <summary>
    /// Which of these two names exists decides whether the game loads the folder; Inspect requires
    /// exactly one of them.
    /// </summary>
    private const string Active = "ModInfo.xml", Inactive = "ModInfo.disabled.xml";

    internal static State ReadState(string id, string? modsRoot = null) => id == "speed"
        ? ReadSpeedState(modsRoot)
        : Locked(id, modsRoot, (o, folder) => Inspect(o, folder) ?? new State(false, null));
    internal static string SetEnabled(string gameFolder, string id, bool enabled, double multiplier = DefaultSpeed, string? modsRoot = null) =>
        id == "speed" ? SetLiveSpeed(enabled, multiplier, modsRoot)
            : Locked(id, modsRoot, (o, folder) => Apply(gameFolder, o, folder, enabled, multiplier));

    /// <summary>
    /// The file holds the multiplier in invariant round-trip format, and its absence means speed is
    /// off.
    /// </summary>
    private static string SpeedFlag => Path.Combine(SevenDaysInventory.Inbox, "effect-speed.txt");

    private static State ReadSpeedState(string? modsRoot)
    {
        // An installed older XML speed mod takes precedence over the flag file, so its state is
        // reported until it is migrated.
        var current = Locked("speed", modsRoot, Inspect);
        if (current is not null) return current;
        if (!File.Exists(SpeedFlag)) return new(false, null);
        // Content that is not a valid rate throws instead of reading as off; for example "1.3"
        // fails because 1.3 / 0.25 = 5.2 is not whole.
        if (!double.TryParse(File.ReadAllText(SpeedFlag), NumberStyles.Float, Culture, out var value) || !ValidRate(value))
            throw new InvalidDataException("The live speed setting contains an invalid value.");
        return new(true, value);
    }

    private static string SetLiveSpeed(bool enabled, double rate, string? modsRoot)
    {
        if (enabled && !ValidRate(rate)) throw new ArgumentOutOfRangeException(nameof(rate), "Choose a speed multiplier from 0.25 to 10 in 0.25 steps.");
        // While the game runs its loaded mods cannot change, so a session without live speed
        // support, or with the old speed folder still loaded, is refused rather than writing a
        // flag nothing reads.
        if (LootAbundance.IsGameRunning() && !SevenDaysInventory.SupportsSpeed)
            throw new InvalidOperationException("This game session has the older startup speed mod loaded. Close the game once to install live speed control.");
        if (LootAbundance.IsGameRunning() && Directory.Exists(Path.Combine(modsRoot ?? DefaultRoot, "BellaRoPlayer_speed")))
            throw new InvalidOperationException("The older speed XML is still loaded. Close the game once to remove it safely.");
        // The old speed folder is only moved with the game closed, since the game may have loaded
        // it.
        if (!LootAbundance.IsGameRunning()) MigrateLegacySpeed(modsRoot);
        Directory.CreateDirectory(SevenDaysInventory.Inbox);
        if (!enabled) { if (File.Exists(SpeedFlag)) File.Delete(SpeedFlag); return "Movement speed off; the live mod restores the game's base speed."; }
        // Writing a uniquely named temp file and moving it over the flag means a reader sees
        // either the old value or the complete new one; the finally removes the temp file if the
        // write or move failed.
        var tmp = SpeedFlag + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, rate.ToString("R", Culture)); File.Move(tmp, SpeedFlag, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
        return "Movement speed applied live at " + rate.ToString("0.##", Culture) + "×.";
    }
    internal static bool MigrateLegacySpeed(string? modsRoot = null)
    {
        // Checked here as well because this method is also called directly.
        if (LootAbundance.IsGameRunning()) throw new InvalidOperationException("Close the game before migrating the old speed mod.");
        return Locked("speed", modsRoot, (option, folder) =>
        {
            var current = Inspect(option, folder);
            // No old folder means nothing to migrate; an edited folder makes Inspect throw, so it
            // stays in place.
            if (current is null) return false;
            var retained = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "Backups", "7DaysSpeed");
            Directory.CreateDirectory(retained);
            // The timestamp down to ticks keeps each backup folder name distinct.
            var destination = Path.Combine(retained, "BellaRoPlayer_speed-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", Culture));
            Directory.Move(folder, destination);
            Directory.CreateDirectory(SevenDaysInventory.Inbox);
            // An enabled old mod carries its multiplier into the flag file, capped at MaxSpeed; a
            // disabled one leaves speed off.
            if (current.Enabled) File.WriteAllText(SpeedFlag, Math.Min(current.Multiplier ?? DefaultSpeed, MaxSpeed).ToString("R", Culture));
            else if (File.Exists(SpeedFlag)) File.Delete(SpeedFlag);
            return true;
        });
    }

    /// <summary>Serialize all BellaRo operations on one modifier, also across processes.</summary>
    private static T Locked<T>(string id, string? modsRoot, Func<Option, string, T> action)
    {
        var option = Options.FirstOrDefault(o => o.Id == id) ?? throw new ArgumentException("Unknown 7 Days to Die modifier.", nameof(id));
        var root = Path.GetFullPath(Path.Combine(modsRoot ?? DefaultRoot, "BellaRoPlayer_" + option.Id));
        // Hashing the uppercased full path makes spellings of the same folder that differ only in
        // case share one lock, and gives a fixed-length hex name.
        var mutexName = "BellaRoPlayer-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        using var mutex = new Mutex(false, mutexName);
        // A timeout throws. AbandonedMutexException means the previous holder exited without
        // releasing; the wait still grants ownership, so the action runs and the finally releases
        // it.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("Another BellaRo window is editing this modifier."); }
        catch (AbandonedMutexException) { }
        try { return action(option, root); } finally { mutex.ReleaseMutex(); }
    }

    private static bool Exists(string file)
    {
        // Works for files and directories alike; a missing target or a missing parent both count
        // as absent.
        FileAttributes attributes; try { attributes = File.GetAttributes(file); }
        catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        // A symlink or junction stops the operation with an exception instead of being followed.
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The modifier contains a linked path. Its files were preserved.");
        return true;
    }

    private static XDocument ReadXml(string file, long max)
    {
        // DTDs are refused, no resolver is used, and the character cap bounds the read: 64 KB for
        // manifests, one million for patches, 100 million for game configs.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, XmlResolver = null, MaxCharactersInDocument = max };
        using var reader = XmlReader.Create(file, settings);
        return XDocument.Load(reader);
    }
    /// <summary>
    /// Inspect compares the installed ModInfo file to this element with XNode.DeepEquals, so
    /// changing any of these values makes existing folders count as edited.
    /// </summary>
    private static XElement Manifest(Option option)
    {
        static XElement Entry(string name, string value) =>
            new(name, new XAttribute("value", value));
        return new XElement("xml", Entry("Name", "BellaRoPlayer_" + option.Id),
            Entry("DisplayName", "BellaRo • " + option.Title), Entry("Version", "1.0.0"), Entry("Author", "TalmeRio"),
            Entry("Description", option.Description));
    }
    /// <summary>
    /// The patch is serialized without formatting, and ReadXml drops whitespace, so a reloaded
    /// patch hashes the same as the one written.
    /// </summary>
    private static string Hash(Option option, string filename, string scale, XElement patch) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(option.Id + "/" + filename + "/" + scale + "/" + patch.ToString(SaveOptions.DisableFormatting))));
    /// <summary>
    /// Speed and backpack patch only entityclasses.xml; the three stat modifiers also append to
    /// buffs.xml.
    /// </summary>
    private static string[] Files(Option option) => option.Id is "speed" or "backpack" ? ["entityclasses.xml"] : ["entityclasses.xml", "buffs.xml"];
    private static IOException Edited() => new("This modifier contains unrecognized or edited files. Its contents were preserved.");

    private static State? Inspect(Option option, string folder)
    {
        if (!Exists(folder)) return null;
        var active = Exists(Path.Combine(folder, Active)); var inactive = Exists(Path.Combine(folder, Inactive));
        // Both manifest names present, or neither, counts as edited.
        if (active == inactive || !XNode.DeepEquals(ReadXml(Path.Combine(folder, active ? Active : Inactive), 64 * 1024).Root, Manifest(option))) throw Edited();
        var config = Path.Combine(folder, "Config"); var expected = Files(option);
        // Config must hold exactly the expected number of entries, so an extra file or subfolder
        // also counts as edited.
        if (!Exists(config) || Directory.GetFileSystemEntries(config).Length != expected.Length) throw Edited();
        double? multiplier = null;
        foreach (var file in expected)
        {
            var path = Path.Combine(config, file);
            if (!Exists(path)) throw Edited();
            var document = ReadXml(path, 1_000_000);
            var root = document.Root;
            // The document must be the header comment followed by the configs root and nothing
            // else; the XML declaration written by Save is not a node and is not counted.
            if (root is null || root.Name != "configs" || document.Nodes().Count() != 2 || document.FirstNode is not XComment comment) throw Edited();
            var parts = comment.Value.Split('|');
            // The header is BellaRoV1|id|scale|hash. The hash covers the id, file name, scale
            // and unformatted patch, so changing any of them makes the file count as edited.
            if (parts.Length != 4 || parts[0] != "BellaRoV1" || parts[1] != option.Id || parts[3] != Hash(option, file, parts[2], root)) throw Edited();
            if (option.Id == "speed")
            {
                // The old speed mod's scale must parse and lie within MinSpeed..FormerMaxSpeed;
                // every other modifier stores "-".
                if (!double.TryParse(parts[2], NumberStyles.Float, Culture, out var value)
                    || !double.IsFinite(value) || value < MinSpeed || value > FormerMaxSpeed) throw Edited();
                multiplier = value;
            }
            else if (parts[2] != "-") throw Edited();
        }
        return new(active, multiplier);
    }
    /// <summary>
    /// Steps are compared with a 1e-7 tolerance rather than exactly; 2.75 / 0.25 = 11 passes, 2.6 /
    /// 0.25 = 10.4 fails.
    /// </summary>
    private static bool ValidRate(double rate) => double.IsFinite(rate) && rate >= MinSpeed && rate <= MaxSpeed
        && Math.Abs(rate / SpeedStep - Math.Round(rate / SpeedStep)) < .0000001;

    /// <summary>
    /// Rewrites an old speed folder whose multiplier exceeds MaxSpeed down to MaxSpeed, keeping a
    /// copy of the prior patch and its enabled state.
    /// </summary>
    internal static bool ClampLegacySpeed(string gameFolder, string? modsRoot = null)
    {
        return Locked("speed", modsRoot, (option, folder) =>
        {
            var state = Inspect(option, folder);
            // The pattern is true for no folder, no multiplier, or a multiplier at or below
            // MaxSpeed, and each of those returns false.
            if (state?.Multiplier is not > MaxSpeed) return false;
            var config = Path.Combine(folder, "Config", "entityclasses.xml");
            // The copy sits beside Config, not in it, because Inspect counts Config entries;
            // File.Copy without overwrite throws if the name is taken.
            var retained = Path.Combine(folder, "speed-before-2x-cap-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", Culture) + ".xml.bak");
            File.Copy(config, retained, false);
            // Apply enables while it rewrites, so a folder that was disabled is switched back off
            // right after.
            Apply(gameFolder, option, folder, true, MaxSpeed);
            if (!state.Enabled) Apply(gameFolder, option, folder, false, MaxSpeed);
            return true;
        });
    }

    /// <summary>
    /// Must run inside Locked for the same folder, as both callers do.
    /// </summary>
    private static string Apply(string gameFolder, Option option, string folder, bool enable, double rate)
    {
        if (enable && option.Id == "speed" && !ValidRate(rate)) throw new ArgumentOutOfRangeException(nameof(rate), "Choose a speed multiplier from 0.25 to 10 in 0.25 steps.");
        var state = Inspect(option, folder);
        var active = Path.Combine(folder, Active); var inactive = Path.Combine(folder, Inactive);
        // A missing or already disabled folder is reported without any change.
        if (!enable) { if (state?.Enabled != true) return "Already disabled."; File.Move(active, inactive); return "Disabled. Restart the game to load the change."; }
        // A recognised folder is reused by renaming when its content already fits: always for stat
        // and backpack modifiers, and for speed only when the stored multiplier equals the
        // requested rate.
        if (state is not null && (option.Id != "speed" || state.Multiplier == rate))
        {
            if (state.Enabled) return "Already enabled.";
            File.Move(inactive, active); return "Enabled. Restart the game to load the change.";
        }
        // Game data is needed only from here on, when new patch content must be written.
        if (string.IsNullOrWhiteSpace(gameFolder)) throw new ArgumentException("Select an installed game folder.");

        var patches = Build(option, Path.Combine(gameFolder, "Data", "Config"), rate);
        string scale = option.Id == "speed" ? rate.ToString("R", Culture) : "-";
        // Each patch gets the BellaRoV1|id|scale|hash header that Inspect checks later.
        var documents = patches.ToDictionary(p => p.Key, p => new XDocument(new XComment($"BellaRoV1|{option.Id}|{scale}|{Hash(option, p.Key, scale, p.Value)}"), p.Value));
        if (state is null)
        {
            // Files are written into a hidden sibling folder in the same parent and the whole
            // folder is then moved into place, so the game never finds a half-written mod folder.
            var parent = Directory.CreateDirectory(Path.GetDirectoryName(folder)!).FullName;
            var stage = Path.Combine(parent, ".BellaRoStage-" + Guid.NewGuid().ToString("N"));
            var stagedConfig = Path.Combine(stage, "Config"); Directory.CreateDirectory(stagedConfig);
            try
            {
                foreach (var document in documents) document.Value.Save(Path.Combine(stagedConfig, document.Key));
                new XDocument(Manifest(option)).Save(Path.Combine(stage, Active));
                Directory.Move(stage, folder);
            }
            finally
            {
                // The stage still exists only if a step before the move failed; its files and
                // folders are removed one by one.
                if (Directory.Exists(stage))
                {
                    foreach (var file in documents.Keys) File.Delete(Path.Combine(stagedConfig, file));
                    File.Delete(Path.Combine(stage, Active));
                    Directory.Delete(stagedConfig);
                    Directory.Delete(stage);
                }
            }
        }
        else
        {
            // Only speed reaches here, since other recognised folders returned earlier, so only
            // entityclasses.xml is rewritten. Repeating Inspect and comparing record values
            // catches a change made since the first check.
            if (Inspect(option, folder) != state) throw Edited();
            var entity = Path.Combine(folder, "Config", "entityclasses.xml"); var stage = entity + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Delete in the finally does nothing once the temp file has been moved over the
            // target.
            try { documents["entityclasses.xml"].Save(stage); File.Move(stage, entity, true); }
            finally { File.Delete(stage); }
            // The folder is activated only after the new patch is in place.
            if (!state.Enabled) File.Move(inactive, active);
        }
        return "Enabled. Restart the game to load the change.";
    }

    private static Dictionary<string, XElement> Build(Option option, string config, double rate)
    {
        // Patches are derived from the installed game's Data/Config files.
        var entities = ReadXml(Path.Combine(config, "entityclasses.xml"), 100_000_000);
        var player = entities.XPathSelectElement(Player);
        if (player is null || (string?)entities.XPathSelectElement("/entity_classes/entity_class[@name='playerFemale']")?.Attribute("extends") != "playerMale")
            throw new InvalidDataException("This game version uses different player definitions.");
        var entityPatches = new XElement("configs");
        // Every element matching the selector must carry a value attribute; the emitted set
        // targets the same selector's @value, so all matches change together.
        void Set(string selector, string value)
        {
            var hits = entities.XPathSelectElements(selector).ToArray();
            if (hits.Length == 0 || hits.Any(hit => hit.Attribute("value") is null)) throw new InvalidDataException("A required player setting was not found in this installation.");
            entityPatches.Add(new XElement("set", new XAttribute("xpath", selector + "/@value"), value));
        }
        var patches = new Dictionary<string, XElement> { ["entityclasses.xml"] = entityPatches };
        if (option.Id == "speed")
        {
            foreach (var name in new[] { "WalkSpeed", "RunSpeed" })
            foreach (var qualifier in new[] { "not(@tags)", "@tags='swimming'" })
            {
                var selector = Effects + $"[@name='{name}' and @operation='base_set' and {qualifier}]";
                var matches = entities.XPathSelectElements(selector).ToArray();
                // Each speed kind needs exactly one positive base_set entry; decimal math keeps
                // the written value exact, e.g. a base of 4 at rate 1.5 yields "6".
                if (matches.Length != 1 || !decimal.TryParse((string?)matches[0].Attribute("value"), NumberStyles.Number, Culture, out var value) || value <= 0)
                    throw new InvalidDataException("A required movement speed was missing or nonnumeric.");
                Set(selector, (value * (decimal)rate).ToString("0.##########", Culture));
            }
            return patches;
        }
        if (option.Id == "backpack")
        {
            // MaxBagSize is taken as the full slot count and the first BagSize base_set as the
            // starting one; NumberStyles.None accepts digits only.
            var defaultSize = (string?)player.XPathSelectElement("property[@name='MaxBagSize']")?.Attribute("value");
            var firstDefault = (string?)player.XPathSelectElement("effect_group/passive_effect[@name='BagSize' and @operation='base_set']")?.Attribute("value");
            if (!int.TryParse(defaultSize, NumberStyles.None, Culture, out var existing)
                || !int.TryParse(firstDefault, NumberStyles.None, Culture, out var original)
                || original < 1 || existing < original || existing > 1024)
                throw new InvalidDataException("This version does not expose a supported physical backpack size.");
            // Both BagSize and CarryCapacity are raised to the full slot count.
            foreach (var name in new[] { "BagSize", "CarryCapacity" })
                Set("/entity_classes/entity_class[@name='playerMale']/effect_group/passive_effect[@name='" + name + "' and @operation='base_set']",
                    existing.ToString(Culture));
            return patches;
        }
        var buffs = ReadXml(Path.Combine(config, "buffs.xml"), 100_000_000);
        string? stat;
        switch (option.Id)
        {
            case "stamina": stat = "Stamina"; break;
            case "thirst": stat = "Water"; break;
            case "hunger": stat = "Food"; break;
            default: throw new ArgumentException("Unknown player stat.");
        }
        var update = buffs.XPathSelectElement("/buffs/buff[@name='buffStatusCheck01']/update_rate");
        // The refill amount is the value the god buff sets this stat to on each update.
        var refillValue = (string?)buffs.XPathSelectElement("/buffs/buff[@name='god']/effect_group/triggered_effect[@trigger='onSelfBuffUpdate' and @action='ModifyStats' and @stat='" + stat + "' and @operation='set']")?.Attribute("value");
        // The patch relies on buffStatusCheck01 appearing in the player's comma-separated Buffs
        // list.
        if (!((string?)player.XPathSelectElement("property[@name='Buffs']")?.Attribute("value") ?? "").Split(',').Contains("buffStatusCheck01")
            || update is null || !int.TryParse(refillValue, NumberStyles.None, Culture, out var refill) || refill < 1)
            throw new InvalidDataException("The installed game's player-status update or refill action could not be verified.");
        var group = new XElement("effect_group");
        if (option.Id == "stamina")
        {
            // Only negative perc_add StaminaChangeOT entries are zeroed, along with the base
            // StaminaLoss.
            Set(Player + "/effect_group/passive_effect[@name='StaminaChangeOT' and @operation='perc_add' and number(@value)<0]", "0"); Set(Player + "/effect_group/passive_effect[@name='StaminaLoss' and @operation='base_set']", "0");
            // The game must already use this same no-cost effect somewhere; it is then added to
            // the status buff.
            if (buffs.XPathSelectElement("/buffs/buff/effect_group/passive_effect[@name='StaminaLoss' and @operation='base_set' and @tags='primary,secondary' and @value='0']") is null)
                throw new InvalidDataException("The game's no-cost action effect could not be verified.");
            group.Add(new XElement("passive_effect", new XAttribute("name", "StaminaLoss"), new XAttribute("operation", "base_set"), new XAttribute("value", "0"), new XAttribute("tags", "primary,secondary")));
        }
        else
        {
            Set(Player + "/effect_group/passive_effect[@name='" + stat + "ChangeOT' and @operation='base_subtract']", "0");
            Set(Player + "/effect_group/passive_effect[@name='" + stat + "LossPerStaminaPointGained' and @operation='base_set']", "0");
            var healthPenalty = "/entity_classes/entity_class[@name='playerMale']/effect_group/passive_effect[@name='" + stat + "LossPerHealthPointGained' and @operation='base_set']";
            // The health-gain penalty is optional and zeroed only when present.
            if (entities.XPathSelectElement(healthPenalty) is not null)
                Set(healthPenalty, "0");
        }
        // Setting the stat on both buff start and every update keeps refilling it.
        foreach (var operation in new[] { "onSelfBuffStart", "onSelfBuffUpdate" })
            group.Add(new XElement("triggered_effect", new XAttribute("trigger", operation), new XAttribute("action", "ModifyStats"), new XAttribute("stat", stat), new XAttribute("operation", "set"), new XAttribute("value", refill)));
        // The group is appended to buffStatusCheck01 through a separate buffs.xml patch.
        patches.Add("buffs.xml", new XElement("configs", new XElement("append", new XAttribute("xpath", Status), group)));
        return patches;
    }
}
