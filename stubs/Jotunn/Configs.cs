// Stand-in for Jotunn's config classes (Jotunn can't be had here): what the mod sets on items, pieces, recipes, conversions.
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        public Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = Managers.ItemManager.Instance.GetItemDrop(Item),
            m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover
        };

        /// <summary>
        /// Item names are looked up at once, and any requirement whose item is not yet registered
        /// is dropped, whereas Jotunn puts a mock item in place and swaps in the real prefab later.
        /// </summary>
        public static Piece.Requirement[] GetRequirements(RequirementConfig[] configs) =>
            (configs ?? new RequirementConfig[0]).Where(c => !string.IsNullOrEmpty(c?.Item)).Select(c => c.GetRequirement()).Where(r => r.m_resItem != null).ToArray();
    }

    public class RecipeConfig
    {
        public string Name, Item, CraftingStation, RepairStation;
        public int Amount = 1, MinStationLevel = 1;
        public bool Enabled = true, RequireOnlyOneIngredient;
        public float QualityResultAmountMultiplier = 1f;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public Recipe GetRecipe()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            // The result item is looked up right away too, so it stays null if it is not
            // registered yet, whereas Jotunn resolves it later through a mock.
            recipe.m_item = Managers.ItemManager.Instance.GetItemDrop(Item);
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_craftingStation = Managers.ItemManager.GetStation(CraftingStation);
            recipe.m_repairStation = Managers.ItemManager.GetStation(RepairStation);
            recipe.m_requireOnlyOneIngredient = RequireOnlyOneIngredient;
            recipe.m_qualityResultAmountMultiplier = QualityResultAmountMultiplier;
            recipe.m_resources = RequirementConfig.GetRequirements(Requirements);
            return recipe;
        }
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation, RepairStation;
        public int Amount = 1, MinStationLevel = 1;
        public bool Enabled = true, RequireOnlyOneIngredient;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void Apply(GameObject prefab)
        {
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
        }

        public RecipeConfig GetRecipeConfig(string item) => new RecipeConfig
        {
            Name = "Recipe_" + item, Item = item, Amount = Amount, Enabled = Enabled, CraftingStation = CraftingStation,
            RepairStation = RepairStation, MinStationLevel = MinStationLevel, Requirements = Requirements, RequireOnlyOneIngredient = RequireOnlyOneIngredient
        };
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation, ExtendStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void Apply(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (CraftingStation != null) piece.m_craftingStation = Managers.ItemManager.GetStation(CraftingStation);
            if (!string.IsNullOrEmpty(ExtendStation))
            {
                var ext = prefab.GetComponent<StationExtension>();
                if (ext != null) ext.m_craftingStation = Managers.ItemManager.GetStation(ExtendStation);
            }
            piece.m_resources = RequirementConfig.GetRequirements(Requirements);
        }
    }

    public class CookingConversionConfig
    {
        public string FromItem, ToItem, Station = "piece_cookingstation";
        public float CookTime = 10f;
    }

    public class FermenterConversionConfig
    {
        public string FromItem, ToItem, Station = "fermenter";
        public int ProducedItems = 4;
    }
}
