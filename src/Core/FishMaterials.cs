/*
 * Registers the processed fish materials and a Trophy Fin as items cloned from existing prefabs.
 * It builds the Fish Cleaning Table crafting station from the workbench, with three add-ons that
 * raise its level, and adds one cleaning recipe per material from the catches mapped to it.
 * Register reads ContentRegistry.Fish, so the fish must already be loaded when it runs. A Harmony
 * postfix makes a Trophy Fin requirement count only at the last rod level. A one-shot handler on
 * item registration logs any recipe item that ObjectDB lacks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Processed fish materials, produced at the Fish Cleaning Table (a piece with the vanilla
    /// workbench as its base). Level 1 gives scales and oil, level 2 (filleting knife rack)
    /// spiny fins and roe, level 3 (brining barrel) ink and legendary scales, level 4
    /// (drying line) cinder and rime scales. Stand-in model per material.
    /// </summary>
    internal static class FishMaterials
    {
        /// <summary>
        /// Amount is how many one cleaning craft yields (default 2) and Level is the minimum
        /// cleaning-table level its recipe needs (default 1).
        /// </summary>
        private sealed class Material
        {
            public string Id = "", Name = "", Desc = "", StandIn = "";
            public int Amount = 2, Level = 1;
        }

        /// <summary>
        /// Each Id becomes the item's prefab name through PrefabName and is matched
        /// case-insensitively against FishDefinition.Material; "legend", for example, yields one
        /// VDW_Mat_legend per craft at table level 3.
        /// </summary>
        private static readonly Material[] All =
        {
            new Material { Id = "scales", Name = "Fish Scales", StandIn = "SerpentScale", Desc = "Scraped from the freshwater fish of the Meadows and Black Forest." },
            new Material { Id = "oil", Name = "Fish Oil", StandIn = "Ooze", Desc = "Rendered from oily swamp and coastal fish. It smells as you'd expect." },
            new Material { Id = "fins", Level = 2, Name = "Spiny Fins", StandIn = "BoneFragments", Desc = "Sharp fin rays cut from mountain and reef fish." },
            new Material { Id = "roe", Level = 2, Name = "Fish Roe", StandIn = "Entrails", Desc = "Eggs from the big fish of the open sea." },
            new Material { Id = "ink", Level = 3, Name = "Abyssal Ink", StandIn = "Guck", Desc = "Black ink from deep-sea and Mistlands fish. It stains everything." },
            new Material { Id = "cinder", Level = 4, Name = "Cinder Scales", StandIn = "Coal", Desc = "Still warm. Scraped from the fish of the Ashlands." },
            new Material { Id = "rime", Level = 4, Name = "Rime Scales", StandIn = "FreezeGland", Desc = "Frost-hard scales from the fish of the Deep North." },
            new Material { Id = "legend", Level = 3, Name = "Legendary Scale", StandIn = "SerpentScale", Amount = 1, Desc = "A single great scale from a legendary fish." },
        };

        /// <summary>
        /// PrefabName("ink") gives "VDW_Mat_ink"; the id "trophy" gives the same string as the
        /// TrophyFin constant, so the two must stay in step.
        /// </summary>
        public static string PrefabName(string id) => "VDW_Mat_" + id;

        public static void Register()
        {
            foreach (Material m in All)
                AddItem(m.Id, m.Name, m.Desc, m.StandIn);

            RegisterTable();
            // The Trophy Fin has no entry in All, so it gets no cleaning recipe; players receive
            // it only through GiveTrophyFin.
            AddItem("trophy", "Trophy Fin", "Kept from a Trophy-size catch: proof of a fish worth bragging about. Rods need one for their last upgrade.", "Feathers");

            // One cleaning recipe per material: whichever catch of that material is available.
            foreach (Material m in All)
            {
                // Fish caught with a special bait (non-blank CatchBait) are left out. Several fish
                // can share one drop prefab, so Distinct keeps each ingredient name once.
                List<string> ingredients = ContentRegistry.Fish.Values
                    .Where(f => string.Equals(f.Material, m.Id, System.StringComparison.OrdinalIgnoreCase) &&
                                string.IsNullOrWhiteSpace(f.CatchBait))
                    .Select(f => ContentRegistry.DropFor(f))
                    .Where(d => d != null)
                    .Select(d => d.gameObject.name)
                    .Distinct()
                    .ToList();
                // A material that no eligible fish maps to still exists as an item but gets no
                // cleaning recipe.
                if (ingredients.Count == 0) continue;

                // RequireOnlyOneIngredient lets any single listed fish, one of it, be cleaned into
                // Amount of the material. MinStationLevel ties the recipe to the add-ons that
                // raise the table's level.
                ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
                {
                    Name = "Recipe_VDW_Clean_" + m.Id,
                    Item = PrefabName(m.Id), Amount = m.Amount,
                    CraftingStation = Table, MinStationLevel = m.Level,
                    RequireOnlyOneIngredient = true, QualityResultAmountMultiplier = 1,
                    Requirements = ingredients.Select(f => new RequirementConfig(f, 1, 0, false)).ToArray(),
                }));
            }

            // Removing the handler before adding it means repeated Register calls leave exactly
            // one subscription.
            ItemManager.OnItemsRegistered -= CheckRecipeItems;
            ItemManager.OnItemsRegistered += CheckRecipeItems;
        }

        /// <summary>
        /// This name serves as the piece's prefab name, the CraftingStation of every cleaning
        /// recipe and add-on, and the station the add-ons extend.
        /// </summary>
        public const string Table = "VDW_CleaningTable";

        private static void RegisterTable()
        {
            PieceConfig config = new PieceConfig
            {
                Name = Loc.Token("vdw_piece_cleaning_table", "Fish Cleaning Table"),
                Description = Loc.Token("vdw_piece_cleaning_table_desc", "A gutting table for cleaning your catch into scales, oil, fins and more. Its add-ons let it handle the rarer fish and prepare fillets, brined roe and dried fish for cooking."),
                PieceTable = "Hammer", Category = "Crafting",
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("Flint", 4, 0, true),
                    new RequirementConfig("Resin", 4, 0, true),
                },
            };
            // Derived from the vanilla workbench
            CustomPiece piece = new CustomPiece(Table, "piece_workbench", config);
            // The CraftingStation comes from the cloned workbench; if it is missing, the piece is
            // still registered without these settings.
            var crafting = piece.PiecePrefab.GetComponent<CraftingStation>();
            if (crafting != null)
            {
                crafting.m_name = Loc.Token("vdw_piece_cleaning_table", "Fish Cleaning Table");
                // Crafting here needs no roof or fire, hides the vanilla basic recipes, cannot
                // repair, builds within 6 units and trains the Fishing skill.
                crafting.m_craftRequireRoof = false;
                crafting.m_craftRequireFire = false;
                crafting.m_showBasicRecipies = false;
                crafting.m_canRepair = false;
                crafting.m_rangeBuild = 6f;
                crafting.m_craftingSkill = Skills.SkillType.Fishing;
            }
            // The station's own model, dressed up once it is applied
            if (CustomModels.ApplyToPrefab(piece.PiecePrefab, "piece_cleaning_table"))
                PieceDressing.Dress(piece.PiecePrefab, false);
            // The station takes the piece's icon, but only if the piece has one.
            if (crafting != null && piece.Piece.m_icon != null)
                crafting.m_icon = piece.Piece.m_icon;
            PieceManager.Instance.AddPiece(piece);

            // Add-ons extend this table and raise its level
            AddExtension(1, "Filleting Knife Rack", "Thin knives for filleting. Fish Cleaning Table level 2: cleans for Spiny Fins and Fish Roe, and cuts Fish Fillets.",
                new RequirementConfig("FineWood", 4, 0, true), new RequirementConfig("Bronze", 2, 0, true), new RequirementConfig(PrefabName("scales"), 10, 0, true));
            // Each add-on costs 10 of a cleaned material. The rack takes scales and the barrel
            // takes oil, both level-1 materials. The drying line takes ink, which only becomes
            // cleanable once the barrel has raised the table to level 3.
            AddExtension(2, "Brining Barrel", "An iron-bound barrel of brine. Fish Cleaning Table level 3: cleans for Abyssal Ink and Legendary Scales, and brines roe.",
                new RequirementConfig("FineWood", 6, 0, true), new RequirementConfig("Iron", 2, 0, true), new RequirementConfig(PrefabName("oil"), 10, 0, true));
            AddExtension(3, "Drying Line", "A pole frame strung with jute for hanging fish to dry. Fish Cleaning Table level 4: cleans for Cinder and Rime Scales, and dries fish.",
                new RequirementConfig("FineWood", 6, 0, true), new RequirementConfig("JuteRed", 3, 0, true), new RequirementConfig(PrefabName("ink"), 10, 0, true));
        }

        /// <summary>
        /// n is built into the add-on's prefab name, its localization tokens and its model key.
        /// Each add-on is cloned from the vanilla workbench extension and extends Table.
        /// </summary>
        private static void AddExtension(int n, string name, string desc, params RequirementConfig[] reqs)
        {
            var ext = new CustomPiece("VDW_CleaningTable_ext" + n, "piece_workbench_ext1", new PieceConfig
            {
                Name = Loc.Token("vdw_piece_cleaning_ext" + n, name),
                Description = Loc.Token("vdw_piece_cleaning_ext" + n + "_desc", desc),
                PieceTable = "Hammer", Category = "Crafting",
                CraftingStation = Table, ExtendStation = Table,
                Requirements = reqs,
            });
            if (CustomModels.ApplyToPrefab(ext.PiecePrefab, "piece_cleaning_ext" + n))
                PieceDressing.Dress(ext.PiecePrefab, false);
            // Only the knife rack (n == 1) has its placement limits cleared; the barrel and the
            // drying line keep those of the cloned extension.
            if (n == 1)
            {
                // The rack can be placed freely
                ext.Piece.m_groundOnly = false;
                ext.Piece.m_groundPiece = false;
                ext.Piece.m_cultivatedGroundOnly = false;
                ext.Piece.m_notOnTiltingSurface = false;
                ext.Piece.m_notOnFloor = false;
                ext.Piece.m_clipGround = false;
            }
            PieceManager.Instance.AddPiece(ext);
        }

        /// <summary>
        /// If the base prefab named by standIn is missing, the method logs a warning and returns.
        /// That material then has no item, and any recipe naming it cannot find it.
        /// </summary>
        private static void AddItem(string id, string name, string desc, string standIn)
        {
            var custom = new CustomItem(PrefabName(id), standIn);
            if (custom.ItemDrop == null) { Plugin.Log.LogWarning($"Fish material '{id}': stand-in '{standIn}' not found."); return; }

            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = Loc.Token("vdw_mat_" + id, name);
            shared.m_description = Loc.Token("vdw_mat_" + id + "_desc", desc);
            // Every material is made a light, stackable, valueless material that can go through
            // portals, whatever the cloned prefab had.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 0.1f;
            shared.m_maxStackSize = 50;
            shared.m_value = 0;
            shared.m_teleportable = true;
            // The dedicated material model, where one is bundled
            if (CustomModels.ApplyToPrefab(custom.ItemPrefab, "mat_" + id)) GroundPose.FitCollider(custom.ItemPrefab);
            ItemManager.Instance.AddItem(custom);
        }

        /// <summary>Gives the player one Trophy Fin and returns the line to add to the message.</summary>
        public static string GiveTrophyFin(Player player, Vector3 pos)
        {
            // A missing prefab or ItemDrop returns an empty string, so the caller's message gains
            // nothing and no fin is given.
            GameObject prefab = PrefabManager.Instance.GetPrefab(TrophyFin);
            ItemDrop drop = prefab?.GetComponent<ItemDrop>();
            if (drop == null) return "";
            Drops.Give(player, drop, 1, pos);
            return $"\n+1 {Loc.Text(drop.m_itemData.m_shared.m_name)}";
        }

        // --- trophy fin: rods ask for one at their last upgrade ---

        public const string TrophyFin = "VDW_Mat_trophy";

        // A Trophy Fin requirement with no base amount only counts at the last rod level
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class TrophyFinLastLevel
        {
            /// <summary>
            /// This only affects requirements for the Trophy Fin with a base amount of 0. With
            /// m_amountPerLevel 1, any quality below RodUpgrades.MaxLevel asks for 0 fins and
            /// MaxLevel or above asks for 1.
            /// </summary>
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (__instance.m_amount != 0 || __instance.m_resItem == null ||
                    __instance.m_resItem.gameObject.name != TrophyFin) return;
                __result = qualityLevel >= RodUpgrades.MaxLevel ? __instance.m_amountPerLevel : 0;
            }
        }

        // Every material a recipe takes must be an item the game has, or the recipe
        // silently breaks - say so in the log instead.
        private static void CheckRecipeItems()
        {
            // The handler removes itself first, so the check runs once even if the event fires
            // again.
            ItemManager.OnItemsRegistered -= CheckRecipeItems;
            // Without an ObjectDB there is nothing to look items up in, and because the handler is
            // already detached, the check is not retried.
            if (ObjectDB.instance == null) return;
            // Collects item names from rod crafting and upgrade recipes and from the bait, hook,
            // tackle and buff recipes. Duplicate names are merged, blank names are skipped, and
            // any name ObjectDB cannot resolve is kept.
            List<string> missing = ContentRegistry.Rods.SelectMany(r => r.Recipe.Concat(r.Upgrade))
                .Select(r => r.Item)
                .Concat(ContentRegistry.Baits.Values.SelectMany(b => b.Recipe).Select(r => r.Item))
                .Concat(ContentRegistry.Hooks.Values.SelectMany(h => h.Recipe).Select(r => r.Item))
                .Concat(ContentRegistry.Tackle.Values.SelectMany(g => g.Recipe).Select(r => r.Item))
                .Concat(FishingBuffs.Buffs.Values.SelectMany(b => b.Recipe).Select(r => r.Item))
                .Distinct()
                .Where(n => !string.IsNullOrWhiteSpace(n) && ObjectDB.instance.GetItemPrefab(n) == null)
                .ToList();
            // Every missing name goes into one warning line; when every name resolves, nothing is
            // logged.
            if (missing.Count > 0)
                Plugin.Log.LogWarning("Recipe items the game doesn't have: " + string.Join(", ", missing) + ".");
        }
    }
}
