using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public partial class SaveModel {
    /// <summary>
    /// Both dictionaries are keyed by HashSet&lt;string&gt;, which compares by reference, so a
    /// lookup only finds an entry when given the very same set instance that was used to store it.
    /// </summary>
    public List<BaseInfo> Bases = new(); private Dictionary<HashSet<string>, bool[]> removedFirst = new(); private Dictionary<HashSet<string>, HashSet<ulong>> removedKeys = new();
    public List<Field> Fields = new(); public Dictionary<string,int> Research = new();
    /// <summary>
    /// Quantities maps an item Id to its category-1 stack size. ProgressRanges maps a progress
    /// field name to its [start, end) byte offsets. BlueprintQuantities sums category-4 quantities
    /// under the Base64 form of their 8-byte id.
    /// </summary>
    public Dictionary<string,int> Quantities=new(); public Dictionary<string,int[]> ProgressRanges=new(); public Dictionary<string,int> BlueprintQuantities=new();
    public List<WarehouseInfo> Warehouses=new(); public List<CisternInfo> Cisterns=new();
    Dictionary<string,string> BaseNames=new();
    private Dictionary<string,List<Record>> recordCache = new();
    public List<WorldSystem> WorldSystems=new(); public Dictionary<string,WorldPlanet> WorldPlanets=new();
    public Dictionary<string, Dictionary<string,object>> ExplorationStates=new();
    Dictionary<string,string> worldSectors=new();
    public List<CropInfo> Crops=new(); public List<FarmZoneInfo> FarmZones=new(); public List<BuildingLabel> BuildingLabels=new();
    public HashSet<string> CompletedMissions=new(); public List<MissionState> ActiveMissions=new(); public List<ActiveContract> ActiveContracts=new();
    public List<RemotePodInfo> RemotePods=new();
    Dictionary<string,string> schemaAliases = new();
    private string[] ItemVariantNames = new[] { "st.ItemBase","st.ItemBaseProxy","st.ItemBeacon","st.ItemBlueprint","st.ItemInstance","st.ItemOrder","st.ItemPlant","st.ItemResource","st.dat.EquippedShipItem" };
    public List<ShipInfo> Ships = new();
    /// <summary>
    /// The order of steps matters: saved schemas must be loaded before Records is used, Progress
    /// must be set before its layout is parsed, and the inventory must be located before the Find
    /// passes run.
    /// </summary>
    public SaveModel(byte[] input, List<Item> items, string path) {
        Path = path;
        // Exactly one record of this class hash must exist; zero or several means the format is
        // not handled.
        Items=items; Bytes=input; LoadSavedSchemas(); var progress=Records("2bb320862dad"); if(progress.Count!=1) throw new Exception("This save's progression format is not supported yet."); Progress=progress[0]; ParseProgressLayout();
        // ReadInt advances ns past the encoded integer, so Width is the integer's encoded byte
        // length, which Build needs in order to swap in an encoding of a different length.
        int s=ProgressRanges["softMoney"][0], ns=s; int current=ReadInt(Bytes,ref ns); Fields.Add(new Field{Name="NXT",Offset=s,Width=ns-s,Value=current});
        var range=ProgressRanges["attributes"];
        // An attribute range made of a single byte of 1 is treated as empty: counts here are
        // stored as entries plus one, as ParseInventory and ReadWorld show. In that case only
        // placeholder fields are added, and Build may write a whole new attribute block.
        AttributesMissing = range[1]-range[0]==1 && Bytes[range[0]]==1;
        foreach(string type in new[]{"Exploration","Technology","Science","Social"}) {
            if(AttributesMissing) { Fields.Add(new Field{Name=type+" level",Value=0,Level=true,Missing=true}); Fields.Add(new Field{Name=type+" XP",Value=0,Missing=true}); continue; }
            // The search pattern is a 1 byte, then the name length plus one, then the UTF-8 name.
            // For example, "Science" gives {1, 8, 'S', …}.
            byte[] pattern = new byte[]{1,(byte)(type.Length+1)}.Concat(Encoding.UTF8.GetBytes(type)).ToArray();
            // The name must occur exactly once inside the attribute range. A missing name or a
            // second match both throw, so a field is never patched at a guessed offset.
            int at = Find(Bytes, pattern, range[0], range[1]); if(at<0 || Find(Bytes,pattern,at+1,range[1])>=0) throw new Exception("Ambiguous progression record");
            // The level and the XP follow the name directly, in that order, and each is stored
            // with its own offset and encoded width.
            int n = at+pattern.Length; int start=n; int levelValue = ReadInt(Bytes,ref n);
            Fields.Add(new Field{Name=type+" level",Offset=start,Width=n-start,Value=levelValue,Level=true});
            start=n; int xpValue=ReadInt(Bytes,ref n); Fields.Add(new Field{Name=type+" XP",Offset=start,Width=n-start,Value=xpValue});
        }
        var account = ReferenceRecord("475a1c7f4bd0", Progress.Owner);
        var accountFields = AccountRanges(account, "475a1c7f4bd0", "storage");
        byte[] inventoryId = Slice(Bytes, accountFields["storage"][0], 8);
        // A record's id is taken from the 8 bytes 36 before its start, the same position
        // ReferenceRecord matches against. Only the inventory whose id equals the account's
        // storage reference is kept.
        var inventories = Records("cc796d98eafe").Where(r=>Same(Slice(Bytes,r.Start-36,8),inventoryId)).ToList();
        if(inventories.Count!=1) throw new Exception("Character inventory could not be uniquely identified.");
        Inventory=inventories[0]; ParseInventory(); FindResearch(); FindCurrencies(); FindWarehouse(); FindCisterns(); FindQuests(); FindExploration(); FindBases(); FindFarms(); FindShips(); FindUpdateFeatures(); FindCharacterInfo(); FindContracts(); FindRemoteExtraction();
    }
    void ParseInventory() {
        // The stored count is the number of stacks plus one, so a stored 4 means 3 stacks. A count
        // outside 1..10000 throws.
        int n = Inventory.Start+1; InventoryCountOffset=n; int count=ReadInt(Bytes,ref n);
        InventoryCountWidth = n - InventoryCountOffset;
        InventoryCount=count-1; if(count<1 || count>10000) throw new Exception("Unsupported inventory list");
        for(int i=0;i<count-1;i++) {
            // Each entry starts with a marker byte that must be 1, then a category byte and an
            // 8-byte key.
            if(Bytes[n++]!=1) throw new Exception("Unsupported inventory entry"); int category=Bytes[n++]; byte[] key=Slice(Bytes,n,8); n+=8;
            if(category==4) {
                // Category 4 is followed by an 8-byte id. Its quantity is only peeked through a
                // copy (q), because the shared read below still has to step past it.
                string id=Convert.ToBase64String(Bytes,n,8); n+=8;
                int q=n; int quantity=ReadInt(Bytes,ref q);
                BlueprintQuantities[id]=(BlueprintQuantities.ContainsKey(id)?BlueprintQuantities[id]:0)+quantity;
            }
            else if(category!=1) { n-=9; SkipInventoryItem(Bytes,ref n); }
            int quantityValue=ReadInt(Bytes,ref n);
            if(category==1) {
                var item=Items.FirstOrDefault(x=>Same(x.Key,key));
                // Keys with no matching item are ignored. A second stack of the same item throws,
                // because Build adds quantities to a single stack per item.
                if(item!=null) { if(Quantities.ContainsKey(item.Id)) throw new Exception("Duplicate inventory stack"); Quantities[item.Id]=quantityValue; }
            }
        }
        InventoryEnd=n;
        // InventoryEnd marks where the list ends, and Build replaces exactly the bytes from the
        // count to this offset.
        if(n>Inventory.Start+Inventory.Length) throw new Exception("Inventory parser exceeded its record");
    }
    void FindResearch() {
        var r=ProgressRanges["knownItems"]; ResearchCountOffset=r[0]; int n=r[0]; int count=ReadInt(Bytes,ref n);
        if(count<1||count>10000) throw new Exception("Unsupported discovery list");
        ResearchCountWidth=n-r[0];
        ResearchStart=n; ResearchEnd=r[1];
        // Each entry is an 8-byte key followed by an integer stage. Keys that match no known item
        // stay out of Research, but Build keeps their bytes unchanged.
        for(int i=0;i<count-1;i++) { byte[] key=Slice(Bytes,n,8); n+=8; int value=ReadInt(Bytes,ref n);
            var item=Items.FirstOrDefault(x=>Same(x.Key,key)); if(item!=null) Research[item.Id]=value; }
        // The list must end exactly at the range end; otherwise the layout and the entry format
        // disagree.
        if(n!=ResearchEnd) throw new Exception("Discovery list length mismatch");
    }
    int FindCorporationHeader(int fieldOffset) {
        var headers=Records("d4ea060c7243").Where(r=>fieldOffset>=r.Start && fieldOffset<r.Start+r.Length).ToArray();
        if(headers.Length!=1) throw new Exception("Ambiguous corporation record");
        // Returns the offset 26 bytes before the start of the single record that contains
        // fieldOffset.
        return headers[0].Start-26;
    }
    Dictionary<string,int[]> AccountRanges(Record r,string hash,string through) {
        int n=r.Start; var ranges=new Dictionary<string,int[]>();
        // A saved schema for this record's hash takes precedence over the built-in account schema.
        // Fields are measured one after another with Skip, and only up to and including the one
        // named by through.
        foreach(var field in savedSchemas.ContainsKey(RecordHash(r))?savedSchemas[RecordHash(r)]:Schema.accounts[hash]) {
            int start=n; Skip(field.type,ref n); if(n>r.Start+r.Length) throw new Exception("Account field exceeds record: "+field.name);
            ranges[field.name]=new[]{start,n}; if(field.name==through) return ranges;
        }
        // Reaching the end of the schema without meeting through means that field cannot be
        // located.
        throw new Exception("Account field missing: "+through);
    }
    Record ReferenceRecord(string hash,byte[] uid) {
        var refs = Records(hash).Where(x=>Same(Slice(Bytes,x.Start-36,8),uid)).ToList();
        if(refs.Count!=1) throw new Exception("Account reference is ambiguous.");
        return refs[0];
    }
    void FindCurrencies() {
        Record account = ReferenceRecord("475a1c7f4bd0", Progress.Owner);
        var accountFields = AccountRanges(account, "475a1c7f4bd0", "selfCorpo");
        byte[] selfCorpoUid = Slice(Bytes, accountFields["selfCorpo"][0], 8);
        Record selfCorpo = ReferenceRecord("d4ea060c7243", selfCorpoUid);
        int off = AccountRanges(selfCorpo, "d4ea060c7243", "__credits")["__credits"][0];
        Fields.Add(new Field{Name="Personal credits",Offset=off,Width=8,Value=BitConverter.ToInt64(Bytes,off),Credit=true});
        // nameRef is read from ranges measured only up to selfCorpo, so it has to come before
        // selfCorpo in the schema.
        byte[] nameUid = Slice(Bytes, accountFields["nameRef"][0], 8);
        var nameRecord = ReferenceRecord("4a00a980ec61", nameUid);
        var nameFields = AccountRanges(nameRecord, "4a00a980ec61", "corpo");
        // A one-byte corpo field holds no reference, so there is no separate corporation and no
        // License Points or Corpo Credits fields are added.
        var corpoOffset=nameFields["corpo"][0]; if(nameFields["corpo"][1]-corpoOffset==1) return;
        byte[] corpoUid=Slice(Bytes,corpoOffset,8);
        if(Same(corpoUid, selfCorpoUid)) return;
        // Corporation is set only here, which is why Build's corporation length patch can occur
        // only when a License Points field exists.
        Corporation=ReferenceRecord("d4ea060c7243", corpoUid); var corporationFields=AccountRanges(Corporation,"d4ea060c7243","__credits"); off=corporationFields["licensePoints"][0]; int next=off; int licensePoints=ReadInt(Bytes,ref next); Fields.Add(new Field{Name="License Points",Offset=off,Width=next-off,Value=licensePoints}); off=corporationFields["__credits"][0]; Fields.Add(new Field{Name="Corpo Credits",Offset=off,Width=8,Value=BitConverter.ToInt64(Bytes,off),Credit=true});
    }
    public byte[] Build(Dictionary<string,decimal> values,Dictionary<string,int> research,Dictionary<string,int> additions,bool syncProgression=false) {
        // Validate all inventory additions BEFORE any patch is built or written,
        // so a rejected request can never leave a partially-edited image behind.
        foreach (var add in additions) { int cur = Quantities.ContainsKey(add.Key) ? Quantities[add.Key] : 0; if ((long)cur + add.Value < 0 || (long)cur + add.Value > int.MaxValue) throw new Exception("Inventory quantity is outside the supported range."); }
        var patches=new List<Patch>(); int progressDelta=0,inventoryDelta=0,corporationDelta=0;
        foreach(var field in Fields)
            if(!field.Missing && values.ContainsKey(field.Name)) {
                decimal value=values[field.Name]; byte[] bytes;
                if(field.Credit) {
                    // Credits are stored as a 64-bit count of hundredths: 12.34 becomes 1234,
                    // while 12.345 fails the truncation check.
                    if(value*100!=decimal.Truncate(value*100) || value>100000000000M || value<-100000000000M) throw new Exception("Credit balance must have at most two decimal places");
                    bytes=BitConverter.GetBytes((long)(value*100));
                } else {
                    if(value!=decimal.Truncate(value) || value<0 || value>int.MaxValue || (field.Level && value>MaxProgressionLevel(field.Name))) throw new Exception("Levels must be 0–6; XP and points must be nonnegative integers");
                    bytes=IntBytes((int)value);
                }
                if(field.Name=="License Points") corporationDelta+=bytes.Length-field.Width;
                patches.Add(new Patch{Offset=field.Offset,Width=field.Width,Bytes=bytes});
                // Only fields inside the progress record add their change in width to that
                // record's length.
                if(field.Offset>=Progress.Start && field.Offset<Progress.Start+Progress.Length) progressDelta+=bytes.Length-field.Width;
            }
        // The attribute block is rebuilt only when it was missing and some placeholder is given a
        // nonzero value.
        if(AttributesMissing && Fields.Where(x=>x.Missing).Any(x=>values.ContainsKey(x.Name) && values[x.Name]!=0)) {
            // The count byte 6 encodes five entries plus one. Combat is written too and takes its
            // level and XP from values when present, otherwise 0.
            var attrs=new List<byte>{6}; foreach(var type in new[]{"Exploration","Technology","Science","Social","Combat"}) {
                attrs.Add(1); attrs.Add((byte)(type.Length+1)); attrs.AddRange(Encoding.UTF8.GetBytes(type));
                int level = values.ContainsKey(type+" level")?(int)values[type+" level"]:0; int xp = values.ContainsKey(type+" XP")?(int)values[type+" XP"]:0;
                if(level<0 || level>MaxProgressionLevel(type+" level") || xp<0) throw new Exception("Invalid progression value");
                attrs.AddRange(IntBytes(level)); attrs.AddRange(IntBytes(xp));
            }
            var ar=ProgressRanges["attributes"]; patches.Add(new Patch{Offset=ar[0],Width=ar[1]-ar[0],Bytes=attrs.ToArray()});
            progressDelta+=attrs.Count-(ar[1]-ar[0]);
        }
        // The permit patches report their own change in width, which is added to the progress
        // length.
        if(syncProgression || research.Count>0) progressDelta+=AddProgressionPermitPatches(values,research,patches,syncProgression);
        var finalResearch=new Dictionary<string,int>(Research);
        foreach(var pair in research) {
            // First throws when an id names no item. Stages must lie between 0 and the item's
            // ResearchStages.
            var item=Items.First(x=>x.Id==pair.Key); if(pair.Value<0||pair.Value>item.ResearchStages) throw new Exception("Invalid research stage");
            finalResearch[pair.Key]=pair.Value;
        }
        // The whole research list is re-encoded on every build, even with no research changes.
        // Existing entries keep their order and unknown keys are kept unchanged; new ones are
        // appended afterwards.
        int pos=ResearchStart; var bytesList=new List<byte>(); var found=new HashSet<string>();
        while(pos<ResearchEnd) {
            byte[] key=Slice(Bytes,pos,8); pos+=8; int oldValue=ReadInt(Bytes,ref pos); var item=Items.FirstOrDefault(x=>Same(x.Key,key));
            int value=item!=null&&finalResearch.ContainsKey(item.Id)?finalResearch[item.Id]:oldValue;
            bytesList.AddRange(key); bytesList.AddRange(IntBytes(value)); if(item!=null) found.Add(item.Id);
        }
        int created=0;
        foreach(var pair in finalResearch) if(!found.Contains(pair.Key)) { bytesList.AddRange(Items.First(x=>x.Id==pair.Key).Key); bytesList.AddRange(IntBytes(pair.Value)); created++; }
        // The new count is the old stored count plus the appended entries. For example, a stored
        // 11 (10 entries) with 2 new entries becomes 13.
        pos=ResearchCountOffset; byte[] countBytes=IntBytes(ReadInt(Bytes,ref pos)+created);
        patches.Add(new Patch{Offset=ResearchCountOffset,Width=ResearchEnd-ResearchCountOffset,Bytes=countBytes.Concat(bytesList).ToArray()});
        progressDelta+=countBytes.Length+bytesList.Count-(ResearchEnd-ResearchCountOffset);
        if(additions.Count>0) {
            pos=Inventory.Start+1; ReadInt(Bytes,ref pos);
            var bytesOut=new List<byte>(); int createdStacks=0;
            for(int i=0;i<InventoryCount;i++) {
                // The marker byte is skipped without a check here, since ParseInventory has
                // already checked it.
                int start=pos; pos++; int cat=Bytes[pos++]; byte[] key=Slice(Bytes,pos,8); pos+=8;
                if(cat==4) pos+=8; else if(cat!=1) { pos-=9; SkipInventoryItem(Bytes,ref pos); }
                int qp=pos; int qty=ReadInt(Bytes,ref pos);
                var item=cat==1?Items.FirstOrDefault(x=>Same(x.Key,key)):null;
                // For a matched stack, the bytes up to its quantity are copied and the quantity is
                // re-encoded. The checked sum throws on overflow.
                if(item!=null && additions.ContainsKey(item.Id)) { bytesOut.AddRange(Bytes.Skip(start).Take(qp-start)); bytesOut.AddRange(IntBytes(checked(qty+additions[item.Id]))); }
                else bytesOut.AddRange(Bytes.Skip(start).Take(pos-start));
            }
            // Items with no existing stack get a new entry: marker 1, category 1, key and
            // quantity.
            foreach(var pair in additions) if(!Quantities.ContainsKey(pair.Key)) { var item=Items.First(x=>x.Id==pair.Key); bytesOut.Add(1); bytesOut.Add(1); bytesOut.AddRange(item.Key); bytesOut.AddRange(IntBytes(pair.Value)); createdStacks++; }
            byte[] full=IntBytes(InventoryCount+createdStacks+1).Concat(bytesOut).ToArray();
            patches.Add(new Patch{Offset=InventoryCountOffset,Width=InventoryEnd-InventoryCountOffset,Bytes=full});
            inventoryDelta=full.Length-(InventoryEnd-InventoryCountOffset);
        }
        // Length fields are 4-byte integers, rewritten from the stored length plus the total
        // change in width. Sorting by offset places them correctly among the content patches.
        if(corporationDelta!=0) patches.Add(new Patch{Offset=Corporation.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(checked(Corporation.Length+corporationDelta))});
        if(progressDelta!=0) patches.Add(new Patch{Offset=Progress.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(Progress.Length+progressDelta)});
        if(inventoryDelta!=0) patches.Add(new Patch{Offset=Inventory.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(Inventory.Length+inventoryDelta)});
        // Each patch changes the size by its byte count minus its width. For example, 2 bytes
        // replaced by 3 make the output one byte longer and shift every later byte by one.
        var output=new byte[Bytes.Length+patches.Sum(x=>x.Bytes.Length-x.Width)];
        // Patches are applied in offset order, copying the untouched gaps between them. A patch
        // starting before the end of the previous one throws.
        int source=0,target=0; foreach(var p in patches.OrderBy(x=>x.Offset)) { if(p.Offset<source) throw new Exception("Overlapping save edits"); int copy=p.Offset-source; Buffer.BlockCopy(Bytes,source,output,target,copy); target+=copy; Buffer.BlockCopy(p.Bytes,0,output,target,p.Bytes.Length); target+=p.Bytes.Length; source=p.Offset+p.Width; }
        Buffer.BlockCopy(Bytes,source,output,target,Bytes.Length-source); return output;
    }
    internal void ConfirmPlayerModeEncoding() {
        var account = ReferenceRecord("475a1c7f4bd0", Progress.Owner);
        var solo = AccountRanges(account, "475a1c7f4bd0", "solo")["solo"];
        // The solo field must be a single byte of 0 or 1; any other encoding is rejected.
        if (solo[1]-solo[0]!=1 || Bytes[solo[0]]>1) throw new System.IO.InvalidDataException("Unsupported SpaceCraft save-mode encoding.");
    }
    static Dictionary<string,object> Obj(object x)=>(Dictionary<string,object>)x;
    /// <summary>
    /// A null list reads as an empty list, so callers can iterate without checking for null.
    /// </summary>
    static List<object> Arr(object x)=>x==null?new List<object>():(List<object>)x;
    static string UID(byte[] bytes,int offset)=>Convert.ToBase64String(bytes,offset,8);
    static List<string> UIDs(object x)=>Arr(x).Cast<string>().ToList();
    /// <summary>
    /// The ids of base records (base roots and the records they own) found at any byte offset of
    /// bytes[start, end), scanned as HasRemoved scans. World records such as the planet are not base records.
    /// </summary>
    List<string> UIDs(byte[] bytes,int start,int end){var roots=baseRecords.Where(x=>SameClass(x.Hash,"b4f39035b9d2")||SameClass(x.Hash,"b4f3119abab6")).Select(x=>x.Id).ToHashSet();var ids=new HashSet<string>(baseRecords.Where(x=>roots.Contains(x.Id)||roots.Contains(x.Owner)).Select(x=>x.Id));var found=new List<string>();for(int i=start;i<=end-8;i++)if(ids.Contains(UID(bytes,i)))found.Add(UID(bytes,i));return found;}
    /// <summary>
    /// Decodes one value by its schema tag and advances p past it. Lists, maps and strings store
    /// their length plus one, and 0 means null.
    /// </summary>
    object ReadWorld(SchemaType t,ref int p) {
        switch(t.tag) {
            case 1: case 17: return ReadInt(Bytes,ref p);
            case 2: float f=BitConverter.ToSingle(Bytes,p); p+=4; return f;
            case 3: return Bytes[p++];
            // A zero first byte means null and consumes one byte. Otherwise that byte is the first
            // of the 8-byte id.
            case 6: if(Bytes[p]==0){p++;return null;} string u=UID(Bytes,p); p+=8; return u;
            case 16: case 24: string id=UID(Bytes,p); p+=8; return id;
            // A stored length n covers n−1 UTF-8 bytes. For example, n=6 reads 5 bytes, and n=1
            // gives an empty string.
            case 4: case 5: int n=ReadInt(Bytes,ref p); if(n==0)return null; if(n<1||p+n-1>Bytes.Length)throw new Exception("Invalid world string"); string s=Encoding.UTF8.GetString(Bytes,p,n-1); p+=n-1; return s;
            case 9: case 12: int c=ReadInt(Bytes,ref p); if(c<0||c>100000)throw new Exception("Invalid world list"); if(c==0)return null; var l=new List<object>(); for(int i=0;i<c-1;i++)l.Add(ReadWorld(t.inner,ref p)); return l;
            // Each map entry is returned as a two-element list holding the key and the value.
            case 8: int m=ReadInt(Bytes,ref p); if(m<0||m>100000)throw new Exception("Invalid world map"); if(m==0)return null; var map=new List<object>(); for(int i=0;i<m-1;i++){object k=ReadWorld(t.key,ref p),v=ReadWorld(t.value,ref p);map.Add(new List<object>{k,v});} return map;
            // The stored mask minus one is a bit set: each nullable field uses the next bit, and a
            // clear bit means the field is absent. Non-nullable fields are always read and use no
            // bit. For example, a stored 6 gives 101: the first and third nullable fields are
            // present.
            case 10: int mask=ReadInt(Bytes,ref p); if(mask==0)return null; int count=mask-1,idx=0; var o=new Dictionary<string,object>(); foreach(var field in t.fields){if(Nullable(field.type) && ((count&(1<<(idx++)))==0))continue;o[field.name]=ReadWorld(field.type,ref p);} return o;
            // A leading 0 byte means null; any other value means the inner value follows.
            case 13: if(Bytes[p++]==0)return null; return ReadWorld(t.inner,ref p);
            default: throw new Exception("Unsupported world type: "+t.tag);
        }
    }
    Dictionary<string,object> WorldRecord(Record r,string hash) {
        int p=r.Start; var o=new Dictionary<string,object>();
        // A saved schema for the record's hash is preferred, otherwise the world schema for hash
        // is used. Every field is decoded in order.
        foreach(var f in savedSchemas.ContainsKey(RecordHash(r))?savedSchemas[RecordHash(r)]:worldSchema[hash]) o[f.name]=ReadWorld(f.type,ref p);
        // Decoding must consume the record exactly; stopping short or running over means the
        // schema and the bytes disagree.
        if(p!=r.Start+r.Length) throw new Exception("World record boundary mismatch");
        return o;
    }
}
