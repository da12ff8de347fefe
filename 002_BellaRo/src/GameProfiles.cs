/*
 * Maps a game title to a fixed list of setting-based shortcuts, each carrying instructions and a
 * source link, and merges in any further profiles that ExtraGameProfiles returns for the same
 * title. A caller passes a raw title to For, which tidies it, asks ExtraGameProfiles for extras,
 * then looks the title up case-insensitively in the static Catalog and combines the two results.
 * Catalog is built once, when the class is first used, and the shown code only reads it
 * afterwards, so every lookup hands out lists from that one shared table. Nothing has to be called
 * before For.
 */
namespace BellaRo;

/// <summary>Cheat-related settings that are documented by the game or its publisher.</summary>
internal static class GameProfiles
{
    /// <summary>
    /// These links fill the last constructor argument of entries below. Most are reused by several
    /// entries of one title, so a change here updates all of them. Titles with only one entry
    /// usually write their link inline instead.
    /// </summary>
    private const string SatisfactoryOptions = "https://steamcommunity.com/games/526870/announcements/detail/3809543111554233638";
    private const string SatisfactoryModes = "https://steamcommunity.com/games/526870/announcements/detail/695387676933621085";
    private const string Waypoint = "https://www.nomanssky.com/waypoint-update/";
    private const string Sandbox = "https://steamcommunity.com/games/3669570/announcements/detail/496093884585082895";
    private const string PlanetCrafter = "https://steamcommunity.com/games/1284190/announcements/detail/6480175241080504843";
    private const string MedievalDynasty = "https://steamcommunity.com/app/1129580/discussions/0/3267933887520640121/";
    private const string EnshroudedSettings = "https://enshrouded.zendesk.com/hc/en-us/articles/20453241249821-Server-Gameplay-Settings";
    private const string SevenDays = "https://support.7daystodie.com/hc/en-us/articles/50318172509972-V3-0-Dead-Hot-Summer-Release-Note";
    private const string PalworldSettings = "https://docs.palworldgame.com/settings-and-operation/configuration/";
    private const string VRisingSettings = "https://cdn.stunlock.com/docs/vrising/VRising_Server_Game_Settings_1.0.4.79918.pdf";
    private const string Dragonwilds = "https://dragonwilds.runescape.com/news/creative-mode";

    /// <summary>
    /// Keys compare ordinally while ignoring letter case, so a title that differs only in case
    /// still finds its entry. Any other difference blocks a match, such as extra punctuation, a
    /// missing trademark sign or different inner spacing. Only the curly apostrophe is smoothed
    /// over, by For. Entries go in through the indexer, so a second key equal under this comparer
    /// would silently replace the earlier list rather than throw. Each value is an array of
    /// GameProfile built from four strings, read from the data as a short label, the kind of
    /// setting, the step-by-step text and the source link. The single-item new[] forms also infer
    /// GameProfile[].
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<GameProfile>> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Satisfactory"] = new GameProfile[]
        {
            new("Start a creative save", "New game setting", "Start a new game and enable Creative Mode. Earlier versions call it Advanced Game Settings. Enabling it disables achievements for that save.", SatisfactoryModes),
            new("Build without materials", "In-game setting", "In a Creative Mode save, open the creative settings and enable No Build Cost. Place buildings without supplying construction materials.", SatisfactoryOptions),
            new("Fly around the factory", "In-game setting", "Enable Flight Mode in the creative settings for your player. Double-tap Jump to switch between flight and walking.", SatisfactoryOptions),
            new("Prevent damage", "In-game setting", "Enable God Mode in the creative settings. The world boundary can still kill your character.", SatisfactoryOptions)
        },
        ["No Man's Sky"] = new GameProfile[]
        {
            new("Craft without ingredients", "In-game setting", "Open Difficulty from the pause menu or start a Custom game. Set Crafting to Free to make items without consuming ingredients.", Waypoint),
            new("Unlimited sprint", "In-game setting", "In Difficulty, set Sprinting to Infinite. Your traveller can keep running without managing stamina.", Waypoint),
            new("Explore without suit upkeep", "In-game setting", "In Difficulty, choose None for Survival Elements to remove life support and environmental protection management.", Waypoint),
            new("Peaceful exploration", "In-game setting", "In Difficulty, set both On-Foot Combat and Space Combat to None. Creature hostility has its own setting if you want passive wildlife too.", Waypoint)
        },
        ["Alchemy Factory"] = new GameProfile[]
        {
            new("Build without costs", "New game setting", "Start a new game and select Sandbox Mode. Construction is free and the technology tree is unlocked from the outset.", Sandbox),
            new("Get sandbox resources", "Sandbox feature", "In a Sandbox Mode game, open the sandbox item catalog and take the materials you want for your production line.", Sandbox)
        },
        ["The Planet Crafter"] = new[] { new GameProfile("Unlock recipes", "New game setting", "When creating a save, open the game settings and choose which recipes to unlock. Choose all recipes to start with the full set.", PlanetCrafter) },
        ["Medieval Dynasty"] = new GameProfile[]
        {
            new("Unlimited carry weight", "In-game setting", "Open Customize Game and enable Unlimited Carry Weight to move freely with a full inventory.", MedievalDynasty),
            new("Unlimited stamina", "In-game setting", "In Customize Game, enable Unlimited Stamina to keep running and working without waiting for recovery.", MedievalDynasty),
            new("Unlimited health", "In-game setting", "Open Customize Game and enable Unlimited HP for your character.", MedievalDynasty)
        },
        ["Enshrouded"] = new GameProfile[]
        {
            new("Increase mining yield", "World setting", "Before loading the world, select Custom difficulty. Raise mining effectiveness to 200% for more resources per strike.", EnshroudedSettings),
            new("Increase stamina", "World setting", "Before loading the world, select Custom difficulty and raise Player Stamina to 400% for four times the normal capacity.", EnshroudedSettings),
            new("Disable weapon wear", "World setting", "Before loading the world, select Custom difficulty and turn off Weapon Durability. Weapons will keep their durability during use.", EnshroudedSettings)
        },
        ["ARK: Survival Evolved"] = new[] { new GameProfile("Creative building", "Single-player console command", "Open the in-game console in single-player and enter cheat GCM. This unlocks engrams, removes carry limits and waives crafting costs for your character.", "https://survivetheark.com/index.php?%2Fforums%2Ftopic%2F305385-patch-278-tlc-pass-1-valentines-day-tlc-phase-2-preview-great-migration-2-community-crunch-118%2F=&comment=1788630&do=findComment") },
        ["7 Days to Die"] = new GameProfile[]
        {
            new("Stop zombies digging", "Sandbox setting", "In a version 3.0 or newer world, edit the sandbox options and turn off Zombie Digging.", SevenDays),
            new("Increase loot", "Local world", "Choose a world and a loot percentage. With the BellaRo mod loaded, changes apply live to newly generated loot. Offline changes apply on the next world load.", SevenDays),
            new("Drop nothing on death", "World setting", "Choose a world and switch this on to keep the items you carry when you die. Switch it off to restore that world's previous death settings.", SevenDays)
        },
        ["Palworld"] = new GameProfile[]
        {
            new("Double experience", "Private dedicated server setting", "On your own stopped dedicated server, change ExpRate to 2.0 in the existing OptionSettings entry in PalWorldSettings.ini, then start the server.", PalworldSettings),
            new("Slow stamina drain", "Private dedicated server setting", "On your own stopped dedicated server, set PlayerStaminaDecreaceRate to 0.5 in the existing OptionSettings entry in PalWorldSettings.ini. Restart to halve stamina consumption.", PalworldSettings)
        },
        ["Farming Simulator 22"] = new[] { new GameProfile("Farm subsidies", "In-game ModHub", "In Downloadable Content, find Government Subsidy by Realismus Modding. Install it, enable it when loading your save, then place the subsidy sign on your farm to receive regular payments.", "https://www.farming-simulator.com/mod.php?mod_id=223367&title=fs2022") },
        ["Raft"] = new[] { new GameProfile("Creative raft building", "New game setting", "Start a new world in Creative mode to design a raft. The ocean stays stationary in this mode, so use a separate survival world for sailing.", "https://support.redbeetinteractive.com/hc/en-us/articles/360017725239-My-raft-is-not-moving-in-creative-game-mode") },
        ["FOUNDRY"] = new[] { new GameProfile("Spawn factory parts", "New game setting", "Enable Creative Mode when creating a world. Open the creative item menu to spawn a part even before you research it.", "https://www.paradoxinteractive.com/games/foundry/news/dev-blog-45-creative-mode") },
        ["The Alters"] = new[] { new GameProfile("Relaxed survival", "In-game difficulty", "Choose Relax Mode in the difficulty options to reduce survival and inventory demands while exploring the story.", "https://steamcommunity.com/games/1601570/announcements/detail/536620574115366165") },
        ["Icarus"] = new[] { new GameProfile("Regenerating resources", "Outpost mode", "Start an Outpost prospect to build in a safer region with replenishing resources.", "https://store.steampowered.com/app/1149460/ICARUS/") },
        ["Stranded Deep"] = new[] { new GameProfile("Passive wildlife", "New game setting", "In a new game's Wildlife options, select Passive to keep ordinary animals from attacking. Boss encounters still involve combat.", "https://beamteamgames.wordpress.com/2019/08/14/0-60-00-stable-build/") },
        ["Out of Ore"] = new[] { new GameProfile("Creative mining world", "New game setting", "In Create New Game, select Creative when choosing the mode for your new mining world.", "https://steamcommunity.com/games/2009350/announcements/detail/555756515113304350") },
        ["V Rising"] = new GameProfile[]
        {
            new("Free castle building", "Private world setting", "In Advanced Game Settings for your private world, set the building-cost multiplier to 0. On a dedicated server this setting is BuildCostModifier.", VRisingSettings),
            new("Triple harvesting yield", "Private world setting", "Set the resource yield multiplier to 3 in your private world's advanced settings. On a dedicated server this setting is MaterialYieldModifier_Global.", VRisingSettings)
        },
        ["ARK: Survival Ascended"] = new[] { new GameProfile("See creature stats", "In-game mod browser", "In the game's mod browser, install Super Spyglass Plus and activate it for your single-player world. Use its spyglass to inspect wild stats, tamed stats and mutation counts.", "https://www.curseforge.com/ark-survival-ascended/mods/super-spyglass-plus") },
        ["RuneScape: Dragonwilds"] = new GameProfile[]
        {
            new("Craft without materials", "New creative world", "Create a Creative character and a Creative world. Craft any recipe from the start without spending ingredients.", Dragonwilds),
            new("Build without supports", "New creative world", "Turn off Stability when creating a Creative world, then join with a Creative character to build without structural support requirements.", Dragonwilds)
        },
        ["Beer Factory"] = new[] { new GameProfile("Unlock all factory areas", "Sandbox mode", "Start a Sandbox Mode game to design your factory with all areas, including the docks, available immediately.", "https://steamcommunity.com/games/1782570/announcements/detail/498327923676151895") },
        ["Farmer's Life"] = new GameProfile[]
        {
            new("Longer farming days", "Own Rules setting", "In an Own Rules game, open the game rules and slow the flow of time to give yourself more real-world time per farming day.", "https://steamcommunity.com/app/1137750/discussions/0/597389830644595231/"),
            new("Keep food fresh", "Own Rules setting", "Start an Own Rules game and turn off product rotting to preserve stored food.", "https://steamcommunity.com/games/1137750/announcements/detail/3640648066060214038")
        },
        ["Overwatch®"] = new[] { new GameProfile("Faster heroes", "Private custom game rule", "Create an Invite Only custom game. In its hero settings, raise movement speed for the heroes you choose, then start the custom match.", "https://overwatch.blizzard.com/en-gb/news/20573268/null/") },
        ["Life is Feudal: Forest Village"] = new[] { new GameProfile("Expand warehouse capacity", "Steam Workshop mod", "Subscribe to Adjustable Storage Building Capacities. In Modifications, enable the mod and open its options. Pick a warehouse capacity up to 35,000 and confirm before loading your village.", "https://steamcommunity.com/sharedfiles/filedetails/?id=973508589") },
        ["Life is Feudal: Your Own"] = new[] { new GameProfile("Spawn a shovel", "Private world GM command", "With GM mode enabled in your own world, enter /add 41 1 50 in game chat to add one quality-50 primitive shovel to your inventory.", "https://steamcommunity.com/app/290080/discussions/0/1626286205703679869/") },
        ["The First Descendant"] = new[] { new GameProfile("Summon a practice Colossus", "Laboratory setting", "After clearing its Intercept Battle, open Laboratory Settings and select the Colossus tab to summon that boss in the lab.", "https://tfd.nexon.com/en/news/2727848") },
        ["Apex Legends"] = new[] { new GameProfile("Change dummy behavior", "Firing Range setting", "In the Firing Range, configure how the practice dummies move. Turn on Full Combat if you want them to attack during a practice session.", "https://steamcommunity.com/games/1172470/announcements/detail/3700313694054259154") },
        ["Sunkenland"] = new[] { new GameProfile("Disable base raids", "Private server setting", "On a Bisect-hosted private server, stop the world and open Settings > World Settings. Set Enemy Raid Difficulty to 0 and restart. This sets the raid frequency to none.", "https://help.bisecthosting.com/hc/en-us/articles/41706292769819-How-to-Change-the-Difficulty-Settings-on-a-Sunkenland-Server") }
    };

    /// <summary>
    /// Returns the catalog entries for a title followed by any extras, or the extras alone when the
    /// catalog lacks the title. The result may be a catalog array itself, so callers get the same
    /// instance on repeated calls for a title with no extras.
    /// </summary>
    public static IReadOnlyList<GameProfile> For(string? title)
    {
        // A null, empty or whitespace-only title returns an empty list straight away.
        // ExtraGameProfiles is never consulted in that case, and the Trim below never sees a null.
        if (string.IsNullOrWhiteSpace(title)) return [];

        // Trim removes only leading and trailing whitespace, and only the right single quotation
        // mark is swapped for a plain apostrophe. For example, "  Farmer’s Life " becomes
        // "Farmer's Life", which matches its key. A left single quote or a doubled inner space is
        // left as it is and would miss. Several keys contain an apostrophe, so typographic quotes
        // coming from store or window titles would otherwise fail the lookup.
        var normalized = title.Trim().Replace('’', '\'');
        // The extras lookup runs before the catalog check and receives the same normalized string.
        // That way both sources agree on what the title is, and titles absent from Catalog can
        // still get results. The code below relies only on the result's Count and on spreading it
        // into a list.
        var extra = ExtraGameProfiles.For(normalized);
        // There are three outcomes. If the title is found and there are no extras, the catalog
        // array is returned as is, with no copy made. If the title is found and there are extras,
        // a new list is built with the catalog entries first and the extras after them. For
        // example, two catalog entries plus one extra yield three items in that order. If the
        // title is not in Catalog, the extras are returned unchanged, which may be an empty list.
        return Catalog.TryGetValue(normalized, out var profiles) ?
            (extra.Count == 0 ? profiles : [.. profiles, .. extra]) :
            extra;
    }
}
