using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Fish size = quality: a caught fish is quality 1-4 by where it ranks in its own
    /// fish's range. The weight is stored on the item and shows in the tooltip, and bigger
    /// fish look bigger. The trophy mount shrinks boss trophies to fit the plaque.
    /// </summary>
    internal static class FishSize
    {
        /// <summary>
        /// This is also the index of "Trophy" in Names.
        /// </summary>
        public const int MaxClass = 4;

        // The dropped model grows by the fish's own weight range.
        private const float MinModel = 0.8f, MaxModel = 1.3f, MountScale = 0.6f;

        /// <summary>Size class for a rank within the fish's range (0-1).</summary>
        public static int ClassFor(float rank) =>
            rank >= FishingController.TrophyThreshold ? MaxClass :
            rank >= 0.55f ? 3 :
            rank >= 0.25f ? 2 : 1;

        /// <summary>
        /// Index 0 is never returned because NameOf clamps to 1.
        /// </summary>
        private static readonly string[] Names = { "", "Small", "Medium", "Large", "Trophy" };

        /// <summary>
        /// Out-of-range qualities clamp, so 0 reads "Small" and 9 reads "Trophy".
        /// </summary>
        public static string NameOf(int quality) => Names[Mathf.Clamp(quality, 1, MaxClass)];

        /// <summary>Model scale for a fish at this weight: 0.8-1.3 across its own range, flat 1.0
        /// for legendary catches and for an unknown fish.</summary>
        public static float ModelScale(FishDefinition fish, float kg)
        {
            if (fish == null || fish.Legendary) return 1f;
            float w = fish.MaxWeightKg - fish.MinWeightKg;
            // For a 1-5 kg fish at 3 kg, t is 0.5 and the scale is 1.05. Weights outside the range
            // clamp to 0.8 or 1.3.
            float t = w > 0.001f ? Mathf.Clamp01((kg - fish.MinWeightKg) / w) : 0.5f; // no range: middle size
            return Mathf.Lerp(MinModel, MaxModel, t);
        }

        // --- the trophy mount: a wall plaque (vanilla item stand) that takes any fish ---

        private static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem = AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
        /// <summary>
        /// These read private ItemStand fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemStand, ItemDrop> VisualDrop = AccessTools.FieldRefAccess<ItemStand, ItemDrop>("m_visualItemDrop");

        // Dropped fish that carry a weight are scaled to their size.
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
        private static class DroppedFishScale
        {
            private static void Postfix(ItemDrop __instance)
            {
                // Only drops carrying a weight written in invariant culture are scaled.
                if (__instance.m_itemData?.m_customData == null ||
                    !__instance.m_itemData.m_customData.TryGetValue("vdw_weight_kg", out string s) ||
                    !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float kg)) return;
                // Spawned instances carry "(Clone)", which must be stripped before the fish
                // lookup.
                string name = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                if (!name.StartsWith("VDW_Fish_")) return;
                // An unknown id leaves fish null, which gives scale 1.
                ContentRegistry.Fish.TryGetValue(name.Substring("VDW_Fish_".Length), out FishDefinition fish);
                float scale = ModelScale(fish, kg);
                // Scales within 0.01 of 1 leave the prefab's own scale untouched.
                if (Mathf.Abs(scale - 1f) > 0.01f)
                    __instance.transform.localScale = Vector3.one * scale;
            }
        }

        /// <summary>Shrinks a mounted trophy once - the tag keeps the scale-down to a single
        /// application per visual.</summary>
        private sealed class MountScaled : MonoBehaviour { }

        private const string MountPrefab = "VDW_TrophyMount";

        /// <summary>A wall plaque built from the vanilla item stand that holds the regular
        /// fish and the boss trophies.</summary>
        public static void RegisterTrophyMount()
        {
            if (PrefabManager.Instance.GetPrefab("itemstand") == null)
            {
                Plugin.Log.LogWarning("Trophy mount: vanilla 'itemstand' not found; no trophy mount.");
                return;
            }
            CustomPiece piece = new CustomPiece(MountPrefab, "itemstand", new PieceConfig
            {
                Name = Loc.Token("vdw_piece_trophy_mount", "Trophy Mount"),
                Description = Loc.Token("vdw_piece_trophy_mount_desc", "A plaque for your finest catch. Takes any fish."),
                PieceTable = "Hammer", Category = "Furniture",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("FineWood", 4, 0, true), new RequirementConfig("Resin", 2, 0, true) },
            });
            var stand = piece.PiecePrefab.GetComponent<ItemStand>();
            if (stand != null)
            {
                stand.m_name = Loc.Token("vdw_piece_trophy_mount", "Trophy Mount");
                // With both lists cleared, the plaque accepts only the items added below, not
                // whole item types.
                stand.m_supportedTypes.Clear();
                stand.m_supportedItems.Clear();
                // Regular fish first, then the boss trophies.
                foreach (FishDefinition fish in ContentRegistry.Fish.Values)
                {
                    if (!string.IsNullOrWhiteSpace(fish.CatchBait)) continue; // fish caught with special bait stay off
                    ItemDrop drop = ContentRegistry.DropFor(fish);
                    if (drop != null) stand.m_supportedItems.Add(drop);
                }
                foreach (GameObject prefab in BossFish.Trophies.Values)
                {
                    // Trophy prefabs without an ItemDrop are skipped.
                    if (prefab.GetComponent<ItemDrop>() is { } trophyDrop) stand.m_supportedItems.Add(trophyDrop);
                }
            }
            CustomModels.ApplyToPrefab(piece.PiecePrefab, "trophy_mount");
            PieceManager.Instance.AddPiece(piece);
        }

        private static bool IsBossTrophy(ItemDrop drop)
        {
            if (drop == null) return false;
            string name = Utils.GetPrefabName(drop.gameObject);
            // Only trophies whose key is a boss count, matched by prefab name.
            return BossFish.Trophies.Any(kv => BossFish.IsBoss(kv.Key) && kv.Value != null && kv.Value.name == name);
        }

        // A boss trophy on the mount is shrunk to fit the plaque.
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
        private static class MountSize
        {
            private static void Postfix(ItemStand __instance)
            {
                GameObject visual = VisualItem(__instance);
                // SetVisualItem can run again on the same visual; the tag keeps the 0.6 shrink
                // from compounding.
                if (visual == null || visual.GetComponent<MountScaled>() != null) return;
                // Vanilla item stands are left alone.
                if (Utils.GetPrefabName(__instance.gameObject) != MountPrefab) return;
                if (!IsBossTrophy(VisualDrop(__instance))) return;
                visual.transform.localScale *= MountScale;
                visual.AddComponent<MountScaled>();
            }
        }

        /// <summary>Item tooltip: weight and size class on items that carry a fish weight.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (item?.m_customData == null ||
                    !item.m_customData.TryGetValue("vdw_weight_kg", out string s) ||
                    !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float kg)) return;
                // Variant 1 is shown in gold and any other non-zero variant in pale pink.
                if (item.m_variant != 0 && RareFish.IsFishItem(item))
                    __result = $"<color={(item.m_variant == 1 ? "#FFD25A" : "#F2DCDC")}><b>"
                        + RareFish.Name(item.m_variant) + "</b> - a rare variant</color>\n" + __result;
                string size = NameOf(item.m_quality);
                string colour = item.m_quality >= MaxClass ? "#FFC34D" : "orange";
                __result += "\n\nSize: <color=" + colour + ">" + size + "</color>  (" + Units.Kg(kg, "0.0") + ")";
                // A stack holds only one weight, taken from the first fish.
                if (item.m_stack > 1)
                    __result += "\n<size=85%>Weight of the first fish in this stack</size>";
                if (item.m_customData.TryGetValue("vdw_caught_by", out string angler) && !string.IsNullOrEmpty(angler))
                    __result += "\nCaught by " + angler;
            }
        }
    }
}
