/*
 * Answers whether an item or player carries one of the mod's rods, names rod prefabs, and runs the
 * mod's content registration. Item checks go through GetRod, which looks up the item's shared
 * display name in RodByItemName. HoldsRod reuses that check for the local player; for other
 * players it compares a right-hand visual hash against a cached set of rod prefab-name hashes.
 * Initialize loads data files first, then registers content in a fixed sequence. Most feature
 * steps are wrapped so that a failure is logged and the remaining steps still run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace ValheimDeepWaters
{
    internal static partial class ContentRegistry
    {
        /// <summary>
        /// Whether a held item is one of the rods this mod adds.
        /// </summary>
        public static bool IsRod(ItemDrop.ItemData? item)
        {
            // Membership is decided by GetRod alone, so a null item or one whose shared data is
            // null counts as not a rod.
            return GetRod(item) != null;
        }

        /// <summary>
        /// Whether a player is holding one of this mod's rods. The local player is checked by its
        /// current weapon; remote players by the synced right-hand VisEquipment hash,
        /// compared against the prefab-name hashes of our rod items.
        /// </summary>
        public static bool HoldsRod(Player? p)
        {
            if (p == null)
                return false;
            // The local player's equipped item data is available directly, so the name lookup is
            // used instead of the visual hash.
            if (p == Player.m_localPlayer)
                return IsRod(p.GetCurrentWeapon());
            // Remote players: compare right-hand prefab hash against our rod items.
            if (VisRightHash == null || !p.TryGetComponent<VisEquipment>(out VisEquipment vis))
                return false;
            int hash = VisRightHash(vis);
            // A zero hash is treated as an empty right hand and rejected before the set lookup.
            if (hash == 0)
                return false;
            // RodHashes is a cache built from RodItems. It is rebuilt whenever the two counts
            // differ, so rods added to RodItems later are picked up on the next call without
            // explicit invalidation.
            if (RodHashes.Count != RodItems.Count)
            {
                RodHashes.Clear();
                foreach (ItemDrop drop in RodItems.Values)
                {
                    // Null entries are skipped rather than hashed, so they never match a player's
                    // hash.
                    if (drop != null)
                        RodHashes.Add(drop.gameObject.name.GetStableHashCode());
                }
            }
            return RodHashes.Contains(hash);
        }

        /// <summary>Rod definition for a held item, or null if it's not one of our rods.</summary>
        public static RodDefinition? GetRod(ItemDrop.ItemData? item)
        {
            // Both the item and its shared data must be non-null before the name can be read.
            if (item?.m_shared == null)
                return null;
            // The key is m_shared.m_name, so any item sharing that name resolves to the same rod
            // definition.
            return RodByItemName.TryGetValue(item.m_shared.m_name, out RodDefinition? rod) ? rod : null;
        }

        /// <summary>Prefab name for a rod: the first rod keeps VDW_FishingRod.</summary>
        public static string RodPrefabName(RodDefinition rod)
        {
            // The test uses reference identity, not Id. For example, Rods[0] gives
            // "VDW_FishingRod", while a different rod object with Id "Oak" gives "VDW_Rod_Oak",
            // even if its Id matches the first rod's. With an empty Rods list every rod gets the
            // VDW_Rod_ form.
            return Rods.Count > 0 && ReferenceEquals(rod, Rods[0]) ? "VDW_FishingRod" : $"VDW_Rod_{rod.Id}";
        }

        public static void Initialize()
        {
            // Data files are ensured and loaded outside any try block, so an exception here
            // reaches the caller and no content is registered.
            EnsureDataFiles();
            LoadData();
            // Steps called directly inside this block, such as rods, Haldor, hooks, buffs, baits,
            // fish, boss fish, trader panel, vanilla gear removal and bait sources, abort every
            // later step if they throw. The outer catch logs that failure.
            try
            {
                RegisterRods();
                SetUpHaldor();
                RegisterHooks();
                // Each optional feature gets its own try/catch, so one failing subsystem is logged
                // and the sequence continues with the next.
                try
                {
                    RegisterTackle();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Weights and leaders failed: " + ex);
                }
                try
                {
                    TackleBoxes.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Tackle boxes failed: " + ex);
                }
                try
                {
                    Coolers.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Coolers failed: " + ex);
                }
                FishingBuffs.Register();
                RegisterBaits();
                RegisterFish();
                BossFish.Register();
                try
                {
                    FishMaterials.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Fish materials failed: " + ex);
                }
                try
                {
                    RodHolders.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Rod holders failed: " + ex);
                }
                try
                {
                    IceFishing.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Ice fishing failed: " + ex);
                }
                try
                {
                    IceShelters.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Ice shelters failed: " + ex);
                }
                try
                {
                    FishDishes.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Fish dishes failed: " + ex);
                }
                try
                {
                    BogWitch.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Bog Witch content failed: " + ex);
                }
                try
                {
                    FisherGear.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Fisherman's gear failed: " + ex);
                }
                try
                {
                    Hildir.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Hildir content failed: " + ex);
                }
                try
                {
                    AnglerFlare.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Angler's Flare failed: " + ex);
                }
                try
                {
                    SpearFishing.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Spear fishing failed: " + ex);
                }
                TraderPanel.Ensure();
                RemoveVanillaFishingGear();
                BaitSources.Register();
                try
                {
                    FishSize.RegisterTrophyMount();
                }
                catch (Exception ex)
                {
                    // Only the message is logged here; the other handlers log the whole exception,
                    // including its stack trace.
                    Plugin.Log.LogError("Trophy mount failed: " + ex.Message);
                }
                try
                {
                    RareFish.RegisterIcons();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Rare fish icons failed: " + ex);
                }
                try
                {
                    Relics.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Relics failed: " + ex);
                }
                try
                {
                    Mastery.RegisterPlaques();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Gold plaques failed: " + ex);
                }
                try
                {
                    FishingBoat.Register();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Fishing Boat failed: " + ex);
                }
            }
            catch (Exception ex)
            {
                // Reached only when an unguarded step throws; content registered before that step
                // stays in place.
                Plugin.Log.LogError("Content registration failed: " + ex);
            }
        }
    }
}
