using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Prices raw fish and registers a cooked item for each fish, together
    // with a hand-built cooking-station conversion.
    internal static class Cooking
    {
        // Stock cooked food whose food settings and steam effect the
        // cooked fish borrow.
        public const string FoodBasePrefab = "CookedMeat";

        // Sell value, scaling with the fish's size and fight; cooked fish
        // are worth more.
        internal static int SellValue(FishDefinition f, bool cooked = false)
        {
            // A configured value is the cooked price, and raw fish get half: 10 gives 5 raw and 10
            // cooked.
            if (f.SellValue > 0)
            {
                return Mathf.Max(1, Mathf.RoundToInt(cooked ? f.SellValue : f.SellValue / 2f));
            }
            // E.g. MaxWeightKg 4 and FightStrength 2 give 3 + 10 + 4 = 17 raw, and 17 × 1.8 =
            // 30.6, so 31 cooked. Legendary triples the value before the cooked factor.
            float v = 3f + (f.MaxWeightKg * 2.5f) + (f.FightStrength * 2f);
            if (f.Legendary)
            {
                v *= 3f;
            }
            if (cooked)
            {
                v *= 1.8f;
            }
            return Mathf.Max(1, Mathf.RoundToInt(v));
        }

        // Sets the raw fish item's sell value.
        public static void PriceRawFish(FishDefinition fish, GameObject rawPrefab)
        {
            ItemDrop drop = rawPrefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_shared.m_value = SellValue(fish, false);
            }
        }

        // Soft cap: health up to 40 counts in full, anything above it
        // approaches 110.
        internal static float CapHealth(float health)
        {
            if (health <= 40f)
            {
                return health;
            }
            // Equals 40 at health 40, so the curve has no jump. E.g. 190 gives 40 + 70 × (1 − e⁻¹)
            // ≈ 84.2, and the result stays below 110.
            return 40f + (70f * (1f - Mathf.Exp(-(health - 40f) / 150f)));
        }

        // Cooked item's eat effect: configured values if the fish has any,
        // otherwise scaling with the fish's size and fight.
        private static void FoodStats(FishDefinition f, out float health, out float stamina)
        {
            // If either configured value is set, both are used as given and neither is capped, so
            // the unset one stays 0.
            if (f.FoodHealth > 0 || f.FoodStamina > 0)
            {
                health = f.FoodHealth;
                stamina = f.FoodStamina;
                return;
            }
            // E.g. MaxWeightKg 4 and FightStrength 2 give health 12 + 6 + 6 = 24 and stamina 8 + 4
            // = 12. The legendary boost comes before the cap, and stamina is never capped.
            health = 12f + (f.MaxWeightKg * 1.5f) + (f.FightStrength * 3f);
            stamina = 8f + (f.FightStrength * 2f);
            if (f.Legendary)
            {
                health *= 1.5f;
                stamina *= 1.5f;
            }
            health = CapHealth(health);
        }

        // Cooked items are clones of the raw fish prefab: the live-fish
        // component removed, a cooked look, the stock cooked food's
        // settings and a cooking-station conversion.
        public static void RegisterCookedFish(FishDefinition fish, GameObject rawPrefab)
        {
            string cookedName = "VDW_CookedFish_" + fish.Id;
            GameObject food = PrefabManager.Instance.GetPrefab(FoodBasePrefab);
            // When the stock food is missing, its food settings and steam are not copied.
            ItemDrop.ItemData.SharedData foodShared = food != null ? food.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;

            GameObject cloned = PrefabManager.Instance.CreateClonedPrefab(cookedName, rawPrefab);
            CustomItem cooked = cloned != null ? new CustomItem(cloned, false) : null;
            if (cooked?.ItemPrefab == null || cooked.ItemDrop == null)
            {
                Plugin.Log.LogWarning($"Could not create cooked item for fish '{fish.Id}'; that fish won't be cookable.");
                return;
            }
            Fish fishComp = cloned.GetComponent<Fish>();
            if (fishComp != null)
            {
                // Destroy would wait until the end of the frame, so the clone would still carry
                // the live-fish component when it is registered.
                UnityEngine.Object.DestroyImmediate(fishComp);
            }
            CookedLook.ApplyToModel(cloned);
            // The stock cooked food's steam effect, copied onto the fish model.
            if (food != null)
            {
                foreach (Transform child in food.transform)
                {
                    if (!child.name.StartsWith("fx_FoodSteam"))
                    {
                        continue;
                    }
                    // false keeps the steam's local offset under its new parent.
                    GameObject smoke = UnityEngine.Object.Instantiate(child.gameObject, cloned.transform, false);
                    smoke.name = child.name;
                }
            }

            ItemDrop.ItemData.SharedData shared = cooked.ItemDrop.m_itemData.m_shared;
            // Without the stock food, the clone keeps the raw fish's item type, stack size, weight
            // and food timing.
            if (foodShared != null)
            {
                shared.m_itemType = foodShared.m_itemType;
                shared.m_maxStackSize = foodShared.m_maxStackSize;
                shared.m_weight = foodShared.m_weight;
                shared.m_foodBurnTime = foodShared.m_foodBurnTime;
                shared.m_foodRegen = foodShared.m_foodRegen;
                shared.m_foodEitr = 0; // no eitr from fish
                shared.m_consumeStatusEffect = foodShared.m_consumeStatusEffect;
            }
            // Cooked fish have a single quality level.
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;
            // Only the first icon is cooked; if that fails, the raw icon stays.
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // The catch's own icon, cooked.
                Sprite rawIcon = shared.m_icons[0];
                Sprite cookedIcon = CookedLook.Icon(rawIcon);
                if (cookedIcon != null)
                {
                    shared.m_icons = new[] { cookedIcon };
                }
            }

            string fishName = string.IsNullOrWhiteSpace(fish.Name) ? fish.Id : fish.Name;
            // Cooked variants get their own localization key per fish id,
            // since the game never knew this item id exists.
            shared.m_name = Loc.Token("vdw_cooked_" + fish.Id, "Cooked " + fishName);
            shared.m_description = Loc.Token("vdw_cooked_" + fish.Id + "_desc", "Cooked " + fishName + ". " + fish.Description);
            FoodStats(fish, out float cookedHealth, out float cookedStamina);
            shared.m_food = cookedHealth;
            shared.m_foodStamina = cookedStamina;
            shared.m_value = SellValue(fish, true);

            // The item is registered before the conversion that names it as output.
            ItemManager.Instance.AddItem(cooked);

            // Wired up by hand rather than via a JSON pack.
            try
            {
                var config = new CookingConversionConfig
                {
                    Station = "piece_cookingstation",
                    FromItem = rawPrefab.name,
                    ToItem = cookedName,
                    CookTime = 20f,
                };
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(config));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Cooking-station conversion for '{fish.Id}' failed ({e.Message}); the cooked item exists but must be given directly.");
            }
        }
    }
}
