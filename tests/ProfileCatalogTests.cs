namespace BellaRo.Tests;

public class ProfileCatalogTests
{
    [Fact]
    public void GuidesForAGame_PutThePresetFirstThenTheGuides()
    {
        var guides = ProfileCatalog.For(251570, "anything");
        Assert.Equal("Larger resource stacks", guides[0].Title);
        Assert.Equal(["Stop zombies digging", "Increase loot", "Drop nothing on death"], guides.Skip(1).Take(3).Select(g => g.Title));
        Assert.True(ProfileCatalog.IsPreset(251570, guides[0]));
        Assert.False(ProfileCatalog.IsPreset(251570, guides[1]));
    }

    [Fact]
    public void GuidesForAGame_TypographicApostropheFindsTheSameEntries()
    {
        Assert.NotEmpty(GameProfiles.For("No Man's Sky"));
        Assert.Equal(GameProfiles.For("No Man's Sky"), GameProfiles.For("  no man’s sky "));
        Assert.Empty(GameProfiles.For("   "));
    }
}
