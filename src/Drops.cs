using UnityEngine;

namespace ValheimDeepWaters
{
    // Catch disposal: aboard a ship (or with IntoBag set) a catch goes
    // straight into the player's inventory; otherwise it drops in the world.
    internal static class Drops
    {
        // When set, catches go into the inventory even ashore. They spill
        // at the player's feet only when they don't fit.
        public static bool IntoBag;

        public static bool Aboard(Player player)
        {
            return player.IsAttachedToShip() || player.GetStandingOnShip() != null;
        }

        public static bool Give(Player player, ItemDrop prefab, ItemDrop.ItemData data, int amount, Vector3 pos)
        {
            if (data.m_dropPrefab == null)
            {
                data.m_dropPrefab = prefab.gameObject;
            }
            Inventory inv = player.GetInventory();
            if ((Aboard(player) || IntoBag) && inv != null && inv.CanAddItem(data, amount))
            {
                data.m_stack = amount;
                if (inv.AddItem(data))
                {
                    return true;
                }
            }
            Drops.Spawn(prefab, data, amount, pos);
            return false;
        }

        // Gives a fresh copy of the prefab's item.
        public static bool Give(Player player, ItemDrop prefab, int amount, Vector3 pos)
        {
            return Give(player, prefab, prefab.m_itemData.Clone(), amount, pos);
        }

        // Drops the item into the world at the given position.
        public static void Spawn(ItemDrop prefab, ItemDrop.ItemData data, int amount, Vector3 pos)
        {
            if (data.m_dropPrefab == null)
            {
                data.m_dropPrefab = prefab.gameObject;
            }
            ItemDrop.DropItem(data, amount, pos, Quaternion.identity);
        }

        public static void Spawn(ItemDrop prefab, int amount, Vector3 pos)
        {
            Spawn(prefab, prefab.m_itemData.Clone(), amount, pos);
        }

        // Where a catch lands: at the player when it goes into the bag,
        // otherwise a little in front of them.
        public static Vector3 CatchPos(Player player, float up = 0.4f)
        {
            return player.transform.position
                + ((Aboard(player) || IntoBag) ? Vector3.zero : player.transform.forward * 1.2f)
                + Vector3.up * up;
        }
    }
}
