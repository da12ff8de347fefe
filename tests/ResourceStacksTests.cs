/*
 * Tests ResourceStacks against a fake game folder whose items.xml lists chosen materials. Enabling
 * writes a mod with patched stack limits, and disabling keeps that mod with a renamed manifest.
 * ReadState reports both states, and missing materials, out-of-range limits and hand-edited
 * patches are refused.
 */
namespace BellaRo.Tests;

public class ResourceStacksTests : TempFolder
{
    /// <summary>A game folder whose items.xml holds the given materials at a stack of 500.</summary>
    string Game(params string[] materials)
    {
        // The file goes to Game/Data/Config/items.xml, and each material gets a Stacknumber of 500
        // for the patch to replace.
        string game = Path.Combine(folder, "Game");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(game, "Data", "Config")).FullName, "items.xml"),
            "<items>" + string.Concat(materials.Select(m => $"<item name=\"{m}\"><property name=\"Stacknumber\" value=\"500\"/></item>")) + "</items>");
        return game;
    }

    [Fact]
    public void ResourceStacks_OnThenOff()
    {
        // Enabling needs all four of these materials; with resourceWood alone it throws before
        // creating the mod folder.
        string game = Game("resourceWood", "resourceRockSmall", "resourceClayLump", "resourceScrapIron");
        string mod = Path.Combine(folder, "Mods", "BellaRoResourceStacks");
        // A mod folder that does not exist reads as disabled with no limit.
        Assert.Equal(new ResourceStacks.State(false, null), ResourceStacks.ReadState(mod));

        ResourceStacks.SetEnabled(game, 6000, true, mod);
        Assert.Equal(new ResourceStacks.State(true, 6000), ResourceStacks.ReadState(mod));
        // Splitting on ">6000<" yields one more piece than there are matches, so 4 means each of
        // the four materials got the new limit.
        Assert.Equal(4, File.ReadAllText(Path.Combine(mod, "Config", "items.xml")).Split(">6000<").Length - 1);

        ResourceStacks.SetEnabled(game, 6000, false, mod);
        // Disabling keeps the patches, so the limit of 6000 is still reported.
        Assert.Equal(new ResourceStacks.State(false, 6000), ResourceStacks.ReadState(mod));
        Assert.True(File.Exists(Path.Combine(mod, "ModInfo.disabled.xml")));

        // Turning it on again at another limit rewrites the patches.
        ResourceStacks.SetEnabled(game, 9000, true, mod);
        Assert.Equal(new ResourceStacks.State(true, 9000), ResourceStacks.ReadState(mod));
    }

    [Fact]
    public void ResourceStacks_RefuseEditedFilesAndMissingMaterials()
    {
        string mod = Path.Combine(folder, "Mods", "BellaRoResourceStacks");
        Assert.Throws<InvalidDataException>(() => ResourceStacks.SetEnabled(Game("resourceWood"), 6000, true, mod));
        Assert.False(Directory.Exists(mod));
        // The range is checked before any game file is read: this folder has no
        // Data/Config/items.xml, yet the range error is what surfaces.
        Assert.Throws<ArgumentOutOfRangeException>(() => ResourceStacks.SetEnabled(folder, 30001, true, mod));

        ResourceStacks.SetEnabled(Game("resourceWood", "resourceRockSmall", "resourceClayLump", "resourceScrapIron"), 6000, true, mod);
        string patch = Path.Combine(mod, "Config", "items.xml");
        // A changed value no longer matches what the mod recorded, so ReadState throws rather than
        // reporting 7000.
        File.WriteAllText(patch, File.ReadAllText(patch).Replace(">6000<", ">7000<"));
        Assert.Throws<IOException>(() => ResourceStacks.ReadState(mod));
    }
}
