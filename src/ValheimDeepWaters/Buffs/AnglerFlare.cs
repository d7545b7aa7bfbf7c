/*
 * Registers a craftable flare material cloned from the white firework item, then spends one when a
 * boss fish is hooked. Register must run first, because it caches the clone's rocket projectile
 * that the hook handler can fall back on. OnBossHooked removes a flare from the player's
 * inventory. It then plays the fireworks effect that a fireplace prefab pairs with the firework
 * item, or else launches the cached rocket. Finally it pings the map and shouts. The effect lookup
 * runs against the loaded scene and is cached once it succeeds.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    // A material crafted from white fireworks and fish oil. Carried in the inventory, one is used up
    // when a boss fish is hooked: fireworks go off over the player, a map ping is sent and the player
    // shouts what was hooked.
    internal static class AnglerFlare
    {
        public const string Prefab = "VDW_AnglerFlare";
        private const string Firework = "FireworksRocket_White";
        private static GameObject _rocket;
        private static EffectList _fireworkFx;

        public static void Register()
        {
            // Without the vanilla firework prefab there is nothing to clone, so the item is never
            // added.
            if (PrefabManager.Instance.GetPrefab(Firework) == null)
            {
                Plugin.Log.LogWarning("Angler's Flare: no vanilla fireworks to make it from.");
                return;
            }
            var item = new CustomItem(Prefab, Firework, new ItemConfig
            {
                Amount = 1,
                CraftingStation = "piece_workbench",
                MinStationLevel = 2,
                Requirements = new[]
                {
                    new RequirementConfig(Firework, 1, 0, recover: true),
                    new RequirementConfig("VDW_Mat_oil", 2, 0, recover: true),
                },
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Uses the primary attack's projectile, else the secondary's. If neither has one, it
            // stays null and OnBossHooked cannot use the rocket fallback.
            _rocket = shared.m_attack?.m_attackProjectile ?? shared.m_secondaryAttack?.m_attackProjectile;
            shared.m_name = Loc.Token("vdw_angler_flare", "Angler's Flare");
            shared.m_description = Loc.Token("vdw_angler_flare_desc", "Hildir's fireworks packed with fish oil. Carry one: when you hook a boss fish it goes up by itself, everyone sees where you are on the map, and you shout what you've hooked.");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 10;
            // The collider is refitted only when the custom model was actually applied.
            if (CustomModels.ApplyToPrefab(item.ItemPrefab, "buff_angler_flare"))
            {
                GroundPose.FitCollider(item.ItemPrefab);
            }
            ItemManager.Instance.AddItem(item);
        }

        // The fireworks effect a fireplace plays for the white firework item, looked up once on the
        // scene's prefabs and cached.
        private static EffectList FireworkEffects()
        {
            // Only a found effect is cached. A null result is looked up again on the next call,
            // for example while ObjectDB or ZNetScene is not yet loaded.
            if (_fireworkFx != null) return _fireworkFx;
            string name = ObjectDB.instance?.GetItemPrefab(Firework)?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_name;
            if (name == null || ZNetScene.instance == null) return null;
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                var fp = p != null ? p.GetComponent<Fireplace>() : null;
                if (fp?.m_fireworkItemList == null) continue;
                foreach (var fw in fp.m_fireworkItemList)
                {
                    // Entries match on the item's shared name, not on the object, and the first
                    // match in prefab order wins.
                    if (fw.m_fireworkItem != null && fw.m_fireworkItem.m_itemData.m_shared.m_name == name
                        && fw.m_fireworksEffects != null)
                    {
                        Plugin.Log.LogDebug("Angler's Flare: the fireworks' effects from '" + p.name + "'.");
                        return _fireworkFx = fw.m_fireworksEffects;
                    }
                }
            }
            return null;
        }

        public static void OnBossHooked(Player player, string bossName)
        {
            var inv = player.GetInventory();
            // Found by the name token set in Register. A player carrying no flare gets nothing at
            // all, not even the ping or the shout.
            var flare = inv?.GetItem("$vdw_angler_flare");
            if (inv == null || flare == null)
            {
                return;
            }
            // The flare is removed before any effect runs, so a firework that throws still uses it
            // up.
            inv.RemoveItem(flare, 1);
            Vector3 p = player.transform.position;
            try
            {
                var fx = FireworkEffects();
                if (fx != null)
                {
                    // Tilts the effect by up to 4 degrees on x and z so repeated flares don't look
                    // identical.
                    fx.Create(p, Quaternion.Euler(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f)),
                        null, 1f, -1, default(ZDOID));
                }
                else if (_rocket != null)
                {
                    // No fireplace has the firework effects: shoot the rocket itself up.
                    var rocket = Object.Instantiate(_rocket, p + Vector3.up * 1.8f, Quaternion.LookRotation(Vector3.up));
                    // Launch velocity is 30 upward plus up to 2 in a random direction.
                    rocket.GetComponent<Projectile>()?.Setup(player, Vector3.up * 30f + Random.insideUnitSphere * 2f,
                        -1f, null, null, null);
                }
                else
                {
                    Plugin.Log.LogWarning("Angler's Flare: no firework effect found on any campfire; it only pings and shouts.");
                }
            }
            catch (System.Exception e)
            {
                // Catching here keeps a failed firework from skipping the ping and the shout
                // below.
                Plugin.Log.LogWarning("Angler's Flare: the firework failed (" + e.Message + ").");
            }
            if (Chat.instance != null)
            {
                // A ping on the map, then a shout naming the catch.
                Chat.instance.SendPing(p);
                Chat.instance.SendText(global::Talker.Type.Shout, "I've hooked "
                    + (bossName.StartsWith("The ", System.StringComparison.OrdinalIgnoreCase)
                        ? bossName : "the " + bossName) + "!");
            }
            // The removed item is still referenced here only for its icon.
            player.Message(MessageHud.MessageType.TopLeft, "Your Angler's Flare goes up.",
                0, flare.GetIcon());
        }

    }
}
