using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimDeepWaters
{
    internal static partial class ContentRegistry
    {
        private static string OfferedFile => Path.Combine(Plugin.ConfigDirectory, "defaults_offered.dat");

        private static string OldOfferedFile => Path.Combine(Plugin.ConfigDirectory, "defaults_offered.json");

        private static JObject LoadOffered()
        {
            try
            {
                // The new file wins; the old name is read only when the new one is missing.
                if (File.Exists(OfferedFile))
                    return JObject.Parse(File.ReadAllText(OfferedFile));
                if (File.Exists(OldOfferedFile))
                {
                    // Record kept under the old file name: move it across once.
                    var legacy = JObject.Parse(File.ReadAllText(OldOfferedFile));
                    // The new file is written before the old one is deleted, so a failed write
                    // leaves the old record in place.
                    File.WriteAllText(OfferedFile, legacy.ToString(Formatting.Indented));
                    File.Delete(OldOfferedFile);
                    return legacy;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the defaults record (" + e.Message + ")."); }
            // With no readable record, every default counts as never offered, so defaults missing
            // from an existing file are added again.
            return new JObject();
        }

        // A stable fingerprint for a list of recipe ingredients ("Coins:20,Wood:10") so the file's copy of a
        // recipe can be recognised even when another mod has edited its materials since.
        private static string RecipeKey(JToken recipe)
            => recipe is JArray items
                ? string.Join(",", items.OfType<JObject>().Select(r => $"{(string)r["Item"]}:{(int?)r["Amount"] ?? 1}"))
                : "";

        // Brings a config file up to date with the defaults this version ships. Entries offered before keep
        // whatever you did with them (deleted stays deleted) and anything of yours with a different Id is kept;
        // new defaults select themselves. Retired defaults leave the file, and old recipes, stats, wording,
        // fields and names of defaults are brought up to date where the file still holds the old values.
        private static void MergeDefaults(string path, string defaultsJson, string kind, JObject offered)
        {
            try
            {
                var current = JArray.Parse(File.ReadAllText(path));
                var shipped = JArray.Parse(defaultsJson);
                // Record lists are created when missing and put back into offered, so what is
                // added here is saved with it.
                var seen = offered[kind] as JArray ?? new JArray();
                offered[kind] = seen;
                var seenIds = new HashSet<string>(seen.Values<string>().Where(s => s != null));
                // A duplicate Id in the file makes ToDictionary throw; the catch below then leaves
                // the file as it is. Entries without an Id are kept but never merged.
                var present = current.OfType<JObject>().Where(o => o["Id"] != null).ToDictionary(o => (string)o["Id"], o => o);
                bool changed = false;
                foreach (var item in shipped.OfType<JObject>())
                {
                    var id = (string)item["Id"];
                    if (id == null) continue;
                    // A default is added only if it is neither in the file nor offered before, so
                    // one the user deleted stays deleted.
                    if (!present.ContainsKey(id) && !seenIds.Contains(id))
                    {
                        current.Add(item.DeepClone());
                        changed = true;
                    }
                    // Every shipped Id is recorded even when already present, so deleting it later
                    // is respected.
                    if (seenIds.Add(id))
                        seen.Add(id);
                }

                // Defaults retired this version leave the file once.
                var retired = offered[kind + "_retired"] as JArray ?? new JArray();
                offered[kind + "_retired"] = retired;
                var retiredIds = new HashSet<string>(retired.Values<string>().Where(s => s != null));
                foreach (var (k, id) in RetiredDefaults)
                {
                    if (k != kind || retiredIds.Contains(id)) continue;
                    // A retired Id is recorded even when absent from the file, so it is removed
                    // only once and a copy the user puts back stays.
                    if (present.TryGetValue(id, out var gone)) { gone.Remove(); changed = true; }
                    retired.Add(id);
                }

                // Baits in the file that target a retired fish are pointed at its stand-in instead, or just lose
                // that entry when the stand-in is already listed.
                if (kind == "Baits")
                {
                    foreach (var arr in current.OfType<JObject>().Select(o => o["TargetFish"]).OfType<JArray>())
                    {
                        // The list is copied because entries are removed or replaced while it is
                        // walked.
                        foreach (var f in arr.ToList())
                        {
                            var target = (string)f;
                            if (target == null || !RetiredFishStandIn.TryGetValue(target, out var standIn)) continue;
                            if (arr.Any(x => (string)x == standIn)) f.Remove();
                            else f.Replace(standIn);
                            changed = true;
                        }
                    }
                }

                // Recipe changes come in for defaults whose recipe is still the old shipped one.
                foreach (var (k, id, oldKey) in UpdatedRecipes)
                {
                    // The file's recipe must still give the old shipped key, so any edit to items,
                    // amounts or order blocks the update.
                    if (k != kind || !present.TryGetValue(id, out var inFile) || RecipeKey(inFile["Recipe"]) != oldKey)
                        continue;
                    var twin = shipped.OfType<JObject>().FirstOrDefault(o => (string)o["Id"] == id);
                    if (twin == null) continue;
                    // The crafting fields move as a block; a field the new default lacks keeps the
                    // file's value.
                    foreach (var field in new[] { "Recipe", "CraftingStation", "StationLevel", "CraftAmount" })
                    {
                        if (twin[field] != null)
                            inFile[field] = twin[field].DeepClone();
                    }
                    changed = true;
                }
                // Default stat tweaks travel the same way, gated on the value still being the shipped one.
                foreach (var (k, id, field, oldValue) in UpdatedStats)
                {
                    // The 1e-6 tolerance lets the value read back from JSON count as the shipped
                    // one.
                    if (k != kind || !present.TryGetValue(id, out var inFile)
                        || inFile[field] == null || Math.Abs((double)inFile[field] - oldValue) > 1e-6)
                        continue;
                    var twin = shipped.OfType<JObject>().FirstOrDefault(o => (string)o["Id"] == id);
                    if (twin?[field] == null) continue;
                    inFile[field] = twin[field].DeepClone();
                    changed = true;
                }
                // Reworded text comes in only where the file still holds the old wording.
                foreach (var (k, id, field, oldValue) in UpdatedText)
                {
                    // This is an exact string match, so any edit to the text keeps the user's
                    // wording.
                    if (k != kind || !present.TryGetValue(id, out var inFile) || (string)inFile[field] != oldValue)
                        continue;
                    var twin = shipped.OfType<JObject>().FirstOrDefault(o => (string)o["Id"] == id);
                    if (twin?[field] == null) continue;
                    inFile[field] = twin[field].DeepClone();
                    changed = true;
                }
                var seenFields = offered[kind + "_fields"] as JArray ?? new JArray();
                offered[kind + "_fields"] = seenFields;
                var seenFieldKeys = new HashSet<string>(seenFields.Values<string>().Where(s => s != null));
                foreach (var (k, f) in AddedFields)
                {
                    if (k != kind) continue;
                    foreach (var item in shipped.OfType<JObject>())
                    {
                        var id = (string)item["Id"];
                        // Each Id.field pair is offered once and only fills a missing field, so a
                        // field the user removes later is not added back.
                        if (id == null || item[f] == null || !seenFieldKeys.Add(id + "." + f)) continue;
                        seenFields.Add(id + "." + f);
                        if (present.TryGetValue(id, out var inFile) && inFile[f] == null)
                        {
                            inFile[f] = item[f].DeepClone();
                            changed = true;
                        }
                    }
                }
                // Revised default values come in once, over whatever the file holds for the field.
                var seenReplaced = offered[kind + "_replaced"] as JArray ?? new JArray();
                offered[kind + "_replaced"] = seenReplaced;
                var seenReplacedKeys = new HashSet<string>(seenReplaced.Values<string>().Where(s => s != null));
                foreach (var (k, oldField, newField) in ReplacedFields)
                {
                    // Keyed as newField.oldField, each replacement runs once and overwrites
                    // whatever the file holds.
                    if (k != kind || !seenReplacedKeys.Add(newField + "." + oldField)) continue;
                    seenReplaced.Add(newField + "." + oldField);
                    foreach (var item in shipped.OfType<JObject>())
                    {
                        var id = (string)item["Id"];
                        if (id == null || !present.TryGetValue(id, out var inFile)) continue;
                        if (item[oldField] == null)
                        {
                            // The defaults no longer carry the field: drop it from the file too.
                            if (inFile[oldField] != null) { inFile.Remove(oldField); changed = true; }
                        }
                        else if (!JToken.DeepEquals(inFile[oldField], item[oldField]))
                        {
                            inFile[oldField] = item[oldField].DeepClone();
                            changed = true;
                        }
                    }
                    // This is logged whenever the pair is applied, even if no entry needed
                    // changing.
                    Plugin.Log.LogInfo(Path.GetFileName(path) + ": " + oldField + " brought up to the new defaults (" + newField + ").");
                }
                foreach (var (k, id, oldName) in RenamedDefaults)
                {
                    // The rename applies only while the file still carries the old name.
                    if (k != kind || !present.TryGetValue(id, out var inFile) || (string)inFile["Name"] != oldName)
                        continue;
                    var twin = shipped.OfType<JObject>().FirstOrDefault(o => (string)o["Id"] == id);
                    if (twin == null) continue;
                    // Name and Description move together, so a rename that came with a rewritten note comes in whole.
                    if ((string)inFile["Name"] != (string)twin["Name"] || (string)inFile["Description"] != (string)twin["Description"])
                    {
                        inFile["Name"] = twin["Name"];
                        inFile["Description"] = twin["Description"];
                        changed = true;
                    }
                }

                // An untouched file is not rewritten, so its own formatting stays.
                if (changed)
                    File.WriteAllText(path, current.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not update " + Path.GetFileName(path) + " with new defaults (" + e.Message + "); it's used as it is.");
            }
        }

        // The defaults this version ships: the fish in code, the rest as Data/<kind>.json embedded in the mod.
        private static string ShippedDefaults(string kind)
        {
            // The fish defaults come from code, not from an embedded resource.
            if (kind == "Fish") return VanillaFishJson;
            // kind must match an embedded resource named ValheimDeepWaters.Data.<kind>.json.
            using var stream = typeof(ContentRegistry).Assembly.GetManifestResourceStream("ValheimDeepWaters.Data." + kind + ".json");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // A file just written holds every default as shipped: it is all recorded as offered, as a merge would.
        private static void RecordOffered(string kind, JArray shipped, JObject offered)
        {
            var items = shipped.OfType<JObject>().Where(o => o["Id"] != null).ToList();
            // This replaces the kind's record outright, unlike a merge, which only adds to it.
            offered[kind] = new JArray(items.Select(o => (string)o["Id"]));
            var retired = new JArray();
            foreach (var (k, id) in RetiredDefaults)
            {
                // All retired Ids are recorded, so a later merge has nothing to retire from this
                // fresh file.
                if (k == kind) retired.Add(id);
            }
            var fields = new JArray();
            foreach (var (k, f) in AddedFields)
            {
                if (k != kind) continue;
                foreach (var item in items.Where(o => o[f] != null))
                    fields.Add((string)item["Id"] + "." + f);
            }
            // A set, so a pair listed twice is recorded once.
            var replaced = new HashSet<string>();
            foreach (var (k, oldField, newField) in ReplacedFields)
            {
                // Marked done, so the one-time replacement never runs over this fresh file.
                if (k == kind) replaced.Add(newField + "." + oldField);
            }
            offered[kind + "_retired"] = retired;
            offered[kind + "_fields"] = fields;
            offered[kind + "_replaced"] = new JArray(replaced);
        }

        // Each data file gets the shipped defaults when it is missing, or else the defaults merged into it;
        // then the record of what was offered is saved.
        private static void EnsureDataFiles()
        {
            var offered = LoadOffered();
            foreach (var (kind, path) in new[]
                     {
                         ("Fish", VdwConfig.FishFile), ("Baits", VdwConfig.BaitFile), ("Rods", VdwConfig.RodsFile),
                         ("Hooks", VdwConfig.HooksFile), ("Tackle", VdwConfig.TackleFile), ("Buffs", VdwConfig.BuffsFile),
                     })
            {
                string defaults = ShippedDefaults(kind);
                // An existing file is merged into; a missing one is written straight from the
                // shipped defaults.
                if (File.Exists(path))
                {
                    MergeDefaults(path, defaults, kind, offered);
                    continue;
                }
                var shipped = JArray.Parse(defaults);
                File.WriteAllText(path, shipped.ToString(Formatting.Indented));
                RecordOffered(kind, shipped, offered);
            }
            // The record is saved once, after every kind, including kinds whose merge failed.
            try { File.WriteAllText(OfferedFile, offered.ToString(Formatting.Indented)); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save the defaults record (" + e.Message + ")."); }
        }

        private static void LoadData()
        {
            // Fish and Baits are cleared before reading, so a reload replaces entries rather than
            // adding to them.
            Fish.Clear();
            Baits.Clear();
            // A file holding only null reads as empty; blank Ids are skipped, and a later
            // duplicate Id overwrites an earlier one.
            foreach (var f in JsonConvert.DeserializeObject<List<FishDefinition>>(File.ReadAllText(VdwConfig.FishFile)) ?? new List<FishDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(f.Id))
                    Fish[f.Id] = f;
            }
            AddVanillaFish();
            foreach (var b in JsonConvert.DeserializeObject<List<BaitDefinition>>(File.ReadAllText(VdwConfig.BaitFile)) ?? new List<BaitDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(b.Id))
                    Baits[b.Id] = b;
            }
            Rods.Clear();
            // Rods are added, not keyed by Id, so two rods with the same Id both stay.
            foreach (var r in JsonConvert.DeserializeObject<List<RodDefinition>>(File.ReadAllText(VdwConfig.RodsFile)) ?? new List<RodDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(r.Id))
                    Rods.Add(r);
            }
            Hooks.Clear();
            foreach (var h in JsonConvert.DeserializeObject<List<HookDefinition>>(File.ReadAllText(VdwConfig.HooksFile)) ?? new List<HookDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(h.Id))
                    Hooks[h.Id] = h;
            }
            FishingBuffs.Load(JsonConvert.DeserializeObject<List<BuffDefinition>>(File.ReadAllText(VdwConfig.BuffsFile)) ?? new List<BuffDefinition>());
            Tackle.Clear();
            foreach (var t in JsonConvert.DeserializeObject<List<TackleDefinition>>(File.ReadAllText(VdwConfig.TackleFile)) ?? new List<TackleDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(t.Id))
                    Tackle[t.Id] = t;
            }
            Plugin.Log.LogInfo($"Loaded {Fish.Count} fish, {Baits.Count} baits, {Hooks.Count} hooks, {Tackle.Count} weights and leaders, " +
                               $"{TackleBoxes.Tiers.Length} tackle boxes, {Coolers.Tiers.Length} coolers, {Rods.Count} rods and {FishingBuffs.Buffs.Count} buff items.");
        }
    }
}
