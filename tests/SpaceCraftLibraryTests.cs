using static SpaceCraft.Tests.SpaceCraftSaves;

namespace SpaceCraft.Tests;

public class SpaceCraftLibraryTests
{
    static SaveModel Open(byte[] save) => new(save, Items, "");

    static long Value(SaveModel m, string field) => m.Fields.Single(f => f.Name == field).Value;

    /// <summary>An st.Attribute entry: present, name, level, XP.</summary>
    static byte[] Attribute(string name, int level, int xp) => [1, .. Str(name), .. SaveModel.IntBytes(level), .. SaveModel.IntBytes(xp)];

    [Fact]
    public void Inspect_ReadsFieldsResearchStacksAndAccount()
    {
        var records = SoloRecords(7, 250, progress: new()
        {
            ["attributes"] = List(Attribute("Exploration", 2, 210), Attribute("Technology", 0, 0), Attribute("Science", 1, 60), Attribute("Social", 0, 5)),
            ["knownItems"] = [2, .. Key("Iron"), 2],
        });
        records[4] = InventoryRecord(Stack("Water", 12));
        var m = Open(Container(records));
        Assert.Equal((2, 60, 7, 250), (Value(m, "Exploration level"), Value(m, "Science XP"), Value(m, "NXT"), Value(m, "Personal credits")));
        Assert.Equal((2, 12), (m.Research["Iron"], m.Quantities["Water"]));
        Assert.Equal((1, 0), (m.PersonalInfo.Members, m.ContractorRank));
        Assert.Null(m.CorporateInfo);
        Assert.Equal(200, SaveModel.XPAtLevel(2));
    }

    [Fact]
    public void Edit_BuildSyncsPermitsResearchAndRank()
    {
        var m = Open(Solo(7, 250, progress: new() { ["permits"] = List(Key("PermitC")) }));
        // Exploration 2 grants its two level permits, Iron at stage 1 its research permit.
        byte[] raised = m.Build(new() { ["Exploration level"] = 2, ["Exploration XP"] = 200 }, new() { ["Iron"] = 1 }, new() { ["Water"] = 5 }, true);
        var after = Open(m.SyncContractorRank(raised));
        Assert.Equal((2, 200, 2), (Value(after, "Exploration level"), Value(after, "Exploration XP"), after.ContractorRank));
        Assert.Equal((1, 5), (after.Research["Iron"], after.Quantities["Water"]));
        Assert.Equal(new[] { "PermitC", "LvExplo1", "LvExplo2", "ResIron" }.Select(Permit).Order(), after.ReadProgressionPermitKeys().Order());
        // ResEinkorn is not granted (no Grain research), so its plant stays unknown.
        Assert.Equal([1], after.Bytes[after.ProgressRanges["knownPlants"][0]..after.ProgressRanges["knownPlants"][1]]);
        // Back to 1: LvExplo2 goes, and the tree drops PermitC, which requires it.
        var lowered = Open(after.Build(new() { ["Exploration level"] = 1 }, new(), new(), true));
        Assert.Equal(new[] { "LvExplo1", "ResIron" }.Select(Permit).Order(), lowered.ReadProgressionPermitKeys().Order());
    }

    [Fact]
    public void PlannerList_ImportStagesAdditionsForBuild()
    {
        var records = SoloRecords(0, 0);
        records[4] = InventoryRecord(Stack("Water", 3));
        var m = Open(Container(records));
        var incoming = PlannerList.Parse("# CaptainsToolkit Item List v1\r\nWater\t4\tx\r\nIron\t2\tx\r\nWater\t1\tx\n", Items);
        var staged = PlannerList.Merge(m.Quantities, new() { ["Iron"] = 1 }, incoming);
        Assert.Equal(new Dictionary<string, int> { ["Iron"] = 3, ["Water"] = 5 }, staged);
        var after = Open(m.Build(new(), new(), staged));
        Assert.Equal((8, 3), (after.Quantities["Water"], after.Quantities["Iron"]));
        Assert.Throws<Exception>(() => PlannerList.Parse("Water\t1\tx", Items));
        Assert.Throws<Exception>(() => PlannerList.Parse("# CaptainsToolkit Item List v1\nBlueprint\t1\tx", Items));
    }

    [Fact]
    public void Blueprints_AddedOnceThenCounted()
    {
        var catalog = new List<Blueprint> { new() { Id = "BP_Drill", Key = Key("BpDrill") } };
        var m = Open(Solo(0, 0));
        byte[] once = m.AddBlueprints(m.Bytes, catalog, new() { ["BP_Drill"] = 2 });
        var after = Open(m.AddBlueprints(once, catalog, new() { ["BP_Drill"] = 3 }));
        Assert.Equal(5, after.BlueprintQuantities[Permit("BpDrill")]);
    }

    [Fact]
    public void UpdatePermits_GrantedOnce()
    {
        var m = Open(Solo(0, 0, progress: new() { ["permits"] = List(Key("UpdKey1")) }));
        var after = Open(m.GrantUpdatePermits(m.Bytes, ["Update1", "Update1"]));
        Assert.Equal([Permit("UpdKey1"), Permit("UpdKey2")], after.ReadProgressionPermitKeys());
    }

    [Fact]
    public void ResearchTree_CascadeAndSetChanges()
    {
        var catalog = SaveModel.TreeCatalog();
        var records = SoloRecords(0, 0);
        // A joined corporation with no unlocks and no contracts.
        records[2] = Record(Name, "4a00a980ec61", Character, Id(140));
        records.Add(Corp(Id(140), 0, [], [], [1]));
        var m = Open(Container(records));
        var enabled = SaveModel.Cascade(catalog.Single(p => p.Id == "PDock"), true, m.TreeKeys(false), catalog);
        Assert.Equal(new[] { Permit("PermitA"), Permit("PermitB") }.Order(), enabled.Order());
        Assert.Empty(SaveModel.Cascade(catalog.Single(p => p.Id == "PHangar"), false, enabled, catalog));
        // A permit without its prerequisite is refused; with it, both are written.
        Assert.Throws<Exception>(() => m.SetTreeChanges(m.Bytes, new() { ["PDock"] = true }));
        var after = Open(m.SetTreeChanges(m.Bytes, new() { ["PHangar"] = true, ["PDock"] = true }));
        Assert.Equal(enabled.Order(), after.TreeKeys(false).Order());
        Assert.Empty(after.TreeKeys(true));
        // A PCorpo_ permit is written to the joined corporation's unlocks, not the character's permits.
        var corporate = Open(after.SetTreeChanges(after.Bytes, new() { ["PCorpo_Freight"] = true }));
        Assert.Equal(Permit("CorpoFrt"), Assert.Single(corporate.TreeKeys(true)));
        Assert.Equal(enabled.Order(), corporate.TreeKeys(false).Order());
    }

    [Fact]
    public void Missions_PlanRestoreAndReset()
    {
        var m = Open(Solo(10, 1000));
        Assert.Equal(["M1", "M2"], m.MissionPlan(["M2"]).Select(x => x.Id));
        Assert.StartsWith("2 missions (including prerequisites), +150 credits, +60 XP, +6 NXT.", m.MissionPreview(["M2"]));
        var restored = Open(m.RestoreMissions(m.Bytes, ["M2"]));
        // 10.00 credits and a 150 reward give 160.00.
        Assert.Equal((16000, 16, 1, 60, 10), (Value(restored, "Personal credits"), Value(restored, "NXT"), Value(restored, "Science level"), Value(restored, "Science XP"), restored.Quantities["Water"]));
        Assert.True(restored.CompletedMissions.SetEquals([Permit("Mission1"), Permit("Mission2")]));
        Assert.Equal([Permit("PermitA")], restored.ReadProgressionPermitKeys());
        Assert.Equal([2, .. Key("CustoTrader")], restored.Bytes[restored.ProgressRanges["unlockedCustos"][0]..restored.ProgressRanges["unlockedCustos"][1]]);
        var reset = Open(restored.ResetMissions(restored.Bytes, ["M1"]));
        Assert.Equal([Permit("Mission2")], reset.CompletedMissions);
    }

    [Fact]
    public void Storage_FillWarehousesAndCisterns()
    {
        byte[] tag = Id(120), cistern = Id(122);
        var records = SoloRecords(0, 0);
        records.AddRange(Base(100, "Depot", Id(99), [1], tag, cistern));
        // The warehouse: a stock tag listed by the base, and its solid storage owned by the tag.
        records.AddRange(Warehouse(tag, Id(121), Id(100), Stack("Iron", 10)));
        records.Add(Cistern(cistern, Id(100), "Water", 100));
        var m = Open(Container(records));
        var w = Assert.Single(m.Warehouses);
        var c = Assert.Single(m.Cisterns);
        Assert.Equal(("Depot", 30.0, Convert.ToBase64String(Id(100))), (w.BaseName, w.Used, m.StorageBaseId(c.Id)));
        // Null keeps the current item: 2000 / 3 gives 666 Iron; the cistern fills to 4000 Water.
        var after = Open(m.FillCisterns(m.FillWarehouses(m.Bytes, new() { [w.Id] = null! }), new() { [c.Id] = null! }));
        Assert.Equal((666, 4000), (after.Warehouses[0].Stacks[0].Value, after.Cisterns[0].Quantity));
    }

    [Fact]
    public void BuildingLabels_SetAndReadBack()
    {
        var records = SoloRecords(0, 0);
        records.AddRange(Base(100, "Depot", Id(99), [1], Id(122)));
        records.Add(Cistern(Id(122), Id(100), "Water", 100));
        var m = Open(Container(records));
        var label = Assert.Single(m.BuildingLabels);
        Assert.Equal(("Cistern", "Depot", ""), (label.Name, label.BaseName, label.Label));
        var after = Open(m.SetBuildingLabels(m.Bytes, new() { [label.Id] = "Main tank" }));
        Assert.Equal(("Main tank", 100), (after.BuildingLabels[0].Label, after.Cisterns[0].Quantity));
        Assert.Throws<Exception>(() => m.SetBuildingLabels(m.Bytes, new() { [label.Id] = new string('x', 81) }));
    }

    [Fact]
    public void Bases_ListAndDeleteKeepingContents()
    {
        var records = SoloRecords(0, 0);
        records[3] = Corp(Corporation, 0, [], [Id(100)]);
        // The system and the planet list the base among their buildings.
        records.AddRange(World(0, Id(100)));
        var outpost = Base(100, "Outpost", PlanetId, [1], Id(120), Id(122), Id(123));
        // One transport route, with no cargo aboard.
        outpost[1] = Record(Id(101), "857b76292a35", Id(100), List([1, 1]), [1]);
        records.AddRange(outpost);
        records.AddRange(Warehouse(Id(120), Id(121), Id(100), Stack("Iron", 10)));
        records.Add(Cistern(Id(122), Id(100), "Water", 100));
        records.Add(Cistern(Id(123), Id(100), "FToiL", 50, ftl: true));
        byte[] save = Container(records);
        var m = Open(save);
        var b = Assert.Single(m.Bases);
        Assert.Equal(("Outpost", "Sol / Planet 1", 3, null, 7, 3, 160L), (b.Name, b.Location, b.Buildings, b.DeleteError, b.Records, b.Stacks, b.Units));
        // The root, its routes, shared data, warehouse, storage and both cisterns go; their contents
        // move to the inventory, and the system and planet no longer list the base.
        var after = Open(m.DeleteBase(save, b.Id, true));
        Assert.Empty(after.Bases);
        Assert.Empty(after.PersonalInfo.Bases);
        Assert.Equal((100, 10, 50), (after.Quantities["Water"], after.Quantities["Iron"], after.Quantities["FToiL"]));
        Assert.Empty(Assert.Single(after.WorldSystems).Buildings);
        Assert.Null(after.ExplorationError);
    }

    [Fact]
    public void Exploration_RevealsPlanetsResourcesPoisAndSectors()
    {
        var records = SoloRecords(0, 0);
        records.AddRange(World(2));
        // The system also lists an asteroid field: no name, a Metals generation-group row, one POI.
        records[^3] = Record(SystemId, "c2bd26e85825", SectorId, [2], Str("Sol"), SectorId, List(PlanetId, Id(94)), List(), [1]);
        records.Insert(records.Count - 3, Record(Id(94), "aa235fb40274", SystemId, [3], List([3, .. Str("Metals")]), [2], List(Id(910)), [1], [1], [1]));
        var m = Open(Container(records));
        Assert.StartsWith("1 systems / 2 planets and asteroid fields / 0 with generated", m.ExplorationSummary());
        var after = Open(m.RevealExploration(m.Bytes, new ExplorationOptions { Planets = true, ResourceTypes = true, PlanetResources = true, POIs = true, Routes = true }));
        var state = after.ExplorationStates[Convert.ToBase64String(SystemId)];
        Assert.Equal((3, 0x13, 0), ((int)state["planetExploredBits"], (int)state["poisDiscoveredBits"], (int)state["travelPathBits"]));
        byte[] Field(string name) => after.Bytes[after.ProgressRanges[name][0]..after.ProgressRanges[name][1]];
        Assert.Equal([2, .. Key("Iron"), 0], Field("knownResources"));
        Assert.Equal([2, .. Key("Sector1"), 0], Field("knownSectors"));
        // A planet has a 4-bit POI slot, so a fifth POI is refused.
        records[^2] = World(5)[2];
        Assert.Equal("Planet relationship or POI layout is unsupported", Open(Container(records)).ExplorationError);
    }

    [Fact]
    public void Ships_DeleteAnInactiveShip()
    {
        byte[] first = Id(130), second = Id(131);
        var records = SoloRecords(0, 0);
        // The account's currentShip is the first ship, its lastShip the second.
        records[1] = Record(Character, "475a1c7f4bd0", Character, [0], Name, Inventory, Corporation, [0], [1], first, second);
        records[3] = Corp(Corporation, 0, [first, second], []);
        records.Add(Record(first, "9d2fab429973", Corporation, [0], [0]));
        records.Add(Record(second, "9d2fab429973", Corporation, [0], [0]));
        byte[] save = Container(records);
        var m = Open(save);
        Assert.Equal([(true, "Unnamed ship"), (false, "Unnamed ship")], m.Ships.Select(s => (s.Active, s.Name)));
        Assert.Throws<Exception>(() => m.DeleteShips(save, [m.Ships[0].Id]));
        // The 38-byte ship record goes, ownedShips loses its id and lastShip shrinks to the null byte.
        var after = Open(m.DeleteShips(save, [m.Ships[1].Id]));
        Assert.Equal(save.Length - 38 - 8 - 7, after.Bytes.Length);
        Assert.Equal("Last owned ship — cannot delete", Assert.Single(after.Ships).Error);
    }

    [Fact]
    public void Contracts_PrepareFillsDeliveries()
    {
        byte[] joined = Id(140);
        var records = SoloRecords(0, 0);
        records[2] = Record(Name, "4a00a980ec61", Character, joined);
        // Two contracts (present, guid, nothing delivered, no deliveries); the catalog lacks the second, which is not listed.
        records.Add(Corp(joined, 0, [], [], List([1, .. Key("Contract1"), 1, 1], [1, .. Key("Contract9"), 1, 1])));
        var m = Open(Container(records));
        Assert.Equal("C1", Assert.Single(m.ActiveContracts).Id);
        var after = Open(m.PrepareContracts(m.Bytes, ["C1"]));
        var c = after.ActiveContracts[0];
        Assert.Equal([2, 1, 20, .. Key("Water")], after.Bytes[c.DeliveredStart..c.DeliveredEnd]);
        Assert.Equal([2, 2, 20, .. Key("Water"), .. Character], after.Bytes[c.DeliveriesStart..c.DeliveriesEnd]);
    }

    /// <summary>A farm plot: present, durations (main, extra, fruit), plant, progress, death, extra and fruit progress.</summary>
    static byte[] Plot(string plant, int duration, int progress, int fruitDuration = 0, int fruitProgress = 0) =>
        [1, (byte)duration, 0, (byte)fruitDuration, .. Key(plant), (byte)progress, 0, 0, (byte)fruitProgress];

    [Fact]
    public void Farms_CompleteHarvestAndPlan()
    {
        byte[] farm = Id(150), store = Id(151), zone = Id(152), cistern = Id(122);
        var records = SoloRecords(0, 0);
        records[3] = Corp(Corporation, 0, [], [Id(100)]);
        records[4] = InventoryRecord(Stack("Grain", 2));
        records.AddRange(Base(100, "Farmstead", Id(99), [1], farm, cistern));
        records.Add(Record(farm, "64bf82be2823", Id(100), [1], store));
        records.Add(Record(store, "fe0308c25559", farm, [1]));
        records.Add(Record(zone, "e97956a61a35", farm, List(Plot("PlantEink", 100, 40), Plot("PlantEinkR", 100, 100, 1, 3), Plot("PlantEmpty", 0, 0))));
        records.Add(Cistern(cistern, Id(100), "Water", 100));
        var m = Open(Container(records));
        Assert.Equal([("Einkorn", 0), ("Ripe einkorn", 4), ("Empty plot", 3)], m.Crops.Select(c => (c.Name, c.State)));
        Assert.Equal(m.Crops.Select(c => c.Id), Assert.Single(m.FarmZones).Plots);
        Assert.Equal(100, Open(m.CompleteCrops(m.Bytes, [m.Crops[0].Id])).Crops[0].Progress);
        Assert.Equal(new Dictionary<string, int> { ["Grain"] = 3 }, m.CropYield(m.Crops[1]));
        // The harvest goes to the inventory; research stays as it was.
        var harvested = Open(m.HarvestCrops(m.Bytes, [m.Crops[1].Id]));
        Assert.Equal((5, 3), (harvested.Quantities["Grain"], harvested.Crops[1].State));
        Assert.False(harvested.Research.ContainsKey("Grain"));
        var plan = harvested.PlanFarmOutcome(Convert.ToBase64String(farm), "Einkorn", "Grain", null!, true, true, false);
        Assert.Equal([m.Crops[1].Id, m.Crops[2].Id], plan.Plots);
        Assert.Null(plan.WaterTank);
        // Without replace, only the selected empty plot is planned; the growing einkorn stays.
        var selected = harvested.PlanFarmOutcome(Convert.ToBase64String(farm), "Einkorn", "Grain", [m.Crops[2].Id], false, false, false);
        Assert.Equal([m.Crops[2].Id], selected.Plots);
        // A crop with one supplement tops it up to 25 for its zone, 5 of the store's 20 storage units.
        var supplied = harvested.PlanFarmOutcome(Convert.ToBase64String(farm), "SourEinkorn", "Grain", null!, true, true, false);
        Assert.Equal(new Dictionary<string, int> { ["Demi-sun"] = 25 }, supplied.SupplyAdds);
    }

    /// <summary>
    /// A schema saved in the save for the given class hash (bytes 2 to 7 of the record id): a skipped
    /// byte, the field names, then their types, each list led by its count plus one.
    /// </summary>
    static byte[] SavedSchema(string hash, params (string Name, byte[] Type)[] fields) =>
        Record([0x5c, 0x5c, .. Convert.FromHexString(hash)], "000000000000", Character,
            [[0], SaveModel.IntBytes(fields.Length + 1), .. fields.Select(f => Str(f.Name)), SaveModel.IntBytes(fields.Length + 1), .. fields.Select(f => f.Type)]);

    /// <summary>A saved struct type (tag 10): its fields, each descriptor 4, name, not optional, type.</summary>
    static byte[] Struct(params (string Name, byte[] Type)[] fields) =>
        [10, .. SaveModel.IntBytes(fields.Length + 1), .. fields.SelectMany(f => (byte[])[4, .. Str(f.Name), 0, .. f.Type])];

    [Fact]
    public void RemotePods_CompleteAReturningPodsCycle()
    {
        byte[] reference = [6, 1], number = [1];
        var records = SoloRecords(0, 0);
        records[3] = Corp(Corporation, 0, [], [Id(100)]);
        // The pod entry: present, no pod record, its item, the player, slot 0, deployed at 1000, mining 600,
        // returning 300, status 4 (Returning), 50 Iron aboard.
        byte[] pod = [1, 0, 1, .. Key("PodItem"), .. Character, 0, .. SaveModel.IntBytes(1000), .. SaveModel.IntBytes(600), .. SaveModel.IntBytes(300), 4, .. Key("Iron"), 50];
        records.AddRange(Base(100, "Outpost", Id(99), List(pod)));
        records.Add(SavedSchema("aaaa00000001", ("st.ExtractorPodInfo", Struct(("pod", reference), ("podItem", [23, .. Str("st.ItemBase")]), ("player", reference),
            ("slotIndex", number), ("deployTime", number), ("miningDuration", number), ("returnDuration", number),
            ("status", [7, .. Str("ent.ExtractorPodStatus")]), ("cargoItem", [16]), ("cargoAmount", number)))));
        records.Add(SavedSchema("aaaa00000002", ("Mining", [0]), ("Broken", [0]), ("Abandoned", [0]), ("Returning", [0]), ("Queueing", [0]), ("Returned", [0])));
        // The one record holding the saved game time, 1500 seconds.
        records.Add(SavedSchema("aaaa00000003", ("savedTime", [2])));
        records.Add(Record(Id(160), "aaaa00000003", Character, BitConverter.GetBytes(1500f)));
        var m = Open(Container(records));
        var p = Assert.Single(m.RemotePods);
        Assert.Equal(("Returning", "In transit", "Outpost", "Iron", 400.0, true), (p.Status, p.Location, p.Destination, p.Resource, p.Remaining, p.CanComplete));
        // Deploy time moves to 1500 - 900 - 5.
        var after = Assert.Single(Open(m.CompleteRemoteCycles(m.Bytes, [p.Id])).RemotePods);
        Assert.Equal((595, 0.0), (after.DeployTime, after.Remaining));
    }
}
