/*
 * Finds game save files, reads them through an external Node.js codec, and edits one resource
 * amount: the ticket pool, or one inventory slot of one player. Read hashes the file bytes and
 * parses them through Job. For picks the slot or pool an edit would touch and checks whether it
 * still matches the recorded marks. Set re-reads the save, requires its hash to equal the World's
 * Revision, edits or restores the backup, verifies the re-parsed result, and writes a JSON receipt
 * before and after replacing the save. ReadState then uses hashes to decide which side of that
 * receipt describes the file on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace BellaRo;

internal static class SatisfactorySaves
{
    internal const string Tickets = "AWESOME tickets";
    internal const string Shards = "Power Shards";
    internal const string Concrete = "Concrete";
    private const string ShardId = "/Game/FactoryGame/Resource/Environment/Crystal/Desc_CrystalShard.Desc_CrystalShard_C";
    private const string ConcreteId = "/Game/FactoryGame/Resource/Parts/Cement/Desc_Cement.Desc_Cement_C";
    /// <summary>
    /// Set rejects any field not in this list, so these three strings are also the only keys For
    /// and Item can meet from Set.
    /// </summary>
    internal static readonly string[] Fields = [Tickets, Shards, Concrete];
    /// <summary>
    /// Case-insensitive binding lets the slot objects the codec emits map onto Slot whatever the
    /// casing of their keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Scans only one directory level below root, skipping reparse points, folders whose name
    /// contains "backup", and "blueprints". Results are ordered newest write first. A missing root
    /// yields an empty array.
    /// </summary>
    internal static string[] Find(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FactoryGame", "Saved", "SaveGames");
        if (!Directory.Exists(root)) return [];
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = System.IO.FileAttributes.ReparsePoint };
        return Directory.EnumerateDirectories(root, "*", options)
            .Where(static p => !Path.GetFileName(p).Contains("backup", StringComparison.OrdinalIgnoreCase) &&
                !Path.GetFileName(p).Equals("blueprints", StringComparison.OrdinalIgnoreCase))
            .SelectMany(p =>
                Directory.EnumerateFiles(p, "*.sav", options))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();
    }

    /// <summary>
    /// The ticket pool is shared, so the player is normalised to "" for Tickets, matching how Set
    /// stores ticket marks. SingleOrDefault throws if two marks share a field and player.
    /// </summary>
    internal static Target? For(World world, string field, string player)
    {
        if (field == Tickets) player = "";
        var mark = world.State?.Marks.SingleOrDefault(m => m.Field == field && m.Player == player);
        if (field == Tickets)
        {
            if (world.Save.Tickets is not { } t) return null;
            // A ticket target has no slot, so Index is -1 and Maximum is int.MaxValue. It
            // conflicts when it is marked but the pool no longer equals the applied value.
            return new Target(t, int.MaxValue, "", -1, mark is not null, mark is not null && mark.Applied != t);
        }
        string id = Item(field);
        var pioneer = world.Save.Players.SingleOrDefault(p => p.Id == player);
        if (pioneer is null) return null;
        // Without a mark, the slot chosen is first one already holding the item, else an empty
        // one, and never one with HasState. With a mark, it is the exact slot index recorded
        // earlier.
        var slot = mark is null
            ? pioneer.Slots.FirstOrDefault(s => s.Item == id && !s.HasState) ?? pioneer.Slots.FirstOrDefault(s => s.Item == "" && !s.HasState)
            : pioneer.Slots.SingleOrDefault(s => s.Index == mark.Index);
        if (slot is null) return null;
        // A zero capacity falls back to 100 for shards and 500 for concrete, so an empty Concrete
        // slot with capacity 0 allows up to 500.
        int max = slot.Capacity > 0 ? slot.Capacity : field == Shards ? 100 : 500;
        // Current is 0 when the slot holds a different item. Example: a mark applied 200 concrete,
        // then the player used 50. The quantity 150 differs from Applied, so Conflict is true.
        return new Target(slot.Item == id ? slot.Quantity : 0, max, slot.Item, slot.Index, mark is not null,
            slot.HasState || (mark is not null && (slot.Item != mark.NewItem || slot.Quantity != mark.Applied)));
    }

    /// <summary>
    /// Tickets has no item id and throws here, which is why For and Set handle Tickets before
    /// calling this.
    /// </summary>
    private static string Item(string key) => key switch { Shards => ShardId, Concrete => ConcreteId, _ => throw new ArgumentException("Unknown resource.") };

    /// <summary>
    /// The hash is taken from the same bytes that are parsed, so Revision identifies exactly the
    /// content shown. Only save format 60 is accepted.
    /// </summary>
    internal static World Read(string path)
    {
        path = Check(path);
        using var run = new Job();
        var data = Bytes(path);
        string hash = Hash(data);
        var save = run.Run(data, null);
        if (save.Version != 60) throw new InvalidDataException($"Editing requires save format 60. This world uses format {save.Version}.");
        return new(path, hash, save, ReadState(path, hash));
    }

    /// <summary>
    /// A null amount switches the override off and returns the slot or pool to its pre-edit
    /// contents. Any non-null amount sets a new value.
    /// </summary>
    internal static World Set(World world, string field, string player, int? amount)
    {
        if (!Fields.Contains(field)) throw new ArgumentException("Unknown Satisfactory resource.");
        if (field == Tickets) player = "";
        string path = Check(world.Path);
        EnsureOffline();
        string loc = Folder(path); Directory.CreateDirectory(loc);
        // Both the backup folder and its parent must be real directories, not reparse points.
        if (Linked(loc) || Linked(Path.GetDirectoryName(loc)!)) throw new IOException("Select the original save directory.");
        using var __ = VrisingPreset.Lock(Path.Combine(loc, "session"));
        // These run under the session lock taken above and before the save bytes are read and
        // hashed below.
        VrisingPreset.RecoverPending(path);
        string rulesPath = Path.Combine(loc, "rules.json"); VrisingPreset.RecoverPending(rulesPath);
        byte[] current = Bytes(path); string hash = Hash(current);
        // This refuses the edit if the file changed since Read produced this World.
        if (hash != world.Revision) throw new IOException("The world changed. Refresh it before applying.");
        var state = ReadState(path, hash);
        var checkedWorld = world with { State = state };
        var target = For(checkedWorld, field, player) ?? throw new IOException("No suitable inventory slot or ticket pool is available.");
        // A conflict blocks setting a new amount but still allows switching off.
        if (target.Conflict && amount is not null) throw new IOException("The game changed this resource or moved the stack. Switch off to keep its current contents.");
        // When amount is null, both comparisons are false, so switching off passes. Tickets accept
        // 0 or more; items accept 1 to Maximum.
        if (amount < (field == Tickets ? 0 : 1) || amount > target.Maximum) throw new ArgumentException($"Enter a whole number from {(field == Tickets ? 0 : 1)} to {target.Maximum}.");
        var marks = (state?.Marks ?? []).ToList();
        var oldMark = marks.SingleOrDefault(m => m.Field == field && m.Player == player);
        if (amount is null && oldMark is null) return checkedWorld;
        // The same amount already applied by an in-sync mark leaves everything untouched.
        if (target.Current == amount && oldMark is not null && target.Conflict == false) return checkedWorld;
        // Switching off a conflicting mark drops only the mark and keeps the game's current
        // contents in the save. OtherEdits becomes true, so later clearing of all marks cannot
        // simply copy the backup back.
        if (target.Conflict && oldMark is not null && amount is null)
        {
            marks.Remove(oldMark);
            if (marks.Count == 0) File.Delete(rulesPath);
            else
            {
                var next = state! with { Marks = [.. marks], OtherEdits = true };
                VrisingPreset.ReplaceIfUnchanged(rulesPath, File.ReadAllBytes(rulesPath), JsonSerializer.SerializeToUtf8Bytes(new Journal(hash, next, hash, next)));
            }
            return checkedWorld with { State = marks.Count == 0 ? null : state! with { Marks = [.. marks], OtherEdits = true } };
        }
        // Switching off writes back the item and quantity the mark saw before its first edit.
        string item = field == Tickets ? "" : amount is null ? oldMark!.OldItem : Item(field);
        int newAmount = amount ?? oldMark!.Old;
        if (oldMark is not null) marks.Remove(oldMark);
        // When a mark is replaced, its first OldItem and Old carry over. Example: a slot held 30
        // concrete, was set to 200, then to 400. The new mark still records Old 30.
        if (amount is not null) marks.Add(new(field, player, target.Index, oldMark?.OldItem ?? target.Item, oldMark?.Old ?? target.Current, item, newAmount));

        // An existing backup name is reused, and a random hex name is created only when there is
        // no state. The next check rejects any name that includes directory parts.
        string backup = state?.Backup ?? $"{Guid.NewGuid():N}.bak";
        if (Path.GetFileName(backup) != backup) throw new InvalidDataException("Invalid save backup reference.");
        string backupPath = Path.Combine(loc, backup);
        // The backup is written only on the first managed edit, so it keeps the pre-edit file.
        if (state is null) VrisingPreset.WriteNew(backupPath, current);
        string baseline = state?.BaselineHash ?? hash;
        // Fast restore is allowed only while no edit outside the marks has been recorded.
        bool fastRestore = state?.OtherEdits != true;
        var run = new Job();
        try
        {
            byte[] edited;
            SatisfactorySaves.Parsed parsed;
            // When the last mark is removed and fast restore is allowed, the whole backup becomes
            // the new save, after its hash matches the recorded baseline.
            if (fastRestore && marks.Count == 0)
            {
                edited = Bytes(backupPath);
                if (Hash(edited) != baseline) throw new IOException("The original save backup failed verification.");
                parsed = run.Run(edited, null);
            }
            else
            {
                // Otherwise the operation is serialised into action.json and applied by the codec
                // to the current bytes.
                object op = field == Tickets
                    ? new { Action = "sinkTickets", Tickets = newAmount }
                    : new { Action = "slot", Player = player, Index = target.Index, Item = item, Quantity = newAmount };
                parsed = run.Run(current, op);
                edited = Bytes(run.Output);
            }

            // The output is re-parsed by the codec, so these checks compare against what the
            // written file actually contains.
            if (field == Tickets && parsed.Tickets != newAmount) throw new InvalidDataException("Ticket verification failed.");
            if (field != Tickets)
            {
                var verified = parsed.Players.Single(p => p.Id == player).Slots.Single(s => s.Index == target.Index);
                if (verified.Item != item || verified.Quantity != newAmount) throw new InvalidDataException("Inventory verification failed.");
            }
            string afterHash = Hash(edited);
            // No remaining marks means no state. OtherEdits carries forward as !fastRestore, so
            // once set it stays set.
            var after = marks.Count == 0 ? null : new Managed(backup, baseline, !fastRestore, [.. marks]);
            // The receipt first records both the old hash and state and the expected new ones. If
            // the process stops after the save is replaced, ReadState can still match either hash.
            byte[] receipt = JsonSerializer.SerializeToUtf8Bytes(new Journal(hash, state, afterHash, after));
            EnsureOffline();
            // Processes are checked again just before the save is replaced.
            if (File.Exists(rulesPath)) VrisingPreset.ReplaceIfUnchanged(rulesPath, File.ReadAllBytes(rulesPath), receipt); else VrisingPreset.WriteNew(rulesPath, receipt);
            VrisingPreset.ReplaceIfUnchanged(path, current, edited);
            // After the save is written, the receipt either collapses to after/after or is deleted
            // when nothing remains managed.
            if (after is null) File.Delete(rulesPath);
            else VrisingPreset.ReplaceIfUnchanged(rulesPath, receipt, JsonSerializer.SerializeToUtf8Bytes(new Journal(afterHash, after, afterHash, after)));
            return new World(path, afterHash, parsed, after);
        }
        finally { run.Dispose(); }
    }

    /// <summary>
    /// Looks for rules.json, falling back to its .bellaro.pending sibling, and returns null when
    /// neither exists. Receipts over 512 KiB are rejected.
    /// </summary>
    private static Managed? ReadState(string path, string current)
    {
        string dir = Folder(path);
        if (!Directory.Exists(dir)) return null;
        if (Linked(dir) || Linked(Path.GetDirectoryName(dir)!)) throw new IOException("Linked backup directories are unsupported.");
        string file = Path.Combine(dir, "rules.json");
        if (!File.Exists(file)) file += ".bellaro.pending";
        if (!File.Exists(file)) return null;
        if (new FileInfo(file).Length > 512 * 1024 || Linked(file)) throw new InvalidDataException("Invalid override receipt.");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(file)) ?? throw new InvalidDataException("Invalid override receipt.");
        // The state whose hash equals the file on disk is returned.
        if (journal.AfterHash == current) return journal.After;
        if (journal.BeforeHash == current) return journal.Before;
        // A collapsed receipt whose hash no longer matches means the save changed outside this
        // code. Its marks are kept, but OtherEdits is forced so fast restore is not used.
        if (journal.BeforeHash == journal.AfterHash && journal.After is not null) return journal.After with { OtherEdits = true };
        throw new IOException("This world changed during a previous edit. Its save and backup were preserved.");
    }

    /// <summary>
    /// Tests the reparse-point attribute of a file or directory.
    /// </summary>
    private static bool Linked(string p) => (File.GetAttributes(p) & System.IO.FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// For example, SaveGames\123\World.sav maps to SaveGames\123\BellaRo Backups\World.
    /// </summary>
    private static string Folder(string p) => Path.Combine(Path.GetDirectoryName(p)!, "BellaRo Backups", Path.GetFileNameWithoutExtension(p));
    /// <summary>
    /// Normalises to a full path and requires a .sav extension. An existing file must not be a
    /// reparse point, while a missing path still passes here.
    /// </summary>
    private static string Check(string path)
    {
        path = Path.GetFullPath(path);
        if (!path.EndsWith(".sav", StringComparison.OrdinalIgnoreCase) || File.Exists(path) && Linked(path)) throw new InvalidDataException("Select an original Satisfactory .sav file.");
        return path;
    }
    /// <summary>
    /// Falls back to the .bellaro.pending sibling when the file itself is missing. Sharing flags
    /// let others read, write or delete it while it is open. Sizes must be between 1 byte and 160
    /// MiB.
    /// </summary>
    private static byte[] Bytes(string path)
    {
        if (!File.Exists(path)) path += ".bellaro.pending";
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (file.Length <= 0 || file.Length > 160L * 1024 * 1024 || Linked(path)) throw new InvalidDataException("Unsupported save file size or location.");
        var data = new byte[checked((int)file.Length)];
        file.ReadExactly(data);
        return data;
    }

    internal sealed record Slot(int Index, string Item, int Quantity, int Capacity, bool HasState);
    internal sealed record Pioneer(string Id, string Name, Slot[] Slots);
    internal sealed record Parsed(int Version, string Name, int? Tickets, Pioneer[] Players);
    /// <summary>
    /// OldItem and Old hold the contents before the first edit. NewItem and Applied hold the
    /// contents last written.
    /// </summary>
    internal sealed record Mark(string Field, string Player, int Index, string OldItem, int Old, string NewItem, int Applied);
    internal sealed record Managed(string Backup, string BaselineHash, bool OtherEdits, Mark[] Marks);
    /// <summary>
    /// This is the receipt format that Set writes and ReadState reads back.
    /// </summary>
    private sealed record Journal(string BeforeHash, Managed? Before, string AfterHash, Managed? After);
    internal sealed record World(string Path, string Revision, Parsed Save, Managed? State);
    internal sealed record Target(int Current, int Maximum, string Item, int Index, bool Managed, bool Conflict);
    /// <summary>
    /// Uppercase hex SHA-256, compared as plain strings throughout.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// Throws if any process with one of these names is running. Each process handle is disposed
    /// before the check.
    /// </summary>
    private static void EnsureOffline()
    {
        string[] names = ["FactoryGame", "FactoryGameSteam", "FactoryGameEGS", "FactoryGame-Win64-Shipping", "FactoryGameSteam-Win64-Shipping", "FactoryGameEGS-Win64-Shipping", "FactoryServer", "FactoryServer-Win64-Shipping"];
        foreach (string name in names) { var p = Process.GetProcessesByName(name); foreach (var o in p) o.Dispose(); if (p.Length > 0) throw new IOException("Close Satisfactory and its local server before editing the world."); }
    }

    /// <summary>
    /// Each instance owns a fresh temporary directory where the codec is unpacked. Dispose deletes
    /// it recursively.
    /// </summary>
    private sealed class Job : IDisposable
    {
        private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory("BellaRo-Satisfactory-");
        /// <summary>
        /// The script requires Node major version 18 or later and loads input.sav. A non-null
        /// action is exported to result.sav and reloaded, so view.json reflects the written file.
        /// Errors go to stderr with exit code 1.
        /// </summary>
        private const string Driver =
            "try {\n" +
            "  if(Number(process.versions.node.split('.')[0])<18) throw Error('Node.js 18 or later is required.');\n" +
            "  const fs=require('fs'), path=require('path'), core=require('./core.cjs');\n" +
            "  const action=JSON.parse(fs.readFileSync('action.json','utf8'));\n" +
            "  let view=core.load(path.resolve('input.sav'));\n" +
            "  if(action){\n" +
            "    core.exportSave(path.resolve('result.sav'),[action]);\n" +
            "    view=core.load(path.resolve('result.sav'));\n" +
            "  }\n" +
            "  fs.writeFileSync('view.json',JSON.stringify({Version:view.header.saveVersion,Name:view.header.sessionName,\n" +
            "    Tickets:view.sink?.unprinted??null,Players:view.players.map(p=>({Id:p.id,Name:p.name,Slots:p.slots}))}));\n" +
            "} catch(e){process.stderr.write(e.message);process.exitCode=1}";
        internal string Output => Path.Combine(dir.FullName, "result.sav");
        internal Parsed Run(byte[] input, object? op)
        {
            string node = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
            if (!File.Exists(node)) throw new IOException("The Satisfactory save editor requires a local Node.js 18 or later installation.");
            using (Stream s = typeof(SatisfactorySaves).Assembly.GetManifestResourceStream("BellaRo.SatisfactoryCodec") ?? throw new IOException("The Satisfactory save codec is missing."))
            using (var zip = new ZipArchive(s)) zip.ExtractToDirectory(dir.FullName);
            File.WriteAllBytes(Path.Combine(dir.FullName, "input.sav"), input);
            // A null operation serialises as "null", which the script treats as read-only.
            File.WriteAllText(Path.Combine(dir.FullName, "action.json"), JsonSerializer.Serialize(op));
            var psi = new ProcessStartInfo(node) { WorkingDirectory = dir.FullName, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Removing these variables keeps inherited Node flags and module paths from affecting
            // the script, which runs through -e.
            psi.Environment.Remove("NODE_OPTIONS"); psi.Environment.Remove("NODE_PATH"); psi.ArgumentList.Add("-e"); psi.ArgumentList.Add(Driver);
            using var proc = Process.Start(psi) ?? throw new IOException("Could not start the Satisfactory save codec.");
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child process.
            var outTask = proc.StandardOutput.ReadToEndAsync(); var errTask = proc.StandardError.ReadToEndAsync();
            // After 180 seconds the whole process tree is killed.
            if (!proc.WaitForExit(180_000)) { proc.Kill(true); proc.WaitForExit(); throw new IOException("Save verification timed out. The original world was preserved."); }
            Task.WaitAll(outTask, errTask);
            // The codec's stderr text is shown only when it is between 1 and 1499 characters long.
            if (proc.ExitCode != 0) { string e = errTask.Result.Trim(); throw new IOException(e is { Length: > 0 and < 1500 } ? e : "The save codec rejected this world."); }
            return JsonSerializer.Deserialize<Parsed>(File.ReadAllText(Path.Combine(dir.FullName, "view.json")), Json) ?? throw new InvalidDataException("Save verification returned no world.");
        }
        public void Dispose() { if (dir.Exists) dir.Delete(true); }
    }
}
