namespace SpaceCraft.Tests;

public class CosmicSpacecraftSoloTests
{
    [Fact]
    public void SoloBalances_InspectAndEdit()
    {
        byte[] save = SpaceCraftSaves.Solo(5, 12345);
        Assert.Equal(new Dictionary<string, decimal> { ["NXT"] = 5m, ["PersonalCredits"] = 123.45m }, CosmicSpacecraftSolo.Inspect(save));

        // 5 takes one byte and 1000 five, so the progress record grows by four.
        byte[] nxt = CosmicSpacecraftSolo.Edit(save, "NXT", 1000m);
        Assert.Equal(save.Length + 4, nxt.Length);
        Assert.Equal(1000m, CosmicSpacecraftSolo.Inspect(nxt)["NXT"]);

        byte[] credits = CosmicSpacecraftSolo.Edit(nxt, "PersonalCredits", 200.5m);
        Assert.Equal(new Dictionary<string, decimal> { ["NXT"] = 1000m, ["PersonalCredits"] = 200.5m }, CosmicSpacecraftSolo.Inspect(credits));
    }

    [Fact]
    public void SoloBalances_Refusals()
    {
        byte[] save = SpaceCraftSaves.Solo(5, 12345);
        Assert.Throws<Exception>(() => CosmicSpacecraftSolo.Edit(save, "PersonalCredits", 1.239m));
        Assert.Throws<ArgumentException>(() => CosmicSpacecraftSolo.Edit(save, "Credits", 1m));
        // A discovery count in the five-byte form reads as empty but is rebuilt as one byte.
        var longCount = new Dictionary<string, byte[]> { ["knownItems"] = [0x80, 1, 0, 0, 0] };
        Assert.Throws<InvalidDataException>(() => CosmicSpacecraftSolo.Inspect(SpaceCraftSaves.Solo(5, 12345, progress: longCount)));
        // The account's solo byte must be 0 or 1.
        Assert.Throws<InvalidDataException>(() => CosmicSpacecraftSolo.Inspect(SpaceCraftSaves.Solo(5, 12345, solo: 2)));
    }
}
