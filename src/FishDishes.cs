/*
 * Registers cleaning-table ingredients and the cooked dishes built on them, each as a new item
 * copied from a vanilla prefab and then given its own name, stats and model. Register first adds
 * the three ingredients with their recipes, then every dish with its station recipe, then the
 * grilled fillet, which has no recipe and is reached only through the cooking-station conversion
 * from fillets. The Food records feed AddFood, which writes their values onto the copied prefab's
 * shared item data.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ItemDataClass = ItemDrop.ItemData;
using ItemDataType = ItemDrop.ItemData.ItemType;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Prepared ingredients and food. Every dish is a full <c>VDW_Dish_*</c> item derived from vanilla
    /// <c>FishWraps</c>. Ingredients are derived from vanilla <c>FishRaw</c> and <c>Honey</c>. Dish recipes sit on
    /// the <c>piece_cauldron</c> or <c>piece_preptable</c>; grilled fillet comes off the cooking stations.
    /// </summary>
    internal static class FishDishes
    {
        /// <summary>Cleaning-table outputs.</summary>
        public const string Fillet = "VDW_Prep_fillet";
        /// <summary>
        /// Made from three roe and one oil at table level 3.
        /// </summary>
        public const string Roe = "VDW_Prep_roe";
        /// <summary>
        /// Made from three fillets at table level 4; feeds the rations dish.
        /// </summary>
        public const string Dried = "VDW_Prep_dried";

        /// <summary>The grilled-fillet food produced by the cooking-station conversion.</summary>
        private static readonly Food Grilled = new Food { Id = "grilled_fillet", Name = "Grilled Fish Fillet", Health = 25, Stamina = 22, Regen = 2, Duration = 1200, Desc = "A fillet grilled over the fire, skin crisp and flaking." };

        /// <summary>
        /// Ingredient prefab names are only referenced by string in later recipes and conversions.
        /// </summary>
        public static void Register()
        {
            RegisterIngredients();
            // Each recipe tuple becomes a requirement with no per-level cost and recovery enabled,
            // so (Fillet, 2) means two fillets.
            foreach (Food d in Dishes) AddFood(d, new ItemConfig
            {
                Amount = d.Amount,
                CraftingStation = d.Station,
                MinStationLevel = d.Level,
                Requirements = d.Recipe.Select(r => new RequirementConfig(r.Item1, r.Item2, 0, true)).ToArray()
            });
            // A null config makes a bare item with no recipe, so this dish comes only from the
            // conversions below.
            AddFood(Grilled, null);
            // Both cooking stations turn one fillet into "VDW_Dish_grilled_fillet" after 25
            // seconds.
            foreach (string station in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
            {
                // Each station is wrapped separately, so a failure on one is logged and the other
                // is still tried.
                try
                {
                    ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
                    {
                        Station = station, FromItem = Fillet, ToItem = "VDW_Dish_" + Grilled.Id, CookTime = 25f
                    }));
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Grilled fillet on " + station + " failed (" + e.Message + ")."); }
            }
        }

        private static void RegisterIngredients()
        {
            // Any one non-legendary, ordinarily caught fish with a material drop yields fillets.
            List<string> ingredientFish = (from f in ContentRegistry.Fish.Values where !f.Legendary && string.IsNullOrWhiteSpace(f.CatchBait) && !string.IsNullOrWhiteSpace(f.Material) select ContentRegistry.DropFor(f)).Where(d => d != null).Select(d => d.gameObject.name).Distinct().ToList();
            // RequireOnlyOneIngredient with one of each fish means any single listed fish gives
            // two fillets, not the whole list.
            AddIngredient(Fillet, "fillet", "Fish Fillets", "Boneless fillets cut at a cleaning table with a filleting knife rack. Grill them, or cook them into stews and soups.", "FishRaw", new RecipeConfig
            {
                Amount = 2, CraftingStation = FishMaterials.Table, MinStationLevel = 2, RequireOnlyOneIngredient = true,
                QualityResultAmountMultiplier = 1,
                Requirements = ingredientFish.Select(f => new RequirementConfig(f, 1, 0, false)).ToArray()
            });
            AddIngredient(Roe, "roe", "Brined Roe", "Fish roe soaked in a brining barrel until it pops. For roe flatbread.", "Honey", new RecipeConfig
            {
                Amount = 2, CraftingStation = FishMaterials.Table, MinStationLevel = 3,
                Requirements = new[] { new RequirementConfig("VDW_Mat_roe", 3, 0, true), new RequirementConfig("VDW_Mat_oil", 1, 0, true) }
            });
            AddIngredient(Dried, "dried", "Dried Fish", "Fillets hung on a drying line until they're hard as wood. They keep for a whole voyage.", "FishRaw", new RecipeConfig
            {
                Amount = 2, CraftingStation = FishMaterials.Table, MinStationLevel = 4,
                Requirements = new[] { new RequirementConfig(Fillet, 3, 0, true) }
            });
        }

        /// <summary>
        /// Copies the vanilla prefab named by standIn, turns it into an inedible light material,
        /// adds it, and then adds the given recipe under a derived name.
        /// </summary>
        private static void AddIngredient(string prefab, string id, string name, string desc, string standIn, RecipeConfig recipe)
        {
            CustomItem ci = new CustomItem(prefab, standIn);
            // If the vanilla prefab lacks an ItemDrop, neither the item nor its recipe is added.
            if (ci.ItemDrop == null) { Plugin.Log.LogWarning("Ingredient '" + id + "': stand-in '" + standIn + "' not found."); return; }
            ItemDataClass.SharedData s = ci.ItemDrop.m_itemData.m_shared;
            // Tokens follow the id, such as "vdw_prep_fillet" and "vdw_prep_fillet_desc".
            s.m_name = Loc.Token("vdw_prep_" + id, name);
            s.m_description = Loc.Token("vdw_prep_" + id + "_desc", desc);
            // Set to Material so the item is handled as a material and not as food.
            s.m_itemType = ItemDataType.Material;
            // Clears the food values carried over from the copied prefab.
            s.m_food = 0; s.m_foodStamina = 0; s.m_foodEitr = 0;
            s.m_weight = 0.2f; s.m_maxStackSize = 50; s.m_value = 0; s.m_teleportable = true;
            // The collider is fitted only when a custom model was applied.
            if (CustomModels.ApplyToPrefab(ci.ItemPrefab, "prep_" + id)) GroundPose.FitCollider(ci.ItemPrefab);
            ItemManager.Instance.AddItem(ci);
            // The recipe name and output are filled in here, so callers pass only amounts, station
            // and requirements; the fillet recipe becomes "Recipe_VDW_Prep_fillet".
            recipe.Name = "Recipe_" + prefab;
            recipe.Item = prefab;
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipe));
        }

        /// <summary>
        /// Every dish copies vanilla FishWraps and keeps its item type, so only names, food stats
        /// and model change.
        /// </summary>
        private static void AddFood(Food d, ItemConfig config)
        {
            // The recipe, if any, goes through the ItemConfig constructor, unlike ingredients,
            // which add a separate CustomRecipe.
            CustomItem ci = config != null ? new CustomItem("VDW_Dish_" + d.Id, "FishWraps", config) : new CustomItem("VDW_Dish_" + d.Id, "FishWraps");
            // Skips the dish entirely when FishWraps is not found.
            if (ci.ItemDrop == null) { Plugin.Log.LogWarning("Dish '" + d.Id + "': vanilla 'FishWraps' not found."); return; }
            ItemDataClass.SharedData s = ci.ItemDrop.m_itemData.m_shared;
            s.m_name = Loc.Token("vdw_dish_" + d.Id, d.Name);
            s.m_description = Loc.Token("vdw_dish_" + d.Id + "_desc", d.Desc);
            // Eitr stays 0 unless the record sets it; only ink noodles and rime salmon do.
            s.m_food = d.Health; s.m_foodStamina = d.Stamina; s.m_foodEitr = d.Eitr; s.m_foodRegen = d.Regen;
            // Burn time comes from Duration, which defaults to 1800 when a record leaves it unset.
            s.m_foodBurnTime = d.Duration;
            s.m_value = 0;
            if (CustomModels.ApplyToPrefab(ci.ItemPrefab, "food_" + d.Id)) GroundPose.FitCollider(ci.ItemPrefab);
            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// Plain data record for one dish: station defaults to the cauldron at level 1 with one
        /// result, and Recipe pairs an item prefab name with a count.
        /// </summary>
        private sealed class Food { public string Id = ""; public string Name = ""; public string Desc = ""; public string Station = "piece_cauldron"; public int Level = 1; public int Amount = 1; public float Health; public float Stamina; public float Eitr; public float Regen; public (string, int)[] Recipe = new (string, int)[0]; public float Duration = 1800f; }
        /// <summary>
        /// Cauldron dishes rise from level 1 to 5; the two prep-table dishes both need level 1 and
        /// last longer.
        /// </summary>
        private static readonly Food[] Dishes = new[]
        {
            new Food { Id = "fishermans_stew", Name = "Fisherman's Stew", Level = 1, Health = 35, Stamina = 40, Regen = 3, Duration = 1500, Desc = "A whole fish stewed with carrots in a thick red broth. Every fishing camp's supper.",
                Recipe = new[] { (Fillet, 1), ("VDW_Mat_oil", 1), ("Carrot", 2) } },
            new Food { Id = "fin_soup", Name = "Spiny Fin Soup", Level = 2, Health = 50, Stamina = 45, Regen = 3, Desc = "Clear golden broth boiled from fin rays, with fillets, carrots and onions in it. Mind the bones.",
                Recipe = new[] { (Fillet, 1), ("VDW_Mat_fins", 2), ("Onion", 2) } },
            new Food { Id = "roe_flatbread", Name = "Roe Flatbread", Level = 3, Health = 40, Stamina = 75, Regen = 4, Desc = "Slices of bread spread thick with cream and heaped with brined roe and cloudberries.",
                Recipe = new[] { ("Bread", 1), (Roe, 2), ("Cloudberry", 2) } },
            new Food { Id = "ink_noodles", Name = "Ink-Black Noodles", Level = 4, Health = 45, Stamina = 30, Eitr = 75, Regen = 4, Desc = "Noodles dyed black with abyssal ink, in a dark broth with fish and jotun puffs. They hum faintly.",
                Recipe = new[] { (Fillet, 1), ("VDW_Mat_ink", 1), ("MushroomJotunPuffs", 2) } },
            new Food { Id = "ember_fillet", Name = "Ember-Grilled Fillet", Level = 5, Health = 85, Stamina = 50, Regen = 6, Desc = "Thick fillets seared on glowing cinder scales and glazed with vineberries.",
                Recipe = new[] { (Fillet, 2), ("VDW_Mat_cinder", 1), ("Vineberry", 2) } },
            new Food { Id = "rime_salmon", Name = "Rime-Cured Salmon", Station = "piece_preptable", Level = 1, Health = 80, Stamina = 70, Eitr = 30, Regen = 6, Duration = 2000, Desc = "Fillets cured cold in rime scales and lingonberries, sliced thin. It keeps forever and tastes of the north.",
                Recipe = new[] { (Fillet, 2), ("VDW_Mat_rime", 1), ("Lingonberry", 2) } },
            new Food { Id = "travel_rations", Name = "Fisherman's Rations", Station = "piece_preptable", Level = 1, Health = 35, Stamina = 35, Regen = 2, Duration = 3600, Desc = "Dried fish, cloudberries and honey wrapped in a cloth. Light, and it lasts a long voyage.",
                Recipe = new[] { (Dried, 2), ("Cloudberry", 2), ("Honey", 1) } }
        };
    }
}
