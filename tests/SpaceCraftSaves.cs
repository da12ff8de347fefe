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
        Corp(Corporation, credits, [], []),
        // one leading byte, then the stack count plus one
        Record(Inventory, "cc796d98eafe", Character, [1, 1]),
    ];

    /// <summary>
    /// A corporation record: no name, level 0, one member, no reputation or debt, the owned ships and
    /// bases, no unlocks or license points, the credits in hundredths, then any later fields raw.
    /// </summary>
    internal static byte[] Corp(byte[] id, long credits, byte[][] ships, byte[][] bases, params byte[][] more) =>
        Record(id, "d4ea060c7243", Character, [[1, 0, 1, 0, 0], List(ships), List(bases), [1, 0], BitConverter.GetBytes(credits), .. more]);

    internal static byte[] Str(string s) => [.. SaveModel.IntBytes(Encoding.UTF8.GetByteCount(s) + 1), .. Encoding.UTF8.GetBytes(s)];

    /// <summary>A list: its count plus one, then the items.</summary>
    internal static byte[] List(params byte[][] items) => [.. SaveModel.IntBytes(items.Length + 1), .. items.SelectMany(x => x)];

    internal static byte[] Key(string guid) => SaveModel.GuidBytes(guid);

    internal static string Permit(string guid) => Convert.ToBase64String(Key(guid));

    /// <summary>An inventory stack of kind 1: present, kind, item key, count.</summary>
    internal static byte[] Stack(string guid, int count) => [1, 1, .. Key(guid), .. SaveModel.IntBytes(count)];

    internal static byte[] InventoryRecord(params byte[][] stacks) => Record(Inventory, "cc796d98eafe", Character, [1], List(stacks));

    /// <summary>The shipped item catalog, keyed as the library keys it.</summary>
    internal static readonly List<Item> Items = LoadItems();

    static List<Item> LoadItems()
    {
        using var s = new StreamReader(typeof(SaveModel).Assembly.GetManifestResourceStream("SpaceCraft.Catalog.items.json")!);
        var items = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<Item>>(s.ReadToEnd());
        foreach (var i in items) i.Key = SaveModel.GuidBytes(i.Guid);
        return items;
    }

    internal static readonly byte[] SystemId = Id(90), PlanetId = Id(91), SectorId = Id(92);

    /// <summary>
    /// One sector, its system "Sol" and the system's one planet with an Iron resource row and the
    /// given number of POIs, and the planet's resource manager with nothing generated. The given bases
    /// stand in the system's buildings and the planet's ground buildings.
    /// </summary>
    internal static byte[][] World(int pois, params byte[][] bases) =>
    [
        Record(SectorId, "d2bfc67fae62", SystemId, Key("Sector1")),
        // inf (name present), sector, planets, buildings, nears
        Record(SystemId, "c2bd26e85825", SectorId, [2], Str("Sol"), SectorId, List(PlanetId), List(bases), [1]),
        // inf (name and resources present; the row names a resource), data (pois present), space
        // bases, ground buildings, empty ships
        Record(PlanetId, "3bd9517b9557", SystemId, [4], Str("Terra"), List([2, .. Str("Iron")]), [2], List(Enumerable.Range(900, pois).Select(Id).ToArray()), [1], List(bases), [1]),
        // planet, no generated resources, empty summary
        Record(Id(93), "999beea95893", PlanetId, PlanetId, [0], [1]),
    ];

    /// <summary>
    /// A base of the personal corporation with ids n (root), n+1 (space routes) and n+2 (shared data):
    /// rotation, no drone system, the route and shared-data references, the buildings, no connectors,
    /// the planet and the name. The member list thus starts 21 bytes in, where FindWarehouse reads it.
    /// </summary>
    internal static byte[][] Base(int n, string name, byte[] planet, byte[] shared, params byte[][] buildings) =>
    [
        Record(Id(n), "b4f39035b9d2", Corporation, [0, 0, 0, 0], [0], Id(n + 1), Id(n + 2), List(buildings), [1], planet, Str(name)),
        Record(Id(n + 1), "857b76292a35", Id(n), [1], [1]),
        Record(Id(n + 2), "5d0a7ad00001", Id(n), shared),
    ];

    /// <summary>A cistern building owned by a base (stock, or FTL for FToiL): its item key, custom data with no label, its tank.</summary>
    internal static byte[] Cistern(byte[] id, byte[] owner, string liquid, int amount, bool ftl = false) =>
        Record(id, ftl ? "50b942e13e40" : "14caa3a90285", owner, Key(ftl ? "BFTLCistern" : "BCistern"), [1], [1, .. Key(liquid), .. SaveModel.IntBytes(ftl ? 2000 : 4000), .. SaveModel.IntBytes(amount)]);

    /// <summary>A stock warehouse building owned by a base, and its solid storage (owned by the building) with the stacks.</summary>
    internal static byte[][] Warehouse(byte[] id, byte[] storage, byte[] owner, params byte[][] stacks) =>
    [
        Record(id, "f56170ded468", owner, Convert.FromHexString("0a244b28a6549a07")),
        Record(storage, "67c907234255", id, [3], Str("SolidStorage"), List(stacks)),
    ];

    internal static byte[] Solo(int nxt, long credits, byte solo = 0, Dictionary<string, byte[]>? progress = null) =>
        Container(SoloRecords(nxt, credits, solo, progress));
}
