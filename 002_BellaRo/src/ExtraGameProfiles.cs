/*
 * Holds a fixed in-code catalog of per-game tips that maps a game title to a list of GameProfile
 * entries. Each entry carries a short action label, a context label, instructions and a source
 * link. Lookups go through For, which trims the title and matches it against the dictionary
 * without regard to letter case. Several entries reuse shared link constants, and the two Grand
 * Theft Auto V editions share one array. The data is built once, when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace BellaRo;

/// <summary>
/// Has no instance state, and every caller gets the same stored arrays, so an edit here changes
/// what all callers of For receive.
/// </summary>
internal static class ExtraGameProfiles
{
    /// <summary>
    /// Links cited by more than one entry are kept as constants so those entries stay in step.
    /// Being const, they do not depend on the order of the fields below.
    /// </summary>
    const string GtaCodes = "https://www.gtaboom.com/every-gta-5-cheat-console-code-and-phone-number-0740/";
    const string RaftModes = "https://steamcommunity.com/games/648800/announcements/detail/1710700164974534949";
    const string PalworldWorlds = "https://steamcommunity.com/games/1623730/announcements/detail/686383649529010624";
    const string CastawayCreative = "https://steamcommunity.com/games/1713350/announcements/detail/529874048900924396";
    const string VRisingWorlds = "https://guides.playvrising.com/hc/en-us/articles/5549267131677-Advanced-Game-Settings";

    /// <summary>
    /// Returns the stored list for a known title and an empty list otherwise, never null. Null,
    /// empty or whitespace-only titles return before the lookup, so Trim is never called on null.
    /// Example: "  raft " trims to "raft", which matches the Raft key under the case-insensitive
    /// comparer and yields its two entries. "Minecraft" has no key and yields an empty list. A
    /// match returns the stored array itself.
    /// </summary>
    public static IReadOnlyList<GameProfile> For(string title) => string.IsNullOrWhiteSpace(title) || !Catalog.TryGetValue(title.Trim(), out var profiles) ? [] : profiles;

    /// <summary>
    /// Must stay declared above Catalog because static field initializers run in textual order. If
    /// Catalog came first, both Grand Theft Auto V keys would be bound to null.
    /// </summary>
    private static readonly GameProfile[] GtaStory = [
        new GameProfile("Restore health and armor", "Story Mode cheat", "In Story Mode, press the key left of 1, enter TURTLE and press Enter. This refills both meters. Cheats suspend achievements for the session.", GtaCodes),
        new GameProfile("Five-minute invincibility", "Story Mode cheat", "While free-roaming in Story Mode, press the key left of 1, enter PAINKILLER and press Enter. Invincibility expires after five minutes.", GtaCodes),
        new GameProfile("Recharge special ability", "Story Mode cheat", "In Story Mode, press the key left of 1, enter POWERUP and press Enter to refill the current character's special ability.", GtaCodes),
        new GameProfile("Reset Story Mode cheats", "Story Mode session", "Reload your save to clear active cheats and resume earning achievements. The game still allows saving while cheats are active.", "https://support.rockstargames.com/articles/4ewFY12QOE4O7V1uWDEekt/information-about-saving-and-achievements-while-using-gta-v-cheat-codes")];

    /// <summary>
    /// OrdinalIgnoreCase ignores letter case but not spacing or punctuation, so after trimming a
    /// title must match a key exactly apart from case. Entries are added through the indexer, so a
    /// repeated key would silently replace the earlier list rather than throw.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<GameProfile>> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Grand Theft Auto V Enhanced"] = GtaStory,
        ["Grand Theft Auto V Legacy"] = GtaStory,
        ["Raft"] = [
            new GameProfile("Explore with passive enemies", "New world setting", "Choose Peaceful when starting a world to use Easy survival settings with passive enemies.", RaftModes),
            new GameProfile("Fly around your build", "Creative Mode control", "In a Creative world, press N with the default key bindings to enter noclip and fly while building or painting.", RaftModes)],
        ["Stranded Deep"] = [
            new GameProfile("Explore without taking damage", "New game setting", "Choose Creative difficulty when starting a game. Your vitals and incoming damage are disabled. You still gather materials for crafting.", "https://beamteamgames.wordpress.com/2019/08/14/0-60-00-stable-build/")],
        ["Palworld"] = [
            new GameProfile("Speed up work", "Local world setting", "In your world's settings, increase the Work Speed multiplier. Available in Palworld 1.0 and later.", PalworldWorlds),
            new GameProfile("Change ranch production time", "Local world setting", "Open your world's settings and adjust the time required for ranch item production. This setting applies to items produced through grazing.", PalworldWorlds)],
        ["Hogwarts Legacy"] = [
            new GameProfile("Remove spell cooldowns", "Community mod · Play Mods", "In Play Mods, find and install Freed Spells. Under Enable Mods, enable it for a Mod Save and choose Apply & Continue. The mod also unlocks the Unforgivable Curses.", "https://www.curseforge.com/hogwarts-legacy/mods/freed-spells"),
            new GameProfile("Set up a modded save", "In-game mod manager", "Link your Steam and WB Games accounts. In Play Mods, open Enable Mods, select a character and choose Copy Save. Select the resulting Mod Save to apply installed mods.", "https://portkeygamessupport.wbgames.com/hc/en-us/articles/38048531445779-How-To-Install-and-Enable-a-Mod-on-PC")],
        ["Melvor Idle"] = [
            new GameProfile("Extend offline progress", "Community mod · Mod Manager", "Subscribe to Unlimited Offline in the in-game Mod Manager. In My Mods, enable it for your character's profile and reload. The mod removes the 24-hour offline progress cap.", "https://mod.io/g/melvoridle/m/unlimited-offline"),
            new GameProfile("Choose mods per character", "In-game mod manager", "Open My Mods and create a profile. Enable the subscriptions you want for that character, then reload with the profile active before selecting the character.", "https://news.melvoridle.com/announcing-mod-manager-v2/")],
        ["Project Castaway"] = [
            new GameProfile("Craft without ingredients", "Creative Mode setting", "Start a single-player Creative game and turn off crafting requirements to make items without gathering materials.", CastawayCreative),
            new GameProfile("Enable infinite health", "Creative Mode setting", "Choose Creative when starting a single-player game and enable infinite health.", CastawayCreative)],
        ["Gold Mining Simulator"] = [
            new GameProfile("Buy equipment for one dollar", "In-game setting", "In a game with the option available, open gameplay settings and enable $1 Mode. Equipment purchases cost one dollar each.", "https://steamcommunity.com/games/451340/announcements/detail/3214870592417503013")],
        ["Gas Station Simulator"] = [
            new GameProfile("Stop Dennis vandalizing the station", "In-game setting", "Open the game's settings and disable Dennis to prevent his vandalism visits.", "https://steamcommunity.com/games/1149620/announcements/detail/2942527343061255919")],
        ["V Rising"] = [
            new GameProfile("Reduce blood drain", "Private world setting", "When creating a Private Game, open Advanced Game Settings and lower the blood drain multiplier to make your blood pool last longer.", VRisingWorlds),
            new GameProfile("Increase vampire health", "Private world setting", "In a Private Game's advanced settings, increase the player health multiplier when creating the world.", VRisingWorlds)]
    };
}
