/*
 * Derives per-species mastery tiers from catch counts in the player's CatchLog, using a threshold
 * ladder that depends on whether the fish is rare, a baitfish or ordinary. The local player's tier
 * switches on small bite, interest, fight and size modifiers. OnCatch announces tiers crossed by a
 * catch, and RankPoints sums tier points over the log. Registration clones the vanilla itemstand
 * into a hammer-built Gold plaque per non-baitfish species. A Harmony prefix on
 * Player.HaveRequirements refuses a plaque until that player's tier for its species reaches Gold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    internal static class Mastery
    {
        /// <summary>
        /// The tier values double as indexes into Thresholds, TierNames and TierPoints.
        /// </summary>
        public const int None = 0;
        public const int Bronze = 1;
        public const int Silver = 2;
        public const int Gold = 3;

        // Small, useful perks - never a brute boost.
        private const float BiteBoost = 1.25f;
        private const float InterestBoost = 0.10f;
        /// <summary>
        /// FightCut and BiteBoost are multipliers, so Silver leaves 90% of the fight. InterestBoost
        /// and Heavier are added amounts returned as they are.
        /// </summary>
        private const float FightCut = 0.90f;
        private const float Heavier = 0.35f;

        public static bool IsBaitfish(FishDefinition f)
        {
            // Any fish with a non-blank CatchBait counts as a baitfish.
            return !string.IsNullOrWhiteSpace(f.CatchBait);
        }

        private static bool Rare(FishDefinition f)
        {
            // Legendary and boss fish climb a shorter ladder.
            return f.Legendary || BossFish.IsBoss(f.Id);
        }

        // How many catches each tier takes. Baitfish only reach Bronze.
        public static int[] Thresholds(FishDefinition f)
        {
            if (Rare(f))
            {
                return new[] { 0, 1, 3, 5 };
            }

            // The baitfish ladder has two entries, so TierFor can never return more than Bronze
            // for it.
            return IsBaitfish(f) ? new[] { 0, 10 } : new[] { 0, 10, 25, 50 };
        }

        public static int TierFor(FishDefinition f, int count)
        {
            int[] marks = Thresholds(f);
            int best = 0;
            // Keeps the highest index whose threshold is met, which relies on ascending
            // thresholds. For example, 30 catches on {0,10,25,50} give 2 (Silver), 4 on the rare
            // ladder also give 2, and 0 gives None.
            for (int i = 1; i < marks.Length; i++)
            {
                if (count >= marks[i])
                {
                    best = i;
                }
            }

            return best;
        }

        public static int Count(Player p, string fishId)
        {
            // Reads the log on every call; a null player or a species absent from the log counts
            // as 0.
            return p != null && CatchLog.Load(p).TryGetValue(fishId, out CatchEntry e) ? e.Count : 0;
        }

        public static int Tier(Player p, FishDefinition f)
        {
            return p == null ? None : TierFor(f, Count(p, f.Id));
        }

        /// <summary>The angler's Dex rank: a running total of the mastery earned across their bestiary.</summary>
        public static int RankPoints(Dictionary<string, CatchEntry> log)
        {
            int points = 0;
            foreach (KeyValuePair<string, CatchEntry> pair in log)
            {
                // Log entries whose id is not in the registry add nothing.
                if (ContentRegistry.Fish.TryGetValue(pair.Key, out FishDefinition fish))
                {
                    // Points are cumulative over tiers reached: Gold gives 10+20+40 = 70 and a
                    // Bronze baitfish gives 10. Below the first threshold the loop does not run.
                    for (int t = Bronze; t <= TierFor(fish, pair.Value.Count); t++)
                    {
                        points += TierPoints[t];
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Index 0 stands for no tier and is never shown or scored.
        /// </summary>
        public static readonly string[] TierNames = { "", "Bronze", "Silver", "Gold" };

        public static readonly int[] TierPoints = { 0, 10, 20, 40 };

        public static string PerkText(int tier)
        {
            switch (tier)
            {
                case Bronze:
                    return "it bites more readily for you";
                case Silver:
                    return "it fights weaker for you";
                case Gold:
                    return "it runs bigger for you, and you can build its Gold Trophy Plaque";
                default:
                    return "";
            }
        }

        private static int LocalTier(FishDefinition f)
        {
            // With no local player Tier returns None, so every modifier below stays neutral.
            return Tier(Player.m_localPlayer, f);
        }

        public static float BiteFactor(FishDefinition f)
        {
            return LocalTier(f) >= Bronze ? BiteBoost : 1f;
        }

        public static float InterestBonus(FishDefinition f)
        {
            return LocalTier(f) >= Bronze ? InterestBoost : 0f;
        }

        public static float FightFactor(FishDefinition f)
        {
            return LocalTier(f) >= Silver ? FightCut : 1f;
        }

        public static float HeavierBonus(FishDefinition f)
        {
            return LocalTier(f) >= Gold ? Heavier : 0f;
        }

        // Reports every tier the catch newly reaches, in the returned text and as an on-screen unlock message.
        public static string OnCatch(FishDefinition f, int countBefore, int countAfter)
        {
            int before = TierFor(f, countBefore);
            int after = TierFor(f, countAfter);
            string sentence = "";
            // Announces each tier crossed, not just the last. For example, a jump from 9 to 26
            // catches on the ordinary ladder reports both Bronze and Silver, and a catch that
            // crosses nothing returns an empty string.
            for (int t = before + 1; t <= after; t++)
            {
                // The perk text is capitalised at its first letter so it can open a sentence.
                sentence += $"\n{f.Name} mastery: {TierNames[t]}! {char.ToUpper(PerkText(t)[0])}{PerkText(t).Substring(1)}.";

                // The icon is null when the species has no drop, and the message is queued with it
                // anyway.
                Sprite icon = ContentRegistry.DropFor(f)?.m_itemData.GetIcon();
                MessageHud.instance?.QueueUnlockMsg(icon, f.Name + " mastery: " + TierNames[t],
                    char.ToUpper(PerkText(t)[0]) + PerkText(t).Substring(1) + ".");
            }

            return sentence;
        }

        // A Gold-tier species can be mounted on a plaque built with the hammer.

        public static string PlaquePrefab(FishDefinition f)
        {
            return "VDW_Plaque_" + f.Id;
        }

        public static void RegisterPlaques()
        {
            // Every plaque is a clone of itemstand, so without it none are registered.
            if (PrefabManager.Instance.GetPrefab("itemstand") == null)
            {
                Plugin.Log.LogWarning("Plaques: vanilla 'itemstand' not found.");
                return;
            }

            // Baitfish are left out because they cannot reach Gold. Each plaque is added in its
            // own try, so one failure is logged and the rest still register.
            foreach (FishDefinition f in ContentRegistry.Fish.Values.Where(f => !IsBaitfish(f)).OrderBy(f => f.Name))
            {
                try
                {
                    AddPlaque(f);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Plaque '{f.Id}' failed: {ex.Message}");
                }
            }
        }

        // The plaque is a clone of the vanilla itemstand with its own model.
        private static void AddPlaque(FishDefinition f)
        {
            // Boss plaques cost 10 FineWood, 3 Bronze and 5 Resin, and others cost 4, 1 and 2.
            bool boss = BossFish.IsBoss(f.Id);
            string name = Loc.Token("vdw_plaque_" + f.Id, f.Name + " Gold Plaque");
            string clone = PlaquePrefab(f);
            CustomPiece piece = new CustomPiece(clone, "itemstand", new PieceConfig
            {
                Name = name,
                Description = Loc.Token("vdw_plaque_" + f.Id + "_desc", "A gilded plaque with a " + f.Name + " mounted on it, for mastering the species."),
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "piece_workbench",
                Requirements = boss
                    ? new[]
                    {
                        new RequirementConfig("FineWood", 10), new RequirementConfig("Bronze", 3), new RequirementConfig("Resin", 5),
                    }
                    : new[]
                    {
                        new RequirementConfig("FineWood", 4), new RequirementConfig("Bronze", 1), new RequirementConfig("Resin", 2),
                    },
            });

            GameObject prefab = piece.PiecePrefab;

            // The plaque holds no item: strip the stand behaviour it was cloned with.
            foreach (ItemStand stand in prefab.GetComponentsInChildren<ItemStand>(true))
            {
                // The copied ItemStand components are removed at once so they are gone from the
                // prefab before it is registered.
                UnityEngine.Object.DestroyImmediate(stand);
            }

            // Dressing is applied only when the custom model was applied.
            if (CustomModels.ApplyToPrefab(prefab, "piece_plaque"))
            {
                PieceDressing.Dress(prefab, true);
            }

            PlaqueFish plaque = prefab.AddComponent<PlaqueFish>();
            plaque.FishId = f.Id;

            Sprite icon = ContentRegistry.DropFor(f)?.m_itemData.GetIcon();
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }

            // Keyed by prefab name so that the requirement patch can recover the species from a
            // piece.
            FishByPlaque[prefab.name] = f;
            PieceManager.Instance.AddPiece(piece);
        }

        private static readonly Dictionary<string, FishDefinition> FishByPlaque =
            new Dictionary<string, FishDefinition>();

        // A plaque can only be built once its species is at Gold.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class PlaqueLocked
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Lets the original run for any piece that is not a plaque or when the player in
                // question already has Gold. Otherwise the result is set to false and the original
                // is skipped.
                if (piece == null || !FishByPlaque.TryGetValue(Utils.GetPrefabName(piece.gameObject), out FishDefinition f) ||
                    Mastery.Tier(__instance, f) >= Gold)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }
    }
}
