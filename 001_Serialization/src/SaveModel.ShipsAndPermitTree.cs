/*
 * Edits a save held as bytes: it deletes ships along with every record they own, turns permit-tree
 * unlocks on and off, and rewrites the contractor rank. It also has read-side helpers that decode
 * account info and unlock lists, skip corporation log entries and load the JSON permit and XP
 * tables. Each public edit writes the current bytes to a temp file and parses a fresh SaveModel
 * from it, so that recorded offsets match those bytes. It then collects Patch entries against that
 * parse and applies them in one PatchBytes call. Whenever a patch changes a field's byte width, a
 * second patch rewrites the enclosing record's 4-byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public partial class SaveModel
{
    private static readonly string[] PodStatuses = { "Unknown", "Mining", "Broken", "Abandoned", "Returning", "Waiting to unload", "Returned" };
    /// <summary>
    /// Compares byte arrays by content rather than by reference. The hash folds each byte as h*31+v
    /// from a seed of 17, so equal contents always give equal hashes.
    /// </summary>
    private class ByteKeyComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] a, byte[] b) => a.SequenceEqual(b);
        public int GetHashCode(byte[] a) => a.Aggregate(17, (h, v) => h * 31 + v);
    }

    /// <summary>
    /// Returns the ids of the ship and everything it transitively owns, and adds to patches the
    /// link edits that other records need. It throws on any reference it cannot resolve. Each
    /// record's length fix-ups are also added to patches, but removing the owned records' own bytes
    /// is left to the caller.
    /// </summary>
    private HashSet<string> PlanShipDeletion(BaseRecord root, List<Patch> patches, out int count)
    {
        var removed = new HashSet<string> { root.Id };
        int old;
        // Fixed-point closure over Owner. For example, if the ship owns B and B owns C, a single
        // pass may miss C when C comes before B, so passes repeat until the set stops growing.
        do
        {
            old = removed.Count;
            foreach (var r in baseRecords)
                if (removed.Contains(r.Owner))
                    removed.Add(r.Id);
        } while (removed.Count != old);
        bool ownerPatched = false;
        // Records of length 12 or less are skipped here and again when lengths are fixed below.
        foreach (var rec in baseRecords.Where(r => r.Length > 12))
        {
            var payload = Slice(Bytes, rec.Header, rec.End - rec.Header);
            if (!HasRemoved(payload, removed)) continue;
            if (SameClass(rec.Hash, "d4ea060c7243") || SameClass(rec.Hash, "d4eaf441c601"))
            {
                var r = BaseRanges(rec, "ownedShips")["ownedShips"];
                var keys = BaseKeys(r);
                // Exactly one of the owner's listed ships may be in the removal set, and this
                // record must be the root's own Owner.
                if (keys.Count(id => removed.Contains(id)) != 1 || rec.Id != root.Owner) throw new Exception("Ambiguous ship ownership");
                // Refuses to remove the owner's only ship, even when DeleteShips' own pre-check
                // has passed.
                if (keys.Count <= 1) throw new Exception("Last owned ship — cannot delete");
                ownerPatched = true;
                FilterBaseList(rec, "ownedShips", removed, patches, false, new BaseInfo());
            }
            else if (SameClass(rec.Hash, "3bd9517b9557") || SameClass(rec.Hash, "aa235fb40274"))
            {
                FilterBaseList(rec, "emptyShips", removed, patches, false, new BaseInfo());
            }
            else if (SameClass(rec.Hash, "475a1c7f4bd0") || SameClass(rec.Hash, "475a52fca581"))
            {
                var r = BaseRanges(rec, "currentShip")["currentShip"];
                // An 8-byte range holds a single id. Deleting the ship that is currently active is
                // refused.
                if (r[1] - r[0] == 8 && UID(Bytes, r[0]) == root.Id) throw new Exception("This ship is active. Switch to another ship in-game and save first.");
                r = BaseRanges(rec, "lastShip")["lastShip"];
                // Replaces the 8-byte id with one zero byte, which shrinks the record by 7 bytes;
                // the length fix-up below accounts for this.
                if (r[1] - r[0] == 8 && UID(Bytes, r[0]) == root.Id) patches.Add(new Patch { Offset = r[0], Width = 8, Bytes = new byte[1] });
            }
            else if (baseSchema.ContainsKey(rec.Hash) && baseSchema[rec.Hash].Any(f => f.type.tag == 23 && f.type.name == "st.cShip"))
            {
                var r = BaseRanges(rec, "landedShip")["landedShip"];
                // Records of this kind that hold this ship in landedShip are patched; any other
                // match of this kind is passed over without a patch.
                if (r[1] - r[0] != 8 || UID(Bytes, r[0]) != root.Id) continue;
                patches.Add(new Patch { Offset = r[0], Width = 8, Bytes = new byte[1] });
            }
            else throw new Exception("Another saved object references this ship (" + rec.Hash + "). Remove its links in-game first.");
        }
        if (!ownerPatched) throw new Exception("Ship ownership link not found");
        // For each record, replays its patches in offset order onto a copy of its bytes. This
        // confirms that no removed id survives and sums the width change for the length field at
        // Header+28. For example, one lastShip patch gives a delta of 1-8 = -7.
        foreach (var r in baseRecords.Where(x => x.Length > 12))
        {
            var removedPatches = patches.Where(p => p.Offset >= r.Header && p.Offset + p.Width <= r.End).OrderBy(p => p.Offset).ToList();
            if (removedPatches.Count == 0) continue;
            var edited = new List<byte>();
            int cur = r.Header;
            foreach (var p in removedPatches)
            {
                edited.AddRange(Slice(Bytes, cur, p.Offset - cur));
                edited.AddRange(p.Bytes);
                cur = p.Offset + p.Width;
            }
            edited.AddRange(Slice(Bytes, cur, r.End - cur));
            if (HasRemoved(edited.ToArray(), removed)) throw new Exception("Unresolved reference remains after planned ship deletion");
            int delta = removedPatches.Sum(p => p.Bytes.Length - p.Width);
            if (delta != 0) patches.Add(new Patch { Offset = r.Header + 28, Width = 4, Bytes = BitConverter.GetBytes(r.Length + delta) });
        }
        // Bytes after the last base record must not mention any removed id either.
        int metaStart = baseRecords.Last().End;
        if (HasRemoved(Slice(Bytes, metaStart, Bytes.Length - metaStart), removed)) throw new Exception("Save metadata still references this ship");
        count = removed.Count;
        return removed;
    }

    /// <summary>
    /// Deletes the given ships one at a time, with duplicate ids ignored, and returns the new
    /// bytes. Single throws if an id is not a listed ship.
    /// </summary>
    public byte[] DeleteShips(byte[] output, string[] ids)
    {
        var path = System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, output);
            var first = new SaveModel(path, Items);
            if (first.ShipError != null) throw new Exception(first.ShipError);
            // Check up front that every owner keeps at least one ship. For example, deleting both
            // ships of a two-ship owner leaves 0 and is refused.
            foreach (var group in ids.Distinct().Select(id => first.Ships.Single(s => s.Id == id)).GroupBy(s => s.Owner))
                if (first.Ships.Count(s => s.Owner == group.Key) - group.Count() < 1) throw new Exception("Cannot delete the last owned ship");
            foreach (var id in ids.Distinct())
            {
                // Each deletion reparses the latest output, because the previous deletion moved
                // offsets.
                File.WriteAllBytes(path, output);
                var temp = new SaveModel(path, Items);
                var ship = temp.Ships.Single(s => s.Id == id);
                if (ship.Error != null) throw new Exception(ship.Error);
                var root = temp.baseRecords.Single(r => r.Id == id);
                var patches = new List<Patch>();
                int removedCount;
                var removed = temp.PlanShipDeletion(root, patches, out removedCount);
                foreach (var rec in temp.baseRecords.Where(r => removed.Contains(r.Id)))
                    patches.Add(new Patch { Offset = rec.Header, Width = rec.End - rec.Header, Bytes = new byte[0] });
                // Rewrites the record count at offset 4. For example, 50 records minus a ship and
                // 3 owned records gives 46.
                patches.Add(new Patch { Offset = 4, Width = 4, Bytes = BitConverter.GetBytes(temp.baseRecords.Count - removedCount) });
                output = temp.PatchBytes(patches);
                File.WriteAllBytes(path, output);
                // Reparses the result and checks that the ship is gone, that no removed record of
                // length over 12 remains and that no removed id still appears anywhere in the
                // output.
                var again = new SaveModel(path, Items);
                if (again.ShipError != null || again.Ships.Any(s => s.Id == id) || again.baseRecords.Any(r => removed.Contains(r.Id) && r.Length > 12) || temp.HasRemoved(output, removed)) throw new Exception("Ship deletion verification failed");
            }
            return output;
        }
        finally { File.Delete(path); }
    }
    /// <summary>
    /// Returns the Owner of the base record with this id, or null if no record has that id.
    /// </summary>
    public string StorageBaseId(string buildingId)
    {
        var record = baseRecords.FirstOrDefault(b => b.Id == buildingId);
        return record == null ? null : record.Owner;
    }
    /// <summary>
    /// Advances p past one corporation log entry, whose layout is chosen by variant. Variants 1 and
    /// 2 carry no payload, and an unknown variant throws.
    /// </summary>
    private void SkipCorpoLog(int variant, ref int p)
    {
        switch (variant)
        {
            case 1: case 2: break;
            case 3: case 4: p += 8; break;
            case 5: SkipBase(new SchemaType { tag = 4 }, ref p); break;
            case 6: p += 4; break;
            case 7: p += 4; SkipBase(new SchemaType { tag = 6 }, ref p); break;
            case 8:
                p += 8;
                int count = ReadInt(Bytes, ref p);
                // The stored count is one more than the number of entries, so the loop starts at
                // 1. A stored count of 3 means 2 entries.
                if (count < 0 || count > 100000) throw new Exception("Invalid contract share count");
                // Each nonzero wire is followed by an int. A further tag-6 value follows when
                // (wire-1)&1 is set: wire 2 has one, wire 1 does not.
                for (int i = 1; i < count; i++) { int wire = ReadInt(Bytes, ref p); if (wire != 0) { ReadInt(Bytes, ref p); if ((wire - 1 & 1) != 0) SkipBase(new SchemaType { tag = 6 }, ref p); } }
                break;
            case 9:
                SkipBase(new SchemaType { tag = 23, name = "st.ItemBase" }, ref p); ReadInt(Bytes, ref p); ReadInt(Bytes, ref p); p++; break;
            case 10: case 11:
                SkipBase(new SchemaType { tag = 23, name = "st.ItemBase" }, ref p); ReadInt(Bytes, ref p); SkipBase(new SchemaType { tag = 6 }, ref p); p++; break;
            default: throw new Exception("Unknown corporation activity log variant");
        }
    }
    /// <summary>
    /// Re-reads and deserializes permit-tree.json from the application directory on every call.
    /// </summary>
    public static List<TreePermit> TreeCatalog()
    {
        return new JavaScriptSerializer().Deserialize<List<TreePermit>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "permit-tree.json")));
    }

    public static int[] XPSteps()
    {
        return new JavaScriptSerializer().Deserialize<int[]>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xp-steps.json")));
    }
    /// <summary>
    /// Sums the first level steps. For example, with steps [100,200,300], level 2 gives 300, and a
    /// level past the end sums every step.
    /// </summary>
    public static int XPAtLevel(int level) { return XPSteps().Take(level).Sum(); }
    /// <summary>
    /// Reads the int that starts the named range.
    /// </summary>
    private int RangeInt(Dictionary<string, int[]> ranges, string name) { int position = ranges[name][0]; return ReadInt(Bytes, ref position); }

    private AccountInfo ReadInfo(Record record)
    {
        // Finds the base record that begins where the given record begins, and reads its named
        // ranges from it.
        var ranges = BaseRanges(this.baseRecords.Single(x => x.Start == record.Start), "unlocked");
        var info = new AccountInfo
        {
            Name = BaseString(ranges["customName"]),
            Level = RangeInt(ranges, "maxContractLevel"),
            Members = RangeInt(ranges, "memberCount"),
            Reputation = RangeInt(ranges, "reputation"),
            Debt = RangeInt(ranges, "currentDebt"),
            Ships = BaseKeys(ranges["ownedShips"]),
            Bases = BaseKeys(ranges["ownedBases"])
        };
        int p = ranges["unlocked"][0];
        // As with other counts here, unlockCount is one more than the number of 8-byte keys that
        // follow. Each key is kept as Base64 so it can serve as a set entry.
        int unlockCount = ReadInt(Bytes, ref p);
        for (int i = 1; i < unlockCount; i++) { info.Unlocks.Add(Convert.ToBase64String(Bytes, p, 8)); p += 8; }
        // After the keys, p must land exactly on the range end. Otherwise the layout is not as
        // expected, and the method throws.
        if (p != ranges["unlocked"][1]) throw new Exception("Corporation unlock boundary mismatch");
        return info;
    }

    private void FindCharacterInfo()
    {
        const string hash = "475a1c7f4bd0";
        // The progress owner's record provides the contractor level and an 8-byte selfCorpo id.
        // That id locates the personal account record.
        var record = ReferenceRecord(hash, Progress.Owner);
        var ranges = AccountRanges(record, hash, "selfCorpo");
        ContractorRank = RangeInt(ranges, "level");
        PersonalInfo = ReadInfo(ReferenceRecord("d4ea060c7243", Slice(Bytes, ranges["selfCorpo"][0], 8)));
        if (Corporation != null) CorporateInfo = ReadInfo(Corporation);
    }
    public HashSet<string> TreeKeys(bool corporate)
    {
        // Returns a new set, so callers can edit it without changing CorporateInfo or the
        // progression data.
        return new HashSet<string>(corporate ? (CorporateInfo == null ? new List<string>() : CorporateInfo.Unlocks) : ReadProgressionPermitKeys());
    }

    /// <summary>
    /// Works on a copy of keys. Enabling adds every prerequisite before the permit itself,
    /// depth-first, and ignores prerequisite ids that are not in the catalog; visited stops repeats
    /// and loops.
    /// </summary>
    public static HashSet<string> Cascade(TreePermit selected, bool enable, HashSet<string> keys, List<TreePermit> catalog)
    {
        keys = new HashSet<string>(keys);
        Action<TreePermit> add = null;
        var visited = new HashSet<string>();
        add = delegate(TreePermit p) {
            if (!visited.Add(p.Id)) return;
            foreach (var id in p.Requires ?? new string[0]) { var q = catalog.SingleOrDefault(x => x.Id == id); if (q != null) add(q); }
            keys.Add(Convert.ToBase64String(GuidBytes(p.Guid)));
        };
        if (enable) add(selected);
        else
        {
            // Disabling also removes everything that depends on the permit. If C requires B and B
            // requires A, disabling A removes B and then C, repeating passes until nothing
            // changes.
            keys.Remove(Convert.ToBase64String(GuidBytes(selected.Guid)));
            var removed = new HashSet<string> { selected.Id }; bool changed;
            do
            {
                changed = false;
                foreach (var p in catalog)
                    if (!removed.Contains(p.Id) && (p.Requires ?? new string[0]).Any(removed.Contains))
                    {
                        removed.Add(p.Id); keys.Remove(Convert.ToBase64String(GuidBytes(p.Guid))); changed = true;
                    }
            } while (changed);
        }
        return keys;
    }

    /// <summary>
    /// Applies direct on/off edits without cascading, and throws if any enabled permit then lacks a
    /// catalog prerequisite. Ids starting with "PCorpo_" go to the corporation's unlock list, and
    /// all others go to the personal permits. Catalog.Single throws for an id that is not in the
    /// catalog.
    /// </summary>
    public byte[] SetTreeChanges(byte[] output, Dictionary<string, bool> changes)
    {
        if (changes.Count == 0) return output;
        var path = System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, output);
            var temp = new SaveModel(path, Items);
            var catalog = TreeCatalog();
            var patches = new List<Patch>();
            foreach (var corporate in new[] { false, true })
            {
                var edits = changes.Where(x => x.Key.StartsWith("PCorpo_") == corporate).ToArray();
                if (edits.Length == 0) continue;
                if (corporate && temp.Corporation == null) throw new Exception("This character has no corporation");
                var keys = temp.TreeKeys(corporate);
                foreach (var edit in edits.Where(x => x.Value)) keys.Add(Convert.ToBase64String(GuidBytes(catalog.Single(x => x.Id == edit.Key).Guid)));
                foreach (var edit in edits.Where(x => !x.Value)) keys.Remove(Convert.ToBase64String(GuidBytes(catalog.Single(x => x.Id == edit.Key).Guid)));
                foreach (var p in catalog.Where(x => x.Id.StartsWith("PCorpo_") == corporate))
                    if (keys.Contains(Convert.ToBase64String(GuidBytes(p.Guid))) && (p.Requires ?? new string[0]).Any(id => catalog.Any(r => r.Id == id && !keys.Contains(Convert.ToBase64String(GuidBytes(r.Guid)))))) throw new Exception("Missing prerequisite for " + p.Name);
                // Encodes the list as count+1 followed by each key's bytes, matching the layout
                // that ReadInfo parses.
                var bytes = IntBytes(keys.Count + 1).Concat(keys.SelectMany(x => Convert.FromBase64String(x))).ToArray();
                if (corporate)
                {
                    var ranges = temp.BaseRanges(temp.baseRecords.Single(x => x.Start == temp.Corporation.Start), "unlocked");
                    var range = ranges["unlocked"];
                    patches.Add(new Patch { Offset = range[0], Width = range[1] - range[0], Bytes = bytes });
                    int delta = bytes.Length - (range[1] - range[0]);
                    // The two groups patch different records, and each group fixes its own
                    // record's length.
                    if (delta != 0) patches.Add(new Patch { Offset = temp.Corporation.LengthOffset, Width = 4, Bytes = BitConverter.GetBytes(temp.Corporation.Length + delta) });
                }
                else
                {
                    temp.RangePatch(patches, "permits", bytes);
                    int delta = bytes.Length - (temp.ProgressRanges["permits"][1] - temp.ProgressRanges["permits"][0]);
                    if (delta != 0) patches.Add(new Patch { Offset = temp.Progress.LengthOffset, Width = 4, Bytes = BitConverter.GetBytes(temp.Progress.Length + delta) });
                }
            }
            // Both groups' patches are computed against the same parse and applied together.
            return temp.PatchBytes(patches);
        }
        finally { File.Delete(path); }
    }

    public byte[] SyncContractorRank(byte[] output)
    {
        var path = System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, output);
            var temp = new SaveModel(path, Items);
            // The rank is the sum of the Value of every field flagged Level. It is written into
            // the progress owner's level range, and the record length is fixed if the encoding's
            // width changed.
            int rank = temp.Fields.Where(x => x.Level).Sum(x => (int)x.Value);
            var record = temp.ReferenceRecord("475a1c7f4bd0", temp.Progress.Owner);
            var range = temp.AccountRanges(record, "475a1c7f4bd0", "level")["level"];
            var bytes = IntBytes(rank);
            var patches = new List<Patch> { new Patch { Offset = range[0], Width = range[1] - range[0], Bytes = bytes } };
            int delta = bytes.Length - (range[1] - range[0]);
            if (delta != 0) patches.Add(new Patch { Offset = record.LengthOffset, Width = 4, Bytes = BitConverter.GetBytes(record.Length + delta) });
            return temp.PatchBytes(patches);
        }
        finally { File.Delete(path); }
    }
}
