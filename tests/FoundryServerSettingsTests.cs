/*
 * Checks edits to the key=value lines of a dedicated server's App.cfg. A value is replaced in
 * place, keeping its spacing and trailing comment, and a missing key is added as a new first line.
 * Clearing both settings returns the original bytes and leaves no other file in the folder.
 */
namespace BellaRo.Tests;

public class FoundryServerSettingsTests : TempFolder
{
    [Fact]
    public void ServerSettings_SetAndRestore()
    {
        File.WriteAllText(Path.Combine(folder, "FoundryDedicatedServer.exe"), "");
        var path = Path.Combine(folder, "App.cfg");
        File.WriteAllText(path, "server_name=\"My factory\"\r\n  mapseed = 42 # first world\r\n");
        var original = File.ReadAllBytes(path);
        // Options[0] maps to mapseed and Options[2] to pause_server_when_empty, as the Fields keys
        // checked below show.
        var (seed, pause) = (FoundryServerSettings.Options[0], FoundryServerSettings.Options[2]);

        // An existing value is replaced in place; a missing one is added as a first line.
        var server = FoundryServerSettings.Set(FoundryServerSettings.Read(path), seed, "123456");
        server = FoundryServerSettings.Set(server, pause, "false");
        // The seed line keeps its leading spaces, the spaces around = and the # comment. Only 42
        // becomes 123456.
        Assert.Equal("pause_server_when_empty=false\r\nserver_name=\"My factory\"\r\n  mapseed = 123456 # first world\r\n", File.ReadAllText(path));
        Assert.Equal(new FoundryServerSettings.Field("123456", true, false), server.Fields["mapseed"]);
        Assert.Equal(new FoundryServerSettings.Field("false", true, false), server.Fields["pause_server_when_empty"]);

        // Null removes the added pause line and puts 42 back, so the file equals the original.
        server = FoundryServerSettings.Set(server, seed, null);
        server = FoundryServerSettings.Set(server, pause, null);
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Equal(new FoundryServerSettings.Field("42", false, false), server.Fields["mapseed"]);
        // Two files remain, the server exe and App.cfg, so no backup is written beside them.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }
}
