/*
 * Runs the trial effects through a deadline, a disable and resume, and a forgotten resume, all in
 * the redirected mod inbox. The tests share that folder, so this class sits in the serial User
 * folders collection.
 */
namespace BellaRo.Tests;

[Collection("User folders")]
public class TrialEffectsTests : SevenDaysInbox
{
    static string At(string name) => Path.Combine(SevenDaysInventory.Inbox, name);

    [Fact]
    public void Trial_DeadlineThenDisableResumeAndForget()
    {
        long deadline = DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeMilliseconds();
        TrialEffects.SetDeadline(deadline);
        // The deadline is given in Unix milliseconds but stored as the UTC tick count, written as
        // text.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(deadline).UtcTicks.ToString(), File.ReadAllText(At("trial-expiry.txt")));
        // A deadline that has already passed is refused.
        Assert.Throws<InvalidOperationException>(() => TrialEffects.SetDeadline(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds()));
        TrialEffects.ClearDeadline();
        Assert.False(File.Exists(At("trial-expiry.txt")));

        SevenDaysInventory.SetEffect("melee", true, 3);
        SevenDaysInventory.SetFlag("no-damage.on", true);
        TrialEffects.Disable();
        Assert.False(SevenDaysInventory.EffectEnabled("melee") || SevenDaysInventory.NoDamage);
        // Disable records the effects it switched off in this file so that Resume can bring back
        // melee at 3 and no-damage.
        Assert.True(File.Exists(At("trial-resume.json")));
        TrialEffects.Resume();
        Assert.Equal(3, SevenDaysInventory.EffectMultiplier("melee"));
        Assert.True(SevenDaysInventory.NoDamage);
        Assert.False(File.Exists(At("trial-resume.json")));

        TrialEffects.Disable();
        TrialEffects.ForgetResume();
        TrialEffects.Resume();
        Assert.False(SevenDaysInventory.EffectEnabled("melee"));

        // A resume file that names a file outside the trial's list is refused.
        File.WriteAllText(At("trial-resume.json"), """{"../other.txt":"1"}""");
        Assert.Throws<InvalidDataException>(TrialEffects.Resume);
    }
}
