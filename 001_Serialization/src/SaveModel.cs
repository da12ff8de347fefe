/*
 * Finds the bases owned by the player in a save's object records, and plans and applies their
 * deletion at the byte level. ReadBaseRecords splits the container into records that each start
 * with a 36-byte header. SkipBase and BaseRanges walk a record's fields by schema to find each
 * field's byte range. PlanBase collects every record reachable from a base by ownership, rewrites
 * the lists in surviving records that point at those records, and checks that no reference is
 * left. FindBases runs that plan for each base to report what is possible, and DeleteBase repeats
 * the plan on a fresh load, applies the patches and reloads the result to verify it.
 */
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

public partial class SaveModel
{
    /// <summary>
    /// Set by FindBases when the record table cannot be read; DeleteBase refuses to work on a copy
    /// where it is set.
    /// </summary>
    public string BaseError;
    /// <summary>
    /// Object records in file order, as read by ReadBaseRecords; byte offsets in them refer to
    /// Bytes.
    /// </summary>
    List<BaseRecord> baseRecords;
    /// <summary>
    /// Field layouts keyed by the canonical record hash, in stored field order, so walking them in
    /// order walks the record body.
    /// </summary>
    Dictionary<string,List<SchemaField>> baseSchema;
    public byte[] Bytes;
    public List<Item> Items;
    public Record Progress, Inventory, Corporation;
    public bool AttributesMissing;
    ProgressSchema Schema;
    public int ResearchCountOffset, ResearchCountWidth, ResearchStart, ResearchEnd, InventoryCountOffset, InventoryCountWidth, InventoryEnd, InventoryCount;
    public string Path, ExplorationError;
    ExplorationCatalog explorationCatalog;
    Dictionary<string,List<SchemaField>> worldSchema;
    public string FarmError, UpdateFeatureError;
    public QuestCatalog Quests;
    public Dictionary<string,int[]> CorpoRanges;
    public string RemoteError;
    public double RemoteSavedTime;
    Dictionary<string,List<SchemaField>> savedSchemas;
    public string ShipError;
    public AccountInfo PersonalInfo, CorporateInfo;
    public int ContractorRank;
    /// <summary>
    /// Reads the four-byte magic, then a record count at offset 4, then that many records packed
    /// back to back from offset 8. Each header holds the id at +0, the owner at +16, the six hash
    /// bytes at +10, the body length at +28 and a string count at +32, and the body starts at +36.
    /// The next record begins where this one ends, so one bad length throws here rather than
    /// misaligning every later record.
    /// </summary>
    List<BaseRecord> ReadBaseRecords()
    {
        if(Bytes.Length<8||Bytes[0]!=0||Bytes[1]!=170||Bytes[2]!=0||Bytes[3]!=255) throw new Exception("Unsupported save container.");
        int count=BitConverter.ToInt32(Bytes,4), off=8;
        if(count<1||count>1000000) throw new Exception("Invalid save record count.");
        var records=new List<BaseRecord>();
        for(int r=0;r<count;r++)
        {
            if(off+36>Bytes.Length) throw new Exception("Truncated save record header.");
            var rec=new BaseRecord{Header=off,Start=off+36,Id=UID(Bytes,off),Owner=UID(Bytes,off+16),Hash=CanonicalHash(BitConverter.ToString(Bytes,off+10,6).Replace("-","").ToLowerInvariant()),Length=BitConverter.ToInt32(Bytes,off+28),Strings=BitConverter.ToInt32(Bytes,off+32)};
            if(rec.Length<0||rec.Strings<0||rec.End<rec.Start||rec.End>Bytes.Length) throw new Exception("Invalid save record size.");
            records.Add(rec); off=rec.End;
        }
        // Later lookups use Single on ids, so a repeated id must be rejected here.
        if(records.Select(x=>x.Id).Distinct().Count()!=count) throw new Exception("Duplicate save object identifiers.");
        return records;
    }
    /// <summary>
    /// Advances p past one encoded value of type t without keeping it. It throws on any variant it
    /// cannot size, because a wrong guess would shift every later offset.
    /// </summary>
    void SkipBase(SchemaType t,ref int p)
    {
        switch(t.tag)
        {
            case 7:
            {
                // A leading zero tag means the value is absent and has no payload.
                int tag=Bytes[p++]; if(tag==0)return;
                if(t.name=="st.CorpoLogMessage"){SkipCorpoLog(tag,ref p);return;}
                if(t.name=="st.Capacity")
                {
                    // Capacity variant 3 carries one tag-4 value, and variant 4 carries nothing.
                    if(tag==3){SkipBase(new SchemaType{tag=4},ref p);return;}
                    if(tag==4)return;
                    throw new Exception("Unsupported storage capacity variant.");
                }
                if(t.name=="st.dat.ChargeMode"){if(tag<1||tag>4)throw new Exception("Unsupported charge mode.");return;}
                if(t.name=="ent.ExtractorPodStatus"){if(tag>6)throw new Exception("Unsupported pod status.");return;}
                if(t.name=="st.RouteState"){if(tag>4)throw new Exception("Unsupported transport state.");return;}
                throw new Exception("Unsupported enum "+t.name);
            }
            case 23:
            {
                int tag=Bytes[p++]; if(tag==0)return;
                if(t.name=="st.ItemBase")
                {
                    var names=ItemVariantNames;
                    if(tag<1||tag>names.Length)throw new Exception("Unknown item variant.");
                    // Item variants are numbered from 1 into ItemVariantNames, so tag 2 selects
                    // names[1] and its struct fields are skipped in order.
                    foreach(var f in Schema.structs[names[tag-1]].fields)SkipBase(f.type,ref p);return;
                }
                if(tag!=1||!Schema.structs.ContainsKey(t.name))throw new Exception("Unknown structured variant: "+t.name);
                foreach(var f in Schema.structs[t.name].fields)SkipBase(f.type,ref p);return;
            }
            case 9:case 12:
            {
                // The stored count is elements plus one, so 0 and 1 both mean an empty list and 4
                // means three elements.
                int n=ReadInt(Bytes,ref p); if(n<0||n>100000)throw new Exception("Invalid base list.");
                for(int i=0;i<n-1;i++)SkipBase(t.inner,ref p); return;
            }
            case 8:
            {
                int n=ReadInt(Bytes,ref p); if(n<0||n>100000)throw new Exception("Invalid base map.");
                for(int i=0;i<n-1;i++){SkipBase(t.key,ref p);SkipBase(t.value,ref p);} return;
            }
            case 10:
            {
                // A zero mask marks the whole struct as absent. Otherwise the bits of mask-1 flag
                // nullable fields in order: mask 6 gives 5, binary 101, so the first and third
                // nullable fields are present. Non-nullable fields are always read.
                int mask=ReadInt(Bytes,ref p); if(mask==0)return;
                int present=0;
                foreach(var f in t.fields)
                {
                    if(Nullable(f.type)){if((mask-1&(1<<present++))==0)continue;}
                    SkipBase(f.type,ref p);
                } return;
            }
            case 13:
            {
                // One presence byte, followed by the inner value only when it is non-zero.
                if(Bytes[p++]!=0) SkipBase(t.inner,ref p);
                return;
            }
            default: Skip(t,ref p); return;
        }
    }
    /// <summary>
    /// Maps each field name to its [start,end) offsets. With through set, it stops right after that
    /// field and skips the final check that the fields fill the whole body exactly.
    /// </summary>
    Dictionary<string,int[]> BaseRanges(BaseRecord r,string through=null)
    {
        if(!baseSchema.TryGetValue(r.Hash,out var schema))throw new Exception("Unknown base object schema "+r.Hash);
        int p=r.Start; var result=new Dictionary<string,int[]>();
        foreach(var f in schema)
        {
            int s=p;SkipBase(f.type,ref p);
            if(p>r.Start+r.Length)throw new Exception("Base field exceeds record.");
            result.Add(f.name,new[]{s,p});
            if(f.name==through)return result;
        }
        if(p!=r.Start+r.Length)throw new Exception("Base record boundary mismatch.");
        return result;
    }
    /// <summary>
    /// Reads a list of 8-byte object ids and requires it to fill the given range exactly.
    /// </summary>
    List<string> BaseKeys(int[] range)
    {
        int p=range[0],n=ReadInt(Bytes,ref p);
        if(n<0||n>100000)throw new Exception("Invalid object list.");
        var ids=new List<string>();
        for(int i=0;i<n-1;i++)
        {
            if(Bytes[p]==0)throw new Exception("Null object in base list.");
            ids.Add(UID(Bytes,p));p+=8;
        }
        if(p!=range[1])throw new Exception("Object list boundary mismatch.");
        return ids;
    }
    string BaseString(int[] range)
    {
        int p=range[0],n=ReadInt(Bytes,ref p);
        // Length is stored plus one, so both 0 and 1 yield an empty string.
        return n==0?"":Encoding.UTF8.GetString(Bytes,p,n-1);
    }
    /// <summary>
    /// Scans every byte offset for any 8-byte value that decodes from an id in removed. It is a raw
    /// scan, so it finds references wherever they sit in the bytes. The decoded values and a table
    /// of their low bytes are cached per set instance, so a set must not change after its first use
    /// here. On a little-endian machine the low byte is the byte at i, which lets most offsets be
    /// rejected before the hash lookup.
    /// </summary>
    bool HasRemoved(byte[] bytes,HashSet<string> removed)
    {
        if(!removedKeys.TryGetValue(removed,out var values))
        {
            values=new HashSet<ulong>(removed.Select(id=>BitConverter.ToUInt64(Convert.FromBase64String(id),0)));
            removedKeys.Add(removed,values);
            var flags=new bool[256];foreach(var v in values)flags[(byte)v]=true;removedFirst.Add(removed,flags);
        }
        var first=removedFirst[removed];
        for(int i=0;i<=bytes.Length-8;i++)if(first[bytes[i]]&&values.Contains(BitConverter.ToUInt64(bytes,i)))return true;return false;
    }
    /// <summary>
    /// Rebuilds one list field, dropping every element whose bytes mention a removed id. When
    /// anything is dropped, it adds a patch that replaces the whole list with the new count plus
    /// one and the kept elements. The offsets come from Bytes before any patch is applied.
    /// </summary>
    void FilterBaseList(BaseRecord r,string field,HashSet<string> removed,List<Patch> patches,bool keep,BaseInfo info)
    {
        var t=BaseRanges(r,field)[field];
        var st=baseSchema[r.Hash].Single(x=>x.name==field).type;
        int p=t[0],n=ReadInt(Bytes,ref p);
        var kept=new List<byte[]>();bool changed=false;
        for(int i=0;i<n-1;i++)
        {
            int s=p;SkipBase(st.inner,ref p);
            var raw=Slice(Bytes,s,p-s);
            if(HasRemoved(raw,removed))
            {
                changed=true;
                // A route that is about to be dropped is checked for cargo only when contents are
                // being kept.
                if(keep&&field=="routes")CheckRouteCargo(s,p);
            }
            else kept.Add(raw);
        }
        if(p!=t[1])throw new Exception("Linked list boundary mismatch.");
        if(changed)patches.Add(new Patch{Offset=t[0],Width=t[1]-t[0],Bytes=IntBytes(kept.Count+1).Concat(kept.SelectMany(x=>x)).ToArray()});
    }
    void CheckRouteCargo(int start,int end)
    {
        int p=start;
        // A zero first byte marks an absent route with no fields.
        if(Bytes[p++]==0)return;
        foreach(var f in Schema.structs["st.SpaceRoute"].fields)
        {
            if(f.name=="cargo")
            {
                // The cargo count is stored plus one, so any value above 1 means at least one
                // item. Only the count is read, which is enough because the method throws whenever
                // there are items to skip.
                if(ReadInt(Bytes,ref p)>1)throw new Exception("A transport route carries cargo. Let it finish in-game before keeping contents.");
            }
            else SkipBase(f.type,ref p);
        }
        if(p!=end)throw new Exception("Transport route boundary mismatch.");
    }
    /// <summary>
    /// Expects tag 1, an item kind byte, an 8-byte item key and an int amount. Kind 4 carries 8
    /// extra bytes. Any kind other than 1 is re-parsed from the kind byte by SkipInventoryItem,
    /// which is why p steps back 9 bytes. Entries with a zero amount are dropped.
    /// </summary>
    void AddBaseContent(BaseInfo info,byte[] entry)
    {
        int p=0;if(entry[p++]!=1)throw new Exception("Unsupported stored item amount.");
        int amountKind=entry[p++];byte[] key=Slice(entry,p,8);p+=8;
        if(!Items.Any(x=>Same(x.Key,key)))throw new Exception("Stored item is absent from the item catalog.");
        if(amountKind==4)p+=8;else if(amountKind!=1){p-=9;SkipInventoryItem(entry,ref p);}
        int amount=ReadInt(entry,ref p);
        if(p!=entry.Length||amount<0)throw new Exception("Stored item boundary or quantity is unsupported.");
        if(amount==0)return;info.Contents.Add(entry);info.Stacks++;info.Units+=amount;
    }
    /// <summary>
    /// Gathers what the removed records hold into info as item entries: storage lists, fluid tanks,
    /// blueprints, and route cargo checks.
    /// </summary>
    void CollectBaseContents(BaseInfo info)
    {
        foreach(var r in baseRecords.Where(x=>info.Removed.Contains(x.Id)))
        {
            var fields=baseSchema[r.Hash];
            if(fields.Any(x=>x.name=="content"&&x.type.tag==9&&x.type.inner.name=="st.ItemAmount"))
            {
                var range=BaseRanges(r,"content");int p=range["content"][0],n=ReadInt(Bytes,ref p);
                for(int i=0;i<n-1;i++){int s=p;SkipBase(new SchemaType{tag=23,name="st.ItemAmount"},ref p);AddBaseContent(info,Slice(Bytes,s,p-s));}
                if(p!=range["content"][1])throw new Exception("Storage boundary mismatch.");
            }
            if(fields.Any(x=>x.name=="tank"&&x.type.name=="st.FluidTank"))
            {
                var range=BaseRanges(r,"tank");int p=range["tank"][0];if(Bytes[p++]!=0){
                // A fluid tank is a presence byte, the fluid key, one unused int and the amount.
                // It is rebuilt as kind 1 with that key and amount, which is the shape
                // AddBaseContent accepts.
                byte[] fluid=Slice(Bytes,p,8);p+=8;ReadInt(Bytes,ref p);int amount=ReadInt(Bytes,ref p);
                if(p!=range["tank"][1]||amount<0)throw new Exception("Unsupported tank layout.");
                if(amount>0)AddBaseContent(info,new byte[]{1,1}.Concat(fluid).Concat(IntBytes(amount)).ToArray());}
            }
            if(fields.Any(x=>x.name=="blueprint"&&x.type.name=="st.ItemBase"))
            {
                var g=BaseRanges(r,"blueprint")["blueprint"];
                // A one-byte range is only the null variant tag, so an empty blueprint slot is
                // skipped. A filled one becomes a single unit.
                if(g[1]-g[0]>1)AddBaseContent(info,new byte[]{1}.Concat(Slice(Bytes,g[0],g[1]-g[0])).Concat(IntBytes(1)).ToArray());
            }
            if(fields.Any(x=>x.name=="routes")&&SameClass(r.Hash,"857b76292a35"))
            {
                var range=BaseRanges(r,"routes")["routes"];int p=range[0],n=ReadInt(Bytes,ref p);
                for(int i=0;i<n-1;i++){int s=p;SkipBase(new SchemaType{tag=23,name="st.SpaceRoute"},ref p);CheckRouteCargo(s,p);}
            }
        }
    }
    /// <summary>
    /// Builds a label such as "Alpha / Planet 3" from the system's name or id and the 1-based
    /// position of the planet in the system's planet list. A planet missing from that list shows as
    /// Planet 0.
    /// </summary>
    string BaseLocation(string planet)
    {
        var planetRecord=baseRecords.SingleOrDefault(x=>x.Id==planet);if(planetRecord==null||worldSchema==null)return"Unnamed planet";
        var system=baseRecords.SingleOrDefault(x=>x.Id==planetRecord.Owner&&SameClass(x.Hash,"c2bd26e85825"));if(system==null)return"Unnamed planet";
        var world=WorldRecord(new Record{Start=system.Start,Length=system.Length},system.Hash);
        var inf=Obj(world["inf"]);string sys=inf.ContainsKey("name")?(string)inf["name"]:inf.ContainsKey("id")?(string)inf["id"]:"Unnamed system";
        var order=UIDs(world["planets"]);return sys+" / Planet "+(order.IndexOf(planet)+1);
    }
    /// <summary>
    /// Works out the set of records to remove and the patches to apply to the records that remain,
    /// without changing Bytes. It throws with a message the user can read whenever the base cannot
    /// be removed cleanly.
    /// </summary>
    BaseInfo PlanBase(BaseRecord root,bool keep)
    {
        var account=ReferenceRecord("475a1c7f4bd0",Progress.Owner);
        var accountFields=AccountRanges(account,"475a1c7f4bd0","selfCorpo");
        string ownCorporation=UID(Bytes,accountFields["selfCorpo"][0]);
        // The joined corporation's id is read from its record header, 36 bytes before its body.
        if(root.Owner!=ownCorporation && (Corporation==null || root.Owner!=UID(Bytes,Corporation.Start-36)))
            throw new Exception("This base is not owned by your personal or joined corporation.");
        var fields=BaseRanges(root);
        string planet=UID(Bytes,fields["planet"][0]), location=BaseLocation(planet);
        var info=new BaseInfo{Id=root.Id,Name=BaseString(fields["customName"]),Location=location,Removed=new HashSet<string>{root.Id},Patches=new List<Patch>()};
        if(string.IsNullOrEmpty(info.Name))info.Name="Unnamed base";
        var buildings=BaseKeys(fields["buildings"]);info.Buildings=buildings.Count;
        foreach(string id in buildings.Concat(BaseKeys(fields["connectors"])))info.Removed.Add(id);
        // An 8-byte range holds a non-null reference. Any other width is treated as empty.
        foreach(string n in new[]{"droneSystem","spaceRoutes","sharedData"}){var g=fields[n];if(g[1]-g[0]==8)info.Removed.Add(UID(Bytes,g[0]));}
        int added;
        // Repeats until nothing new is added, so records owned by owned records at any depth join
        // the set.
        do
        {
            added=info.Removed.Count;
            foreach(var r in baseRecords)if(info.Removed.Contains(r.Owner))info.Removed.Add(r.Id);
        }while(added!=info.Removed.Count);
        // Every id found inside a removed record must itself be in the set, or the base is tied to
        // outside objects.
        if(info.Removed.Any(id=>UIDs(Bytes,baseRecords.Single(x=>x.Id==id).Start,baseRecords.Single(x=>x.Id==id).End).Any(d=>!info.Removed.Contains(d))))
            throw new Exception("Base references a missing object.");
        foreach(var r in baseRecords.Where(x=>info.Removed.Contains(x.Id)))
        {
            if(!baseSchema.ContainsKey(r.Hash))throw new Exception("A linked base object has an unknown schema.");
            var rs=baseSchema[r.Hash];
            if(rs.Any(x=>x.type.tag==20&&x.type.name=="st.ShipOwnership"))throw new Exception("A ship is linked to this base. Move it away and save first.");
            if(rs.Any(x=>x.type.tag==20&&x.type.name=="st.LandingRef")){var f=BaseRanges(r,"landedShip")["landedShip"];if(f[1]-f[0]!=1||Bytes[f[0]]!=0)throw new Exception("A ship is parked on this base. Move it away and save first.");}
        }
        bool changedCorporation=false;
        // Each surviving record whose bytes contain a removed id must be one of the known
        // containers, and is then cleaned by list. Any other kind of record stops the plan.
        foreach(var r in baseRecords.Where(x=>!info.Removed.Contains(x.Id) && HasRemoved(Slice(Bytes,x.Header,x.End-x.Header),info.Removed)))
        {
            if(SameClass(r.Hash,"d4ea060c7243")||SameClass(r.Hash,"d4eaf441c601"))
            {
                if(r.Id!=root.Owner)throw new Exception("Base has conflicting corporation ownership.");
                var f=BaseRanges(r,"ownedBases")["ownedBases"];
                if(BaseKeys(f).Count(id=>id==info.Id)!=1)throw new Exception("Base ownership is ambiguous.");
                changedCorporation=true;
                FilterBaseList(r,"ownedBases",info.Removed,info.Patches,keep,info);
            }
            else if(SameClass(r.Hash,"3bd9517b9557")||SameClass(r.Hash,"aa235fb40274"))
            {FilterBaseList(r,"spaceBases",info.Removed,info.Patches,keep,info);FilterBaseList(r,"groundBuildings",info.Removed,info.Patches,keep,info);}
            else if(SameClass(r.Hash,"c2bd26e85825"))FilterBaseList(r,"buildings",info.Removed,info.Patches,keep,info);
            else if(SameClass(r.Hash,"857b76292a35"))
            {FilterBaseList(r,"routes",info.Removed,info.Patches,keep,info);FilterBaseList(r,"references",info.Removed,info.Patches,keep,info);}
            else throw new Exception("Another object still uses this base ("+r.Hash+"). Move ships away or remove links in-game, then save again.");
        }
        if(!changedCorporation)throw new Exception("Base ownership reference not found.");
        // Applies this record's patches, in offset order, to a copy of the record, and verifies
        // that no removed id survives. It then patches the body length at Header+28 by the size
        // change. For example, a body of 100 bytes that loses one 8-byte element becomes 92. That
        // length patch lies inside the record's own header, so no other record picks it up.
        foreach(var r in baseRecords.Where(x=>!info.Removed.Contains(x.Id)))
        {
            var changes=info.Patches.Where(x=>r.Header<=x.Offset&&x.Offset+x.Width<=r.End).OrderBy(x=>x.Offset).ToList();
            if(changes.Count==0)continue;
            var post=new List<byte>();int cursor=r.Header;
            foreach(var c in changes){post.AddRange(Slice(Bytes,cursor,c.Offset-cursor));post.AddRange(c.Bytes);cursor=c.Offset+c.Width;}
            post.AddRange(Slice(Bytes,cursor,r.End-cursor));
            if(HasRemoved(post.ToArray(),info.Removed))throw new Exception("Unresolved reference remains after planned base deletion.");
            int delta=changes.Sum(x=>x.Bytes.Length-x.Width);
            if(delta!=0)info.Patches.Add(new Patch{Offset=r.Header+28,Width=4,Bytes=BitConverter.GetBytes(r.Length+delta)});
        }
        int recordEnd=baseRecords.Last().End;
        // Bytes after the last record are scanned as well, so references outside the record table
        // also block deletion.
        if(HasRemoved(Slice(Bytes,recordEnd,Bytes.Length-recordEnd),info.Removed))throw new Exception("Save metadata still refers to this base.");
        info.Records=info.Removed.Count;
        if(keep)CollectBaseContents(info);
        return info;
    }
    /// <summary>
    /// For each base, it first plans a plain deletion. If that fails, it still reports the name,
    /// location and building count, along with the error. If it succeeds, it tries a second plan
    /// that keeps the contents, and a failure there only sets KeepError. Any failure outside a
    /// single base clears the whole list.
    /// </summary>
    public void FindBases()
    {
        try
        {
            baseRecords=ReadBaseRecords();
            foreach(var r in baseRecords.Where(x=>SameClass(x.Hash,"b4f39035b9d2")||SameClass(x.Hash,"b4f3119abab6")))
            {
                BaseInfo info;
                try{info=PlanBase(r,false);}
                catch(Exception ex)
                {
                    var bf=BaseRanges(r,"customName");
                    info=new BaseInfo{Id=r.Id,Name=BaseString(bf["customName"]),Location=BaseLocation(UID(Bytes,bf["planet"][0])),Buildings=BaseKeys(bf["buildings"]).Count,DeleteError=ex.Message};
                }
                if(info.DeleteError==null)
                {
                    try{var kept=PlanBase(r,true);info.Contents=kept.Contents;info.Stacks=kept.Stacks;info.Units=kept.Units;}
                    catch(Exception ex){info.KeepError=ex.Message;}
                }
                Bases.Add(info);
            }
        }
        catch(Exception ex){BaseError=ex.Message;Bases.Clear();}
    }
    /// <summary>
    /// Works on a temporary file reloaded from output, so the plan matches those exact bytes rather
    /// than this instance's state.
    /// </summary>
    public byte[] DeleteBase(byte[] output,string id,bool keep)
    {
        string temp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(temp,output);
            var current=new SaveModel(temp,Items);
            if(current.BaseError!=null)throw new Exception(current.BaseError);
            var root=current.baseRecords.SingleOrDefault(x=>x.Id==id&&(SameClass(x.Hash,"b4f39035b9d2")||SameClass(x.Hash,"b4f3119abab6")));
            if(root==null)throw new Exception("Selected base no longer exists.");
            var info=current.PlanBase(root,keep);
            if(keep&&info.Contents.Count>0)
            {
                // Moving contents changes the offsets, so the save is reloaded and the plan is
                // made again before any deletion patch is built.
                output=current.TransferBaseContents(info.Contents);
                File.WriteAllBytes(temp,output);
                current=new SaveModel(temp,Items);
                root=current.baseRecords.Single(x=>x.Id==id);
                info=current.PlanBase(root,keep);
            }
            var patches=info.Patches;
            // Every removed record, with its header, is cut out entirely, and the record count at
            // offset 4 is lowered to match.
            foreach(var r in current.baseRecords.Where(x=>info.Removed.Contains(x.Id)))patches.Add(new Patch{Offset=r.Header,Width=r.End-r.Header,Bytes=new byte[0]});
            patches.Add(new Patch{Offset=4,Width=4,Bytes=BitConverter.GetBytes(current.baseRecords.Count-info.Records)});
            output=current.PatchBytes(patches);
            File.WriteAllBytes(temp,output);
            var afterDelete=new SaveModel(temp,Items);
            // Reloads the patched bytes and throws unless they parse, hold no removed record or
            // record owned by one, and contain no removed id anywhere.
            if(afterDelete.BaseError!=null||afterDelete.baseRecords.Any(x=>info.Removed.Contains(x.Id)||info.Removed.Contains(x.Owner))||current.HasRemoved(output,info.Removed))throw new Exception("Base deletion verification failed; original save preserved.");
            return output;
        }
        finally{File.Delete(temp);}
    }
}
