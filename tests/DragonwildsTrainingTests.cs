/*
 * Checks that a training bonus is added to the Xp of every skill in a character save. Setting the
 * bonus back to 0 must return the file to its original bytes and leave an exact copy of those
 * bytes beside it.
 */
namespace BellaRo.Tests;

public class DragonwildsTrainingTests : TempFolder
{
    [Fact]
    public void TrainingBonus_SetAndRestore()
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "SaveCharacters")).FullName, "hero.json");
        File.WriteAllText(path, """
            {"Version":80,"meta_data":{"char_guid":"A1B2","char_name":"Hero"},
             "GameProgress":{"Version":80,"Skills":{"Skills":[{"Id":"Mining","Xp":1200},{"Id":"Cooking","Xp":0},{"Id":"Magic","Xp":5}]}}}
            """);
        var original = File.ReadAllBytes(path);

        Assert.Equal(new DragonwildsTraining.State("Hero", 2500, 2), DragonwildsTraining.Set(path, 2500));
        // A bonus of 2500 is added to each skill. Mining goes from 1200 to 3700, Magic from 5 to
        // 2505, and Cooking stays at 0.
        Assert.Contains("\"Xp\":3700},{\"Id\":\"Cooking\",\"Xp\":0},{\"Id\":\"Magic\",\"Xp\":2505}", File.ReadAllText(path));
        Assert.Equal(2500, DragonwildsTraining.Read(path).Bonus);

        // A bonus of 0 restores the original bytes. The .bellaro-training.original copy matches
        // those bytes too.
        Assert.Equal(0, DragonwildsTraining.Set(path, 0).Bonus);
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Equal(original, File.ReadAllBytes(path + ".bellaro-training.original"));
    }
}
