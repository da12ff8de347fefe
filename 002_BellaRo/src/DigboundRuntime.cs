using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BellaRo;

static class DigboundRuntime
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "Digbound Runtime");
    static readonly string Lease = Path.Combine(Root, "inventory-lease.txt");
    static readonly string RequestPath = Path.Combine(Root, "request.tsv");
    static readonly string ResultPath = Path.Combine(Root, "result.tsv");
    static Timer? heartbeat;
    /// <summary>
    /// True only while the lease holds a Unix time in seconds that has not yet passed. A missing,
    /// unreadable or past value reads as false.
    /// </summary>
    internal static bool Expanded => File.Exists(Lease) && long.TryParse(File.ReadAllText(Lease), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var until) && until >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static void Install(string? gameFolder)
    {
        if (Process.GetProcessesByName("DigboundGame-Win64-Shipping").Length > 0
            || Process.GetProcessesByName("DigboundGame").Length > 0)
            throw new IOException("Close Digbound before preparing its inventory mod.");
        if (gameFolder == null)
            throw new IOException("Install Digbound first.");
        var win64 = Path.Combine(gameFolder, "DigboundGame", "Binaries", "Win64");
        if (!File.Exists(Path.Combine(win64, "DigboundGame-Win64-Shipping.exe")))
            throw new IOException("The Digbound game executable was not found.");
        using var package = typeof(DigboundRuntime).Assembly.GetManifestResourceStream("BellaRo.DigboundUE4SS")
            ?? throw new IOException("Digbound runtime package is missing.");
        using var archive = new ZipArchive(package, ZipArchiveMode.Read);
        foreach (var runtimeFile in new[] { "dwmapi.dll", "ue4ss/UE4SS.dll", "ue4ss/LICENSE", "ue4ss/UE4SS-settings.ini", "ue4ss/UE4SS_SDK_Backends/UE4SS.json" })
        {
            var source = archive.GetEntry(runtimeFile) ?? throw new InvalidDataException("Digbound runtime package is incomplete.");
            var destination = Path.Combine(win64, runtimeFile.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (File.Exists(destination))
            {
                // Only the two DLLs are compared by hash. Other runtime files that already exist
                // are kept as they are.
                if (runtimeFile is "dwmapi.dll" or "ue4ss/UE4SS.dll")
                {
                    using var expected = source.Open();
                    using var existing = File.OpenRead(destination);
                    if (!SHA256.HashData(expected).SequenceEqual(SHA256.HashData(existing)))
                        throw new IOException("A different game runtime is installed. BellaRo left it untouched.");
                }
                continue;
            }
            source.ExtractToFile(destination);
        }
        var mods = Path.Combine(win64, "ue4ss", "Mods");
        var mod = Path.Combine(mods, "BellaRoDigbound", "Scripts", "main.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(mod)!);
        using (var script = typeof(DigboundRuntime).Assembly.GetManifestResourceStream("BellaRo.DigboundLua")
            ?? throw new IOException("Digbound inventory script is missing."))
        using (var output = File.Create(mod)) script.CopyTo(output);
        var enabled = Path.Combine(mods, "mods.txt");
        var lines = File.Exists(enabled) ? File.ReadAllLines(enabled).ToList() : new List<string>();
        // Drops any earlier entry for this mod or its probe, ignoring case and leading spaces, so
        // exactly one enabled line remains.
        lines.RemoveAll(x => x.TrimStart().StartsWith("BellaRoDigbound :", StringComparison.OrdinalIgnoreCase) || x.TrimStart().StartsWith("BellaRoDigboundProbe :", StringComparison.OrdinalIgnoreCase));
        lines.Add("BellaRoDigbound : 1");
        // Written without a byte order mark, so the first entry starts with plain text.
        File.WriteAllLines(enabled, lines, new System.Text.UTF8Encoding(false));
    }

    internal static void Enable()
    {
        Directory.CreateDirectory(Root);
        Refresh();
        // Repeated calls replace the old timer, so only one heartbeat is ever active.
        heartbeat?.Dispose();
        heartbeat = new Timer(_ => Refresh(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    internal static bool Running => Process.GetProcessesByName("DigboundGame-Win64-Shipping").Length > 0;

    internal static string Run(string action)
        => Run(action, GameDiscovery.Find());

    /// <summary>Runs the action in the Digbound install found among games.</summary>
    internal static string Run(string action, IReadOnlyList<InstalledGame> games)
    {
        if (action is not ("clear" or "collect"))
            throw new ArgumentException("Unknown Digbound action.");
        if (!Running)
            throw new IOException("Load your Digbound save in the game before using this action.");
        var game = games.FirstOrDefault(x => x.AppId == 5130880);
        var mod = game == null ? null : Path.Combine(game.InstallPath, "DigboundGame", "Binaries", "Win64", "ue4ss", "Mods", "BellaRoDigbound", "Scripts", "main.lua");
        if (mod == null || !File.Exists(mod))
            throw new IOException("Prepare Digbound's in-game tools while the game is closed, then relaunch it.");
        if (File.Exists(RequestPath))
            throw new IOException("A Digbound action is already pending.");
        BackupAllSaves();
        Enable();
        // Clears an old result before the new request appears, so the loop only waits on fresh
        // output.
        File.Delete(ResultPath);
        var nonce = Guid.NewGuid().ToString("N");
        var temp = RequestPath + ".new";
        File.WriteAllText(temp, nonce + "\t" + action, System.Text.Encoding.ASCII);
        // The request is written to a temporary file and then moved into place, so the game never
        // reads a half-written request.
        File.Move(temp, RequestPath, true);
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            if (!Running)
                throw new IOException("Digbound closed before this action finished. Your backup is available beside the save.");
            if (File.Exists(ResultPath))
            {
                // Splits into at most three parts, so the message in the third field may contain
                // tabs.
                var text = File.ReadAllText(ResultPath).Split('\t', 3);
                // Results carrying another nonce belong to an earlier request and are ignored.
                if (text.Length == 3 && text[0] == nonce)
                {
                    File.Delete(ResultPath);
                    if (text[1] == "OK") return text[2];
                    throw new IOException(text[2]);
                }
            }
            System.Threading.Thread.Sleep(500);
        }
        throw new TimeoutException("Digbound did not finish the action. Check the game before retrying.");
    }

    static void BackupAllSaves()
    {
        var saves = DigboundSave.Find();
        if (saves.Length == 0) throw new IOException("No Digbound save was found.");
        foreach (var path in saves)
        {
            // Refuse to send a command over a save we already cannot decode.
            DigboundSave.Read(path);
            var bytes = File.ReadAllBytes(path);
            var folder = Path.Combine(Path.GetDirectoryName(path)!, "BellaRoBackups");
            Directory.CreateDirectory(folder);
            // The millisecond timestamp keeps repeated backups from overwriting each other.
            var copy = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture) + ".sav");
            File.WriteAllBytes(copy, bytes);
            // Reads the copy back so a short or failed write stops the action before anything is
            // sent.
            if (!File.ReadAllBytes(copy).SequenceEqual(bytes))
                throw new IOException("Digbound backup verification failed. No action was sent.");
        }
    }

    static void Refresh()
    {
        try
        {
            // The lease is good for 25 seconds and the timer rewrites it every 10. It lapses only
            // after two refreshes in a row fail, or about 25 seconds after the app stops.
            var until = (DateTimeOffset.UtcNow.AddSeconds(25)).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var temp = Lease + ".new";
            File.WriteAllText(temp, until, System.Text.Encoding.ASCII);
            File.Move(temp, Lease, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
