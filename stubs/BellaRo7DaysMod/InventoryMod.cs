// STAND-IN for BellaRo's local 7 Days to Die mod (BellaRo7DaysMod.dll, installed by
// SevenDaysInventory.Install into Mods/BellaRoInventory). A real mod is loaded by the game and
// needs the game's own assemblies (IModApi, the player, loot containers, buffs), which can't be
// had here. This small program plays the mod's side of the inbox instead, so the app's live
// controls can be tried without the game:
//   dotnet run --project stubs/BellaRo7DaysMod -- [inbox] [map] [game]
// inbox defaults to the app's (LocalApplicationData/BellaRo/SevenDays); map and game name the
// loaded world (the save's parent folder and the save folder), Navezgane and MyGame by default.
// It keeps ready.txt fresh, answers request.txt and loot-request.txt as if the game had applied
// them, and publishes loot-state.txt. Flags and effect files are only read by the game, and
// next-loot waits for a container to be opened, so it leaves those alone.
using System.Text;

string inbox = args.Length > 0 ? args[0] : Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaRo", "SevenDays");
string map = args.Length > 1 ? args[1] : "Navezgane", game = args.Length > 2 ? args[2] : "MyGame";
string At(string name) => Path.Combine(inbox, name);
static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

Directory.CreateDirectory(inbox);
// The world loads with the game's own loot setting and no override.
File.WriteAllText(At("loot-state.txt"), Encode(map) + "\t" + Encode(game) + "\t100\t0");
Console.WriteLine("Playing the mod in " + inbox + " for " + map + "/" + game + ". Ctrl+C stops.");
Console.CancelKeyPress += (_, _) => File.Delete(At("loot-state.txt"));
while (true)
{
    // The version and a tab: the app reads the capabilities of 1.0.17 from it.
    File.WriteAllText(At("ready.txt"), "1.0.17\tstand-in");
    if (File.Exists(At("request.txt")))
    {
        // name, quantity, quality -> Added, name, quantity, quality
        string[] item = File.ReadAllText(At("request.txt")).Split('\t');
        File.Delete(At("request.txt"));
        File.WriteAllText(At("result.txt"), "Added\t" + string.Join("\t", item));
    }
    if (File.Exists(At("loot-request.txt")))
    {
        // map, game (Base64), set|off, percent -> Applied, percent, 1|0
        string[] loot = File.ReadAllText(At("loot-request.txt")).Split('\t');
        File.Delete(At("loot-request.txt"));
        bool on = loot[2] == "set", loaded = Decode(loot[0]) == map && Decode(loot[1]) == game;
        string percent = on ? loot[3] : "100", active = on ? "1" : "0";
        // The state is published before the answer, so the app reads the new state once Send returns.
        if (loaded) File.WriteAllText(At("loot-state.txt"), Encode(map) + "\t" + Encode(game) + "\t" + percent + "\t" + active);
        File.WriteAllText(At("loot-result.txt"), loaded ? "Applied\t" + percent + "\t" + active : "Error\tThat world is not loaded.");
    }
    Thread.Sleep(500);
}
