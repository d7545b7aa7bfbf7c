/*
 * Works out a player's lifetime angler rank from their catch log, mastery, reward bonuses and two
 * running totals (trophies and kilograms landed). The totals are stored as invariant-culture text
 * in the player's custom data. Points map onto an ordered rank table whose entries unlock recipes.
 * OnCatch updates the totals, compares the new score with a score the caller captured before the
 * catch, and announces each rank crossed. Two Harmony patches use the same lock check, so locked
 * recipes are neither discovered nor listed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Lifetime ranks built only from fishing stats. Each species caught gives
    // 10 points (40 if legendary) plus one per catch, each trophy gives 5,
    // and every 10 kg landed gives 1. Ranks unlock key recipes.
    internal static class AnglerRanks
    {
        public const int SpeciesPoints = 10;
        public const int LegendaryPoints = 40;
        public const int CatchPoints = 1;
        public const int TrophyPoints = 5;
        public const float KgPerPoint = 10f;

        public sealed class Rank
        {
            public int Points;
            public string Name = "";
            public string[] Unlocks = Array.Empty<string>();
        }

        /// <summary>
        /// Thresholds must stay ascending: RankIndex keeps the last threshold met, and OnCatch
        /// announces every index between the old and new rank. The zero entry makes index 0 the
        /// floor. A prefab listed under two ranks would make LockedBy's ToDictionary throw when the
        /// class is first used.
        /// </summary>
        public static readonly Rank[] Ranks =
        {
            new Rank { Name = "Thrall of the Shallows", Points = 0 },
            new Rank
            {
                Name = "Minnow-Karl", Points = 40,
                Unlocks = new[] { "VDW_Bait_lure_antler" }
            },
            new Rank
            {
                Name = "Net-Weaver", Points = 100,
                Unlocks = new[] { "VDW_Bait_lure_root",
                                  "VDW_Bait_lure_silver_swimbait" }
            },
            new Rank
            {
                Name = "Riverwarden", Points = 200,
                Unlocks = new[] { "VDW_Rod_silver",
                                  "VDW_Bait_lure_ooze",
                                  "VDW_Prep_roe" }
            },
            new Rank
            {
                Name = "Fjord-Farer", Points = 350,
                Unlocks = new[] { "VDW_Bait_lure_wyrm",
                                  "VDW_Bait_lure_linen_popper",
                                  "VDW_Bait_lure_ice_spoon",
                                  "VDW_Mat_legend" }
            },
            new Rank
            {
                Name = "Skerry-Reaver", Points = 550,
                Unlocks = new[] { "VDW_Rod_blackmetal", "VDW_Prep_dried" }
            },
            new Rank
            {
                Name = "Wave-Jarl", Points = 800,
                Unlocks = new[] { "VDW_Rod_yggdrasil",
                                  "VDW_Bait_lure_ember" }
            },
            new Rank
            {
                Name = "Serpent-Slayer", Points = 1100,
                Unlocks = new[] { "VDW_Rod_ashwood",
                                  "VDW_Bait_lure_chitin",
                                  "VDW_Bait_lure_frostcore_jig",
                                  "VDW_Mat_cinder" }
            },
            new Rank
            {
                Name = "Ægir's Hand", Points = 1500,
                Unlocks = new[] { "VDW_Rod_frostwood",
                                  "VDW_Mat_rime" }
            },
            new Rank
            {
                Name = "Chosen of Njord", Points = 2000,
                Unlocks = new[] { "VDW_Bait_lure_crown" }
            },
        };

        // Recipe prefab name -> index of the rank that unlocks it.
        private static readonly Dictionary<string, int> LockedBy =
            Ranks.SelectMany((r, i) => r.Unlocks.Select(p => (p, i)))
                 .ToDictionary(x => x.p, x => x.i);

        private const string TrophiesKey = "vdw_rank_trophies";
        private const string KgKey = "vdw_rank_kg";

        /// <summary>
        /// A missing key or unparsable text reads as 0. Parsing with the invariant culture matches
        /// the way OnCatch writes these values.
        /// </summary>
        private static float GetFloat(Player p, string key)
        {
            return p.m_customData.TryGetValue(key, out var raw)
                && float.TryParse(raw, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v)
                    ? v : 0f;
        }

        public static int Trophies(Player p)
        {
            // The trophy count is stored as text and read back through float parsing, so it is
            // rounded to get an int.
            return Mathf.RoundToInt(GetFloat(p, TrophiesKey));
        }

        public static float KgLanded(Player p)
        {
            return GetFloat(p, KgKey);
        }

        /// <summary>
        /// For example, one ordinary species caught 4 times gives 10 + 4 = 14. Two trophies add 10,
        /// and 25.5 kg adds floor(2.55) = 2, for 26 before mastery and reward bonuses.
        /// </summary>
        public static int Points(Player p)
        {
            var points = 0;
            foreach (var e in CatchLog.Load(p))
            {
                // A species missing from the registry scores as non-legendary.
                var legendary = ContentRegistry.Fish.TryGetValue(
                    e.Key, out var fish) && fish.Legendary;
                points += (legendary ? LegendaryPoints : SpeciesPoints)
                        + e.Value.Count;
            }
            points += Mastery.RankPoints(CatchLog.Load(p))
                    + Rewards.BonusPoints(p);
            return points + Trophies(p) * TrophyPoints
                 + Mathf.FloorToInt(KgLanded(p) / KgPerPoint);
        }

        /// <summary>
        /// Scans the whole table with no early exit. For example, 120 points meets 0, 40 and 100
        /// but not 200, giving index 2, Net-Weaver.
        /// </summary>
        public static int RankIndex(int points)
        {
            var idx = 0;
            for (var i = 0; i < Ranks.Length; i++)
                if (points >= Ranks[i].Points) idx = i;
            return idx;
        }

        public static int RankIndex(Player p) => RankIndex(Points(p));

        public static string ItemName(string prefab)
        {
            // With no ObjectDB instance or no such prefab, the raw prefab name is shown instead.
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>();
            var name = drop != null
                ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                : prefab;
            // Material prefabs get a cleaning tag after their display name.
            return prefab.StartsWith("VDW_Mat_", StringComparison.Ordinal)
                ? name + " (cleaning)" : name;
        }

        public static Sprite ItemIcon(string prefab)
        {
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>();
            // Returns null when the prefab has no ItemDrop or no icons.
            return drop != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
        }

        // Returns a suffix for the catch message reporting any rank-up.
        public static string OnCatch(Player player, float kg, bool trophy,
                                     int pointsBefore)
        {
            if (trophy)
                player.m_customData[TrophiesKey] =
                    (Trophies(player) + 1).ToString(CultureInfo.InvariantCulture);
            // Negative weights are clamped to zero. The total is stored rounded to two decimals.
            player.m_customData[KgKey] = (KgLanded(player)
                + Mathf.Max(0f, kg)).ToString("0.00",
                    CultureInfo.InvariantCulture);
            // pointsBefore must come from Points before this call, because the stats were just
            // written above. A value taken afterwards would report no gain.
            var points = Points(player);
            // For example, going from 95 to 102 points adds "+7 rank points". RankIndex moves from
            // 1 to 2, so the loop announces only Net-Weaver. Crossing several ranks announces each
            // one in order.
            var rose = points > pointsBefore
                ? $"\n+{points - pointsBefore} rank points" : "";
            var before = RankIndex(pointsBefore);
            var after = RankIndex(points);
            for (var i = before + 1; i <= after; i++)
            {
                var r = Ranks[i];
                rose += "\nAngler rank: " + r.Name + "!";
                var unlocks = r.Unlocks.Length > 0
                    ? "Unlocks " + string.Join(", ",
                        r.Unlocks.Select(ItemName)) : "";
                // The HUD shows the first unlock's icon; a rank without unlocks gets no icon and
                // empty text.
                MessageHud.instance?.QueueUnlockMsg(
                    r.Unlocks.Length > 0 ? ItemIcon(r.Unlocks[0]) : null,
                    "Angler rank: " + r.Name, unlocks);
                // A gift is requested for every rank index crossed, not just the final one.
                var gift = Rewards.RankGift(player, i);
                if (gift.Length > 0)
                    rose += " A gift for the rank: " + gift + ".";
            }
            return rose;
        }

        public static string DebugAdd(Player player, int points)
        {
            // Converts points into kilograms at 10 kg each and saves them permanently. Because
            // floor((x + 10n) / 10) equals floor(x / 10) + n, exactly n points are added whatever
            // fraction x already holds.
            return OnCatch(player, points * KgPerPoint, false, Points(player));
        }

        /// <summary>
        /// Clears only the trophy and weight totals. The catch log, mastery and reward points still
        /// count toward Points.
        /// </summary>
        public static void Reset(Player player)
        {
            player.m_customData.Remove(TrophiesKey);
            player.m_customData.Remove(KgKey);
        }

        // Used by the crafting list patches below.
        public static bool Locked(Player player, Recipe recipe)
        {
            // Missing input is treated as unlocked, so the original game logic proceeds.
            if (player == null || recipe == null || recipe.m_item == null)
                return false;
            var prefab = recipe.m_item.gameObject.name;
            // A recipe is locked when the player's rank is below the one listing it, or when
            // Endgame locks the prefab.
            return (LockedBy.TryGetValue(prefab, out var rankIdx)
                       && RankIndex(player) < rankIdx)
                || Endgame.Locked(player, prefab);
        }

        // HaveRequirements(recipe, discover, ...) with discover on is the
        // build menu's listing call; false means not discovered.
        [HarmonyPatch(typeof(Player), "HaveRequirements",
            new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class NotDiscovered
        {
            // Runs the original method unless this is a discovery call for a locked recipe. In
            // that case the original is skipped and false is returned.
            private static bool Prefix(Player __instance, Recipe recipe,
                                       bool discover, ref bool __result)
            {
                if (!discover || !Locked(__instance, recipe)) return true;
                __result = false;
                return false;
            }
        }

        // Locked recipes are removed from the available list.
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class Hidden
        {
            private static void Postfix(Player __instance,
                                        ref List<Recipe> available)
            {
                // Filters the game's list in place after it is built, recomputing the player's
                // points once for each recipe.
                available.RemoveAll(r => Locked(__instance, r));
            }
        }
    }
}
