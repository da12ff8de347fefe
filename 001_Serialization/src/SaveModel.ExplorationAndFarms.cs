/*
 * Reads a save's exploration and farm data and builds patched copies of the save bytes.
 * FindExploration loads two JSON catalogs from the program folder, links world systems, planets
 * and resource managers, reads each system's discovery state, and on any failure records
 * ExplorationError and empties those collections. FindFarms does the same for farm zones and
 * crops. RevealExploration and CompleteCrops write the incoming bytes to a temp file, build a
 * fresh SaveModel from them, collect Patch edits against that copy and add length corrections for
 * the net size change. RevealExploration then parses its result again and rejects it if
 * exploration data cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

public partial class SaveModel
{
public void FindExploration()
{
 try
 {
  var s=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  var folder=AppDomain.CurrentDomain.BaseDirectory;
  // Entries in savedSchemas replace same-named entries loaded from world-schema.json.
  worldSchema=s.Deserialize<Dictionary<string,List<SchemaField>>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(folder,"world-schema.json")));
  foreach(var saved in savedSchemas)worldSchema[saved.Key]=saved.Value;
  explorationCatalog=s.Deserialize<ExplorationCatalog>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(folder,"exploration-catalog.json")));
  // Maps each sector record's id, read 36 bytes before the record start, to its id string;
  // RevealExploration uses this to mark sectors known.
  foreach(var r in Records("d2bfc67fae62")){
   var v=WorldRecord(r,"d2bfc67fae62");
   worldSectors.Add(UID(Bytes,r.Start-36),(string)v["id"]);
  }
  foreach(var r in Records("c2bd26e85825")){
   var v=WorldRecord(r,"c2bd26e85825");
   var inf=Obj(v["inf"]);
   WorldSystems.Add(new WorldSystem{Id=UID(Bytes,r.Start-36),Sector=(string)v["sector"],Name=inf.ContainsKey("name")?(string)inf["name"]:(string)inf["id"],Planets=UIDs(v["planets"]),Buildings=UIDs(v["buildings"]),Nears=UIDs(v["nears"])});
  }
  // Systems must exist and have distinct ids, because discovery states and planet ownership are
  // matched by id.
  if(WorldSystems.Count==0||WorldSystems.Select(x=>x.Id).Distinct().Count()!=WorldSystems.Count)throw new Exception("World systems cannot be uniquely identified");
  // Records of both class hashes are read as planets in the same way.
  foreach(var hash in new[]{"3bd9517b9557","aa235fb40274"})foreach(var r in Records(hash)){
   var v=WorldRecord(r,hash);
   var inf=Obj(v["inf"]);
   var p=new WorldPlanet{
    Id=UID(Bytes,r.Start-36),
    Owner=Convert.ToBase64String(r.Owner),
    Name=inf.ContainsKey("name")?(string)inf["name"]:(inf.ContainsKey("id")?(string)inf["id"]:"Unnamed planet"),
    POICount=v["data"]==null?0:Arr(Obj(v["data"])["pois"]).Count
   };
   // A row with a non-null resource is looked up in Groups, otherwise its group is looked up in
   // GenerationGroups; only visible resources add their canonical guid, so CandidateGuids may hold
   // duplicates.
   foreach(var e in Arr(inf["resources"])){
    var row=Obj(e);
    var isResource=row.ContainsKey("resource")&&row["resource"]!=null;
    var name=(string)row[isResource?"resource":"group"];
    var groups=isResource?explorationCatalog.Groups:explorationCatalog.GenerationGroups;
    if(!groups.ContainsKey(name))throw new Exception("Resource group absent from catalog: "+name);
    foreach(var guid in groups[name]){
     var rd=explorationCatalog.Resources[guid];
     if(rd.Visible)p.CandidateGuids.Add(Convert.ToBase64String(GuidBytes(rd.CanonicalGuid)));
    }
   }
   WorldPlanets.Add(p.Id,p);
  }
  foreach(var r in Records("999beea95893")){
   var v=WorldRecord(r,"999beea95893");
   // Generated is true when the manager holds a resources value; the first element of each summary
   // entry becomes a ResourceGuid.
   if(!WorldPlanets.TryGetValue((string)v["planet"],out var p))throw new Exception("Resource manager has an unknown planet");
   p.Generated=v["resources"]!=null;
   foreach(var e in Arr(v["summary"]))p.ResourceGuids.Add((string)Arr(e)[0]);
  }
  foreach(var w in WorldSystems){
   // These limits match the bit packing in RevealExploration: one explored bit per planet, one
   // route bit per near system in an int, and four POI bits per planet, so 8 planets use all 32
   // bits.
   if(w.Planets.Count>8||w.Nears.Count>31)throw new Exception("World exceeds supported discovery bit layout");
   foreach(var id in w.Planets)if(!WorldPlanets.ContainsKey(id)||WorldPlanets[id].Owner!=w.Id||WorldPlanets[id].POICount>4)throw new Exception("Planet relationship or POI layout is unsupported");
  }
  // With the owner check above, equal counts mean no planet is left outside some system's list.
  if(WorldSystems.Sum(x=>x.Planets.Count)!=WorldPlanets.Count)throw new Exception("World contains unlinked planets");
  var pos=ProgressRanges["systems"][0];
  // The systems field is decoded with the schema from the start of its progress range and must end
  // exactly at the range end.
  var rawSystems=Arr(ReadWorld(Schema.fields.Single(x=>x.name=="systems").type,ref pos));if(pos!=ProgressRanges["systems"][1])throw new Exception("Discovery record boundary mismatch");
  // Each raw entry is a pair of system id and discovery state object.
  foreach(var raw in rawSystems){var pair=Arr(raw);ExplorationStates.Add((string)pair[0],Obj(pair[1]));}
 }
 catch(Exception ex){ExplorationError=ex.Message;WorldSystems.Clear();WorldPlanets.Clear();ExplorationStates.Clear();}
}

public string ExplorationSummary()
{
 // ExplorationError is only set by the catch in FindExploration.
 if(ExplorationError!=null)return "Exploration unavailable for this save: "+ExplorationError;
 int generated=WorldPlanets.Values.Count(x=>x.Generated);
 return WorldSystems.Count.ToString()+" systems / "+WorldPlanets.Count.ToString()+" planets and asteroid fields / "+generated.ToString()+" with generated resource nodes.\r\nUses this save's world relationships and planet ordering. No layout or seed changes.";
}

static byte[] KeyList(IEnumerable<string>keys)
{
 // The count is written plus one, then the raw key bytes; two keys give IntBytes(3) followed by
 // both keys.
 var l=keys.ToList();return IntBytes(l.Count+1).Concat(l.SelectMany(x=>Convert.FromBase64String(x))).ToArray();
}

static List<string>ExistingKeys(Dictionary<string,object>d,string key)
{
 return d.ContainsKey(key)?UIDs(d[key]):[];
}

static byte[]EncodeDiscovery(Dictionary<string,object>d)
{
 var b=new List<byte>();
 // Bit 1 marks objects and bit 2 marks planets, written plus one; a state with both writes 4, with
 // neither writes 1.
 int fields=(d.ContainsKey("objects")?1:0)|(d.ContainsKey("planets")?2:0);
 b.AddRange(IntBytes(fields+1));b.AddRange(IntBytes((int)d["instDiscoveredBits"]));
 if(d.ContainsKey("objects"))b.AddRange(KeyList(UIDs(d["objects"])));
 b.AddRange(IntBytes((int)d["planetExploredBits"]));
 if(d.ContainsKey("planets")){
  var planets=Arr(d["planets"]);b.AddRange(IntBytes(planets.Count+1));
  foreach(var raw in planets){
   // Bit 2 is always set for the planet key; commonRes adds 1 and uniqueResIds adds 4, so a planet
   // with only commonRes writes 4.
   var p=Obj(raw);int planetFields=2|(p.ContainsKey("commonRes")?1:0)|(p.ContainsKey("uniqueResIds")?4:0);
   b.AddRange(IntBytes(planetFields+1));
   if(p.ContainsKey("commonRes"))b.AddRange(KeyList(UIDs(p["commonRes"])));
   b.AddRange(Convert.FromBase64String((string)p["planet"]));
   if(p.ContainsKey("uniqueResIds")){var ids=Arr(p["uniqueResIds"]);b.AddRange(IntBytes(ids.Count+1));foreach(var id in ids)b.AddRange(IntBytes((int)id));}
  }
 }
 // Field order must match the reader: mask, instDiscoveredBits, objects, planetExploredBits,
 // planets, poisDiscoveredBits, travelPathBits.
 b.AddRange(IntBytes((int)d["poisDiscoveredBits"]));b.AddRange(IntBytes((int)d["travelPathBits"]));
 return b.ToArray();
}

public byte[]RevealExploration(byte[]output,ExplorationOptions options)
{
 // With no option chosen the bytes are returned untouched and no temp file is made.
 if(!options.Any)return output;
 var temp=System.IO.Path.GetTempFileName();
 try
 {
  // Patches are computed on a model built from the output bytes, so offsets refer to those bytes.
  System.IO.File.WriteAllBytes(temp,output);var candidate=new SaveModel(temp,Items);
  if(candidate.ExplorationError!=null)throw new Exception(candidate.ExplorationError);
  var patches=new List<Patch>();
  if(options.Planets||options.PlanetResources||options.POIs||options.Routes){
   foreach(var w in candidate.WorldSystems){
    if(!candidate.ExplorationStates.TryGetValue(w.Id,out var st))
     candidate.ExplorationStates[w.Id]=st=new Dictionary<string,object>{["instDiscoveredBits"]=0,["planetExploredBits"]=0,["poisDiscoveredBits"]=0,["travelPathBits"]=0};
    // Revealing planets, their resources or POIs also lists every planet of the system among its
    // objects, keeping existing entries and dropping duplicates.
    if(options.Planets||options.PlanetResources||options.POIs)st["objects"]=ExistingKeys(st,"objects").Concat(w.Planets).Distinct().Cast<object>().ToList();
    // Sets one bit per planet; three planets give 0b111 = 7.
    if(options.Planets)st["planetExploredBits"]=(int)st["planetExploredBits"]|((1<<w.Planets.Count)-1);
    if(options.PlanetResources){
     var rows=st.ContainsKey("planets")?Arr(st["planets"]):[];
     foreach(var id in w.Planets){
      var row=rows.Select(Obj).SingleOrDefault(x=>(string)x["planet"]==id);
      if(row==null){row=new Dictionary<string,object>{["planet"]=id};rows.Add(row);}
      // Planets with generated nodes reveal their actual summary guids; others reveal every
      // visible candidate from the catalog.
      var p=candidate.WorldPlanets[id];var guids=p.Generated?p.ResourceGuids:p.CandidateGuids;
      row["commonRes"]=ExistingKeys(row,"commonRes").Concat(guids).Distinct().Cast<object>().ToList();
     }
     st["planets"]=rows;
    }
    if(options.POIs){
     int bits=(int)st["poisDiscoveredBits"];
     // Each planet owns four bits at 4*index; a planet at index 1 with 3 POIs adds 0b111<<4 =
     // 0x70.
     for(int i=0;i<w.Planets.Count;i++)bits|=((1<<candidate.WorldPlanets[w.Planets[i]].POICount)-1)<<(4*i);
     st["poisDiscoveredBits"]=bits;
    }
    // Two near systems give 0b11 = 3.
    if(options.Routes)st["travelPathBits"]=(int)st["travelPathBits"]|((1<<w.Nears.Count)-1);
   }
   // The whole systems range is rebuilt: count plus one, then each system key followed by its
   // encoded state.
   var body=new List<byte>(IntBytes(candidate.ExplorationStates.Count+1));
   foreach(var kv in candidate.ExplorationStates){body.AddRange(Convert.FromBase64String(kv.Key));body.AddRange(EncodeDiscovery(kv.Value));}
   candidate.RangePatch(patches,"systems",body.ToArray());
   // Every system's sector is added to knownSectors, leaving existing entries as they are.
   if(options.Planets||options.Routes)candidate.RangePatch(patches,"knownSectors",candidate.DiscoveryMap("knownSectors",candidate.WorldSystems.Select(x=>candidate.worldSectors[x.Sector])));
  }
  if(options.ResourceTypes||options.PlanetResources)
  {
   // knownResources holds a count plus one, then entries of an 8-byte key followed by an int;
   // existing entries are copied byte for byte.
   int pos=candidate.ProgressRanges["knownResources"][0];
   int existingCount=ReadInt(candidate.Bytes,ref pos);
   var existing=new HashSet<string>();var entries=new List<byte>();
   for(int i=0;i<existingCount-1;i++)
   {
    int start=pos;existing.Add(UID(candidate.Bytes,pos));pos+=8;ReadInt(candidate.Bytes,ref pos);
    entries.AddRange(candidate.Bytes.Skip(start).Take(pos-start));
   }
   if(pos!=candidate.ProgressRanges["knownResources"][1])throw new Exception("Resource discovery boundary mismatch");
   // ResourceTypes adds every visible catalog resource; otherwise only resources reachable from
   // planets are added, each new entry followed by an int of 0.
   foreach(var guid in (options.ResourceTypes
    ? candidate.explorationCatalog.Resources.Values.Where(x=>x.Visible).Select(x=>Convert.ToBase64String(GuidBytes(x.CanonicalGuid))).Distinct()
    : candidate.WorldPlanets.Values.SelectMany(x=>x.Generated?x.ResourceGuids:x.CandidateGuids).Distinct()))
    if(existing.Add(guid)){entries.AddRange(Convert.FromBase64String(guid));entries.AddRange(IntBytes(0));}
   candidate.RangePatch(patches,"knownResources",IntBytes(existing.Count+1).Concat(entries).ToArray());
  }
  int delta=patches.Sum(x=>x.Bytes.Length-x.Width);
  // The net size change of all patches is added to the progress record's length field.
  if(delta!=0)patches.Add(new Patch{Offset=candidate.Progress.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(candidate.Progress.Length+delta)});
  var result=candidate.PatchBytes(patches);System.IO.File.WriteAllBytes(temp,result);
  var verified=new SaveModel(temp,Items);
  // The patched bytes are parsed again, and failure to read exploration data aborts instead of
  // returning them.
  if(verified.ExplorationError!=null)throw new Exception("Exploration verification failed: "+verified.ExplorationError);
  return result;
 }
 finally{System.IO.File.Delete(temp);}
}

/// <summary>
/// Rebuilds a key map range: copies existing entries, appends each new distinct key with a single
/// zero byte, and rewrites the count plus one; two existing and one new key write a count of 4.
/// </summary>
byte[] DiscoveryMap(string field,IEnumerable<string> added)
{
 int pos=ProgressRanges[field][0];
 int existingCount=ReadInt(Bytes,ref pos);
 var existing=new HashSet<string>();var entries=new List<byte>();
 for(int i=0;i<existingCount-1;i++)
 {
  int start=pos;
  existing.Add(UID(Bytes,pos));
  pos+=8;ReadInt(Bytes,ref pos);
  entries.AddRange(Slice(Bytes,start,pos-start));
 }
 if(pos!=ProgressRanges[field][1])throw new Exception("Discovery map boundary mismatch: "+field);
 foreach(string guid in added.Distinct())if(existing.Add(guid)){entries.AddRange(Convert.FromBase64String(guid));entries.Add(0);}
 return IntBytes(existing.Count+1).Concat(entries).ToArray();
}

void FindFarms()
{
 try
 {
  var serial=new JavaScriptSerializer();
  var folder=AppDomain.CurrentDomain.BaseDirectory;
  // Plant catalog entries are keyed by the base64 of their guid bytes so they match the 8 bytes
  // read from each plot.
  var catalog=serial.Deserialize<List<FarmPlant>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(folder,"farm-plants.json"))).ToDictionary(x=>Convert.ToBase64String(GuidBytes(x.Guid)),x=>x);
  var acct=ReferenceRecord("475a1c7f4bd0",Progress.Owner);
  var acctR=AccountRanges(acct,"475a1c7f4bd0","selfCorpo");
  // "joined" is null when there is no corporation, so only the personal corporation's bases are scanned.
  string personal=UID(Bytes,acctR["selfCorpo"][0]),joined=Corporation==null?null:UID(Bytes,Corporation.Start-36);
  // Only bases of the player's own corporation, or also the joined one, whose class matches one of
  // two hashes are scanned.
  foreach(var root in baseRecords.Where(x=>(x.Owner==personal||joined!=null&&x.Owner==joined)&&(SameClass(x.Hash,"b4f39035b9d2")||SameClass(x.Hash,"b4f3119abab6"))))
  {
   var rootR=BaseRanges(root,"customName");string rootName=BaseString(rootR["customName"]);
   var members=BaseKeys(rootR["buildings"]);
   foreach(var farm in baseRecords.Where(x=>members.Contains(x.Id)&&SameClass(x.Hash,"64bf82be2823")))
    foreach(var zone in baseRecords.Where(x=>x.Owner==farm.Id&&SameClass(x.Hash,"e97956a61a35")))
    {
     // The zone is added first so FarmZones[^1] below refers to this zone.
     ReadFarmZone(root,rootName,farm,zone);
     var plotRange=BaseRanges(zone,"plots")["plots"];
     int p=plotRange[0];
     // The stored count is plots plus one and must lie between 1 and 10000.
     int count=ReadInt(Bytes,ref p);if(count<1||count>10000)throw new Exception("Invalid farm plot count");
     for(int i=0;i<count-1;i++)
     {
      int recordOffset=p;
      // Each plot begins with an int that must be 1, then durations, the 8-byte plant guid,
      // progress, death and two more progress values.
      if(ReadInt(Bytes,ref p)!=1)throw new Exception("Unsupported farm plot layout");
      int duration=ReadInt(Bytes,ref p);
      int durationExtra=ReadInt(Bytes,ref p);
      int durationFruit=ReadInt(Bytes,ref p);
      string guid=Convert.ToBase64String(Bytes,p,8);
      p+=8;
      int start=p;
      int progress=ReadInt(Bytes,ref p);
      // Progress width is measured, not assumed, because CompleteCrops overwrites exactly this
      // span.
      int width=p-start;
      int death=ReadInt(Bytes,ref p);
      int progressExtra=ReadInt(Bytes,ref p);
      int progressFruit=ReadInt(Bytes,ref p);
      FarmPlant plant;if(!catalog.TryGetValue(guid,out plant))throw new Exception("Unknown farm plant");
      if(duration<0||progress<0)throw new Exception("Unsupported farm growth value");
      // Unknown plants flag the zone and are not listed as crops, but still use up a plot index,
      // so crop ids can skip numbers.
      if(plant.Id=="Unknown")FarmZones[^1].Unknown=true;
      if(plant.Id=="Unknown")continue;
      Crops.Add(new CropInfo{Id=zone.Id+":"+i,BaseId=root.Id,BaseName=rootName,FarmId=farm.Id,ZoneId=zone.Id,Plot=i+1,Name=plant.Name,PlantId=plant.Id,Start=recordOffset,End=p,Duration=duration,DurationExtra=durationExtra,DurationFruit=durationFruit,ProgressExtra=progressExtra,ProgressFruit=progressFruit,Death=death,Progress=progress,Offset=start,Width=width,Record=zone});
      // Flag 2 gives state 3 and takes precedence over flag 4, which gives state 4; otherwise 0.
      Crops[^1].State=(plant.Flags&2)!=0?3:(plant.Flags&4)!=0?4:0;
     }
     if(p!=plotRange[1])throw new Exception("Farm plot boundary mismatch");
    }
  }
 }
 catch(Exception ex){Crops.Clear();FarmZones.Clear();FarmError=ex.Message;}
}

public byte[]CompleteCrops(byte[]output,string[]selected)
{
 var temp=System.IO.Path.GetTempFileName();
 try
 {
  // Crops are looked up in a model built from output, so their offsets index into output.
  System.IO.File.WriteAllBytes(temp,output);var candidate=new SaveModel(temp,Items);if(candidate.FarmError!=null)throw new Exception(candidate.FarmError);
  var patches=new List<Patch>();
  foreach(var id in selected.Distinct())
  {
   var c=candidate.Crops.SingleOrDefault(x=>x.Id==id);
   if(c==null)throw new Exception("Selected crop could not be identified");
   // Completing sets progress to the plot's duration; repeated ids are ignored and crops that
   // cannot complete are skipped.
   if(c.CanComplete)patches.Add(new Patch{Offset=c.Offset,Width=c.Width,Bytes=IntBytes(c.Duration)});
  }
  // Patches are grouped by zone record, and any size change is written to that record's length
  // field at Header+28.
  foreach(var group in patches.GroupBy(x=>candidate.Crops.First(c=>c.Offset==x.Offset).Record.Id))
  {
   var record=candidate.Crops.First(c=>c.Record.Id==group.Key).Record;
   int delta=group.Sum(x=>x.Bytes.Length-x.Width);
   if(delta!=0)patches.Add(new Patch{Offset=record.Header+28,Width=4,Bytes=BitConverter.GetBytes(record.Length+delta)});
  }
  return ApplyBytePatches(output,patches);
 }
 finally{System.IO.File.Delete(temp);}
}

/// <summary>
/// Applies non-overlapping patches in offset order, copying the unchanged spans between them; a
/// 10-byte input with a 3-byte patch at offset 4, width 2 gives bytes 0-3, the patch, then bytes
/// 6-9.
/// </summary>
byte[]ApplyBytePatches(byte[]input,List<Patch>patches)
{
 var output=new byte[input.Length+patches.Sum(x=>x.Bytes.Length-x.Width)];
 int read=0,write=0;
 foreach(var patch in patches.OrderBy(x=>x.Offset))
 {
  if(patch.Offset<read)throw new Exception("Overlapping farming edits");
  int segment=patch.Offset-read;
  Buffer.BlockCopy(input,read,output,write,segment);write+=segment;
  Buffer.BlockCopy(patch.Bytes,0,output,write,patch.Bytes.Length);write+=patch.Bytes.Length;
  read=patch.Offset+patch.Width;
 }
 Buffer.BlockCopy(input,read,output,write,input.Length-read);return output;
}

FarmOutcomeCatalog OutcomeCatalog()
{
 var serial=new JavaScriptSerializer();
 var c=serial.Deserialize<FarmOutcomeCatalog>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"farm-outcomes.json")));
 // Only a 3-row by 5-column layout with positive intervals is accepted, matching the grid math in
 // FarmNeighbors.
 if(c.Rows!=3||c.Columns!=5||c.LiquidInterval<=0||c.SupplementInterval<=0)throw new Exception("Unsupported farm geometry or consumption definitions");
 return c;
}

IEnumerable<CropInfo> FarmNeighbors(CropInfo crop)
{
 // Plots are numbered row by row, five per row; plot 7 is row 1, column 1, so its neighbors are
 // plots 2, 6, 8 and 12, and the crop itself is excluded.
 int index=crop.Plot-1;int row=index/5,col=index%5;
 return Crops.Where(x=>x.ZoneId==crop.ZoneId&&Math.Abs((x.Plot-1)/5-row)+Math.Abs((x.Plot-1)%5-col)==1);
}

bool NeedsSpacing(FarmOutcome d)
{
 // Spacing is needed when NoNeighbor and BioTag share a bit, or an adjacency effect raises death
 // speed for all plants or for this plant.
 return (d.NoNeighbor&d.BioTag)!=0||d.Adjacency.Any(x=>x.attr=="FarmPlantDeathSpeed"&&x.value>0&&(x.target==null||x.target==d.Plant));
}

FarmOutcome DefinitionForCrop(CropInfo c,FarmOutcomeCatalog catalog)
{
 // Returns null when the plant has no outcome entry and throws if it has more than one.
 return catalog.Outcomes.SingleOrDefault(x=>x.Plant==c.PlantId);
}

Dictionary<string,int> FarmStock(BaseRecord farm,out BaseRecord store)
{
 var refs=BaseRanges(farm,"storage")["storage"];
 // The first storage reference is the id of a single store record owned by the farm with the
 // expected class.
 store=baseRecords.Single(x=>x.Id==UID(Bytes,refs[0])&&x.Owner==farm.Id&&SameClass(x.Hash,"fe0308c25559"));
 var r=BaseRanges(store,"content")["content"];int p=r[0];int count=ReadInt(Bytes,ref p);
 var result=new Dictionary<string,int>();
 for(int i=0;i<count-1;i++)
 {
  if(ReadInt(Bytes,ref p)!=1)throw new Exception("Unsupported farm stock entry");
  string id=ReadFarmItem(ref p);int amount=ReadInt(Bytes,ref p);
  if(id==null||amount<0)throw new Exception("Invalid farm stock");
  // Amounts of the same item are summed, and the checked block turns an int overflow into an
  // exception.
  result[id]=checked(result.ContainsKey(id)?result[id]+amount:amount);
 }
 if(p!=r[1])throw new Exception("Farm stock boundary mismatch");return result;
}

/// <summary>
/// Lists one farm zone of a base, with the crop ids its plots take in Crops.
/// </summary>
void ReadFarmZone(BaseRecord root,string rootName,BaseRecord farm,BaseRecord zone)
{
 // A stored count of zero or less yields no plot ids.
 int p=BaseRanges(zone,"plots")["plots"][0],count=ReadInt(Bytes,ref p);
 FarmZones.Add(new FarmZoneInfo{Id=zone.Id,BaseId=root.Id,BaseName=rootName,FarmId=farm.Id,Farm=farm,Zone=zone,Plots=Enumerable.Range(0,Math.Max(count-1,0)).Select(i=>zone.Id+":"+i).ToArray()});
}

/// <summary>
/// Reads one st.ItemBase as ParseInventory does (kind byte, 8-byte key, then what the kind carries)
/// and returns the catalog item id of its key, or null when the catalog lacks it.
/// </summary>
string ReadFarmItem(ref int p)
{
 int kind=Bytes[p++];byte[] key=Slice(Bytes,p,8);p+=8;
 // Kind 4 carries 8 more bytes and kind 1 nothing; any other kind rewinds to the kind byte and is
 // skipped by SkipInventoryItem.
 if(kind==4)p+=8;else if(kind!=1){p-=9;SkipInventoryItem(Bytes,ref p);}
 return Items.FirstOrDefault(x=>Same(x.Key,key))?.Id;
}}
