/*
 * Turns the loaded definitions for tackle, hooks, rods, baits and fish into game items through
 * Jotunn's CustomItem and ItemManager, giving each a localized name and description, weight, stack
 * size, value and model. Each registered definition is recorded in lookup tables keyed by display
 * name or id, and later steps read those tables. RegisterFish looks up bait prefabs in BaitItems,
 * so baits must be registered first, and SetUpHaldor only lists rods already stored in RodItems.
 * RemoveVanillaFishingGear filters trader stock by the VanillaFishingGear names that
 * RegisterVanillaFish collects. It also subscribes two handlers that edit ObjectDB recipes once
 * all items are registered.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using static ItemDrop.ItemData;

namespace ValheimDeepWaters
{
    internal static partial class ContentRegistry
    {
        // The item drop that represents a fish: the pickup item for a vanilla fish, else the
        // prefab's own ItemDrop.
        public static ItemDrop DropFor(FishDefinition fish)
        {
            // Returns null when the fish id was never registered or its stored prefab has since
            // been destroyed, which Unity's == null check also catches.
            if (!FishItems.TryGetValue(fish.Id, out var prefab) || prefab == null) return null;
            // Vanilla fish prefabs carry a Fish component whose pickup item is the real inventory
            // item; prefabs without one fall through to their own ItemDrop.
            var pickup = prefab.GetComponent<Fish>()?.m_pickupItem;
            // For a fish caught as bait, FishItems holds the bait prefab, so this returns the
            // bait's ItemDrop.
            return (pickup != null ? pickup.GetComponent<ItemDrop>() : null) ?? prefab.GetComponent<ItemDrop>();
        }

        /// <summary>
        /// Name and Label are joined with a space, and a blank name falls back to the id: Name
        /// "Bronze hook" with Label "size 4" gives "Bronze hook size 4". The result is both m_name
        /// and the HookByItemName key, so the two must be built the same way.
        /// </summary>
        public static string HookDisplayName(HookDefinition h) =>
            Loc.Token("vdw_hook_" + h.Id, (string.IsNullOrWhiteSpace(h.Name) ? h.Id : h.Name) +
                                          (string.IsNullOrWhiteSpace(h.Label) ? "" : " " + h.Label));

        // What a piece of tackle sells for, by the station that makes it and the station level.
        // Line sells for less.
        private static int GearSellValue(TackleDefinition gear)
        {
            // Station level 0 or below is treated as level 1, so the forge table's index 0 is
            // never read.
            int tier = Math.Max(1, gear.StationLevel);
            // Blackforge grows linearly, so level 2 gives 60 + 60 = 120. Forge reads the table, so
            // level 3 gives 40, and any level above 5 is capped at 60.
            int basePrice = gear.CraftingStation == "blackforge" ? 60 + 30 * tier
                          : gear.CraftingStation == "forge" ? (new[] { 0, 15, 25, 40, 50, 60 })[Math.Min(tier, 5)]
                          : 10; // any other station
            // Line sells at 60% rounded: blackforge level 2 gives 72, and forge level 1 gives 9.
            return gear.IsLine ? Mathf.RoundToInt(basePrice * 0.6f) : basePrice;
        }

        // ---- Tackle -----------------------------------------------------------------

        private static void RegisterTackle()
        {
            // Each definition has its own try, so one bad entry is logged and the rest still
            // register.
            foreach (var t in Tackle.Values)
            {
                try
                {
                    // BronzeNails is used as the base only when neither the named prefab nor its
                    // _cave variant exists.
                    string basePrefab = ResolveBasePrefab(t.VanillaFallbackPrefab, "BronzeNails");
                    // Without recipe rows, the item is created with no bench recipe.
                    // RequirementConfig gets the craft amount, 0 per upgrade level, and recover
                    // set to true.
                    var item = t.Recipe.Count > 0
                        ? new CustomItem("VDW_Tackle_" + t.Id, basePrefab, new ItemConfig
                        {
                            Amount = Math.Max(1, t.CraftAmount),
                            CraftingStation = t.CraftingStation,
                            MinStationLevel = Math.Max(1, t.StationLevel),
                            Requirements = t.Recipe.Select(r => new RequirementConfig(r.Item, r.Amount, 0, true)).ToArray()
                        })
                        : new CustomItem("VDW_Tackle_" + t.Id, basePrefab);

                    var shared = item.ItemDrop.m_itemData.m_shared;
                    // This localized token is also the TackleByItemName key, so tackle with
                    // identical names overwrite each other there and the later entry wins.
                    string name = Loc.Token("vdw_tackle_" + t.Id, t.Name);
                    shared.m_name = name;
                    // The slot text is picked by flag in order: weight, reel, line, then leader
                    // for anything else. A definition flagged as more than one gets the first
                    // match. Hold of 1.5 or more, 0.8 up to 1.5, or below 0.8 picks the drift
                    // sentence, and CastBonus 0.25 prints "Cast +25%".
                    string usageText = t.IsWeight
                        ? $"\n\nWeight slot. No float: the bait goes to the bottom. Cast +{t.CastBonus * 100f:0}%. " +
                          (t.Hold >= 1.5f ? "Holds against waves; only a storm drags it." :
                           t.Hold >= 0.8f ? "Holds in a lake and light seas." : "Waves and wind drag it about.") +
                          " Lost only when the line snaps."
                        : t.IsReel
                            ? "\n\nReel slot. " + string.Join(". ", t.Effects.Select(e => BuffStat.Describe(e.Key, e.Value))) + "."
                            : t.IsLine
                                ? $"\n\nLine slot. Line +{t.LineCapacity:0} m" +
                                  (t.LineStrength > 0 ? $", strength +{t.LineStrength:0.#}" : "") + " on top of the rod's own."
                                : "\n\nLeader slot. With a float, the bait hangs at the leader's length (set it with - and + on the tackle screen). Lost only when the line snaps.";
                    shared.m_description = Loc.Token("vdw_tackle_" + t.Id + "_desc", t.Description + usageText);
                    shared.m_itemType = ItemType.Material;
                    // Reels and line are single, heavier and sellable. Weights and leaders stack
                    // to 50 and sell for nothing.
                    bool rigging = t.IsReel || t.IsLine;
                    shared.m_weight = rigging ? 0.5f : 0.05f;
                    shared.m_maxStackSize = rigging ? 1 : 50;
                    shared.m_value = rigging ? GearSellValue(t) : 0;

                    // The collider is only refitted when a custom model was applied; otherwise the
                    // base prefab's collider stays as it is.
                    if (CustomModels.ApplyToPrefab(item.ItemPrefab, "tackle_" + t.Id))
                        GroundPose.FitCollider(item.ItemPrefab);

                    ItemManager.Instance.AddItem(item);
                    TackleByItemName[name] = t;
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register tackle '{t.Id}': {e.Message}"); }
            }
        }

        // ---- Hooks ------------------------------------------------------------------

        private static void RegisterHooks()
        {
            foreach (var h in Hooks.Values)
            {
                try
                {
                    // The same base-prefab lookup as tackle: the named prefab, then its _cave
                    // variant, then BronzeNails.
                    string basePrefab = ResolveBasePrefab(h.VanillaFallbackPrefab, "BronzeNails");

                    // Craftable hooks get a real bench recipe; the others don't.
                    var item = h.Craftable && h.Recipe.Count > 0
                        ? new CustomItem("VDW_Hook_" + h.Id, basePrefab, new ItemConfig
                        {
                            Amount = Math.Max(1, h.CraftAmount),
                            CraftingStation = h.CraftingStation,
                            MinStationLevel = Math.Max(1, h.StationLevel),
                            Requirements = h.Recipe.Select(r => new RequirementConfig(r.Item, r.Amount, 0, true)).ToArray()
                        })
                        : new CustomItem("VDW_Hook_" + h.Id, basePrefab);

                    var shared = item.ItemDrop.m_itemData.m_shared;
                    string name = HookDisplayName(h);
                    shared.m_name = name;
                    // The description is built from the definition text, the style text and the
                    // weight range. The straightening sentence follows, and only the bonuses above
                    // zero are added. Non-craftable hooks end with their relic source text, or a
                    // default line when Relics has none.
                    shared.m_description = Loc.Token("vdw_hook_" + h.Id + "_desc",
                        h.Description
                        + "\n\n" + HookStyles.Describe(h)
                        + "\n\nSuits fish of " + Units.Range(h.MinKg, h.MaxKg, "0.#")
                        + ". " + (h.NeverStraightens ? "Never straightens. "
                                 : "Smaller fish struggle to take it; bigger ones can straighten it, and much bigger ones won't bite. ")
                        + (h.KeepChance > 0f ? $"{h.KeepChance * 100f:0}% chance to survive a snapped line. " : "")
                        + (h.HookBonus > 0f ? $"Hook chance +{h.HookBonus * 100f:0}%. " : "")
                        + (h.HookWindow > 0f ? $"Hook window +{h.HookWindow * 100f:0}%. " : "")
                        + (h.Craftable ? "" : Relics.SourceText("VDW_Hook_" + h.Id) ?? "\n\nCan't be crafted. Sometimes found inside a fish."));
                    shared.m_weight = 0.05f;
                    shared.m_maxStackSize = 50;

                    // Unlike tackle, a hook with no model of its own logs a warning but still
                    // registers.
                    if (CustomModels.ApplyToPrefab(item.ItemPrefab, "hook_" + h.Id))
                        GroundPose.FitCollider(item.ItemPrefab);
                    else
                        Plugin.Log.LogWarning($"Hook '{h.Id}': no hook_{h.Id} model found; it keeps the stand-in look.");

                    ItemManager.Instance.AddItem(item);
                    // Keyed by HookDisplayName, so identical names collapse to one entry.
                    HookByItemName[name] = h;
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register hook '{h.Id}': {e.Message}"); }
            }
        }

        private static void RegisterRods()
        {
            foreach (var r in Rods)
            {
                try
                {
                    bool graded = r.Upgrade.Count > 0; // rods with upgrade costs take quality steps; the rest are flat
                    // Recipe rows become craft costs with no per-level cost. Upgrade rows become
                    // per-level costs with a craft amount of 0, so one recipe carries both.
                    var config = new ItemConfig
                    {
                        Enabled = r.Craftable || graded, // a rod that is neither craftable nor upgradable gets no recipe
                        CraftingStation = r.CraftingStation,
                        MinStationLevel = Math.Max(1, r.StationLevel),
                        Requirements = r.Recipe.Select(m => new RequirementConfig(m.Item, m.Amount, 0, true))
                            .Concat(r.Upgrade.Select(m => new RequirementConfig(m.Item, 0, m.Amount, true))).ToArray()
                    };

                    // Every rod is cloned from the vanilla FishingRod, whatever its data.
                    var item = new CustomItem(RodPrefabName(r), "FishingRod", config);
                    var shared = item.ItemDrop.m_itemData.m_shared;
                    string name = Loc.Token("vdw_rod_" + r.Id, string.IsNullOrWhiteSpace(r.Name) ? r.Id : r.Name);
                    // The clone is retyped as a one-handed weapon.
                    shared.m_itemType = ItemType.OneHandedWeapon;
                    shared.m_name = name;
                    // The trader note appears only for priced rods that can't be crafted. A
                    // craftable rod with a price gets no note.
                    string sold = r.TraderPrice > 0 && !r.Craftable ? $"\n\nSold only by Haldor ({r.TraderPrice} coins)." : "";
                    shared.m_description = Loc.Token("vdw_rod_" + r.Id + "_desc", r.Description + sold);
                    shared.m_maxQuality = graded ? RodUpgrades.MaxLevel : 1; // graded rods carry four grades; a flat rod carries one
                    // Stored before AddItem so SetUpHaldor can find it. If an exception is thrown
                    // after this line, the entry stays while the rod itself is never added.
                    RodItems[r.Id] = item.ItemDrop;
                    shared.m_weight = 2f;

                    // Durability grows by a quarter per grade on graded rods; a broken rod is kept.
                    shared.m_useDurability = r.Durability > 0;
                    shared.m_maxDurability = r.Durability;
                    // Flat rods get no durability per grade. Graded rods get Durability ×
                    // DurabilityPerLevel extra for each grade.
                    shared.m_durabilityPerLevel = graded ? r.Durability * RodUpgrades.DurabilityPerLevel : 0f;
                    // A zero drain means durability is not used up over time while the rod is
                    // held.
                    shared.m_useDurabilityDrain = 0f;
                    shared.m_canBeReparied = true;
                    shared.m_destroyBroken = false;
                    // A freshly made rod starts at full durability.
                    item.ItemDrop.m_itemData.m_durability = r.Durability;

                    // The rod's own model if there is one, else the shared rod model.
                    if (!CustomModels.ApplyToPrefab(item.ItemPrefab, "rod_" + r.Id))
                        CustomModels.ApplyToPrefab(item.ItemPrefab, "rod");
                    // The effects are attached after the model, so they go onto the final visuals.
                    VanillaFx.AttachToRod(item.ItemPrefab, r.Id);

                    // A non-craftable rod only has a recipe when it is graded. With Enabled false
                    // there may be no recipe, hence the null checks.
                    if (!r.Craftable && item.Recipe?.Recipe != null)
                        item.Recipe.Recipe.m_noCraftOnlyUpgrade = true; // can be upgraded, but not crafted

                    ItemManager.Instance.AddItem(item);
                    RodByItemName[name] = r;
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register rod '{r.Id}': {e.Message}"); }
            }
        }

        // The rods Haldor sells for coins: his list gets them, priced and gated the way the data says.
        private static void SetUpHaldor()
        {
            // The change is made to the Haldor prefab, so it applies to trader instances that use
            // that prefab.
            var haldorPrefab = PrefabManager.Instance.GetPrefab("Haldor");
            var trader = haldorPrefab != null ? haldorPrefab.GetComponent<Trader>() : null;
            if (trader == null)
            {
                Plugin.Log.LogWarning("Haldor not found; his rods are unchanged.");
                return;
            }
            // Only rods with a positive TraderPrice are offered.
            foreach (var r in Rods.Where(r => r.TraderPrice > 0))
            {
                // Rods whose registration failed have no RodItems entry and are skipped.
                if (!RodItems.TryGetValue(r.Id, out var item)) continue;
                // Entries are added without checking for existing ones, so running this twice
                // lists each rod twice.
                trader.m_items.Add(new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = 1,
                    m_price = r.TraderPrice,
                    m_requiredGlobalKey = r.TraderRequiredKey ?? ""
                });
            }
        }

        // ---- Fish -------------------------------------------------------------------

        // The requested prefab name, else its cave variant, else the fallback.
        private static string ResolveBasePrefab(string wanted, string fallback)
        {
            // An example of the order: with "Fish5" missing and "Fish5_cave" present, a warning is
            // logged and "Fish5_cave" is returned. A blank wanted name still tries "_cave".
            foreach (var name in new[] { wanted, wanted + "_cave", fallback })
            {
                if (string.IsNullOrWhiteSpace(name) || PrefabManager.Instance.GetPrefab(name) == null)
                    continue;
                if (name != wanted) Plugin.Log.LogWarning($"Base prefab '{wanted}' not found; using '{name}' instead.");
                return name;
            }
            // Reached when even the fallback is missing. The fallback name is still returned, and
            // callers that check for a null prefab skip the item.
            return fallback;
        }

        // The model a bait shows: its own model when it has one, else the model of the fish caught
        // with it, else its own key.
        public static string BaitModelKey(string baitId)
        {
            // For baitId "minnow": with no bait_minnow model, the first fish whose CatchBait is
            // "minnow" lends its fish_ model when one exists. Otherwise "bait_minnow" is returned
            // even though it has no model.
            string own = "bait_" + baitId;
            if (CustomModels.HasModel(own)) return own;
            var fish = Fish.Values.FirstOrDefault(f => f.CatchBait == baitId);
            return fish != null && CustomModels.HasModel("fish_" + fish.Id) ? "fish_" + fish.Id : own;
        }

        private static void RegisterBaits()
        {
            foreach (var b in Baits.Values)
            {
                try
                {
                    string basePrefab = ResolveBasePrefab(b.VanillaFallbackPrefab, "FishingBait");

                    // Same pattern as tackle: crafted only when recipe rows exist.
                    var item = b.Recipe.Count > 0
                        ? new CustomItem("VDW_Bait_" + b.Id, basePrefab, new ItemConfig
                        {
                            Amount = Math.Max(1, b.CraftAmount),
                            CraftingStation = b.CraftingStation,
                            MinStationLevel = Math.Max(1, b.StationLevel),
                            // "Any one feather" etc.: any single one of the recipe rows is enough.
                            RequireOnlyOneIngredient = b.AnyOneIngredient,
                            Requirements = b.Recipe.Select(r => new RequirementConfig(r.Item, r.Amount, 0, true)).ToArray()
                        })
                        : new CustomItem("VDW_Bait_" + b.Id, basePrefab);
                    // Bait is the only type that checks the created item before using it, and it
                    // skips the entry with a warning.
                    if (item.ItemPrefab == null || item.ItemDrop == null)
                    {
                        Plugin.Log.LogWarning($"Could not create bait '{b.Id}' from '{basePrefab}'.");
                        continue;
                    }

                    var shared = item.ItemDrop.m_itemData.m_shared;
                    string name = Loc.Token("vdw_bait_" + b.Id, string.IsNullOrWhiteSpace(b.Name) ? b.Id : b.Name);
                    shared.m_name = name;
                    shared.m_description = Loc.Token("vdw_bait_" + b.Id + "_desc", b.Description);
                    shared.m_weight = 0.1f;

                    ItemManager.Instance.AddItem(item);
                    // RegisterFish reads this entry for fish caught as bait, so it must be filled
                    // before fish are registered.
                    BaitItems[b.Id] = item.ItemPrefab;
                    // BaitModelKey may point to a fish model, so a bait can look like the fish it
                    // comes from.
                    if (CustomModels.ApplyToPrefab(item.ItemPrefab, BaitModelKey(b.Id)))
                        GroundPose.FitCollider(item.ItemPrefab);
                    BaitByItemName[name] = b;
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register bait '{b.Id}': {e.Message}"); }
            }
        }

        private static void RegisterVanillaFish(FishDefinition fish)
        {
            var prefab = PrefabManager.Instance.GetPrefab(fish.VanillaPrefab);
            // The prefab must be a real vanilla fish with a Fish component; otherwise the fish is
            // left out of both lookup tables.
            if (prefab == null || prefab.GetComponent<Fish>() == null)
            {
                Plugin.Log.LogWarning($"Fish '{fish.Id}': vanilla fish '{fish.VanillaPrefab}' not found; it can't be caught.");
                return;
            }
            FishItems[fish.Id] = prefab;
            FishIdByPrefab[prefab.name] = fish.Id;

            var pickup = DropFor(fish);
            if (pickup != null)
            {
                var ps = pickup.m_itemData.m_shared;
                // The quality limit is raised to FishSize.MaxClass but never lowered below
                // vanilla's own value.
                ps.m_maxQuality = Math.Max(ps.m_maxQuality, FishSize.MaxClass); // room for four size grades
                // The definition's name is replaced with the vanilla fish's localized name, but
                // only when localization is already loaded.
                if (Localization.instance != null) fish.Name = Localization.instance.Localize(ps.m_name);
            }

            // Whatever vanilla bait a fish prefab is wired for is vanilla fishing gear.
            foreach (var set in prefab.GetComponent<Fish>().m_baits)
                if (set != null && set.m_bait != null) VanillaFishingGear.Add(set.m_bait.name);
        }

        /// <summary>
        /// A match is either a bait name collected from vanilla fish or any prefab whose name
        /// starts with FishingBait.
        /// </summary>
        private static bool IsVanillaFishingGear(GameObject prefab) =>
            prefab != null &&
            (VanillaFishingGear.Contains(prefab.name) || prefab.name.StartsWith("FishingBait"));

        // Pull the vanilla fishing gear out of the shopkeepers' stock.
        private static void RemoveVanillaFishingGear()
        {
            // Traders whose prefab or Trader component is missing are skipped through the
            // null-conditional.
            foreach (var name in new[] { "Haldor", "Hildir", "BogWitch" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var trader = prefab != null ? prefab.GetComponent<Trader>() : null;
                trader?.m_items.RemoveAll(t =>
                    t.m_prefab != null && IsVanillaFishingGear(t.m_prefab.gameObject));
            }

            // Also drop their recipes once the items are registered.
            ItemManager.OnItemsRegistered -= RemoveVanillaFishingRecipes;
            // Unsubscribing first keeps each handler subscribed once, even when this method runs
            // more than once.
            ItemManager.OnItemsRegistered += RemoveVanillaFishingRecipes;

            // And make Deep Waters fish part of the existing raw fish recipe.
            ItemManager.OnItemsRegistered -= AddFishToRawFishRecipe;
            ItemManager.OnItemsRegistered += AddFishToRawFishRecipe;
        }

        // Extend the existing raw fish recipe's resource list with the Deep Waters fish it doesn't
        // already list.
        private static void AddFishToRawFishRecipe()
        {
            // Finds the first recipe that produces FishRaw. Nothing happens when ObjectDB isn't
            // loaded yet.
            var recipe = ObjectDB.instance?.m_recipes.FirstOrDefault(r =>
                r != null && r.m_item != null && r.m_item.gameObject.name == "FishRaw");
            if (recipe == null)
            {
                Plugin.Log.LogWarning("Raw fish recipe not found; Deep Waters fish can't be made into Raw fish.");
                return;
            }

            // The names already in the recipe are collected, so running this again adds no
            // duplicates.
            var existing = new HashSet<string>(recipe.m_resources.Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.gameObject.name));
            var additions = new List<Piece.Requirement>();
            foreach (var fish in Fish.Values)
            {
                // Skipped are vanilla fish, fish caught as bait (their FishItems entry is a bait),
                // unregistered fish and fish already listed.
                if (fish.IsVanilla || !string.IsNullOrWhiteSpace(fish.CatchBait) || !FishItems.TryGetValue(fish.Id, out var prefab) ||
                    prefab == null || existing.Contains(prefab.name))
                    continue;

                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                // Each added fish costs one, plus one per upgrade level, and is recovered when the
                // item is dismantled.
                additions.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = 1,
                    m_amountPerLevel = 1,
                    m_recover = true
                });
            }

            if (additions.Count == 0) return;
            // The added entries go after the recipe's existing resources.
            recipe.m_resources = recipe.m_resources.Concat(additions).ToArray();
            Plugin.Log.LogDebug($"Raw fish: {additions.Count} Deep Waters fish can be made into Raw fish at the preparation table.");
        }

        // The vanilla gear leaves the recipe list too; the items themselves stay registered.
        private static void RemoveVanillaFishingRecipes()
        {
            // The item prefabs stay in ObjectDB; only the recipes that produce them are removed.
            ObjectDB.instance?.m_recipes.RemoveAll(r =>
                r != null && r.m_item != null && IsVanillaFishingGear(r.m_item.gameObject));
        }

        // ---- Baitfish ---------------------------------------------------------------
        // A swimming copy of Fish1 for a fish caught as bait: no item drop of its own, and picking
        // it up gives the bait item.
        private static void RegisterSwimmingBaitfish(FishDefinition fish, GameObject baitPrefab)
        {
            string prefabName = "VDW_Swim_" + fish.Id;
            var swim = PrefabManager.Instance.CreateClonedPrefab(prefabName, "Fish1");
            // When the clone fails, nothing is recorded, so SwimmingBaitfish has no entry for this
            // fish.
            if (swim == null) return;

            var inherited = swim.GetComponent<ItemDrop>();
            if (inherited != null) UnityEngine.Object.DestroyImmediate(inherited); // Fish1's own drop is a vanilla fish

            var fishComp = swim.GetComponent<Fish>();
            if (fishComp != null)
            {
                // The swimming fish takes the bait item's name and falls back to the definition's
                // name.
                fishComp.m_name = baitPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? fish.Name;
                // Picking it up yields the bait it stands for.
                fishComp.m_pickupItem = baitPrefab;
                // A CatchAmount of 0 or below still yields one bait.
                fishComp.m_pickupItemStackSize = Mathf.Max(1, fish.CatchAmount);
            }

            // Its bait's model.
            CustomModels.ApplyToPrefab(swim, BaitModelKey(fish.CatchBait));

            // Removes the clone's "attach" child when it has one.
            var attach = swim.transform.Find("attach");
            if (attach != null) UnityEngine.Object.DestroyImmediate(attach.gameObject);
            PrefabManager.Instance.AddPrefab(swim);
            SwimmingBaitfish[fish.Id] = swim;
            // Maps the swimming prefab's name back to the fish id.
            FishIdByPrefab[prefabName] = fish.Id;
        }

        private static void RegisterFish()
        {
            foreach (var fish in Fish.Values)
            {
                try
                {
                    // Fish caught as a bait: no item of its own, just a swimming copy.
                    if (!string.IsNullOrWhiteSpace(fish.CatchBait))
                    {
                        // Relies on RegisterBaits having filled BaitItems already; an unknown bait
                        // id only logs a warning.
                        if (BaitItems.TryGetValue(fish.CatchBait, out var baitPrefab))
                        {
                            FishItems[fish.Id] = baitPrefab; // catching it gives the bait
                            RegisterSwimmingBaitfish(fish, baitPrefab);
                        }
                        else
                            Plugin.Log.LogWarning($"Fish '{fish.Id}': CatchBait '{fish.CatchBait}' isn't a bait id.");
                        // Fish caught as bait never reach the vanilla or custom item paths below.
                        continue;
                    }

                    if (fish.IsVanilla)
                    {
                        RegisterVanillaFish(fish);
                        continue;
                    }

                    // Mapped before the item is created, so the entry stays even when creation
                    // fails just after.
                    FishIdByPrefab["VDW_Fish_" + fish.Id] = fish.Id;
                    string basePrefab = ResolveBasePrefab(fish.VanillaFallbackPrefab, "Fish1");

                    // Custom fish get no recipe; they come only from catching.
                    var item = new CustomItem("VDW_Fish_" + fish.Id, basePrefab);
                    if (item.ItemPrefab == null || item.ItemDrop == null)
                    {
                        Plugin.Log.LogWarning($"Could not create fish '{fish.Id}' from '{basePrefab}'.");
                        continue;
                    }

                    item.ItemDrop.m_itemData.m_shared.m_name = Loc.Token("vdw_fish_" + fish.Id,
                        string.IsNullOrWhiteSpace(fish.Name) ? fish.Id : fish.Name);
                    item.ItemDrop.m_itemData.m_shared.m_description = Loc.Token("vdw_fish_" + fish.Id + "_desc", fish.Description);
                    item.ItemDrop.m_itemData.m_shared.m_maxQuality = FishSize.MaxClass; // one prefab, four sizes: the size sets the grade

                    ItemManager.Instance.AddItem(item);
                    // Stored only after AddItem, so DropFor and the raw fish recipe only see fish
                    // that registered.
                    FishItems[fish.Id] = item.ItemPrefab;

                    // Use the fish's own model if shipped; otherwise it keeps the base look.
                    if (CustomModels.ApplyToPrefab(item.ItemPrefab, "fish_" + fish.Id))
                        GroundPose.FitCollider(item.ItemPrefab);

                    // Runs whether or not a custom model was applied.
                    GroundPose.PrepareFishPrefab(item.ItemPrefab);
                    Cooking.PriceRawFish(fish, item.ItemPrefab);
                    // The separate try means a failed cooked item still lets the effects below
                    // attach.
                    try { Cooking.RegisterCookedFish(fish, item.ItemPrefab); }
                    catch (Exception e) { Plugin.Log.LogError($"Failed to register cooked item for '{fish.Id}': {e.Message}"); }
                    VanillaFx.AttachToFish(item.ItemPrefab, fish.Id);
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to register fish '{fish.Id}': {e.Message}"); }
            }
        }
    }
}
