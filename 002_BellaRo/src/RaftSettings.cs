/*
 * Finds, reads and edits the game-mode value inside a host-world save stored in the .NET binary
 * serialization format (NRBF), and keeps a JSON sidecar in the world folder so the earlier mode
 * can be put back. Read checks the folder layout with Check, loads the bytes under a size cap,
 * decodes them into a Document and compares that with the sidecar Receipt through Inspect. Set
 * repeats those steps under a lock on the sidecar and refuses if the world on disk no longer
 * equals the caller's World. It then patches the four mode bytes in place, re-decodes to verify,
 * and writes the sidecar before the world file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Formats.Nrbf;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;


namespace BellaRo;

internal static partial class RaftSettings
{
	/// <summary>
	/// Version is the hex SHA-256 of the whole save, so the record equality in Set notices any byte
	/// change, not only a mode change.
	/// </summary>
	internal sealed record World(string File, Guid Id, string Version, int Mode, bool On, bool Conflict);
	internal sealed record Choice(int Value, string Label);

	/// <summary>
	/// 64L &lt;&lt; 20 is 64 MiB, the largest world file accepted.
	/// </summary>
	const long MaxSize = 64L << 20;

	static ReadOnlySpan<byte> ModeDefinition => "\b"u8 + "GameMode\u0001\0\0\0\a"u8 + "value__\0\b"u8;
	/// <summary>
	/// Only these values may be chosen when turning the setting on; Describe names 1 and any other
	/// unlisted value itself.
	/// </summary>
	internal static readonly Choice[] Choices = [new(3, "Easy"), new(0, "Normal"), new(5, "Peaceful")];

	internal static string[] Find(string? users = null)
	{
		// IO and permission errors yield no folders, so one unreadable folder skips that branch
		// instead of ending the scan.
		IEnumerable<string> Dirs(string parent, string pattern)
		{
			try { return Directory.GetDirectories(parent, pattern); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
		}
		// Hostable worlds are the save folders Raft itself enumerates — the
		// direct children of AppData\LocalLow\Redbeet Interactive\Raft\User.
		users ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			"AppData", "LocalLow", "Redbeet Interactive", "Raft", "User");
		var paths = new List<string>();
		foreach (var world in Dirs(users, "User_*").SelectMany(p => Dirs(Path.Combine(p, "World"), "*")))
		{
			// A world with zero or several -Latest folders is skipped, matching the exactly-one
			// rule in Check.
			var latest = Dirs(world, "*-Latest").ToArray();
			if (latest.Length != 1) continue;
			// The save is named after its world folder, e.g. world folder "Isle" gives "Isle.rgd"
			// inside the -Latest folder.
			var file = Path.Combine(latest[0], Path.GetFileName(world) + ".rgd");
			// A .pending sibling counts: a torn inspectable swap leaves
			// the rgd seconds away and must not be needed to find it.
			if (File.Exists(file) || File.Exists(file + ".bellaro.pending")) paths.Add(file);
		}
		return [.. paths.Order(StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// Walks up from the file through the -Latest, world, World, User_*, User and game folders,
	/// throws on any mismatch, and returns the world folder.
	/// </summary>
	static DirectoryInfo Check(string path)
	{
		if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Choose the latest host-world .rgd file.");
		var file = new FileInfo(path);
		var latest = file.Directory;
		var world = latest?.Parent;
		var user = world?.Parent?.Parent;
		if (latest is null || world is null || user is null
			|| !latest.Name.EndsWith("-Latest", StringComparison.OrdinalIgnoreCase)
			|| !file.Name.Equals(world.Name + ".rgd", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(world.Parent?.Name, "World", StringComparison.OrdinalIgnoreCase)
			|| !user.Name.StartsWith("User_", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(user.Parent?.Name, "User", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(user.Parent?.Parent?.Name, "Raft", StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(user.Parent?.Parent?.Parent?.Name, "Redbeet Interactive", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Choose the matching world file in Raft/User/User_…/World/<world>/<timestamp>-Latest.");
		// Every ancestor from the -Latest folder to the root is checked, not just the world
		// folder.
		for (var p = latest; p is not null; p = p.Parent)
			if (p.Exists && (p.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose the world folder directly.");
		if (world.GetDirectories("*-Latest").Length != 1) throw new IOException("The world must have exactly one current -Latest folder.");
		return world;
	}

	/// <summary>
	/// The length is checked on the FileInfo and again on the open stream, since the file can
	/// change between the two; empty files are rejected.
	/// </summary>
	static byte[] Bytes(string file, long max)
	{
		var f = new FileInfo(file);
		if (!f.Exists || f.Length == 0 || f.Length > max || (f.Attributes & FileAttributes.ReparsePoint) != 0)
			throw new InvalidDataException("The selected Raft file cannot be verified.");
		using var stream = File.OpenRead(file);
		if (stream.Length > max) throw new InvalidDataException("This Raft file exceeds the supported size.");
		var b = new byte[checked((int)stream.Length)];
		stream.ReadExactly(b);
		return b;
	}

	/// <summary>
	/// One sidecar per world folder, shared by whatever -Latest folder is current.
	/// </summary>
	static string Sidecar(DirectoryInfo world) => Path.Combine(world.FullName, ".bellaro-raft-difficulty.json");

	// The sibling record probes `.pending` too: a write that outlives its
	// grace becomes inspectable instead of being an unexplainable absence.
	static Receipt? Record(string path, out byte[]? bytes)
	{
		if (!File.Exists(path)) path += ".bellaro.pending";
		bytes = File.Exists(path) ? Bytes(path, 4096) : null;
		if (bytes is null) return null;
		var r = JsonSerializer.Deserialize<Receipt>(bytes);
		// Mode 2 is never a valid stored value, so a receipt naming Creative is rejected; Before
		// may be null.
		static bool Mode(int? value) => value is 0 or 1 or 3 or 5;
		return r is null || r.Id == Guid.Empty || !Mode(r.Original) || !Mode(r.Target) || (r.Before is { } before && !Mode(before))
			? throw new InvalidDataException("The Raft restore record is invalid.")
			: r;
	}

	static World Inspect(string file, Document d, Receipt? r)
	{
		// A receipt from another world, or a mode that is neither the receipt's target nor its
		// pre-write value, means the file was changed elsewhere.
		var conflict = r is not null && (d.Id != r.Id || (d.Mode != r.Target && d.Mode != r.Before));
		// Example: Target 3, Before 0, On true, WasOn false; file mode 3 gives on = true, file
		// mode 0 (world write never happened) gives on = false.
		var on = r is not null && !conflict && (d.Mode == r.Target ? r.On : r.WasOn);
		return new World(file, d.Id, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d.Bytes)), d.Mode, on, conflict);
	}

	internal static World Read(string path)
	{
		var world = Check(path);
		// Falls back to the .pending copy when the save itself is absent.
		var d = Decode(Bytes(File.Exists(path) ? path : path + ".bellaro.pending", MaxSize));
		return Inspect(path, d, Record(Sidecar(world), out _));
	}

	internal static World Set(World selection, bool on, int requestedMode)
	{
		if (on && !Choices.Any(x => x.Value == requestedMode)) throw new ArgumentOutOfRangeException(nameof(requestedMode));
		// The process handles are disposed before throwing so none are left open.
		if (Process.GetProcessesByName("Raft") is { Length: > 0 } raft)
		{
			foreach (var p in raft) p.Dispose();
			throw new IOException("Close Raft before editing the host world.");
		}
		var file = selection.File;
		var sidecar = Sidecar(Check(file));
		// The lock is taken before recovering pending writes, so recovery and the edit below see
		// the same files.
		using var guard = VrisingPreset.Lock(sidecar);
		VrisingPreset.RecoverPending(file);
		VrisingPreset.RecoverPending(sidecar);
		var d = Decode(Bytes(file, MaxSize));
		var r = Record(sidecar, out var old);
		var current = Inspect(file, d, r);
		if (current != selection) throw new IOException("The host world changed. Refresh before editing.");
		if (current.Conflict) throw new IOException("Another editor changed the world difficulty. Its value was preserved.");
		if (d.Mode == PresetMode.Creative) throw new IOException("Creative worlds use different generation rules. Select a survival world.");
		// Turning off with no receipt means nothing was changed, so the world is returned
		// untouched.
		if (r is null && !on) return current;
		var next = on ? requestedMode : r!.Original;
		var b = (byte[])d.Bytes.Clone();
		BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(d.Offset), next);
		var reconstructed = Decode(b);
		if (reconstructed.Mode != next || reconstructed.Id != d.Id || reconstructed.Offset != d.Offset)
			throw new InvalidDataException("The reconstructed Raft world failed verification.");
		// Original keeps the first mode seen across repeated edits; Before and WasOn record the
		// state just before this write.
		var record = new Receipt(d.Id, r?.Original ?? d.Mode, next, d.Mode, on, current.On);
		var recordBytes = JsonSerializer.SerializeToUtf8Bytes(record);
		// Order matters: the sidecar with Before set lands first, so an interruption before the
		// world write still reads as the earlier, non-conflicting state.
		if (old is null) VrisingPreset.WriteNew(sidecar, recordBytes); else VrisingPreset.ReplaceIfUnchanged(sidecar, old, recordBytes);
		if (next != d.Mode) VrisingPreset.ReplaceIfUnchanged(file, d.Bytes, b);
		// Once the world holds the new mode, Before is cleared; turning off deletes the sidecar
		// after the original mode is back.
		if (on) VrisingPreset.ReplaceIfUnchanged(sidecar, recordBytes, JsonSerializer.SerializeToUtf8Bytes(record with { Before = null }));
		else File.Delete(sidecar);
		// Re-reading gives a World with the new hash for the next Set call.
		return Read(file);
	}

	internal static string Describe(int value) => Choices.FirstOrDefault(x => x.Value == value)?.Label ?? (value == 1 ? "Hard" : "Creative");
	/// <summary>
	/// Matches both the type's full name and its assembly name Assembly-CSharp.
	/// </summary>
	internal static bool IsGameClass(ClassRecord? r, string name) => r?.TypeName.FullName == name && r.TypeName.AssemblyName?.Name == "Assembly-CSharp";

	/// <summary>
	/// Reads a host world: the root must be the game's RGD_Game with one System.Guid member (the
	/// world's Id) and one GameMode; the mode's Int32 is located through ModeDefinition, which must
	/// occur exactly once.
	/// </summary>
	static Document Decode(byte[] bytes)
	{
		SerializationRecord root;
		IReadOnlyDictionary<SerializationRecordId, SerializationRecord> records;
		// Decoder format errors become InvalidDataException so callers see one error type.
		try { root = NrbfDecoder.Decode(new MemoryStream(bytes, false), out records); }
		catch (Exception e) when (e is System.Runtime.Serialization.SerializationException or EndOfStreamException or NotSupportedException or System.Text.DecoderFallbackException)
		{ throw new InvalidDataException("The selected file is not a Raft world.", e); }
		var game = root as ClassRecord;
		// Only class-valued direct members of the root are kept; a different root type gives an
		// empty list and fails below.
		var members = IsGameClass(game, "RGD_Game") ? game!.MemberNames.Select(game.GetRawValue).OfType<ClassRecord>().ToArray() : [];
		var ids = members.Where(r => r.TypeName.FullName == "System.Guid").ToArray();
		// GameMode is searched across all records but must also be a direct member of the root.
		var modes = records.Values.OfType<ClassRecord>().Where(r => IsGameClass(r, "GameMode")).ToArray();
		if (ids.Length != 1 || modes.Length != 1 || !members.Contains(modes[0]))
			throw new InvalidDataException("The selected file is not a Raft host world.");
		var g = ids[0];
		// The Guid is rebuilt from its serialized private fields _a through _k.
		var id = new Guid(g.GetInt32("_a"), g.GetInt16("_b"), g.GetInt16("_c"), g.GetByte("_d"), g.GetByte("_e"), g.GetByte("_f"),
			g.GetByte("_g"), g.GetByte("_h"), g.GetByte("_i"), g.GetByte("_j"), g.GetByte("_k"));
		var mode = modes[0].GetInt32("value__");
		// The definition is followed by the enum's library id, then its value.
		var at = bytes.AsSpan().IndexOf(ModeDefinition);
		// Example: pattern at byte 100 gives offset 100 + ModeDefinition.Length + 4.
		var offset = at + ModeDefinition.Length + 4;
		// A second match after at means the pattern is not unique; the raw Int32 must equal the
		// decoded mode so the patched bytes are the record's own.
		if (id == Guid.Empty || at < 0 || bytes.AsSpan(at + 1).IndexOf(ModeDefinition) >= 0 || offset + 4 > bytes.Length
			|| BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset)) != mode)
			throw new InvalidDataException("The world's game mode cannot be located exactly once.");
		return new Document(bytes, id, mode, offset);
	}

	/// <summary>The GameMode value of Creative worlds, which Set never edits.</summary>
	internal static class PresetMode
	{
		internal const int Creative = 2;
	}

	sealed record Document(byte[] Bytes, Guid Id, int Mode, int Offset);
	/// <summary>
	/// Original is the mode to restore, Target the written mode, Before the mode just before the
	/// latest write, and On/WasOn the setting after and before it.
	/// </summary>
	sealed record Receipt(Guid Id, int Original, int Target, int? Before, bool On, bool WasOn);
}
