/*
 * Checks that SevenDaysSession.ReadLatest picks the most recently written client log and
 * summarizes its mod and option lines. Fixed messages are returned when there is no log at all or
 * when the latest log has no world settings.
 */
namespace BellaRo.Tests;

public class SevenDaysSessionTests : TempFolder
{
    [Fact]
    public void LastSession_SummarizesTheNewestClientLog()
    {
        Assert.Equal("No game session log found. Start a local game, then check again.", SevenDaysSession.ReadLatest(folder));
        string old = Path.Combine(folder, "output_log_client__old.txt");
        File.WriteAllText(old, "GamePref.GameName = OldGame\n");
        // The old log is backdated by a day, so the choice rests on write time and not on the
        // order the files were created.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(Path.Combine(folder, "output_log_client__new.txt"), """
            2026-12-14T01:00:00 INF [MODS] Loaded Mod: BellaRoInventory (1.0.17)
            2026-12-14T01:00:00 INF [MODS] Loaded Mod: BellaRoInventory (1.0.17)
            2026-12-14T01:00:01 INF [MODS] Loaded Mod: BellaRoPlayer_hunger (1.0.0)
            GamePref.GameName = MyGame
            GamePref.LootAbundance = 100
            GamePref.CreativeMenuEnabled = True
            Option GlobalLootCount: 9/150% (default: 7/100%)
            Option DropOnDeath: 0/Nothing (default: 1/Everything)
            Option LoseItemsOnDeathType: 0/None (default: 0/None)
            """);

        string[] lines = SevenDaysSession.ReadLatest(folder).Split(Environment.NewLine);
        Assert.StartsWith("MyGame · ", lines[0]);
        // Loot shows 150% from the GlobalLootCount option, not the GamePref value of 100. The
        // repeated BellaRoInventory line counts once, giving 2 mods, and debug mode is Unknown
        // because the log never mentions it.
        Assert.Equal(["Loot abundance: 150%", "Items dropped on death: Nothing   ·   Items destroyed: None", "BellaRo mods loaded: 2",
            "Creative menu: On   ·   Debug mode: Unknown", "Achievement eligibility has not been playtested for these modifiers."], lines[1..]);

        File.WriteAllText(Path.Combine(folder, "output_log_client__new.txt"), "GamePref.LootAbundance = 100\n");
        // A log holding only GamePref.LootAbundance counts as a session without world settings.
        Assert.Equal("The latest session has no world settings yet. Load your world and check again.", SevenDaysSession.ReadLatest(folder));
    }
}
