/*
 * Declares the plain data types the save editor passes around: catalog items, save fields and
 * records, storage, farming, exploration, quests, pods, ships and accounts. Most of them are bare
 * public fields with a few computed properties. PlannerList holds the only logic. Parse turns a
 * tab-separated shopping list into item quantities keyed by catalog id. Merge adds those
 * quantities onto already staged ones, checking that each total plus the current inventory stays
 * within int range. Both throw rather than return partial results.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

public class Blueprint { public string Id, Name, Guid, Kind; public byte[] Key; }
public class Item
{
    public string Id, Name, Guid, Category;
    /// <summary>
    /// Storage is the space one unit takes, as WarehouseInfo.Used multiplies it by stack count; Key
    /// is filled from Guid when the catalog is loaded.
    /// </summary>
    public double Storage; public int ResearchStages; public byte[] Key;
    public override string ToString() { return Name; }
}
public class Field
{
    public bool Missing;
    public string Name;
    /// <summary>
    /// Offset and Width locate the value's bytes in the save; Credit marks a value stored in
    /// hundredths, which callers divide by 100 for display.
    /// </summary>
    public int Offset, Width; public long Value; public bool Credit, Level;
}
public class Patch { public int Offset, Width; public byte[] Bytes; }
/// <summary>
/// LengthOffset is where the record's length is stored, so a change that alters the record's size
/// must rewrite it there.
/// </summary>
public class Record { public int LengthOffset, Start, Length; public byte[] Owner; }
public class WarehouseInfo
{
    public string Id, BaseName, Kind;
    public int Capacity, CountOffset, EntryEnd;
    public List<KeyValuePair<Item, int>> Stacks = new List<KeyValuePair<Item, int>>();
    public Record Record;
    /// <summary>
    /// Each stack's per-unit storage times its count, summed: a stack of 10 at 0.5 and one of 3 at
    /// 2 use 11.
    /// </summary>
    public double Used { get { return Stacks.Sum(x => x.Key.Storage * x.Value); } }
}
public class CisternInfo
{
    public string Id, BaseName; public bool MagPlasma;
    public Record Record; public Item Item; public int Capacity, Quantity, TankStart;
}
public class SchemaField { public string name; public bool opt; public SchemaType type; }
public class SchemaType
{
    public int tag; public string name; public SchemaType key, value, inner;
    public List<SchemaField> fields;
}
public class ProgressSchema
{
    public List<SchemaField> fields;
    public Dictionary<string, SchemaType> structs;
    public Dictionary<string, List<SchemaField>> accounts;
}
public class ApplyOutcome
{ public SaveModel Model; public string Backup; public bool Changed; }

public class ResourceDefinition
{
    public string Id, Guid, Name, CanonicalGuid;
    public bool Visible;
    public int Type;
}
public class ExplorationCatalog
{
    public Dictionary<string, ResourceDefinition> Resources;
    public Dictionary<string, List<string>> Groups, GenerationGroups;
}
public class ExplorationOptions
{
    public bool Planets, ResourceTypes, PlanetResources, POIs, Routes;
    /// <summary>
    /// True when at least one exploration category is selected.
    /// </summary>
    public bool Any { get { return Planets || ResourceTypes || PlanetResources || POIs || Routes; } }
}
public class WorldPlanet
{
    public string Id, Owner, Name;
    public int POICount;
    public bool Generated;
    public HashSet<string> ResourceGuids = new HashSet<string>();
    public HashSet<string> CandidateGuids = new HashSet<string>();
}
public class WorldSystem
{
    public string Id, Name, Sector;
    public List<string> Planets, Buildings, Nears;
}
public class FarmPlant
{
    public string Id, Name, Guid, Seed, Fruit, Extra;
    public int Flags;
    public double MinDuration, MaxDuration;
}
public class CropInfo
{
    public string Id, BaseId, BaseName, FarmId, ZoneId, Name, PlantId;
    public int Plot, Duration, DurationExtra, DurationFruit, ProgressExtra, ProgressFruit, Death, Progress;
    public int Offset, Width, Start, End;
    public BaseRecord Record;
    /// <summary>
    /// A crop can be completed only with a positive duration and progress still short of it, e.g.
    /// Duration 100 with Progress 99 qualifies, Progress 100 does not.
    /// </summary>
    public bool CanComplete { get { return Duration > 0 && Progress >= 0 && Progress < Duration; } }
    /// <summary>
    /// Set from the plant's flags: 3 is an empty plot (flag 2), 4 a crop ready to gather (flag 4), else 0.
    /// </summary>
    public int State;
    /// <summary>
    /// Only a ready crop can be harvested.
    /// </summary>
    public bool Ready => State == 4;
}
public class FarmOutcomeCatalog
{
    public int Rows, Columns;
    public double LiquidInterval, SupplementInterval;
    public List<FarmOutcome> Outcomes;
}
public class FarmOutcome
{
    public string Plant, Name, Gather, Guid, GatherGuid, Fruit, Extra;
    public double Min, Max, FruitMin, FruitMax, ExtraMin, ExtraMax;
    public int BioTag, NoNeighbor, TemperatureMask, LightMask;
    public bool RequiresWater;
    public string[] Supplements, NoSupplements;
    public List<FarmEffect> Adjacency;
}
/// <summary>
/// Rate is the death-speed change an adjacency gives, as NeedsSpacing tests it; other attributes give 0.
/// </summary>
public class FarmEffect { public string attr, target; public double value; public bool once; public double Rate => attr == "FarmPlantDeathSpeed" ? value : 0; }
public class OutcomeChoice
{
    public FarmOutcome Crop;
    public string Output, Label;
    public override string ToString() { return Label; }
}
public class FarmOutcomePlan
{
    public string FarmId, Plant, Output, WaterTank, Preview;
    public string[] Plots, Zones;
    public int Temperature, Light, Reserved;
    public bool Ready, Replace;
    public Dictionary<string, int> SupplyAdds = new Dictionary<string, int>();
}
public class FarmZoneInfo
{
    public string Id, BaseId, BaseName, FarmId, Liquid;
    public string[] Supplements;
    public int Light;
    public BaseRecord Farm, Zone;
    /// <summary>
    /// The crop ids of every plot in the zone. Unknown marks a zone holding a plant the catalog lists as
    /// Unknown, which is never planned on.
    /// </summary>
    public string[] Plots; public bool Unknown;
}
public class FarmSettingsCatalog
{
    public List<string> Liquids, Supplements;
}
public class FarmChoice
{
    public string Id, Label;
    public override string ToString() { return Label; }
}

public class UpdatePermit
{
    public string Id, Name, Guid, Description;
    public string[] RequiredKeys;
}
public class BuildingLabel
{
    public string Id, Name, BaseName, Label;
    public BaseRecord Record;
    public int Start, End;
    public SchemaType Type;
    public byte[] Prefix, Suffix;
}
public static class PlannerList
{
    public static Dictionary<string, int> Parse(string text, List<Item> catalog)
    {
        // Inputs over two million characters are refused before any parsing.
        if (text.Length > 2000000) throw new Exception("The shopping list is too large.");
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Lookups are by exact, case-sensitive id; ToDictionary throws if the catalog repeats an
        // id.
        var byId = catalog.ToDictionary(x => x.Id, StringComparer.Ordinal);
        bool header = false; int line = 0;
        // A leading byte-order mark is removed and lines are split on LF with a trailing CR
        // trimmed, so CRLF files parse the same.
        foreach (string raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            line++; var l = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(l)) continue;
            if (l.StartsWith("#"))
            {
                // The header may appear on any comment line, and other comment lines are ignored;
                // it is only checked after every row has been validated.
                if (l == "# CaptainsToolkit Item List v1") header = true;
                continue;
            }
            var p = l.Split('\t');
            // A bare B_Warehouse id is read as B_Warehouse1.
            if (p.Length > 0 && p[0] == "B_Warehouse") p[0] = "B_Warehouse1"; // pre-multi export
            int q;
            // Each row needs exactly three tab-separated columns, a known item id and a quantity
            // of plain digits of at least 1; NumberStyles.None rejects signs, spaces and
            // separators, and the third column is never read.
            if (p.Length != 3 || !byId.ContainsKey(p[0]) ||
                !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out q) || q < 1)
                throw new Exception("Invalid item ID, quantity, or row format at line " + line + ". No items were staged.");
            Item i = byId[p[0]];
            // Blueprints, Virtual-category items and items with no Guid are refused outright.
            if (i.Id == "Blueprint" || i.Category == "Virtual" || String.IsNullOrEmpty(i.Guid))
                throw new Exception("Item requires a special variant and cannot be imported: " + i.Name);
            // Repeated rows for one id are summed with checked arithmetic, so an overflow throws
            // instead of wrapping.
            int prior = result.ContainsKey(i.Id) ? result[i.Id] : 0;
            result[i.Id] = checked(prior + q);
        }
        // Row errors are thrown first, so a file lacking the header but holding a bad row reports
        // the row.
        if (!header) throw new Exception("Not a Captain's Toolkit v1 shopping list (missing header).");
        if (result.Count == 0) throw new Exception("The shopping list contains no items.");
        return result;
    }
    public static Dictionary<string, int> Merge(Dictionary<string, int> current,
                                                Dictionary<string, int> staged,
                                                Dictionary<string, int> incoming)
    {
        // The result starts as a copy of staged, so staged entries absent from incoming carry over
        // unchanged and no input dictionary is modified.
        var result = new Dictionary<string, int>(staged);
        foreach (var kv in incoming)
        {
            // pending is the staged amount for this id plus the incoming one, checked against int
            // overflow.
            int pending = checked((result.ContainsKey(kv.Key) ? result[kv.Key] : 0) +
                                  kv.Value);
            // Current inventory is used only for the range check below; it is never added into the
            // returned quantities.
            int existing = current.ContainsKey(kv.Key) ? current[kv.Key] : 0;
            // The sum is taken in long to test the int range: current 2,147,483,000 plus 700
            // pending exceeds int.MaxValue and throws.
            if ((long)existing + pending < 0 || (long)existing + pending > int.MaxValue)
                throw new Exception("Inventory quantity exceeds the supported range for " +
                                    kv.Key + ". No items were staged.");
            result[kv.Key] = pending;
        }
        return result;
    }
}
public class ProgressionPermit
{
    public string Id, Name, Guid, Kind;
    public int Level;
}
public class ResearchPermitRequirement
{ public string Item, PermitGuid; public int Level; }
public class ResearchPermit
{
    public string Id, Guid, PlantGuid;
    /// <summary>
    /// "Plant" permits add their PlantGuid to the known plants.
    /// </summary>
    public string Type;
    public List<ResearchPermitRequirement> Requires;
}
public class QuestGrant { public string Event; public Dictionary<string, int> Items; }
public class Mission {
    public string Id, Name, Guid, XpKind, Permit, Custo, DisabledReason;
    public List<string> Requires, Events;
    public int Credits, Xp, Nxt;
    public List<QuestGrant> Grants;
    public byte[] Key;
}
public class ContractItem { public int qty; public string item; }
public class ContractReward { public int count; public string item; }
public class ContractDefinition
{
    public string id, title, guid;
    public int level;
    public double creditFormula;
    public List<ContractItem> items;
    public List<ContractReward> rewards;
}
public class QuestCatalog
{
    public List<Mission> Missions;
    public List<ContractDefinition> Contracts;
    public Dictionary<string, string> Permits, Custos;
}
public class MissionState
{
    public int Start, End, Events, UID;
    public string Key;
}
public class ActiveContract
{
    public string Id;
    public ContractDefinition Definition;
    public int Start, End, DeliveredStart, DeliveredEnd, DeliveriesStart, DeliveriesEnd;
}
public class RemotePodInfo
{
    public string Id, PodId, PlayerId, BaseId, Location, Destination, PodName, Resource, Status;
    public string CompleteError;
    public int Slot, DeployTime, MiningDuration, ReturnDuration, CargoAmount;
    public int StatusCode;
    public double Remaining;
    public BaseRecord SharedRecord, PodRecord;
    public int[] SharedTime, PodTime;
    public bool CanComplete {
        // A pod can be completed only with no recorded error, status code 1 or 4, and time still
        // remaining.
        get { return CompleteError == null && (StatusCode == 1 || StatusCode == 4) && Remaining > 0; }
    }
}

public class ShipInfo
{
    public string Id, Owner, Name, Error;
    public bool Active;
    public int Records;
}
public class TreePermit
{
    public string Id, Name, Guid, Group, Description, Requirements, ResearchItem;
    public int X, Y, Cost, Stage, Ships, Bases; public string[] Requires;
}
public class AccountInfo
{
    public string Name;
    public int Level, Members, Reputation, Debt;
    public List<string> Unlocks = new List<string>(), Ships = new List<string>(), Bases = new List<string>();
}
