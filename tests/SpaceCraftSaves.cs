using System.Text;

namespace SpaceCraft.Tests;

/// <summary>Builds SpaceCraft saves in the container layout SaveModel reads.</summary>
static class SpaceCraftSaves
{
    /// <summary>Distinct 8-byte object ids ("obj00001"), unlikely to turn up by chance in other bytes.</summary>
    internal static byte[] Id(int n) => Encoding.ASCII.GetBytes($"obj{n:D5}");

    internal static readonly byte[] Character = Id(1), Progress = Id(2), Name = Id(3), Corporation = Id(4), Inventory = Id(5);

    /// <summary>
    /// The progress fields in progress-schema.json order. Every one but softMoney defaults to an empty
    /// list (the single byte 1).
    /// </summary>
    internal static readonly string[] ProgressFields = ["softMoney", "attributes", "knownItems", "knownPlants", "knownResources",
        "knownSectors", "permits", "unlockedCustos", "completedMissions", "completedMissionsFlags", "staticMissions", "systems"];

    /// <summary>
    /// A 36-byte header (id at 0, 6-byte class hash at 10, owner at 16, payload length at 28, no
    /// trailing bytes at 32), then the payload.
    /// </summary>
    internal static byte[] Record(byte[] id, string hash, byte[] owner, params byte[][] payload)
    {
        byte[] body = payload.SelectMany(x => x).ToArray(), header = new byte[36];
        id.CopyTo(header, 0);
        Convert.FromHexString(hash).CopyTo(header, 10);
        owner.CopyTo(header, 16);
        BitConverter.GetBytes(body.Length).CopyTo(header, 28);
        return [.. header, .. body];
    }

    /// <summary>The signature 00 AA 00 FF, the Int32 record count, then the records.</summary>
    internal static byte[] Container(IEnumerable<byte[]> records) =>
        [0, 0xAA, 0, 0xFF, .. BitConverter.GetBytes(records.Count()), .. records.SelectMany(x => x)];

    /// <summary>
    /// A solo character: progress (owner = the character), the account named by the character's id,
    /// its name record (no joined corporation), the personal corporation holding the credits in
    /// hundredths, and the empty inventory. Progress fields can be given raw by name.
    /// </summary>
    internal static List<byte[]> SoloRecords(int nxt, long credits, byte solo = 0, Dictionary<string, byte[]>? progress = null) =>
    [
        Record(Progress, "2bb320862dad", Character, ProgressFields.Select(f => progress?.GetValueOrDefault(f) ?? (f == "softMoney" ? SaveModel.IntBytes(nxt) : [1])).ToArray()),
        // level, nameRef, storage, selfCorpo, solo, pinnedMissions
        Record(Character, "475a1c7f4bd0", Character, [0], Name, Inventory, Corporation, [solo], [1]),
        // corpo: null
        Record(Name, "4a00a980ec61", Character, [0]),
        // customName, maxContractLevel, memberCount, reputation, currentDebt, ownedShips, ownedBases, unlocked, licensePoints, __credits
        Record(Corporation, "d4ea060c7243", Character, [1, 0, 1, 0, 0, 1, 1, 1, 0], BitConverter.GetBytes(credits)),
        // one leading byte, then the stack count plus one
        Record(Inventory, "cc796d98eafe", Character, [1, 1]),
    ];

    internal static byte[] Solo(int nxt, long credits, byte solo = 0, Dictionary<string, byte[]>? progress = null) =>
        Container(SoloRecords(nxt, credits, solo, progress));
}
