/*
 * Checks the profile catalog lookups. A game's guide list leads with its preset entry, and title
 * lookups ignore case, outer spaces and apostrophe style. The embedded store resources load and
 * feed the feature, compatibility and game-control queries.
 */
namespace BellaRo.Tests;

public class ProfileCatalogTests
{
    [Fact]
    public void GuidesForAGame_PutThePresetFirstThenTheGuides()
    {
        var guides = ProfileCatalog.For(251570, "anything");
        Assert.Equal("Larger resource stacks", guides[0].Title);
        // Only the three titles right after the preset are compared, in order, so further guides
        // may follow them.
        Assert.Equal(["Stop zombies digging", "Increase loot", "Drop nothing on death"], guides.Skip(1).Take(3).Select(g => g.Title));
        Assert.True(ProfileCatalog.IsPreset(251570, guides[0]));
        Assert.False(ProfileCatalog.IsPreset(251570, guides[1]));
    }

    [Fact]
    public void GuidesForAGame_TypographicApostropheFindsTheSameEntries()
    {
        Assert.NotEmpty(GameProfiles.For("No Man's Sky"));
        // The curly apostrophe, lower case and surrounding spaces all resolve to the same entries
        // as the straight-quoted title, while a blank title matches nothing.
        Assert.Equal(GameProfiles.For("No Man's Sky"), GameProfiles.For("  no man’s sky "));
        Assert.Empty(GameProfiles.For("   "));
    }

    [Fact]
    public void StoreData_ReadsTheShippedResources()
    {
        foreach (var name in new[] { "BellaRo.SteamFeatures", "BellaRo.LibraryCompatibility", "BellaRo.CompetitorCatalog" })
            Assert.NotNull(typeof(ProfileCatalog).Assembly.GetManifestResourceStream(name));
        Assert.Contains("Steam Workshop", ProfileCatalog.Features(346110)!.Categories);
        Assert.Equal("Fortnite", ProfileCatalog.Compatibility(0, true)!.Title);
        Assert.True(ProfileCatalog.HasGameControls(251570));
        // Directory titles are ones with no BellaRo guides.
        Assert.NotEmpty(CompetitorCatalog.Read());
        Assert.All(CompetitorCatalog.Read(), entry => Assert.Empty(ProfileCatalog.For(0, entry.Title)));
    }
}
