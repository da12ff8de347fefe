/*
 * Exchanges loot settings with a game mod through small tab-separated files in the
 * SevenDaysInventory inbox folder. Read parses the state the mod publishes, and Matches checks it
 * against a saved world's folders. Send requires a matching live state, writes one request file,
 * then polls for the mod's result file and turns it into a new state or an exception. Only one
 * request can be pending, because Send refuses to run while loot-request.txt exists.
 */
namespace BellaRo;

using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Formats.Nrbf;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

internal static class SevenDaysLaunch
{
	internal static bool UsesLocalMod(uint steamId, string installedFolder) => steamId == 251570u && installedFolder is not null;
}

internal sealed record LiveLootState(string Map, string Game, int Percent, bool Active)
{
	/// <summary>
	/// The world's save file lies in a folder named after the game, inside a folder named after the
	/// map, so a file under MapA/Game1 matches Map "MapA" and Game "Game1", with case ignored.
	/// </summary>
	internal bool Matches(LootWorld world)
	{
		DirectoryInfo group = new(Path.GetDirectoryName(world.FilePath)!);

		return string.Equals(this.Map, group.Parent?.Name, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(this.Game, group.Name, StringComparison.OrdinalIgnoreCase);
	}
}

internal static partial class SevenDaysLiveLoot
{
	static string PathFor(string name) => Path.Combine(SevenDaysInventory.Inbox, name);

	static string Encode(string value)
	{
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
	}

	/// <summary>
	/// The live loot state the mod publishes in loot-state.txt while a world is loaded, or null when
	/// there is none. It is polled on every timer tick, so it reads one small file and never throws.
	/// </summary>
	internal static LiveLootState? Read()
	{
		string path = PathFor("loot-state.txt");
		try
		{
			if (!File.Exists(path))
			{
				return null;
			}

			// The same form as loot-request.txt: Base64 map and game names, then the percent and
			// 0|1 for whether the override is active, tab-separated.
			string[] parts = File.ReadAllText(path).Trim().Split('\t');
			// Any other field count, a non-integer percent or a flag other than 0 or 1 yields
			// null, and bad Base64 throws a FormatException that the catch below turns into null.
			return parts.Length == 4 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent) && parts[3] is "0" or "1"
				? new(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])), Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])), percent, parts[3] == "1")
				: null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
		{
			return null;
		}
	}

	internal static LiveLootState Send(LootWorld world, int? percent)
	{
		LiveLootState? state = Read();
		if (state is null || !state.Matches(world))
		{
			throw new InvalidOperationException("Load this saved world through Play with local mods, then retry.");
		}

		// A null percent skips this check and asks the mod to turn the override off.
		if (percent is not null && !LootAbundance.Supported.Contains(percent.Value))
		{
			throw new ArgumentOutOfRangeException(nameof(percent));
		}

		string request = PathFor("loot-request.txt");
		string result = PathFor("loot-result.txt");
		if (File.Exists(request))
		{
			throw new IOException("Wait for the previous loot request to finish.");
		}

		// A stale result is removed so the polling below reads only the answer to this request.
		if (File.Exists(result))
		{
			File.Delete(result);
		}

		DirectoryInfo group = new(Path.GetDirectoryName(world.FilePath)!);
		// For example, percent 150 produces "map\tgame\tset\t150", and null produces
		// "map\tgame\toff\t0".
		string command = Encode(group.Parent!.Name) + "\t" + Encode(group.Name) + "\t" + (percent is null ? "off" : "set") + "\t" + (percent?.ToString(CultureInfo.InvariantCulture) ?? "0");
		// The request is written under a unique temporary name and then moved into place, so the
		// mod never reads a half-written request.
		string temporary = request + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temporary, command);
			File.Move(temporary, request);
		}
		finally
		{
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}

		// The result is checked every 80 ms for up to 6 seconds, which is roughly 75 checks.
		DateTime deadline = DateTime.UtcNow.AddSeconds(6);
		while (DateTime.UtcNow < deadline)
		{
			if (!File.Exists(result))
			{
				Thread.Sleep(80);
				continue;
			}

			string[] parts = File.ReadAllText(result).Trim().Split('\t');
			File.Delete(result);
			if (parts.Length >= 2 && parts[0] == "Error")
			{
				throw new InvalidOperationException(parts[1]);
			}

			if (parts.Length != 3 || parts[0] != "Applied" || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int appliedPercent) || parts[2] is not ("0" or "1"))
			{
				throw new InvalidDataException("The game returned an invalid loot response.");
			}

			// The state is built from the percent and flag the game reports as applied, not from
			// the requested values.
			return new(group.Parent.Name, group.Name, appliedPercent, parts[2] == "1");
		}

		throw new TimeoutException("The game did not respond. Keep the local world open, then retry.");
	}
}
