/*
 * Reads and rewrites a binary save held in Bytes, one record at a time. Records are selected by
 * class hash and cached. FindWarehouse fills BaseNames and Warehouses, and FindCisterns then
 * relies on BaseNames, so it must run after FindWarehouse. Each public editing method writes the
 * given bytes to a temporary file and reloads it as a fresh SaveModel, so every offset is taken
 * from the bytes being edited. It then splices replacement spans into a copy and corrects each
 * affected record's 4-byte length field by the size change. Counts use ReadInt/IntBytes and are
 * stored as the real number plus one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public partial class SaveModel
{
    /// <summary>
    /// Loads the whole file into memory and passes the path along to the byte-based constructor.
    /// </summary>
    public SaveModel(string path, List<Item> items) : this(File.ReadAllBytes(path), items, path)
    {
    }

    /// <summary>
    /// Each entry in contents holds a marker byte, a kind byte, an 8-byte item key from offset 2,
    /// then kind-specific data. Kind 1 stacks are summed into one count per item and rebuilt
    /// through Build. All other entries are appended unchanged after the rebuilt inventory.
    /// </summary>
    byte[] TransferBaseContents(List<byte[]> contents)
    {
        var donorCounts = new Dictionary<string,int>();
        var unmerged = new List<byte[]>();
        foreach (var entry in contents)
        {
            int i = 2;
            // Single throws unless exactly one item has this key, so an unknown key aborts the
            // whole transfer.
            Item item = Items.Single(x => Same(x.Key, Slice(entry, i, 8))); i += 8;
            // Quantities for the same item add up, and checked makes an Int32 overflow throw
            // instead of wrapping.
            if (entry[1] == 1) { int q = ReadInt(entry, ref i); donorCounts[item.Id] = checked((donorCounts.ContainsKey(item.Id)?donorCounts[item.Id]:0) + q); }
            else unmerged.Add(entry);
        }
        byte[] normal = Build(new Dictionary<string,decimal>(), new Dictionary<string,int>(), donorCounts, false);
        // With nothing to append, the rebuilt bytes are already the result and no reparse is
        // needed.
        if (unmerged.Count == 0) return normal;
        string tmp = System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(tmp, normal);
            // Reparsing the rebuilt bytes gives the inventory offsets inside them; the ReadInt
            // only steps p past the stored count.
            var receiver = new SaveModel(tmp, Items); int p = receiver.InventoryCountOffset; ReadInt(normal, ref p);
            var entries = new List<byte[]>();
            for (int n = 0; n < receiver.InventoryCount; n++)
            {
                // Walks one entry to find its end. A kind 1 entry is 1+1+8 bytes plus a quantity,
                // and kind 4 adds 8 more bytes. Any other kind rewinds 9 bytes to the kind byte
                // and lets SkipInventoryItem measure it. For example, kind 1 with quantity 5 spans
                // 11 bytes.
                int start=p; if (normal[p++] != 1) throw new Exception("Unsupported inventory entry."); int kind=normal[p++]; p+=8; if(kind==4)p+=8; else if(kind!=1){p-=9;receiver.SkipInventoryItem(normal,ref p);} ReadInt(normal,ref p); entries.Add(Slice(normal,start,p-start));
            }
            foreach(var m in unmerged) entries.Add(m);
            // The new count is stored as entries plus one, so 3 entries are written as the single
            // byte 4.
            byte[] inv=(IntBytes(entries.Count+1)).Concat(entries.SelectMany(x=>x)).ToArray();
            // Replaces the whole span from the count to InventoryEnd. It also adds the span's size
            // change to the inventory record's length.
            return receiver.PatchBytes(new List<Patch>{new Patch{Offset=receiver.InventoryCountOffset,Width=receiver.InventoryEnd-receiver.InventoryCountOffset,Bytes=inv},new Patch{Offset=receiver.Inventory.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(receiver.Inventory.Length+inv.Length-(receiver.InventoryEnd-receiver.InventoryCountOffset))}});
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>
    /// Builds BaseNames (owner id to base name) from one record class. It then accepts a warehouse
    /// only when a tag with one of two fixed keys, a known base id and exactly one owned storage
    /// record all line up.
    /// </summary>
    void FindWarehouse()
    {
        var names=new Dictionary<string,string>();
        foreach(var r in Records("b4f39035b9d2"))
        {
            try
            {
                // Layout assumed from Start+21: a count, count-1 ids of 8 bytes, a second count
                // whose items are skipped, and a length-prefixed name.
                int p=r.Start+21,count=ReadInt(Bytes,ref p);
                if(count<1||count>10000)continue;
                var ids=new List<string>();
                for(int i=0;i<count-1;i++){ids.Add(Convert.ToBase64String(Bytes,p,8));p+=8;}
                count=ReadInt(Bytes,ref p);
                if(count<1||count>10000)continue;
                // Skips count-1 entries of 8 bytes plus a further 8 bytes.
                p+=(count-1)*8+8;
                int len=ReadInt(Bytes,ref p);
                // The stored length includes one extra, so 2..200 means names of 1..199 bytes, and
                // the name must end inside the record.
                if(len<2||len>200||p+len-1>r.Start+r.Length)continue;
                string name=System.Text.Encoding.UTF8.GetString(Bytes,p,len-1);
                if(name.Any(c=>char.IsControl(c)))continue;
                foreach(string id in ids)
                {
                    // One id claimed by two different names stops parsing. The catch filter below
                    // lets only this message escape and skips records that fail any other way.
                    if(names.ContainsKey(id)&&names[id]!=name)throw new Exception("Ambiguous base membership");
                    names[id]=name;
                }
            }
            catch(Exception e) when(e.Message!="Ambiguous base membership") { continue; }
        }
        BaseNames=names;
        var warehouses=Records("67c907234255").ToList();
        foreach(var tag in Records("f56170ded468"))
        {
            var tagBytes=Slice(Bytes,tag.Start,8);
            // The tag's first 8 bytes pick the kind: one key gives the larger capacity, the other
            // the smaller, and any other key is ignored.
            bool stock=Same(tagBytes,Hex("0a244b28a6549a07")),adv=Same(tagBytes,Hex("7a44de0d9a066a0a"));
            if(!stock&&!adv)continue;
            // The owning id is read from the 8 bytes 36 before the tag record's start.
            string id=Convert.ToBase64String(Bytes,tag.Start-36,8);
            if(!names.ContainsKey(id))continue;
            var matches=warehouses.Where(x=>Convert.ToBase64String(x.Owner)==id).ToList();
            // Zero or several matching storage records make the warehouse ambiguous, so it is
            // skipped.
            if(matches.Count!=1)continue;
            var record=matches[0];
            try
            {
                int p=record.Start;
                if(Bytes[p++]!=3)continue;
                // Requires the byte 3, then a string whose stored length is 13 (12 characters plus
                // one) and equals SolidStorage.
                if(ReadInt(Bytes,ref p)!=13||System.Text.Encoding.UTF8.GetString(Bytes,p,12)!="SolidStorage")continue;
                p+=12;
                int countOffset=p,count=ReadInt(Bytes,ref p);
                if(count<1||count>10000)continue;
                int capacity=adv?5000:2000;
                var stacks=new List<KeyValuePair<Item,int>>(); bool ok=true;
                for(int i=0;i<count-1;i++)
                {
                    // Each stack must begin with the two bytes 1,1; anything else rejects the
                    // whole warehouse.
                    if(Bytes[p++]!=1||Bytes[p++]!=1){ok=false;break;}
                    byte[] key=Slice(Bytes,p,8);p+=8;
                    Item item=Items.FirstOrDefault(x=>Same(x.Key,key));
                    int qty=ReadInt(Bytes,ref p);
                    // An unknown key, a negative quantity or an item without positive Storage
                    // rejects the warehouse, because filling later divides by Storage.
                    if(item==null||qty<0||item.Storage<=0){ok=false;break;}
                    stacks.Add(new KeyValuePair<Item,int>(item,qty));
                }
                // EntryEnd marks where the stack list ends; FillWarehouses replaces the span from
                // CountOffset to EntryEnd.
                if(!ok||p>record.Start+record.Length)continue;
                Warehouses.Add(new WarehouseInfo {Id=id,BaseName=names[id],Kind=adv?"Advanced":"Standard",Capacity=capacity,CountOffset=countOffset,EntryEnd=p,Record=record,Stacks=stacks});
            }
            catch { continue; }
        }
    }

    /// <summary>
    /// The requested map goes from warehouse id to item id. An empty string clears the warehouse,
    /// and null refills it with its only current item. Warehouses are found again in the reloaded
    /// copy, so the ids must still resolve there.
    /// </summary>
    public byte[] FillWarehouses(byte[] output,Dictionary<string,string> requested)
    {
        string tmp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(tmp,output);
            var receiver=new SaveModel(tmp,Items);
            var patches=new List<Patch>();
            foreach(var change in requested)
            {
                var destination=receiver.Warehouses.SingleOrDefault(x=>x.Id==change.Key);
                if(destination==null)throw new Exception("A selected warehouse can no longer be identified.");
                if(change.Value=="")
                {
                    // IntBytes(1) stores a count of zero stacks.
                    byte[] zero=IntBytes(1);
                    int oldWidth=destination.EntryEnd-destination.CountOffset,delta=zero.Length-oldWidth;
                    patches.Add(new Patch{Offset=destination.CountOffset,Width=oldWidth,Bytes=zero});
                    if(delta!=0)patches.Add(new Patch{Offset=destination.Record.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(destination.Record.Length+delta)});
                    continue;
                }
                // Null only works for a warehouse holding exactly one stack. An empty or mixed
                // warehouse needs an explicit item.
                Item item=change.Value==null?(destination.Stacks.Count==1?destination.Stacks[0].Key:null):Items.Single(x=>x.Id==change.Value);
                if(item==null)throw new Exception("Choose an item for empty or mixed warehouses.");
                if(item.Storage<=0)throw new Exception("The item has no usable storage size.");
                // Quantity is capacity divided by the item's storage, rounded down; a capacity of
                // 2000 with storage 3 gives 666.
                int quantity=checked((int)Math.Floor(destination.Capacity/item.Storage));
                if(quantity<1)throw new Exception("The item does not fit in this warehouse.");
                // Count byte 2 means one stack, then the 1,1 markers, the key and the quantity.
                byte[] body=new byte[]{2,1,1}.Concat(item.Key).Concat(IntBytes(quantity)).ToArray();
                int currentWidth=destination.EntryEnd-destination.CountOffset,bodyDelta=body.Length-currentWidth;
                patches.Add(new Patch{Offset=destination.CountOffset,Width=currentWidth,Bytes=body});
                if(bodyDelta!=0)patches.Add(new Patch{Offset=destination.Record.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(destination.Record.Length+bodyDelta)});
            }
            // The output size is the input size plus the sum of each patch's growth.
            byte[] outBytes=new byte[output.Length+patches.Sum(x=>x.Bytes.Length-x.Width)];
            int sourceIndex=0,targetIndex=0;
            // Patches are applied in offset order, copying the unchanged bytes between them. The
            // record length patch sits at its own offset and therefore does not overlap the body
            // patch.
            foreach(var patch in patches.OrderBy(x=>x.Offset))
            {
                if(patch.Offset<sourceIndex)throw new Exception("Overlapping warehouse edits");
                int length=patch.Offset-sourceIndex;
                Buffer.BlockCopy(output,sourceIndex,outBytes,targetIndex,length);targetIndex+=length;
                Buffer.BlockCopy(patch.Bytes,0,outBytes,targetIndex,patch.Bytes.Length);targetIndex+=patch.Bytes.Length;
                sourceIndex=patch.Offset+patch.Width;
            }
            Buffer.BlockCopy(output,sourceIndex,outBytes,targetIndex,output.Length-sourceIndex);
            return outBytes;
        }
        finally{File.Delete(tmp);}
    }

    /// <summary>
    /// Finds cisterns whose record begins with one of two item keys and whose owner is a known
    /// base. The tank is located by scanning the record's tail for the single position that parses
    /// exactly to the record's end.
    /// </summary>
    void FindCisterns()
    {
        // Both item ids must exist exactly once in Items, or Single throws.
        byte[] stock=Items.Single(x=>x.Id=="B_Cistern").Key;
        byte[] quantum=Items.Single(x=>x.Id=="B_FTLCistern").Key;
        var records=Records("14caa3a90285").Concat(Records("50b942e13e40"));
        foreach(var r in records)
        {
            bool isQuantum=Same(Slice(Bytes,r.Start,8),quantum);
            if(!isQuantum&&!Same(Slice(Bytes,r.Start,8),stock))continue;
            string id=Convert.ToBase64String(Bytes,r.Start-36,8);
            if(!BaseNames.ContainsKey(id))continue;
            var found=new List<CisternInfo>();
            // A tank is 1 marker, 8 key bytes and two ReadInt values, so 11 to 19 bytes long.
            // Candidates start within the last 24 bytes and leave at least 11.
            for(int tankStart=Math.Max(r.Start,r.Start+r.Length-24);tankStart<r.Start+r.Length-10;tankStart++)
            {
                try
                {
                    int p=tankStart;if(Bytes[p++]!=1)continue;
                    byte[] key=Slice(Bytes,p,8);
                    Item liquid=Items.FirstOrDefault(x=>Same(x.Key,key));p+=8;
                    // A key of all zero bytes skips the liquid check. Otherwise the key must be
                    // the single allowed item for the magplasma kind, or any Liquid for the normal
                    // kind.
                    if(key.Any(x=>x!=0)&&(liquid==null||(isQuantum?liquid.Id!="FToiL":liquid.Category!="Liquid")))continue;
                    int max=ReadInt(Bytes,ref p),amount=ReadInt(Bytes,ref p);
                    // The tank must end exactly at the record end, and its max must be 2000 for
                    // the magplasma kind or 4000 for the normal kind.
                    if(p!=r.Start+r.Length||max!=(isQuantum?2000:4000)||amount<0)continue;
                    found.Add(new CisternInfo{Id=id,BaseName=BaseNames[id],MagPlasma=isQuantum,Record=r,Item=liquid,Capacity=max,Quantity=amount,TankStart=tankStart});
                }
                catch { continue; }
            }
            // If several offsets parse, the tank is ambiguous and the cistern is left out.
            if(found.Count==1)Cisterns.Add(found[0]);
        }
    }

    /// <summary>
    /// The requests map goes from cistern id to item id. An empty string empties the tank, and null
    /// keeps its current liquid. Every other value fills the tank to capacity.
    /// </summary>
    public byte[] FillCisterns(byte[] output,Dictionary<string,string> requests)
    {
        string tmp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(tmp,output);
            var receiver=new SaveModel(tmp,Items);var patches=new List<Patch>();
            foreach(var request in requests)
            {
                var tank=receiver.Cisterns.SingleOrDefault(x=>x.Id==request.Key);
                if(tank==null)throw new Exception("A selected cistern cannot be identified.");
                bool empty=request.Value=="";
                // When the value is null and the tank is empty, item becomes null and the check
                // below throws.
                Item item=empty?null:request.Value==null?tank.Item:Items.Single(x=>x.Id==request.Value);
                if(!empty&&(item==null||(tank.MagPlasma?item.Id!="FToiL":item.Category!="Liquid")))throw new Exception("Choose a liquid for this cistern.");
                // Rebuilds the tank as marker 1, then 8 zero bytes or the liquid key, the
                // capacity, and an amount of zero or the full capacity.
                byte[] body=new byte[]{1}.Concat(empty?new byte[8]:item.Key).Concat(IntBytes(tank.Capacity)).Concat(IntBytes(empty?0:tank.Capacity)).ToArray();
                // Replaces everything from TankStart to the record end, so the length field
                // changes by body minus old width.
                int oldWidth=tank.Record.Start+tank.Record.Length-tank.TankStart,delta=body.Length-oldWidth;
                patches.Add(new Patch{Offset=tank.TankStart,Width=oldWidth,Bytes=body});
                if(delta!=0)patches.Add(new Patch{Offset=tank.Record.LengthOffset,Width=4,Bytes=BitConverter.GetBytes(tank.Record.Length+delta)});
            }
            byte[] outBytes=new byte[output.Length+patches.Sum(x=>x.Bytes.Length-x.Width)];int source=0,target=0;
            foreach(var patch in patches.OrderBy(x=>x.Offset))
            {
                if(patch.Offset<source)throw new Exception("Overlapping cistern edits");
                int n=patch.Offset-source;Buffer.BlockCopy(output,source,outBytes,target,n);target+=n;
                Buffer.BlockCopy(patch.Bytes,0,outBytes,target,patch.Bytes.Length);target+=patch.Bytes.Length;source=patch.Offset+patch.Width;
            }
            Buffer.BlockCopy(output,source,outBytes,target,output.Length-source);return outBytes;
        }
        finally{File.Delete(tmp);}
    }

    /// <summary>
    /// Adds copies of the selected blueprints to the inventory. Each id in selected maps to a copy
    /// count. A blueprint already held gets the copies added to its first matching stack; any other
    /// is appended as a new kind 4 entry.
    /// </summary>
    public byte[] AddBlueprints(byte[] output,List<Blueprint> catalog,Dictionary<string,int> selected)
    {
        string tmp=System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(tmp,output);
            var receiver=new SaveModel(tmp,Items);
            var selectedCopy=new Dictionary<string,int>(selected);
            // A count below one throws before any bytes are built.
            foreach(int q in selectedCopy.Values)if(q<1)throw new Exception("Blueprint copy count must be positive.");
            var inventory=new List<byte>();
            int p=receiver.InventoryCountOffset;ReadInt(output,ref p);int appended=0;
            var matched=new HashSet<string>();
            for(int n=0;n<receiver.InventoryCount;n++)
            {
                int start=p;if(output[p++]!=1)throw new Exception("Unsupported inventory entry");int type=output[p++];p+=8;
                string variantKey=null;
                // Only kind 4 entries carry a variant key, and only those can match a catalog
                // blueprint.
                if(type==4){variantKey=Convert.ToBase64String(output,p,8);p+=8;}
                else if(type!=1){p-=9;receiver.SkipInventoryItem(output,ref p);}
                int countOffset=p;int qty=ReadInt(output,ref p);
                var bp=variantKey==null?null:catalog.FirstOrDefault(x=>Convert.ToBase64String(x.Key)==variantKey);
                if(bp!=null&&selectedCopy.ContainsKey(bp.Id))
                {
                    // Copies go to the first stack of a blueprint only. Later stacks of the same
                    // blueprint are rewritten with add 0, so their quantities stay the same.
                    int add=matched.Contains(bp.Id)?0:selectedCopy[bp.Id];matched.Add(bp.Id);
                    // Copies the entry up to its quantity and writes the new quantity; checked
                    // throws on overflow.
                    inventory.AddRange(output.Skip(start).Take(countOffset-start));inventory.AddRange(IntBytes(checked(qty+add)));
                }
                else inventory.AddRange(output.Skip(start).Take(p-start));
            }
            byte[] bpKey=Items.Single(x=>x.Id=="Blueprint").Key;
            foreach(var bp in catalog)
            {
                if(selectedCopy.ContainsKey(bp.Id)&&!matched.Contains(bp.Id))
                {
                    // New entry layout: marker 1, kind 4, the Blueprint item key, the blueprint's
                    // own key, then the copy count.
                    inventory.AddRange(new byte[]{1,4});inventory.AddRange(bpKey);inventory.AddRange(bp.Key);
                    inventory.AddRange(IntBytes(selectedCopy[bp.Id]));appended++;
                }
            }
            // The stored count is existing entries plus appended ones plus one.
            byte[] invBody=IntBytes(receiver.InventoryCount+appended+1).Concat(inventory).ToArray();
            int width=receiver.InventoryEnd-receiver.InventoryCountOffset,delta=invBody.Length-width;
            byte[] outBytes=new byte[output.Length+delta];
            Buffer.BlockCopy(output,0,outBytes,0,receiver.InventoryCountOffset);
            Buffer.BlockCopy(invBody,0,outBytes,receiver.InventoryCountOffset,invBody.Length);
            Buffer.BlockCopy(output,receiver.InventoryEnd,outBytes,receiver.InventoryCountOffset+invBody.Length,output.Length-receiver.InventoryEnd);
            // The length field is written at its original offset, which is correct only while it
            // lies before InventoryCountOffset and so is not shifted by the splice.
            Buffer.BlockCopy(BitConverter.GetBytes(receiver.Inventory.Length+delta),0,outBytes,receiver.Inventory.LengthOffset,4);
            return outBytes;
        }
        finally{File.Delete(tmp);}
    }

    /// <summary>
    /// A schema saved for this record's hash replaces the default fields. Each field's byte range
    /// [start, end) is recorded in ProgressRanges, and the fields must use up the record exactly.
    /// </summary>
    void ParseProgressLayout()
    {
        List<SchemaField> saved;
        if (savedSchemas.TryGetValue(RecordHash(Progress), out saved)) Schema.fields = saved;
        int p = Progress.Start;
        foreach (var f in Schema.fields)
        {
            int s = p; Skip(f.type, ref p);
            if (p > Progress.Start + Progress.Length) throw new Exception("Progress field exceeds record: " + f.name);
            ProgressRanges[f.name] = new[] { s, p };
        }
        if (p != Progress.Start + Progress.Length) throw new Exception("Unsupported progress layout");
    }

    /// <summary>
    /// Tags 1, 2, 3, 16 and 17 are always present in a tag 10 object; every other tag consumes one
    /// presence bit.
    /// </summary>
    bool Nullable(SchemaType t)
    {
        return t.tag != 1 && t.tag != 2 && t.tag != 3 && t.tag != 16 && t.tag != 17;
    }

    /// <summary>
    /// Advances p past one value of the given schema type without decoding it, recursing into
    /// inner, key, value and field types.
    /// </summary>
    void Skip(SchemaType t, ref int p)
    {
        switch (t.tag)
        {
            case 1: case 17: ReadInt(Bytes, ref p); break;
            case 2: p += 4; break;
            case 3: p += 1; break;
            // A zero byte stands alone; any other first byte begins an 8-byte value.
            case 6: p += Bytes[p] == 0 ? 1 : 8; break;
            case 16: case 24: p += 8; break;
            case 4: case 5:
                {
                    int count = ReadInt(Bytes, ref p);
                    // Length-prefixed bytes store length plus one, so a stored 0 or 1 both skip
                    // nothing.
                    p += Math.Max(count - 1, 0);
                    break;
                }
            case 9: case 12:
                {
                    int count = ReadInt(Bytes, ref p);
                    if (count < 0 || count > 100000) throw new Exception("Invalid list count");
                    // Lists store count plus one, so count-1 elements are skipped.
                    for (int i = 0; i < count - 1; i++) Skip(t.inner, ref p);
                    break;
                }
            case 8:
                {
                    int count = ReadInt(Bytes, ref p);
                    if (count < 0 || count > 100000) throw new Exception("Invalid map count");
                    for (int i = 0; i < count - 1; i++) { Skip(t.key, ref p); Skip(t.value, ref p); }
                    break;
                }
            case 10:
                {
                    // The header minus one is a presence bitmask. Because of the && short-circuit,
                    // bit advances only for nullable fields. A header of 6 gives mask 101, so the
                    // first and third nullable fields are present and the second is absent.
                    int count = ReadInt(Bytes, ref p);
                    // A header of 0 means the whole object is absent.
                    if (count == 0) break;
                    count--;
                    int bit = 0;
                    foreach (var f in t.fields)
                    {
                        if (Nullable(f.type) && (count & (1 << bit++)) == 0) continue;
                        Skip(f.type, ref p);
                    }
                    break;
                }
            // A zero byte means the optional value is absent.
            case 13: if (Bytes[p++] != 0) Skip(t.inner, ref p); break;
            case 11: case 21: case 22: Skip(t.inner, ref p); break;
            case 23:
                {
                    if (Bytes[p++] == 0) break;
                    // A nonzero presence byte is followed by every field of the named struct in
                    // order, with no bitmask.
                    foreach (var f in Schema.structs[t.name].fields) Skip(f.type, ref p);
                    break;
                }
            case 15: SkipDynamic(ref p); break;
            default: throw new Exception("Unsupported progress type: " + t.tag);
        }
    }

    /// <summary>
    /// Skips a self-describing value whose first byte gives its kind; kinds 0, 1 and 2 carry no
    /// payload.
    /// </summary>
    void SkipDynamic(ref int p)
    {
        int kind = Bytes[p++];
        switch (kind)
        {
            case 0: case 1: case 2: break;
            case 3: ReadInt(Bytes, ref p); break;
            case 4: p += 4; break;
            case 6: case 8:
                {
                    int n = ReadInt(Bytes, ref p);
                    p += Math.Max(n - 1, 0);
                    break;
                }
            case 5: case 7:
                {
                    int n = ReadInt(Bytes, ref p);
                    if (n < 0 || n > 100000) throw new Exception("Invalid dynamic list");
                    // Unlike schema lists, dynamic lists store the plain count, so n elements are
                    // read. Kind 5 elements are each preceded by a length-prefixed key.
                    for (int i = 0; i < n; i++)
                    {
                        if (kind == 5) { int l = ReadInt(Bytes, ref p); p += Math.Max(l - 1, 0); }
                        SkipDynamic(ref p);
                    }
                    break;
                }
            default: throw new Exception("Unsupported dynamic data: " + kind);
        }
    }

    /// <summary>
    /// Turns each pair of hex digits into one byte.
    /// </summary>
    static byte[] Hex(string s) { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray(); }
    /// <summary>
    /// Returns the first index at or after start where pattern p fully matches, with end as an
    /// exclusive limit defaulting to the array length; returns -1 if none.
    /// </summary>
    public static int Find(byte[] b, byte[] p, int start = 0, int end = -1) { if (end < 0) end = b.Length; for (int i = start; i <= end - p.Length; i++) { int j = 0; while (j < p.Length && b[i + j] == p[j]) j++; if (j == p.Length) return i; } return -1; }
    /// <summary>
    /// Any byte other than 0x80 is the value itself (0..255); 0x80 is followed by a 4-byte Int32
    /// read with BitConverter.
    /// </summary>
    public static int ReadInt(byte[] b, ref int p) { int v = b[p++]; if (v == 0x80) { v = BitConverter.ToInt32(b, p); p += 4; } return v; }
    /// <summary>
    /// Values 0..127 take one byte; others, including negatives, take 0x80 plus 4 bytes, so 200
    /// becomes 5 bytes.
    /// </summary>
    public static byte[] IntBytes(int v) { if (v >= 0 && v < 128) return new[] { (byte)v }; return new byte[] { 0x80 }.Concat(BitConverter.GetBytes(v)).ToArray(); }
    /// <summary>
    /// Removes dashes and packs each character's index in the 64-character alphabet as 6 bits,
    /// starting at bit 60 and moving down. An unknown character throws.
    /// </summary>
    public static byte[] GuidBytes(string s)
    {
        string a = "#&0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"; ulong v = 0; int i = 0;
        foreach (char ch in s.Replace("-", "")) { int x = a.IndexOf(ch); if (x < 0) throw new Exception("Invalid item identifier"); v |= (ulong)x << (60 - 6 * i++); }
        return BitConverter.GetBytes(v);
    }
    private static byte[] Slice(byte[] b, int start, int count) { byte[] r = new byte[count]; Buffer.BlockCopy(b, start, r, 0, count); return r; }
    /// <summary>
    /// Equal only when both length and every byte match.
    /// </summary>
    private static bool Same(byte[] a, byte[] b) { return a.AsSpan().SequenceEqual(b); }

    /// <summary>
    /// Results are cached per hash string as given. The length field sits 28 bytes after the record
    /// header, and the owner id is the 8 bytes at header+16.
    /// </summary>
    List<Record> Records(string hash)
    {
        if (recordCache.ContainsKey(hash)) return recordCache[hash];
        string canonical = CanonicalHash(hash);
        var r = ReadBaseRecords()
            .Where(x => SameClass(x.Hash, canonical))
            .Select(x => new Record { LengthOffset = x.Header + 28, Start = x.Start, Length = x.Length, Owner = Slice(Bytes, x.Header + 16, 8) })
            .ToList();
        recordCache[hash] = r;
        return r;
    }
}
