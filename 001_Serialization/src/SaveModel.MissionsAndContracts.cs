/*
 * Edits a binary save by collecting Patch records (offset, width of bytes replaced, new bytes) and
 * splicing them all in one pass with PatchBytes. Mission restore writes the current output to a
 * temp file and reloads it as a SaveModel. It then plans the missions with their prerequisites and
 * applies rewards through Build. After reloading again, it rewrites the mission, permit, custo,
 * money and pinned lists plus the enclosing record lengths. Contract preparation does the same for
 * the delivered lists that FindContracts locates. Lists are stored as a count one larger than the
 * element count, so readers loop count-1 times and writers emit Count+1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

public partial class SaveModel {
  /// <summary>
  /// Returns the total byte growth of the patches it adds, so the caller can adjust enclosing
  /// lengths. Permit keys are Base64 strings of 8-byte GuidBytes values, so they can be compared
  /// with list entries read from the save.
  /// </summary>
  private int AddProgressionPermitPatches(Dictionary<string,decimal> values,Dictionary<string,int> research,List<Patch> patches,bool syncLevels){
    List<ProgressionPermit> feats=new JavaScriptSerializer().Deserialize<List<ProgressionPermit>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"progression-permits.json")));
    string[] kinds={"Exploration","Technology","Science","Social"};
    // The catalog must hold exactly 23 entries with distinct names and distinct guids, otherwise
    // nothing is patched.
    if(feats.Count!=23||feats.Select(x=>x.Name).Distinct().Count()!=23||feats.Select(x=>x.Guid).Distinct().Count()!=23)throw new Exception("Invalid progression catalog");
    // The snapshot lets the method skip the permits patch entirely when syncing and research leave
    // the key list unchanged.
    List<string> keys=ReadProgressionPermitKeys();var originalKeys=keys.ToArray();
    // A level must be a whole number from 0 to the game cap, so 3.5 or a negative value throws.
    // Values passed in override the stored field.
    foreach(string kind in syncLevels?kinds:new string[0]){Field level=Fields.Single(x=>x.Name==kind+" level");decimal value=values.ContainsKey(level.Name)?values[level.Name]:level.Value;if(value<0||value>MaxProgressionLevel(kind+" level")||value!=decimal.Truncate(value))throw new Exception("Progression levels must be within the available game level caps");foreach(var feat in feats.Where(x=>x.Kind==kind).OrderBy(x=>x.Level)){int lv=feat.Level;string id=Convert.ToBase64String(GuidBytes(feat.Guid));
      // A permit above the new level is removed through Cascade when the tree catalog has a node
      // for it. Otherwise only its own key is dropped.
      if(lv>value&&keys.Contains(id)){List<TreePermit> nodes=TreeCatalog();TreePermit node=nodes.SingleOrDefault(x=>x.Guid==feat.Guid);if(node!=null)keys=Cascade(node,false,new HashSet<string>(keys),nodes.Where(x=>x.Guid!=null).ToList()).ToList();else keys.Remove(id);}
      if(lv<=value&&!keys.Contains(id))keys.Add(id);}}
    // Incoming research entries override the model's stored research where both name the same
    // item.
    var discovered=new Dictionary<string,int>(Research);foreach(var kv in research)discovered[kv.Key]=kv.Value;
    var researchPermits=new JavaScriptSerializer().Deserialize<List<ResearchPermit>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"research-permits.json")));
    // Passes repeat until one adds nothing. Permits with an empty Requires list are never added
    // here.
    bool added;do{added=false;
      foreach(var permit in researchPermits){string id=Convert.ToBase64String(GuidBytes(permit.Guid));
        if(!keys.Contains(id)&&permit.Requires.Count>0&&permit.Requires.All(r=>discovered.ContainsKey(r.Item)&&discovered[r.Item]>=r.Level)){keys.Add(id);added=true;}
      }
    }while(added);
    // The known plant list holds 8-byte keys, each followed by an int value.
    int total=0;int[] known=ProgressRanges["knownPlants"];int offset=known[0];int known_count=ReadInt(Bytes,ref offset);
    var known_keys=new List<string>();var known_values=new List<int>();
    for(int i=0;i<known_count-1;i++){known_keys.Add(Convert.ToBase64String(Bytes,offset,8));offset+=8;known_values.Add(ReadInt(Bytes,ref offset));}
    // Parsing must end exactly at the range end, or the layout is not the expected one.
    if(offset!=known[1])throw new Exception("Unsupported known plant list");
    // Each research permit of type Plant that is now held makes its plant known, with value 0 if
    // it was absent.
    foreach(var permit in researchPermits.Where(r=>r.Type=="Plant"&&r.PlantGuid!=null&&keys.Contains(Convert.ToBase64String(GuidBytes(r.Guid))))){
      string id=Convert.ToBase64String(GuidBytes(permit.PlantGuid));
      if(!known_keys.Contains(id)){known_keys.Add(id);known_values.Add(0);}
    }
    // The list is rebuilt only when entries were added. The size change (new length minus old
    // range width) is added to total.
    if(known_keys.Count!=known_count-1){List<byte> restored=new List<byte>(IntBytes(known_keys.Count+1));for(int i=0;i<known_keys.Count;i++){restored.AddRange(Convert.FromBase64String(known_keys[i]));restored.AddRange(IntBytes(known_values[i]));}patches.Add(new Patch{Offset=known[0],Width=known[1]-known[0],Bytes=restored.ToArray()});total+=restored.Count-(known[1]-known[0]);}
    if(keys.SequenceEqual(originalKeys))return total;
    byte[] restoredKeys=IntBytes(keys.Count+1).Concat(keys.SelectMany(x=>Convert.FromBase64String(x))).ToArray();
    int[] range=ProgressRanges["permits"];
    patches.Add(new Patch{Offset=range[0],Width=range[1]-range[0],Bytes=restoredKeys});
    return total+restoredKeys.Length-(range[1]-range[0]);
  }
  /// <summary>
  /// Loads the quest catalog and records completed mission keys. It also walks each active mission
  /// entry field by field using the schema, keeping its byte span so RestoreMissions can copy or
  /// drop it whole.
  /// </summary>
  public void FindQuests(){
    Quests=new JavaScriptSerializer().Deserialize<QuestCatalog>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"quests.json")));foreach(Mission m in Quests.Missions)m.Key=GuidBytes(m.Guid);
    int offset=ProgressRanges["completedMissions"][0];int count=ReadInt(Bytes,ref offset);
    for(int i=0;i<count-1;i++){CompletedMissions.Add(Convert.ToBase64String(Bytes,offset,8));offset+=8;}
    offset=ProgressRanges["staticMissions"][0];count=ReadInt(Bytes,ref offset);
    // Every active entry must begin with a 1 byte.
    for(int i=0;i<count-1;i++){var state=new MissionState{Start=offset};if(Bytes[offset++]!=1)throw new Exception("Unsupported mission state");
      // Skip moves past the field whatever its type, and the uid, guid and eventsFlags values are
      // read back from the field's start.
      foreach(var field in Schema.structs["st.dat.MissionInfo"].fields){int start=offset;Skip(field.type,ref offset);if(field.name=="uid"){int p=start;state.UID=ReadInt(Bytes,ref p);}if(field.name=="guid")state.Key=Convert.ToBase64String(Bytes,start,8);if(field.name=="eventsFlags"){int p=start;state.Events=ReadInt(Bytes,ref p);}}
      state.End=offset;ActiveMissions.Add(state);}
    if(offset!=ProgressRanges["staticMissions"][1])throw new Exception("Mission list boundary mismatch");
  }
  /// <summary>
  /// Depth-first: prerequisites are added before the missions needing them. Completed or already
  /// seen missions are skipped, and the seen check happens before recursion so a cycle cannot
  /// recurse forever. An unknown id makes Single throw.
  /// </summary>
  public List<Mission> MissionPlan(IEnumerable<string> selected){
    var plan=new List<Mission>();var seen=new HashSet<string>();Action<Mission> add=null;add=m=>{
      if(CompletedMissions.Contains(Convert.ToBase64String(m.Key))||!seen.Add(m.Id))return;
      if(m.DisabledReason=="Online only"||m.DisabledReason=="Test or deprecated definition")throw new Exception(m.Name+" cannot be restored in an offline save.");
      foreach(string id in m.Requires)add(Quests.Missions.Single(x=>x.Id==id));
      plan.Add(m);
    };
    foreach(string id in selected)add(Quests.Missions.Single(x=>x.Id==id));
    return plan;
  }
  /// <summary>
  /// Sums are taken over the same plan that RestoreMissions would apply.
  /// </summary>
  public string MissionPreview(IEnumerable<string> selected){List<Mission> plan=MissionPlan(selected);return plan.Count+" missions (including prerequisites), +"+plan.Sum(x=>x.Credits)+" credits, +"+plan.Sum(x=>x.Xp)+" XP, +"+plan.Sum(x=>x.Nxt)+" NXT. Includes defined permits and unreceived NPC grants.";}
  /// <summary>
  /// Example: a 100-byte save with a patch at 10 of width 4 and 6 new bytes gives 102 bytes. Bytes
  /// 0-9 are copied, then the 6 new bytes, then source 14-99. Sorting plus the overlap check keep
  /// replaced ranges disjoint.
  /// </summary>
  private byte[] PatchBytes(List<Patch> patches){
    int source=0,dest=0;var output=new byte[Bytes.Length+patches.Sum(x=>x.Bytes.Length-x.Width)];
    foreach(var patch in patches.OrderBy(x=>x.Offset)){
      if(patch.Offset<source)throw new Exception("Overlapping save changes");
      int n=patch.Offset-source;Buffer.BlockCopy(Bytes,source,output,dest,n);dest+=n;Buffer.BlockCopy(patch.Bytes,0,output,dest,patch.Bytes.Length);dest+=patch.Bytes.Length;source=patch.Offset+patch.Width;
    }
    Buffer.BlockCopy(Bytes,source,output,dest,Bytes.Length-source);return output;
  }
  private void RangePatch(List<Patch> patches,string field,byte[] bytes){int[] range=ProgressRanges[field];patches.Add(new Patch{Offset=range[0],Width=range[1]-range[0],Bytes=bytes});}
  /// <summary>
  /// Returns the rebuilt list without patching. Existing order is kept and only keys not already
  /// present are appended.
  /// </summary>
  private byte[] AppendGuids(string field,IEnumerable<byte[]> added){
    int offset=ProgressRanges[field][0];int count=ReadInt(Bytes,ref offset);var values=new List<byte[]>();
    for(int i=0;i<count-1;i++){values.Add(Bytes.Skip(offset).Take(8).ToArray());offset+=8;}
    foreach(var key in added)if(!values.Any(x=>Same(x,key)))values.Add(key);
    return IntBytes(values.Count+1).Concat(values.SelectMany(x=>x)).ToArray();
  }
  /// <summary>
  /// The save is rebuilt in two stages, each reloaded from a temp file so ranges and offsets match
  /// the bytes being patched. The temp file is deleted even on failure.
  /// </summary>
  public byte[] RestoreMissions(byte[] output,IEnumerable<string> selected){
    string tempPath=System.IO.Path.GetTempFileName();
    try{
      System.IO.File.WriteAllBytes(tempPath,output);var model=new SaveModel(tempPath,Items);
      List<Mission> plan=model.MissionPlan(selected);if(plan.Count==0)return output;
      // Credit fields are scaled down by 100 before mission credits are added to Personal credits.
      var values=model.Fields.ToDictionary(x=>x.Name,x=>x.Credit?x.Value/100m:x.Value);
      values["Personal credits"]+=plan.Sum(x=>x.Credits);
      // A level rises while XP reaches 50*(level+1)^2 and the cap is not hit. From level 2, 450 XP
      // gives level 3, and 800 would give level 4.
      foreach(var group in plan.Where(x=>x.Xp>0).GroupBy(x=>x.XpKind)){if(Array.IndexOf(new[]{"Exploration","Technology","Science","Social"},group.Key)<0)throw new Exception("Unsupported XP reward");values[group.Key+" XP"]+=group.Sum(x=>x.Xp);while(values[group.Key+" level"]<MaxProgressionLevel(group.Key+" level")&&values[group.Key+" XP"]>=50*(values[group.Key+" level"]+1)*(values[group.Key+" level"]+1)) values[group.Key+" level"]++;}
      var research=new Dictionary<string,int>();
      var items=new Dictionary<string,int>();
      foreach(var quest in plan){
        var state=model.ActiveMissions.SingleOrDefault(s=>s.Key==Convert.ToBase64String(quest.Key));
        // For a mission already active, a grant is skipped when it has no event or its event bit
        // is set in the saved flags. Blueprint and unknown items throw, totals use checked
        // addition, and new items get research entry 0.
        foreach(var grant in quest.Grants){if(state!=null&&(grant.Event==null||quest.Events.IndexOf(grant.Event)>=0&&(state.Events&(1<<quest.Events.IndexOf(grant.Event)))!=0))continue;foreach(var item in grant.Items){if(!Items.Any(i=>i.Id==item.Key)||item.Key=="Blueprint")throw new Exception("Unsupported quest item reward: "+item.Key);items[item.Key]=checked((items.ContainsKey(item.Key)?items[item.Key]:0)+item.Value);if(!model.Research.ContainsKey(item.Key))research[item.Key]=0;}}
      }
      // The model is reloaded after Build because the rebuilt bytes shift every range used below.
      output=model.Build(values,research,items,false);System.IO.File.WriteAllBytes(tempPath,output);model=new SaveModel(tempPath,Items);
      var patches=new List<Patch>();var ids=new HashSet<string>(plan.Select(x=>Convert.ToBase64String(x.Key)));
      RangePatchFor(model,patches,"completedMissions",model.AppendGuids("completedMissions",plan.Select(x=>x.Key)));
      int o=model.ProgressRanges["completedMissionsFlags"][0];int n=ReadInt(model.Bytes,ref o);
      var flags=new List<byte>(model.Bytes.Skip(o).Take(model.ProgressRanges["completedMissionsFlags"][1]-o));
      // Each restored mission gets a mask with all its event bits set. Three events give 7, and 31
      // or more give int.MaxValue.
      foreach(var q in plan){flags.AddRange(IntBytes(q.Events.Count>=31?int.MaxValue:(1<<q.Events.Count)-1));}
      RangePatchFor(model,patches,"completedMissionsFlags",IntBytes(n+plan.Count).Concat(flags).ToArray());
      // Restored missions leave the active list, while the rest are copied byte for byte from
      // their recorded spans.
      var active=model.ActiveMissions.Where(s=>!ids.Contains(s.Key)).ToList();
      RangePatchFor(model,patches,"staticMissions",IntBytes(active.Count+1).Concat(active.SelectMany(s=>model.Bytes.Skip(s.Start).Take(s.End-s.Start))).ToArray());
      RangePatchFor(model,patches,"permits",model.AppendGuids("permits",plan.Where(x=>!string.IsNullOrEmpty(x.Permit)).Select(q=>GuidBytes(model.Quests.Permits[q.Permit]))));
      RangePatchFor(model,patches,"unlockedCustos",model.AppendGuids("unlockedCustos",plan.Where(x=>!string.IsNullOrEmpty(x.Custo)).Select(q=>GuidBytes(model.Quests.Custos[q.Custo]))));
      o=model.ProgressRanges["softMoney"][0];n=ReadInt(model.Bytes,ref o);RangePatchFor(model,patches,"softMoney",IntBytes(checked(n+plan.Sum(x=>x.Nxt))));
      // Only progress-record patches are summed here, because the pinned list patches below belong
      // to the account record.
      int progressDelta=patches.Sum(x=>x.Bytes.Length-x.Width);
      var account=model.ReferenceRecord("475a1c7f4bd0",model.Progress.Owner);
      int[] trackedRange=model.AccountRanges(account,"475a1c7f4bd0","pinnedMissions")["pinnedMissions"];
      o=trackedRange[0];int count=ReadInt(model.Bytes,ref o);
      // Pinned missions are kept unless their UID belongs to an active mission that is being
      // restored.
      var remaining=new List<int>();var restoredUids=new HashSet<int>(model.ActiveMissions.Where(s=>ids.Contains(s.Key)).Select(s=>s.UID));
      for(int i=0;i<count-1;i++){int uid=ReadInt(model.Bytes,ref o);if(!restoredUids.Contains(uid))remaining.Add(uid);}
      byte[] trackedBytes=IntBytes(remaining.Count+1).Concat(remaining.SelectMany(IntBytes)).ToArray();
      patches.Add(new Patch{Offset=trackedRange[0],Width=trackedRange[1]-trackedRange[0],Bytes=trackedBytes});
      int pinnedDelta=trackedBytes.Length-(trackedRange[1]-trackedRange[0]);
      // The pinned list lives in the account record, so its own length field absorbs
      // only that list's growth.
      if(pinnedDelta!=0)patches.Add(new Patch{Offset=account.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(account.Length+pinnedDelta)});
      // The progress record's length field grows by the combined size change of its own patches.
      patches.Add(new Patch{Offset=model.Progress.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(model.Progress.Length+progressDelta)});
      return model.PatchBytes(patches);
    }finally{System.IO.File.Delete(tempPath);}
  }
  private static void RangePatchFor(SaveModel model,List<Patch> patches,string field,byte[] bytes){model.RangePatch(patches,field,bytes);}
  /// <summary>
  /// Each selected contract gets its delivered list rebuilt with one tag-1 entry per required item
  /// (quantity, item key). Its deliveries list gets tag-2 entries that also carry the owner. An
  /// unknown contract or item id makes Single throw.
  /// </summary>
  public byte[] PrepareContracts(byte[] output,IEnumerable<string> selected){
    string tempPath=System.IO.Path.GetTempFileName();
    try{
      System.IO.File.WriteAllBytes(tempPath,output);var model=new SaveModel(tempPath,Items);var patches=new List<Patch>();
      foreach(string id in selected){var contract=model.ActiveContracts.Single(x=>x.Id==id);List<byte> delivered=new List<byte>(IntBytes(contract.Definition.items.Count+1));List<byte> subscribed=new List<byte>(IntBytes(contract.Definition.items.Count+1));foreach(var item in contract.Definition.items){Item i=Items.Single(x=>x.Id==item.item);delivered.Add(1);delivered.AddRange(IntBytes(item.qty));delivered.AddRange(i.Key);subscribed.Add(2);subscribed.AddRange(IntBytes(item.qty));subscribed.AddRange(i.Key);subscribed.AddRange(model.Progress.Owner);}
        patches.Add(new Patch{Offset=contract.DeliveredStart,Width=contract.DeliveredEnd-contract.DeliveredStart,Bytes=delivered.ToArray()});
        patches.Add(new Patch{Offset=contract.DeliveriesStart,Width=contract.DeliveriesEnd-contract.DeliveriesStart,Bytes=subscribed.ToArray()});
      }
      // With nothing selected the input is returned unchanged. Otherwise the corporation record
      // length absorbs the combined size change.
      if(patches.Count==0)return output;int delta=patches.Sum(x=>x.Bytes.Length-x.Width);
      patches.Add(new Patch{Offset=model.Corporation.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(model.Corporation.Length+delta)});
      return model.PatchBytes(patches);
    }finally{System.IO.File.Delete(tempPath);}
  }
  /// <summary>
  /// Lists the joined corporation's contracts with their catalog definitions and the delivered and
  /// subscribed item lists PrepareContracts rewrites. Contracts the catalog lacks are not listed.
  /// </summary>
  void FindContracts(){
    if(Corporation==null)return;
    int[] range=BaseRanges(baseRecords.Single(x=>x.Start==Corporation.Start),"contracts")["contracts"];int p=range[0],count=ReadInt(Bytes,ref p);
    // Each contract entry must start with a 1 byte, and its fields are walked by schema to find
    // the two list spans.
    for(int i=0;i<count-1;i++){var c=new ActiveContract{Start=p};if(Bytes[p++]!=1)throw new Exception("Unsupported contract");
      foreach(var f in Schema.structs["st.Contract"].fields){int s=p;SkipBase(f.type,ref p);
        // The definition is matched by the 8-byte guid at the field's start.
        if(f.name=="guid")c.Definition=Quests.Contracts.SingleOrDefault(x=>Same(GuidBytes(x.guid),Slice(Bytes,s,8)));
        if(f.name=="delivered"){c.DeliveredStart=s;c.DeliveredEnd=p;}
        if(f.name=="deliveries"){c.DeliveriesStart=s;c.DeliveriesEnd=p;}}
      c.End=p;if(c.Definition!=null){c.Id=c.Definition.id;ActiveContracts.Add(c);}}
  }
  /// <summary>
  /// The range must hold exactly one int, nothing more.
  /// </summary>
  private int RemoteInt(int[] range){int offset=range[0];int value=ReadInt(Bytes,ref offset);if(offset!=range[1])throw new Exception("Invalid pod integer field.");return value;}
  /// <summary>
  /// A single zero byte means no reference. Anything else must be exactly 8 bytes.
  /// </summary>
  private string RemoteRef(int[] range){if(range[1]-range[0]==1&&Bytes[range[0]]==0)return null;if(range[1]-range[0]!=8)throw new Exception("Invalid pod reference.");return UID(Bytes,range[0]);}
  /// <summary>
  /// Ranges under 9 bytes give "Unknown pod". Otherwise the key after the first byte is looked up,
  /// and an unmatched key gives "Extractor pod".
  /// </summary>
  private string RemoteItem(int[] range){if(range[1]-range[0]<9)return "Unknown pod";string key=UID(Bytes,range[0]+1);Item item=Items.FirstOrDefault(x=>Convert.ToBase64String(x.Key)==key);return item==null?"Extractor pod":item.Name;}
}
