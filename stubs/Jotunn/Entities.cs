// Stand-in for Jotunn's entities (Jotunn can't be had here): custom items, pieces, prefabs, recipes, conversions, SEs, commands.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => null;
    }

    public class CustomPrefab
    {
        public GameObject Prefab;
        public bool FixReference;
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public bool IsValid() => Prefab != null && Prefab.GetComponent<ZNetView>() != null;
    }

    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public CustomRecipe Recipe;
        public bool FixReference;

        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; ItemDrop = itemPrefab?.GetComponent<ItemDrop>(); FixReference = fixReference; }
        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig != null) ApplyConfig(itemConfig);
        }

        public void ApplyConfig(ItemConfig itemConfig)
        {
            itemConfig.Apply(ItemPrefab);
            if (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
                Recipe = new CustomRecipe(itemConfig.GetRecipeConfig(ItemPrefab.name));
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : base.ToString();
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public string PieceTable, Category;
        public PieceConfig Config;
        public bool FixReference;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            PieceTable = pieceConfig?.PieceTable;
            Category = pieceConfig?.Category;
            pieceConfig?.Apply(PiecePrefab);
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;
        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : base.ToString();
    }

    public class CustomRecipe
    {
        public Recipe Recipe;
        public RecipeConfig Config;
        public bool FixReference, FixRequirementReferences;
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; FixReference = fixReference; FixRequirementReferences = fixRequirementReferences; }
        /// <summary>
        /// Unlike Jotunn, which builds the Recipe from the config when constructed and marks both
        /// reference fixes, this stub only keeps the config: Recipe stays null and FixReference and
        /// FixRequirementReferences stay false until Resolve builds it.
        /// </summary>
        public CustomRecipe(RecipeConfig recipeConfig) { Config = recipeConfig; }
        public Recipe Resolve() => Recipe ??= Config?.GetRecipe();
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect;
        public bool FixReference;
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
    }

    public class CustomItemConversion
    {
        public enum ConversionType { CookingStation, Fermenter }
        public ConversionType Type;
        public object Config;
        public CustomItemConversion(CookingConversionConfig config) { Type = ConversionType.CookingStation; Config = config; }
        public CustomItemConversion(FermenterConversionConfig config) { Type = ConversionType.Fermenter; Config = config; }
        public string Station => Config is CookingConversionConfig c ? c.Station : ((FermenterConversionConfig)Config).Station;
    }

    public class CustomLocalization
    {
        public Dictionary<string, Dictionary<string, string>> Translations = new();
        public void AddTranslation(string language, string key, string value)
        {
            if (!Translations.TryGetValue(language, out var map)) Translations[language] = map = new Dictionary<string, string>();
            map[key.TrimStart('$')] = value;
            LocalizationManager.Instance.Apply(language, key.TrimStart('$'), value);
        }
        public void AddTranslation(string language, Dictionary<string, string> values) { foreach (var kv in values) AddTranslation(language, kv.Key, kv.Value); }
    }
}
