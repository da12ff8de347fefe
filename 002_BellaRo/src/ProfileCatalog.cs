/*
 * Loads two JSON arrays that are embedded as assembly resources into dictionaries keyed by app id,
 * once, when the class is first used, and answers lookups of store entries and reviews. Built-in
 * presets are merged with rules from GameProfiles, with each preset placed first and any later
 * rule whose title matches it, ignoring case, dropped. Preset membership decides both IsPreset and
 * IsPlaytested.
 */
global using System;
global using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BellaRo;

internal static class ProfileCatalog
{
    /// <summary>
    /// Reads the resource once. An absent resource, or JSON that deserializes to null, gives an
    /// empty catalog. Malformed JSON or a repeated AppId throws, which fails the class's static
    /// initialization.
    /// </summary>
    private static IReadOnlyDictionary<uint, StoreEntry> LoadStore()
    {
        using Stream? data = typeof(ProfileCatalog).Assembly.GetManifestResourceStream("BellaRo.SteamFeatures");
        var entries = data is null ? Array.Empty<StoreEntry>() : JsonSerializer.Deserialize<StoreEntry[]>(data) ?? Array.Empty<StoreEntry>();
        return entries.ToDictionary(x => x.AppId);
    }

    private static readonly IReadOnlyDictionary<uint, StoreEntry> Store = LoadStore();

    internal sealed record StoreEntry(uint AppId, string Type, string[] Categories);

    /// <summary>
    /// Returns null for an id with no store entry.
    /// </summary>
    internal static StoreEntry? Features(uint id) => Store.GetValueOrDefault(id);

    private static IReadOnlyDictionary<uint, Review> LoadReviews()
    {
        using Stream? data = typeof(ProfileCatalog).Assembly.GetManifestResourceStream("BellaRo.LibraryCompatibility");
        var entries = data is null ? Array.Empty<Review>() : JsonSerializer.Deserialize<Review[]>(data) ?? Array.Empty<Review>();
        return entries.ToDictionary(r => r.AppId);
    }

    private static readonly IReadOnlyDictionary<uint, Review> Reviews = LoadReviews();

    internal sealed record Review(uint AppId, string Title, string Scope, string Evidence, string SourceUrl);

    /// <summary>
    /// An id of 0 gives null unless fortnite is true, so a review stored under 0 is reachable only
    /// with that flag; other ids are looked up directly.
    /// </summary>
    internal static Review? Compatibility(uint id, bool fortnite = false) => id == 0 && !fortnite ? null : Reviews.GetValueOrDefault(id);

    /// <summary>
    /// Tests membership in a fixed list of ids; every other id, including 0, gives false.
    /// </summary>
    internal static bool HasGameControls(uint id) => id is
        730 or 251570 or 275850 or 290080 or 313120 or 346110 or 496460 or 526870 or
        648800 or 983870 or 1129580 or 1149460 or 1203620 or 1248130 or 1267910 or
        1284190 or 1374490 or 1604030 or 1623730 or 2080690 or 2399830 or 2591410 or
        3205720 or 3276050 or 3669570 or 5130880 or 5258340 or 5335510;

    private static readonly Dictionary<uint, GameProfile> Presets = new()
    {
        [251570] = new("Larger resource stacks", "Stack limit",
            "Choose how much wood, stone, clay or iron fits in one stack. Changes take effect the next time you launch 7 Days to Die. Before lowering the limit or turning it off, split any stacks that exceed the new limit.",
            "https://wiki.7d2d.net/mods/modding-kata/01-your-first-modlet/"),
        [1604030] = new("Gathering and crafting rates", "Private world",
            "Choose your world, set a multiplier, and switch gathering or crafting on independently. Switch a rate off to restore its previous value.",
            "https://cdn.stunlock.com/docs/vrising/VRising_Server_Game_Settings_1.0.4.79918.pdf"),
        [1203620] = new("Mining effectiveness", "Dedicated server",
            "Select your stopped server and set its mining multiplier. BellaRo applies the custom mining rule and can restore the original configuration.",
            "https://enshrouded.zendesk.com/hc/en-us/articles/20453241249821-Server-Gameplay-Settings"),
        [1623730] = new("Experience and stamina rates", "Dedicated server",
            "Select your stopped server. Experience and stamina drain each have a multiplier and their own switch. Switching a rate off restores its original value.",
            "https://docs.palworldgame.com/settings-and-operation/configuration/")
    };

    internal static IReadOnlyList<GameProfile> For(uint id, string title)
    {
        // For id 251570 the caller's title is ignored and a fixed title is passed instead, so that
        // id's rules don't depend on the title it was listed under.
        IEnumerable<GameProfile> rules = GameProfiles.For(id == 251570 ? "7 Days to Die" : title);
        if (Presets.TryGetValue(id, out GameProfile? preset))
            rules = rules.Prepend(preset);
        // DistinctBy keeps the first rule per title, so a prepended preset wins over a
        // GameProfiles rule titled, for example, "larger resource stacks". ToArray keeps the
        // deferred query from running again.
        return rules.DistinctBy(r => r.Title, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// True only when this id has a preset and it equals the given profile under GameProfile's ==
    /// operator; an id without a preset gives false.
    /// </summary>
    internal static bool IsPreset(uint id, GameProfile profile)
        => Presets.TryGetValue(id, out GameProfile? preset) && preset == profile;

    /// <summary>
    /// The presets are the guides BellaRo carries out and tests itself; no other guide is
    /// playtested.
    /// </summary>
    internal static bool IsPlaytested(uint id, GameProfile profile) => IsPreset(id, profile);
}
