using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Sales counter for the fish traders: per-trader prices for this mod's goods, the
    /// list of what a player can sell, and the sale itself. The vanilla sell button is
    /// kept away from this mod's items.
    /// </summary>
    internal static class TraderSales
    {
        // Premiums on a fish's base value.
        private const float TrophyPremium = 2.5f;
        private const float LegendaryPremium = 1.5f;

        /// <summary>Premium the witch pays for swamp, Mistlands and eel-like fish.</summary>
        private const float WitchPremium = 1.4f;

        /// <summary>Fixed price for relic buffs and the golden hook.</summary>
        private const int RelicPrice = 400;

        /// <summary>Ours — an item whose drop prefab carries the <c>VDW_</c> prefix.</summary>
        private static bool IsOurs(ItemDrop.ItemData item)
            => item.m_dropPrefab != null
               && item.m_dropPrefab.name.StartsWith("VDW_", System.StringComparison.Ordinal);

        /// <summary>Stable key for the traders this mod sells through: by prefab name, never by
        /// display name.</summary>
        public static string KeyOf(Trader t)
        {
            var prefab = t != null ? Utils.GetPrefabName(t.gameObject) : "";
            // Hildir is tested before BogWitch; any other name, and a null trader, counts as
            // Haldor.
            return prefab.IndexOf("Hildir", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "Hildir"
                : prefab.IndexOf("BogWitch", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "BogWitch" : "Haldor";
        }

        public static int PriceEach(string trader, ItemDrop.ItemData item)
        {
            int p = BasePrice(trader, item);
            // Fresh fish sell for a quarter more.
            return p > 0 && Coolers.IsFresh(item) ? Mathf.RoundToInt(p * 1.25f) : p;
        }

        static int BasePrice(string trader, ItemDrop.ItemData item)
        {
            var d = RareFish.FishOf(item);
            int state = d != null ? item.m_variant : 0;
            // A recognised fish with a nonzero variant is priced even without the VDW_ prefix; any
            // other foreign item is worth nothing anywhere.
            if (!IsOurs(item) && state == 0) return 0;
            var pn = item.m_dropPrefab.name;
            bool cook = pn.StartsWith("VDW_CookedFish_");
            int baseV = item.m_shared.m_value;
            // A variant whose shared value is zero or less falls back to the cooked sell value, so
            // rare variants always get a base to multiply.
            if (state != 0 && baseV <= 0) baseV = Cooking.SellValue(d);

            // Reels and lines sell at their base value everywhere but the witch's counter.
            if (pn.StartsWith("VDW_Tackle_reel_") || pn.StartsWith("VDW_Tackle_line_"))
                return trader == "BogWitch" ? 0 : baseV;

            switch (trader)
            {
                case "Hildir":  // relics, rare variants, trophies and legendaries
                    if (pn.StartsWith("VDW_Buff_relic_") || pn == "VDW_Hook_golden")
                        return RelicPrice;
                    if (d == null || baseV <= 0) return 0;
                    // Variant 1 pays six times base, any other variant four: base 10 gives 60 or
                    // 40.
                    if (state != 0) return Mathf.RoundToInt(baseV * (state == 1 ? 6f : 4f));
                    // A fish at the top size class takes the trophy premium ahead of the legendary
                    // one.
                    if (item.m_quality >= FishSize.MaxClass) return Mathf.RoundToInt(baseV * TrophyPremium);
                    return d.Legendary ? Mathf.RoundToInt(baseV * LegendaryPremium) : 0;

                case "BogWitch":  // roe, oil, ink, leeches and swamp fish
                    // The witch's fixed prices win over the fish premium below.
                    if (WitchGoods.TryGetValue(pn, out int witchPrice)) return witchPrice;
                    return d != null && baseV > 0 && (d.Biomes.Any(b => b.Equals("Swamp", System.StringComparison.OrdinalIgnoreCase)
                            || b.Equals("Mistlands", System.StringComparison.OrdinalIgnoreCase)) || EelLike.Contains(d.Id))
                        ? Mathf.RoundToInt(baseV * WitchPremium) : 0;

                default:        // Haldor
                    if (state != 0) return Mathf.RoundToInt(baseV * (state == 1 ? 5f : 3f));
                    // Reads as (no fish and not cooked) or no base value; cooked fish sell to
                    // Haldor without a fish record.
                    if (d == null && !cook || baseV <= 0) return 0;
                    return baseV;
            }
        }

        /// <summary>
        /// Matched against the fish id exactly, case included.
        /// </summary>
        static readonly string[] EelLike = { "eikthyr_elver", "queen_eel", "serpentfin" };

        static readonly Dictionary<string, int> WitchGoods = new Dictionary<string, int>
        {
            ["VDW_Mat_roe"] = 8, ["VDW_Mat_oil"] = 5, ["VDW_Mat_ink"] = 12, ["VDW_Prep_roe"] = 25,
            ["VDW_Bait_leech"] = 4,
        };

        /// <summary>Sellable for this counter: not equipped and has a price, in inventory
        /// grid order (row, then column).</summary>
        public static List<ItemDrop.ItemData> Sellable(Player player, string trader)
            => player.GetInventory().GetAllItems()
                   .Where(i => !i.m_equipped && PriceEach(trader, i) > 0)
                   .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();

        /// <summary>The sell: the whole stack for coins at this trader's price, with the
        /// store's sell effect, a message, and the trader's sold reaction.</summary>
        public static void Sell(Player player, Trader trader, ItemDrop.ItemData item)
        {
            int each = PriceEach(KeyOf(trader), item);
            int total = each * item.m_stack;
            // Returning here leaves unpriced items in the inventory untouched.
            if (total <= 0) return;
            var inv = player.GetInventory();
            // Read before removal, so the coins carry the same cheated flag as the goods.
            bool cheat = inv.ItemCheated(item.m_shared.m_name);
            // Removing first can free a slot for the coins.
            inv.RemoveItem(item);
            var coins = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
            if (coins != null) inv.AddItem(coins.gameObject.name, total, 1, 0, 0L, "", cheat);
            var nm = item.m_stack <= 1 ? item.m_shared.m_name : item.m_stack + "x" + item.m_shared.m_name;
            if (StoreGui.instance != null)
                StoreGui.instance.m_sellEffects.Create(player.transform.position,
                    Quaternion.identity, null, 1f, -1, default);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_sold", nm, total.ToString()), 0, item.m_shared.m_icons[0]);
            trader?.OnSold();
        }

        /// <summary>The vanilla sell button only offers valuables that are neither coins
        /// nor this mod's items.</summary>
        [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
        private static class VanillaValuablesOnly
        {
            /// <summary>
            /// Shared buffer, cleared on every call.
            /// </summary>
            private static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Returning false always skips the vanilla method; with no local player the result
            /// stays null.
            /// </summary>
            private static bool Prefix(StoreGui __instance, ref ItemDrop.ItemData __result)
            {
                var player = Player.m_localPlayer;
                __result = null;
                if (player == null) return false;
                Temp.Clear();
                player.GetInventory().GetValuableItems(Temp);
                __result = Temp.FirstOrDefault(i =>
                    i.m_shared.m_name != __instance.m_coinPrefab.m_itemData.m_shared.m_name
                    && !TraderSales.IsOurs(i));
                return false;
            }
        }

        internal static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");
    }
}
