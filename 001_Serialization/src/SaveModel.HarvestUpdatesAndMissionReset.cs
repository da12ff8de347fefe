/*
 * Edits a binary save held in a byte array: it harvests chosen crops into inventory, grants update
 * permits, renames buildings and resets missions. Each public edit writes the bytes to a temporary
 * file and parses them into a fresh SaveModel. It then builds byte patches over the parsed ranges.
 * When a patch changes the size of a record, it also patches that record's 4-byte length field.
 * The temporary file is deleted in a finally block. Lists in this format store an int that is one
 * more than the entry count, followed by the entries.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
public partial class SaveModel
{
    /// <summary>
    /// Reads the plant catalog from farm-plants.json on every call, and Single throws unless
    /// exactly one plant matches. Flag bit 4 marks a crop that is ready to gather. The result maps
    /// item ids to counts from both the fruit counter and the extra counter.
    /// </summary>
    public Dictionary<string,int> CropYield(CropInfo crop)
    {
        FarmPlant plant=new JavaScriptSerializer().Deserialize<List<FarmPlant>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"farm-plants.json"))).Single(x=>x.Id==crop.PlantId);
        if((plant.Flags&4)==0) throw new Exception("Only ready-to-gather crops can be harvested.");
        var amounts=new Dictionary<string,int>();
        AddCropYield(amounts,plant.Fruit,crop.ProgressFruit,crop.DurationFruit);
        AddCropYield(amounts,plant.Extra,crop.ProgressExtra,crop.DurationExtra);
        return amounts;
    }
    /// <summary>
    /// Adds ceil(progress/duration) of the item, so progress 5 with duration 2 gives 3. Zero
    /// progress returns before the item is checked, so a null item is accepted in that case.
    /// Checked arithmetic makes an overflowing count or sum throw instead of wrapping.
    /// </summary>
    void AddCropYield(Dictionary<string,int> amounts,string item,int progress,int duration)
    {
        if(progress<0 || duration<0) throw new Exception("Unsupported crop production counter");
        if(progress==0) return;
        if(duration==0 || item==null || !Items.Any(x=>x.Id==item)) throw new Exception("Crop production cannot be identified safely");
        int count=checked((int)Math.Ceiling((double)progress/duration));
        amounts[item]=checked((amounts.ContainsKey(item)?amounts[item]:0)+count);
    }
    /// <summary>
    /// Replaces each selected plot with an empty plot, adds the yields to inventory through Build,
    /// and then parses the result again. It throws if any selected plot is still ready, if an
    /// inventory total is off, or if any other plot's bytes changed.
    /// </summary>
    public byte[] HarvestCrops(byte[] output,string[] selected)
    {
        string temp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(temp,output);
            SaveModel before=new SaveModel(temp,Items);
            if(before.FarmError!=null) throw new Exception(before.FarmError);
            var patches=new List<Patch>(); var totals=new Dictionary<string,int>();
            var bases=new Dictionary<int,BaseRecord>();
            var plants=new JavaScriptSerializer().Deserialize<List<FarmPlant>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"farm-plants.json")));
            // The empty plot points at the single catalog plant with flag bit 2. Single throws if
            // zero or several plants have that flag.
            var emptyPlant=plants.Single(x=>(x.Flags&2)!=0);
            // Distinct stops a plot chosen twice from being counted twice in the totals.
            foreach(string id in selected.Distinct())
            {
                var crop=before.Crops.Single(x=>x.Id==id);
                foreach(var item in before.CropYield(crop)) totals[item.Key]=checked((totals.ContainsKey(item.Key)?totals[item.Key]:0)+item.Value);
                // The new plot has a leading byte of 1, a zero, the two original durations, the
                // empty plant's GUID and four zero ints. The durations are kept and the other
                // counters are cleared.
                var plot=new List<byte>{1};
                plot.AddRange(IntBytes(0));
                plot.AddRange(IntBytes(crop.DurationExtra));
                plot.AddRange(IntBytes(crop.DurationFruit));
                plot.AddRange(GuidBytes(emptyPlant.Guid));
                for(int i=0;i<4;i++) plot.AddRange(IntBytes(0));
                patches.Add(new Patch{Offset=crop.Start,Width=crop.End-crop.Start,Bytes=plot.ToArray()});
                // Keying by header fixes each record's length only once, even when several plots
                // share the record.
                bases[crop.Record.Header]=crop.Record;
            }
            foreach(var record in bases.Values)
            {
                // Sums the size change of every patch inside this record. The record length field
                // sits at Header+28.
                int delta=patches.Where(x=>x.Offset>=record.Header && x.Offset<record.End).Sum(x=>x.Bytes.Length-x.Width);
                if(delta!=0) patches.Add(new Patch{Offset=record.Header+28,Width=4,Bytes=BitConverter.GetBytes(record.Length+delta)});
            }
            output=before.ApplyBytePatches(output,patches);
            File.WriteAllBytes(temp,output);
            // Parses the save again so that Build works on offsets that match the patched bytes.
            SaveModel cleared=new SaveModel(temp,Items);
            output=cleared.Build(new Dictionary<string,decimal>(),new Dictionary<string,int>(),totals,false);
            File.WriteAllBytes(temp,output);
            SaveModel check=new SaveModel(temp,Items);
            if(check.FarmError!=null || selected.Any(id=>check.Crops.Any(x=>x.Id==id && x.Ready)))
                throw new Exception("Harvest plot verification failed");
            foreach(var item in totals)
            {
                int beforeQuantity=before.Quantities.ContainsKey(item.Key)?before.Quantities[item.Key]:0;
                // Inventory must rise by exactly the harvested total. The indexer throws if the
                // item is missing after the build.
                if(check.Quantities[item.Key]!=beforeQuantity+item.Value) throw new Exception("Harvest inventory verification failed");
            }
            foreach(var crop in before.Crops.Where(x=>!selected.Contains(x.Id)))
            {
                var after=check.Crops.Single(x=>x.Id==crop.Id);
                // Each unselected plot may have moved, so its bytes are compared at the old
                // position in the original and the new position in the result.
                if(!Same(Slice(before.Bytes,crop.Start,crop.End-crop.Start),Slice(output,after.Start,after.End-after.Start))) throw new Exception("Harvest changed an unselected plot");
            }
            return output;
        }
        finally{File.Delete(temp);}
    }
    /// <summary>
    /// Loads update-permits.json and merges the required keys of each chosen rule into the permit
    /// list. The list in the Progress record is rewritten and the record length is adjusted.
    /// </summary>
    public byte[] GrantUpdatePermits(byte[] output,IEnumerable<string> selected)
    {
        string temp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(temp,output);
            SaveModel m=new SaveModel(temp,Items);
            List<UpdatePermit> rules=new JavaScriptSerializer().Deserialize<List<UpdatePermit>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"update-permits.json")));
            List<string> keys=m.ReadProgressionPermitKeys();
            // Add each requested reward once, without disturbing rewards already earned.
            foreach(string id in selected.Distinct())
                foreach(var required in rules.Single(x=>x.Id==id).RequiredKeys)
                {
                    // Keys are compared as Base64 strings. Existing entries keep their order and
                    // new ones are appended.
                    string key=Convert.ToBase64String(GuidBytes(required));
                    if(!keys.Contains(key)) keys.Add(key);
                }
            List<Patch> patches=new List<Patch>();
            m.RangePatch(patches,"permits",IntBytes(keys.Count+1).Concat(keys.SelectMany(x=>Convert.FromBase64String(x))).ToArray());
            int delta=patches.Sum(x=>x.Bytes.Length-x.Width);
            if(delta!=0) patches.Add(new Patch{Offset=m.Progress.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(m.Progress.Length+delta)});
            return m.PatchBytes(patches);
        }
        finally{File.Delete(temp);}
    }
    /// <summary>
    /// Fills BuildingLabels from base records whose schema has an iid and a customData struct (tag
    /// 10) with a string label field (tag 4). The record must also have a base name. Any exception
    /// clears all labels and stores the message in UpdateFeatureError.
    /// </summary>
    void FindUpdateFeatures()
    {
        try
        {
            foreach(var record in baseRecords)
            {
                if(!baseSchema.TryGetValue(record.Hash,out var fields) || !fields.Any(x=>x.name=="customData")) continue;
                if(!fields.Any(x=>x.name=="iid") || !BaseNames.TryGetValue(record.Id,out string baseName)) continue;
                var data=fields.Single(x=>x.name=="customData");
                if(data.type.tag!=10 || data.type.fields==null || !data.type.fields.Any(x=>x.name=="label" && x.type.tag==4)) continue;
                var ranges=BaseRanges(record,"customData");
                // count-1 acts as a presence mask. Each nullable field takes the next bit in turn,
                // and a count of 0 means no field is present.
                int offset=ranges["customData"][0], count=ReadInt(Bytes,ref offset);
                int itemCount=count-1, labelBit=0, walkBit=0; string label=""; bool afterLabel=false;
                var prefix=new List<byte>(); var suffix=new List<byte>();
                foreach(var field in data.type.fields)
                {
                    bool nullable=Nullable(field.type); int bit=nullable?(1<<labelBit++):0;
                    // An absent non-nullable field is later written back as a zero int. An absent
                    // nullable field adds no bytes.
                    bool include=count!=0 && (!nullable || (itemCount&bit)!=0); int start=offset;
                    if(include) SkipBase(field.type,ref offset);
                    // Fields before the label go into Prefix and fields after it go into Suffix.
                    // This lets a rewrite drop in a new label between them.
                    if(field.name=="label"){walkBit=bit;if(include)label=BaseString(new[]{start,offset});afterLabel=true;}
                    else (afterLabel?suffix:prefix).AddRange(include?Slice(Bytes,start,offset-start):!nullable?IntBytes(0):new byte[0]);
                }
                // The walk must end exactly at the range end, and the label must be nullable so
                // that it has a mask bit.
                if(offset!=ranges["customData"][1] || walkBit==0) throw new Exception("Unsupported building customization layout");
                var iid=BaseRanges(record,"iid");
                var item=Items.FirstOrDefault(x=>Same(x.Key,Slice(Bytes,iid["iid"][0],8)));
                // The stored prefix forces the label bit on. For example, if the label is the
                // second nullable field and count is 1, the prefix count becomes (0|2)+1=3.
                BuildingLabels.Add(new BuildingLabel{Id=record.Id,Name=item==null?"Building":item.Name,BaseName=baseName,Label=label,Record=record,Start=ranges["customData"][0],End=ranges["customData"][1],Prefix=IntBytes((((count==0?0:itemCount)|walkBit)+1)).Concat(prefix).ToArray(),Suffix=suffix.ToArray(),Type=data.type});
            }
        }
        catch(Exception e){BuildingLabels.Clear();UpdateFeatureError=e.Message;}
    }
    /// <summary>
    /// Rebuilds each chosen customData range as prefix, string length, UTF-8 text and suffix. It
    /// then corrects the length of every record that changed size.
    /// </summary>
    public byte[] SetBuildingLabels(byte[] output,Dictionary<string,string> changes)
    {
        string temp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(temp,output);
            SaveModel m=new SaveModel(temp,Items);
            if(m.UpdateFeatureError!=null) throw new Exception(m.UpdateFeatureError);
            var patches=new List<Patch>();
            foreach(var change in changes)
            {
                if(change.Value.Length>80 || change.Value.Any(char.IsControl)) throw new Exception("Building labels must be at most 80 characters and contain no control characters.");
                var label=m.BuildingLabels.Single(x=>x.Id==change.Key);
                var text=Encoding.UTF8.GetBytes(change.Value);
                // The string length written is the UTF-8 byte count plus one, so "Hangar" is
                // written as 7.
                patches.Add(new Patch{Offset=label.Start,Width=label.End-label.Start,Bytes=label.Prefix.Concat(IntBytes(text.Length+1)).Concat(text).Concat(label.Suffix).ToArray()});
            }
            // Groups patches by their record so that each record gets a single length patch.
            foreach(var group in patches.GroupBy(x=>m.BuildingLabels.First(l=>l.Start==x.Offset).Record.Header).ToArray())
            {
                var record=m.BuildingLabels.First(x=>x.Record.Header==group.Key).Record;
                int delta=group.Sum(x=>x.Bytes.Length-x.Width);
                if(delta!=0) patches.Add(new Patch{Offset=record.Header+28,Width=4,Bytes=BitConverter.GetBytes(record.Length+delta)});
            }
            return m.PatchBytes(patches);
        }
        finally{File.Delete(temp);}
    }
    /// <summary>
    /// Removes the chosen missions from the completed keys, the matching flags, the active missions
    /// and the pinned UIDs. It then parses the result again and throws if any chosen mission is
    /// still completed or active.
    /// </summary>
    public byte[] ResetMissions(byte[] output,IEnumerable<string> selected)
    {
        string temp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(temp,output); SaveModel m=new SaveModel(temp,Items);
            var ids=new HashSet<string>();
            foreach(string id in selected)
            {
                Mission mission=m.Quests.Missions.Single(x=>x.Id==id);
                // A mission with a non-empty DisabledReason blocks the whole reset.
                if(mission.DisabledReason!="") throw new Exception("Unsupported quest reset: "+mission.Name);
                ids.Add(Convert.ToBase64String(mission.Key));
            }
            List<Patch> patches=new List<Patch>();
            int pos=m.ProgressRanges["completedMissions"][0], count=ReadInt(m.Bytes,ref pos);
            var kept=new List<byte[]>(); var removed=new HashSet<int>();
            // Completed entries are 8-byte keys. Removed positions are kept so that the matching
            // flags can be dropped at the same index.
            for(int i=0;i<count-1;i++){string key=Convert.ToBase64String(m.Bytes,pos,8);if(ids.Contains(key))removed.Add(i);else kept.Add(m.Bytes.Skip(pos).Take(8).ToArray());pos+=8;}
            m.RangePatch(patches,"completedMissions",IntBytes(kept.Count+1).Concat(kept.SelectMany(x=>x)).ToArray());
            pos=m.ProgressRanges["completedMissionsFlags"][0]; int flagsCount=ReadInt(m.Bytes,ref pos);
            // The flags list must be exactly as long as the completed list, or the index match
            // above would be wrong.
            if(flagsCount!=count) throw new Exception("Quest completion/flags count mismatch; reset blocked");
            var flags=new List<int>(); for(int i=0;i<flagsCount-1;i++){int value=ReadInt(m.Bytes,ref pos);if(!removed.Contains(i))flags.Add(value);}
            m.RangePatch(patches,"completedMissionsFlags",IntBytes(flags.Count+1).Concat(flags.SelectMany(x=>IntBytes(x))).ToArray());
            var active=m.ActiveMissions.Where(x=>!ids.Contains(x.Key)).ToList();
            m.RangePatch(patches,"staticMissions",IntBytes(active.Count+1).Concat(active.SelectMany(x=>m.Bytes.Skip(x.Start).Take(x.End-x.Start))).ToArray());
            // A length patch for the Progress record is added even when the size change is zero.
            int delta=patches.Sum(x=>x.Bytes.Length-x.Width);patches.Add(new Patch{Offset=m.Progress.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(m.Progress.Length+delta)});
            // Pinned missions live in another record, referenced from the Progress owner, so their
            // size change patches that record's own length field.
            Record pins=m.ReferenceRecord("475a1c7f4bd0",m.Progress.Owner);int[] pinnedRange=m.AccountRanges(pins,"475a1c7f4bd0","pinnedMissions")["pinnedMissions"];
            int pinnedPos=pinnedRange[0],pinnedCount=ReadInt(m.Bytes,ref pinnedPos);
            // Pins refer to active missions by UID, not by key, so the UIDs of the removed
            // missions are collected here.
            var removedIds=new HashSet<int>(m.ActiveMissions.Where(x=>ids.Contains(x.Key)).Select(x=>x.UID));
            var pinned=new List<int>();for(int i=0;i<pinnedCount-1;i++){int uid=ReadInt(m.Bytes,ref pinnedPos);if(!removedIds.Contains(uid))pinned.Add(uid);}
            byte[] pinnedBytes=IntBytes(pinned.Count+1).Concat(pinned.SelectMany(x=>IntBytes(x))).ToArray();
            patches.Add(new Patch{Offset=pinnedRange[0],Width=pinnedRange[1]-pinnedRange[0],Bytes=pinnedBytes});
            delta=pinnedBytes.Length-(pinnedRange[1]-pinnedRange[0]);
            if(delta!=0)patches.Add(new Patch{Offset=pins.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(pins.Length+delta)});
            output=m.PatchBytes(patches);File.WriteAllBytes(temp,output);SaveModel check=new SaveModel(temp,Items);
            if(check.CompletedMissions.Overlaps(ids)||check.ActiveMissions.Any(x=>ids.Contains(x.Key)))throw new Exception("Quest reset verification failed");
            return output;
        }
        finally{File.Delete(temp);}
    }
    /// <summary>
    /// Returns each 8-byte permit entry as Base64. The count must be between 1 and 10000, and the
    /// entries must fill the range exactly, so a count of 3 means 2 entries and 16 bytes.
    /// </summary>
    public List<string> ReadProgressionPermitKeys()
    {
        int[] range=ProgressRanges["permits"];int offset=range[0],count=ReadInt(Bytes,ref offset);
        if(count<1 || count>10000 || offset+(count-1)*8!=range[1]) throw new Exception("Unsupported progression permit list");
        var keys=new List<string>();
        for(int i=0;i<count-1;i++){keys.Add(Convert.ToBase64String(Bytes,offset,8));offset+=8;}
        return keys;
    }
}
