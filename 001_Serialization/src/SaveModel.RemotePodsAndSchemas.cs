/*
 * Reads a binary save through schema descriptions to find the player's remote extractor pods and
 * owned ships, and can rewrite pod deploy times so that selected mining cycles count as finished.
 * LoadSavedSchemas fills Schema, baseSchema and savedSchemas by merging JSON schema files with
 * schema records stored in the save, and the other methods and skipping helpers rely on that
 * state. FindRemoteExtraction and FindShips walk base records by the byte ranges of their fields
 * and collect results in RemotePods and Ships. Any exception in either of them becomes RemoteError
 * or ShipError and leaves the list empty. CompleteRemoteCycles reloads the given bytes into a
 * fresh SaveModel through a temporary file, patches deploy times and record lengths, and reloads
 * again to confirm the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public partial class SaveModel {
    /// <summary>
    /// Builds a display name for a planet id. If no system contains the id, a null id gives "In
    /// transit" and any other id gives "Unknown planet". Otherwise a non-empty custom name other
    /// than the placeholder "Unnamed planet" wins, and failing that the name is the system name
    /// plus the planet's position.
    /// </summary>
    private string RemotePlanet(string id) {
        WorldSystem system = WorldSystems.FirstOrDefault(x => x.Planets.Contains(id));
        if (system == null) {
            if (id != null) {
                return "Unknown planet";
            }
            return "In transit";
        }
        WorldPlanet planet;
        if (WorldPlanets.TryGetValue(id, out planet) && !string.IsNullOrEmpty(planet.Name) && planet.Name != "Unnamed planet") {
            return planet.Name;
        }
        // Positions count only planets that have a base record whose hash class differs from the
        // excluded class. Index 0 gives "I" and index 7 gives "VIII", while index 8 falls back to
        // the number "9". So the third counted planet of a system named Alpha becomes "Alpha III".
        string[] numerals = new string[]{"I", "II", "III", "IV", "V", "VI", "VII", "VIII"};
        int index = system.Planets.Where(key => {
            // SingleOrDefault throws if two base records share the key, and that exception reaches
            // the caller.
            BaseRecord record = baseRecords.SingleOrDefault(x => x.Id == key);
            return record != null && !SameClass(record.Hash, "aa235fb40274");
        }).ToList().IndexOf(id);
        if (index >= 0) {
            return system.Name + " " + (index < numerals.Length ? numerals[index] : (index + 1).ToString());
        }
        // An id missing from the filtered list, either because it has no record or because its
        // record is of the excluded class, is named as the system's asteroid field.
        return system.Name + " asteroid field";
    }

    /// <summary>
    /// Scans every owned base, personal and, when present, corporate, whose schema has an
    /// extractorPods list. It decodes each pod entry of the current player into a RemotePodInfo and
    /// works out how much game time the pod has left. Any failed check throws inside the try, which
    /// empties RemotePods and keeps only the message in RemoteError, so callers get either a
    /// complete list or none.
    /// </summary>
    private void FindRemoteExtraction() {
        try {
            HashSet<string> owned = new HashSet<string>(PersonalInfo.Bases);
            if (CorporateInfo != null) {
                owned.UnionWith(CorporateInfo.Bases);
            }
            BaseRecord[] sharedRecords = baseRecords.Where(r => owned.Contains(r.Owner) && baseSchema.ContainsKey(r.Hash) && baseSchema[r.Hash].Any(f => f.name == "extractorPods")).ToArray();
            if (sharedRecords.Length == 0) {
                return;
            }
            foreach (BaseRecord sr in sharedRecords) {
                // listRange holds the start and end byte offsets of the field. The list is read
                // from the start and must finish exactly at the end.
                int[] listRange = BaseRanges(sr, "extractorPods")["extractorPods"];
                int p = listRange[0];
                // The stored count is one more than the number of entries because the loop runs
                // over entries 1 to count-1. A count of 3 means two entries, and 0 or 1 means the
                // list is empty.
                int count = ReadInt(Bytes, ref p);
                if (count < 0 || count > 10000) {
                    throw new Exception("Invalid extractor pod list.");
                }
                if (count <= 1) {
                    if (p != listRange[1]) {
                        throw new Exception("Empty extractor pod list boundary mismatch.");
                    }
                    continue;
                }
                SchemaType podInfo;
                // These schema checks run only for non-empty lists, so a save without pods never
                // needs the pod structs.
                if (!Schema.structs.TryGetValue("st.ExtractorPodInfo", out podInfo)) {
                    throw new Exception("Extractor pod schema is unavailable.");
                }
                string[] expectedFields = new string[]{"pod", "podItem", "player", "slotIndex", "deployTime", "miningDuration", "returnDuration", "status", "cargoItem", "cargoAmount"};
                // The field order must match exactly, because entries are split by walking the
                // fields in order.
                if (!podInfo.fields.Select(x => x.name).SequenceEqual(expectedFields)) {
                    throw new Exception("Unsupported extractor pod info fields.");
                }
                string[] expectedStatuses = new string[]{"Mining", "Broken", "Abandoned", "Returning", "Queueing", "Returned"};
                // Requires some saved schema whose field names are exactly this status list, in
                // this order.
                if (!savedSchemas.Values.Any(x => x.Select(f => f.name).SequenceEqual(expectedStatuses))) {
                    throw new Exception("Unsupported extractor pod status schema.");
                }
                for (int entry = 1; entry < count; entry++) {
                    // Each entry starts with a variant byte, and only variant 1 is decoded.
                    if (Bytes[p++] != 1) {
                        throw new Exception("Unsupported extractor pod info variant.");
                    }
                    Dictionary<string, int[]> ranges = new Dictionary<string, int[]>();
                    // SkipBase moves p past each field, so ranges maps every field name to its
                    // start and end bytes. Later steps read these spans or patch them in place.
                    foreach (SchemaField field in podInfo.fields) {
                        int start = p;
                        SkipBase(field.type, ref p);
                        ranges[field.name] = new int[]{start, p};
                    }
                    string player = RemoteRef(ranges["player"]);
                    // Entries of other players are skipped, but they were still walked, so p stays
                    // aligned for the final boundary check.
                    if (player != Convert.ToBase64String(Progress.Owner)) {
                        continue;
                    }
                    // The status is the first byte of the status field. It must be between 1 and 6
                    // and is used directly as the index into PodStatuses.
                    int status = Bytes[ranges["status"][0]];
                    if (status < 1 || status > 6) {
                        throw new Exception("Invalid extractor pod status.");
                    }
                    // SharedTime keeps the byte range of deployTime inside the shared record so
                    // that CompleteRemoteCycles can overwrite it later.
                    RemotePodInfo pod = new RemotePodInfo(){SharedRecord = sr, SharedTime = ranges["deployTime"], PlayerId = player, BaseId = sr.Owner, PodId = RemoteRef(ranges["pod"]), Slot = RemoteInt(ranges["slotIndex"]), DeployTime = RemoteInt(ranges["deployTime"]), MiningDuration = RemoteInt(ranges["miningDuration"]), ReturnDuration = RemoteInt(ranges["returnDuration"]), CargoAmount = RemoteInt(ranges["cargoAmount"]), StatusCode = status, Status = PodStatuses[status], PodName = RemoteItem(ranges["podItem"])};
                    if (pod.Slot < 0 || pod.Slot > 1000 || pod.MiningDuration < 0 || pod.ReturnDuration < 0 || pod.CargoAmount < 0) {
                        throw new Exception("Invalid extractor pod timing or slot.");
                    }
                    // The id joins the shared record id, the player and the slot. Two entries with
                    // the same slot give the same id, which is rejected after all lists are read.
                    pod.Id = sr.Id + "|" + player + "|" + pod.Slot.ToString();
                    BaseInfo destination = Bases.FirstOrDefault(x => x.Id == sr.Owner);
                    pod.Destination = destination == null ? "Unknown base" : destination.Name;
                    // The cargo item is found by comparing the base64 form of each item's key with
                    // the UID read at the start of the field.
                    string resourceKey = UID(Bytes, ranges["cargoItem"][0]);
                    Item resource = Items.FirstOrDefault(x => Convert.ToBase64String(x.Key) == resourceKey);
                    pod.Resource = resource == null ? "Unknown resource" : resource.Name;
                    pod.PodRecord = pod.PodId == null ? null : baseRecords.SingleOrDefault(x => x.Id == pod.PodId);
                    if (pod.PodRecord != null) {
                        // The deployed pod's own record must have these fields. Its deployTime
                        // range is kept as PodTime, the second place that CompleteRemoteCycles
                        // patches.
                        Dictionary<string, int[]> podRanges = BaseRanges(pod.PodRecord, null);
                        if (!podRanges.ContainsKey("deployTime") || !podRanges.ContainsKey("accidentDelay") || !podRanges.ContainsKey("baseSharedData") || !podRanges.ContainsKey("planet") || !podRanges.ContainsKey("status")) {
                            throw new Exception("Unsupported deployed pod schema.");
                        }
                        pod.PodTime = podRanges["deployTime"];
                        pod.Location = RemotePlanet(RemoteRef(podRanges["planet"]));
                        // The shared entry and the pod record must point at each other and agree
                        // on deploy time and status. If they don't, completion is blocked but the
                        // pod is still listed.
                        if (RemoteRef(podRanges["baseSharedData"]) != sr.Id || RemoteInt(pod.PodTime) != pod.DeployTime || Bytes[podRanges["status"][0]] != status) {
                            pod.CompleteError = "Pod tracking records disagree; reopen after saving in-game.";
                        }
                        // For status 1, a non-negative accidentDelay blocks completion, and this
                        // message replaces the disagreement message.
                        if (status == 1 && RemoteInt(podRanges["accidentDelay"]) >= 0) {
                            pod.CompleteError = "This pod has a scheduled breakdown. Resolve it in-game before completing its cycle.";
                        }
                    } else {
                        // Without a pod record the location comes from the status alone, and a
                        // status of 1 cannot be completed.
                        pod.Location = status == 5 ? "At destination" : status == 4 ? "In transit" : "Location unavailable";
                        if (status == 1) {
                            pod.CompleteError = "The deployed mining pod record is missing.";
                        }
                    }
                    // Each CompleteError assignment overwrites the one before, so the last one
                    // that applies wins. A status other than 1 or 4 replaces earlier messages, and
                    // an unknown destination replaces all of them.
                    if (status != 1 && status != 4) {
                        pod.CompleteError = status == 5 ? "Waiting for bay or liquid storage space; manage unloading in-game." : "Resolve this pod's condition in-game.";
                    }
                    if (destination == null) {
                        pod.CompleteError = "Destination base could not be identified.";
                    }
                    RemotePods.Add(pod);
                }
                if (p != listRange[1]) {
                    throw new Exception("Extractor pod list boundary mismatch.");
                }
            }
            if (RemotePods.Count == 0) {
                return;
            }
            if (RemotePods.Select(x => x.Id).Distinct().Count() != RemotePods.Count) {
                throw new Exception("Duplicate extractor pod slots.");
            }
            // Exactly one record may carry a savedTime field of type tag 2. It is stored in 4
            // bytes and read as a single-precision float.
            BaseRecord[] timeRecords = baseRecords.Where(r => baseSchema.ContainsKey(r.Hash) && baseSchema[r.Hash].Any(f => f.name == "savedTime" && f.type.tag == 2)).ToArray();
            if (timeRecords.Length != 1) {
                throw new Exception("Saved game time could not be uniquely identified.");
            }
            int[] timeRange = BaseRanges(timeRecords[0], "savedTime")["savedTime"];
            if (timeRange[1] - timeRange[0] != 4) {
                throw new Exception("Unsupported saved time layout.");
            }
            RemoteSavedTime = BitConverter.ToSingle(Bytes, timeRange[0]);
            if (double.IsNaN(RemoteSavedTime) || double.IsInfinity(RemoteSavedTime) || RemoteSavedTime < 0d) {
                throw new Exception("Invalid saved game time.");
            }
            foreach (RemotePodInfo pod in RemotePods) {
                // Remaining is deploy time plus mining plus return minus the saved time, with a
                // floor of 0. A pod deployed at 100 with mining 50 and return 30 has 30 left at
                // saved time 150, and 0 left at saved time 200.
                pod.Remaining = Math.Max(0d, (double)pod.DeployTime + pod.MiningDuration + pod.ReturnDuration - RemoteSavedTime);
            }
        } catch (Exception ex) {
            RemotePods.Clear();
            RemoteError = ex.Message;
        }
    }

    /// <summary>
    /// Returns patched bytes in which the deploy time of each selected pod is moved back far enough
    /// that its cycle has ended, or returns output itself when nothing is selected. Pod data comes
    /// from a SaveModel loaded from these bytes, not from this instance, and the temporary file is
    /// deleted whether the method succeeds or throws.
    /// </summary>
    public byte[] CompleteRemoteCycles(byte[] output, IEnumerable<string> selected) {
        HashSet<string> selectedIds = new HashSet<string>(selected);
        if (selectedIds.Count == 0) {
            return output;
        }
        string tempPath = System.IO.Path.GetTempFileName();
        try {
            System.IO.File.WriteAllBytes(tempPath, output);
            SaveModel current = new SaveModel(tempPath, Items);
            if (current.RemoteError != null) {
                throw new Exception(current.RemoteError);
            }
            List<Patch> patches = new List<Patch>();
            Dictionary<int, BaseRecord> recordByOffset = new Dictionary<int, BaseRecord>();
            foreach (string id in selectedIds) {
                // Every selected id must still resolve in the reloaded model and pass its
                // CompleteError and status checks. The first failure throws, and then nothing is
                // returned.
                RemotePodInfo pod = current.RemotePods.SingleOrDefault(x => x.Id == id);
                if (pod == null) {
                    throw new Exception("The selected pod no longer exists. Reopen the save.");
                }
                if (pod.CompleteError != null) {
                    throw new Exception(pod.CompleteError);
                }
                if (pod.StatusCode != 1 && pod.StatusCode != 4) {
                    throw new Exception("This pod cannot complete a cycle.");
                }
                // Pods that are already at zero get no patch, but the final check still covers
                // them.
                if (!(pod.Remaining <= 0d)) {
                    // The new deploy time makes mining plus return end 5 units before the floored
                    // saved time. With saved time 1000.7, mining 300 and return 120, the deploy
                    // time becomes 575, and 575+300+120 = 995 is below 1000.7, so Remaining
                    // becomes 0. Working in long allows the range check before narrowing to int.
                    long deployTime = (long)Math.Floor(current.RemoteSavedTime) - pod.MiningDuration - pod.ReturnDuration - 5L;
                    if (deployTime < int.MinValue || deployTime > int.MaxValue) {
                        throw new Exception("Pod completion time is outside the supported range.");
                    }
                    // Both the shared entry and the deployed pod record hold the deploy time. A
                    // pod without a record has a null PodTime, so only the shared copy is written.
                    Tuple<int[], BaseRecord>[] targets = new Tuple<int[], BaseRecord>[]{Tuple.Create(pod.SharedTime, pod.SharedRecord), Tuple.Create(pod.PodTime, pod.PodRecord)};
                    foreach (Tuple<int[], BaseRecord> target in targets) {
                        if (target.Item1 != null) {
                            int[] range = target.Item1;
                            patches.Add(new Patch(){Offset = range[0], Width = range[1] - range[0], Bytes = IntBytes((int)deployTime)});
                            // recordByOffset lets each patch find its record again by its start
                            // offset. Add throws if two patches begin at the same offset.
                            recordByOffset.Add(range[0], target.Item2);
                        }
                    }
                }
            }
            // Patches are grouped by record header. If the new encodings change the size of a
            // record, an extra 4-byte patch at Header + 28 writes the old Length plus the growth.
            // For example, a length of 200 with two fields that each grow by 1 becomes 202.
            foreach (IGrouping<int, Patch> group in patches.GroupBy(x => recordByOffset[x.Offset].Header).ToArray()) {
                BaseRecord record = recordByOffset[group.First().Offset];
                int growth = group.Sum(x => x.Bytes.Length - x.Width);
                if (growth != 0) {
                    patches.Add(new Patch(){Offset = record.Header + 28, Width = 4, Bytes = BitConverter.GetBytes(record.Length + growth)});
                }
            }
            // PatchBytes is called on current, so all offsets refer to the reloaded bytes.
            byte[] result = current.PatchBytes(patches);
            System.IO.File.WriteAllBytes(tempPath, result);
            // The patched bytes are loaded again, and every selected pod must now show zero
            // Remaining. Otherwise the method throws and nothing is returned.
            SaveModel check = new SaveModel(tempPath, Items);
            if (check.RemoteError != null || selectedIds.Any(id => !check.RemotePods.Any(x => x.Id == id && x.Remaining <= 0d))) {
                throw new Exception("Remote cycle timing verification failed.");
            }
            return result;
        } finally {
            System.IO.File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Returns the hash unchanged.
    /// </summary>
    private string CanonicalHash(string hash) {
        return hash;
    }

    /// <summary>
    /// Compares only the first four characters. If either string is shorter than four, Substring
    /// throws.
    /// </summary>
    private static bool SameClass(string a, string b) {
        return a.Substring(0, 4) == b.Substring(0, 4);
    }

    /// <summary>
    /// Returns 6 for every name.
    /// </summary>
    public static int MaxProgressionLevel(string name) {
        return 6;
    }

    /// <summary>
    /// Reads the 6 bytes that start 26 bytes before the record's data and renders them as 12
    /// lowercase hex digits.
    /// </summary>
    private string RecordHash(Record r) {
        return BitConverter.ToString(Bytes, r.Start - 26, 6).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The length prefix counts one more than the number of bytes, so a prefix of 6 reads 5 UTF-8
    /// bytes and a prefix of 0 or 1 gives an empty string. A prefix above 100000, or one that runs
    /// past the buffer, is rejected before decoding. Afterwards p points just past the text.
    /// </summary>
    private string ReadSchemaString(ref int p) {
        int length = ReadInt(Bytes, ref p);
        if (length < 0 || length > 100000 || p + Math.Max(0, length - 1) > Bytes.Length) {
            throw new Exception("Invalid schema string");
        }
        string text = Encoding.UTF8.GetString(Bytes, p, Math.Max(0, length - 1));
        p = p + Math.Max(0, length - 1);
        return text;
    }

    /// <summary>
    /// Parses one type descriptor recursively: a tag byte, then a payload that depends on the tag.
    /// Tags 6, 7, 19 and 23 carry a name, tag 8 carries a key type and a value type, and the seven
    /// wrapper tags carry one inner type. Tags 10 and 20 carry a field list, with tag 20 also
    /// named, the other listed tags carry nothing, and any other tag throws. Nesting deeper than 64
    /// also throws.
    /// </summary>
    private SchemaType ReadSchemaType(ref int p, int depth = 0) {
        if (depth > 64) {
            throw new Exception("Schema is too deeply nested");
        }
        int tag = Bytes[p++];
        SchemaType result = new SchemaType(){tag = tag};
        if (tag == 6 || tag == 7 || tag == 19 || tag == 23) {
            result.name = ReadSchemaString(ref p);
        } else if (tag == 8) {
            result.key = ReadSchemaType(ref p, depth + 1);
            result.value = ReadSchemaType(ref p, depth + 1);
        } else if (new int[]{9, 11, 12, 13, 17, 21, 22}.Contains(tag)) {
            result.inner = ReadSchemaType(ref p, depth + 1);
        } else if (tag == 10 || tag == 20) {
            if (tag == 20) {
                result.name = ReadSchemaString(ref p);
            }
            // The field count is stored as one more than the number of fields, like the other
            // counts here.
            int count = ReadInt(Bytes, ref p);
            if (count < 0 || count > 10000) {
                throw new Exception("Invalid schema fields");
            }
            result.fields = new List<SchemaField>();
            for (int index = 1; index < count; index++) {
                // Each field starts with an int that must equal 4, followed by its name, a byte
                // for the optional flag, and the field's type.
                if (ReadInt(Bytes, ref p) != 4) {
                    throw new Exception("Unsupported schema field descriptor");
                }
                string name = ReadSchemaString(ref p);
                bool optional = Bytes[p++] != 0;
                result.fields.Add(new SchemaField(){name = name, opt = optional, type = ReadSchemaType(ref p, depth + 1)});
            }
        } else if (!new int[]{0, 1, 2, 3, 4, 5, 14, 15, 16, 18, 24}.Contains(tag)) {
            throw new Exception("Unsupported schema type " + tag.ToString());
        }
        return result;
    }

    /// <summary>
    /// Reads the progress and base schemas from JSON files next to the executable, then decodes the
    /// schema records stored in the save into savedSchemas, keyed by a 12-digit hex hash. A saved
    /// schema overrides the baseSchema entry with the same hash. When a saved hash prefix matches a
    /// struct name, that saved schema also replaces the struct in Schema.structs.
    /// </summary>
    private void LoadSavedSchemas() {
        System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer(){MaxJsonLength = int.MaxValue};
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Schema = serializer.Deserialize<ProgressSchema>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(baseDirectory, "progress-schema.json")));
        baseSchema = serializer.Deserialize<Dictionary<string, List<SchemaField>>>(CosmicSpacecraftCatalog.Read(System.IO.Path.Combine(baseDirectory, "base-schema.json")));
        savedSchemas = new Dictionary<string, List<SchemaField>>();
        foreach (BaseRecord record in ReadBaseRecords().Where(x => x.Hash == "000000000000")) {
            int p = record.Start;
            if (record.Strings != 0) {
                throw new Exception("Unsupported schema string table");
            }
            // One byte before the name count is skipped.
            p++;
            // The name count is stored as one more than the number of names. The type count after
            // the names must equal the same stored value, and one type follows for each name.
            int count = ReadInt(Bytes, ref p);
            if (count < 1 || count > 10000) {
                throw new Exception("Invalid schema names");
            }
            List<string> names = new List<string>();
            for (int index = 1; index < count; index++) {
                names.Add(ReadSchemaString(ref p));
            }
            if (ReadInt(Bytes, ref p) != count) {
                throw new Exception("Schema name/type counts disagree");
            }
            List<SchemaField> fields = new List<SchemaField>();
            for (int index = 0; index < names.Count; index++) {
                fields.Add(new SchemaField(){name = names[index], type = ReadSchemaType(ref p, 0)});
            }
            // Only running past the record is rejected, so a schema may end before its record
            // does.
            if (p > record.Start + record.Length) {
                throw new Exception("Schema exceeds record");
            }
            string hash = BitConverter.ToString(Bytes, record.Header + 2, 6).Replace("-", "").ToLowerInvariant();
            savedSchemas.Add(hash, fields);
        }
        foreach (KeyValuePair<string, List<SchemaField>> saved in savedSchemas) {
            baseSchema[saved.Key] = saved.Value;
        }
        // The candidate names come from the JSON structs, plus st.ItemDestroyed, plus every tag-23
        // reference inside the saved schemas.
        HashSet<string> structNames = new HashSet<string>(Schema.structs.Keys);
        structNames.Add("st.ItemDestroyed");
        foreach (List<SchemaField> fields in savedSchemas.Values) {
            foreach (SchemaField field in fields) {
                CollectStructNames(field.type, structNames);
            }
        }
        foreach (string structName in structNames) {
            uint id;
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
                // The prefix is built from the MD5 of the UTF-8 name: its first four bytes read as
                // a uint, masked to the low 20 bits, shifted left by 12 and ORed with 0x100. On a
                // little-endian machine, a masked value of 0x12345 gives id 0x12345100 and the
                // prefix "00513412".
                id = (BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(structName)), 0) & 0xFFFFFu) << 12 | 0x100u;
            }
            string prefix = BitConverter.ToString(BitConverter.GetBytes(id)).Replace("-", "").ToLowerInvariant();
            // A name that matches no saved hash keeps its JSON definition, and two matches throw
            // rather than pick one.
            KeyValuePair<string, List<SchemaField>>[] matches = savedSchemas.Where(x => x.Key.StartsWith(prefix)).ToArray();
            if (matches.Length > 1) {
                throw new Exception("Ambiguous saved struct " + structName);
            }
            if (matches.Length == 1) {
                Schema.structs[structName] = new SchemaType(){tag = 10, fields = matches[0].Value};
            }
        }
        // A saved field named st.ExtractorPodInfo with a struct type (tag 10) overrides the struct
        // found above, and two such fields throw.
        SchemaField[] podInfos = savedSchemas.Values.SelectMany(x => x).Where(x => x.name == "st.ExtractorPodInfo" && x.type.tag == 10).ToArray();
        if (podInfos.Length > 1) {
            throw new Exception("Ambiguous extractor pod info schema.");
        }
        if (podInfos.Length == 1) {
            Schema.structs["st.ExtractorPodInfo"] = podInfos[0].type;
        }
        // Every saved st.ItemDestroyed struct must have exactly one field, iid, of tag 16. The
        // first one found is installed.
        SchemaType[] destroyedTypes = savedSchemas.Values.SelectMany(x => x).Where(x => x.name == "st.ItemDestroyed" && x.type.tag == 10).Select(x => x.type).ToArray();
        if (destroyedTypes.Length != 0) {
            if (destroyedTypes.Any(x => x.fields == null || x.fields.Count != 1 || x.fields[0].name != "iid" || x.fields[0].type.tag != 16)) {
                throw new Exception("Unsupported destroyed item schema.");
            }
            Schema.structs["st.ItemDestroyed"] = destroyedTypes[0];
        }
        // The list of item variant names is replaced only when st.ItemDestroyed is known from any
        // source.
        if (Schema.structs.ContainsKey("st.ItemDestroyed")) {
            ItemVariantNames = new string[]{"st.ItemBase", "st.ItemBaseProxy", "st.ItemBeacon", "st.ItemBlueprint", "st.ItemDestroyed", "st.ItemInstance", "st.ItemOrder", "st.ItemPlant", "st.ItemResource", "st.dat.EquippedShipItem"};
        }
    }

    /// <summary>
    /// Walks a type tree and adds the name of every tag-23 node, following inner, key, value and
    /// field types, and a null ends a branch. For decoded types, ReadSchemaType's nesting limit
    /// bounds the depth.
    /// </summary>
    private void CollectStructNames(SchemaType t, HashSet<string> names) {
        if (t == null) {
            return;
        }
        if (t.tag == 23) {
            names.Add(t.name);
        }
        CollectStructNames(t.inner, names);
        CollectStructNames(t.key, names);
        CollectStructNames(t.value, names);
        if (t.fields != null) {
            foreach (SchemaField field in t.fields) {
                CollectStructNames(field.type, names);
            }
        }
    }

    /// <summary>
    /// SkipBase reads from the Bytes field, so to skip an st.ItemBase in another buffer, Bytes is
    /// swapped for that buffer and restored in finally, even if skipping throws. Afterwards p
    /// points just past the item.
    /// </summary>
    private void SkipInventoryItem(byte[] bytes, ref int p) {
        if (bytes != Bytes) {
            byte[] original = Bytes;
            try {
                Bytes = bytes;
                SkipBase(new SchemaType(){tag = 23, name = "st.ItemBase"}, ref p);
            } finally {
                Bytes = original;
            }
        } else {
            SkipBase(new SchemaType(){tag = 23, name = "st.ItemBase"}, ref p);
        }
    }

    /// <summary>
    /// Lists the ships owned by the player's personal entity and by the corporation they have
    /// joined, reading each ship's name and testing whether it can be deleted. An exception outside
    /// the per-ship deletion check clears Ships and keeps only its message in ShipError.
    /// </summary>
    private void FindShips() {
        try {
            Record account = ReferenceRecord("475a1c7f4bd0", Progress.Owner);
            Dictionary<string, int[]> accountRanges = AccountRanges(account, "475a1c7f4bd0", "selfCorpo");
            string personal = UID(Bytes, accountRanges["selfCorpo"][0]);
            // The corporation id is read 36 bytes before Corporation's start, and it is null when
            // there is no corporation.
            string joined = Corporation == null ? null : UID(Bytes, Corporation.Start - 36);
            foreach (BaseRecord owner in baseRecords.Where(x => (x.Id == personal || x.Id == joined) && (SameClass(x.Hash, "d4ea060c7243") || SameClass(x.Hash, "d4eaf441c601")))) {
                List<string> shipIds = BaseKeys(BaseRanges(owner, "ownedShips")["ownedShips"]);
                foreach (string id in shipIds) {
                    // Each ship id must resolve to exactly one record of the ship class. A
                    // duplicate makes SingleOrDefault throw, which also ends in ShipError.
                    BaseRecord shipRecord = baseRecords.SingleOrDefault(x => x.Id == id && SameClass(x.Hash, "9d2fab429973"));
                    if (shipRecord == null) {
                        throw new Exception("An owned ship has an unsupported record format");
                    }
                    // An optional name follows the currentSystem field. A flag byte of 1 means it
                    // is present, followed by a skipped int and a length prefix that counts one
                    // more than the number of UTF-8 bytes. Otherwise the ship stays "Unnamed
                    // ship".
                    int p = BaseRanges(shipRecord, "currentSystem")["currentSystem"][1];
                    string name = "Unnamed ship";
                    if (Bytes[p++] == 1) {
                        ReadInt(Bytes, ref p);
                        int length = ReadInt(Bytes, ref p);
                        if (length > 0) {
                            name = Encoding.UTF8.GetString(Bytes, p, length - 1);
                        }
                    }
                    ShipInfo ship = new ShipInfo(){Id = id, Owner = owner.Id, Name = name};
                    try {
                        if (shipIds.Count <= 1) {
                            ship.Error = "Last owned ship — cannot delete";
                        } else {
                            // PlanShipDeletion gets a throwaway patch list, because only the
                            // filled Records and any exception matter here. An exception message
                            // becomes the ship's Error, and a message starting "This ship is
                            // active" also marks the ship Active.
                            PlanShipDeletion(shipRecord, new List<Patch>(), out ship.Records);
                        }
                    } catch (Exception ex) {
                        ship.Error = ex.Message;
                        ship.Active = ex.Message.StartsWith("This ship is active");
                    }
                    Ships.Add(ship);
                }
            }
            // Once all owners are read, any owner with exactly one collected ship gets the
            // last-ship error, replacing any deletion-plan result.
            foreach (IGrouping<string, ShipInfo> group in Ships.GroupBy(x => x.Owner)) {
                if (group.Count() == 1) {
                    group.First().Error = "Last owned ship — cannot delete";
                }
            }
        } catch (Exception ex) {
            Ships.Clear();
            ShipError = ex.Message;
        }
    }
}
