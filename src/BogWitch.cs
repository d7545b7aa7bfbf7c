/*
 * Builds fish feasts from the fixed Feasts list, then adds fishing goods to the Bog Witch's trade
 * list. Register drives both steps. Each feast goes through AddFeast, which clones vanilla prefabs
 * into three parts: a cauldron-crafted material, a serving food and a placeable table piece. The
 * piece costs the material and hands out the serving. A feast that throws is logged and skipped so
 * the others still register. StockTrader then appends Stock entries to the witch prefab's Trader,
 * skipping any item prefab it can't find.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Fish feasts made at the cauldron and set out on a table, and the Bog Witch's fishing stock.
/// </summary>
internal static class BogWitch
{
    /// <summary>
    /// One feast's data. Level is the minimum cauldron level, and Recipe pairs an item prefab name
    /// with its amount. Health, Stamina, Eitr and Regen become the serving's food stats. Duration
    /// is the food burn time, 2400 unless a feast overrides it, as deepnorth does with 3000.
    /// </summary>
    private sealed class FeastDef
    {
        public string Id = "";
        public string Name = "";
        public string Desc = "";
        public int Level;
        public (string Item, int Amount)[] Recipe = new (string, int)[0];
        public float Health;
        public float Stamina;
        public float Eitr;
        public float Regen;
        public float Duration = 2400f;
    }

    /// <summary>
    /// Each Id is spliced into every prefab id, localization token and model name of its feast, so
    /// Ids must stay unique.
    /// </summary>
    private static readonly FeastDef[] Feasts =
    {
        new FeastDef {
            Id = "forest", Name = "Lakeside Fish Fry", Level = 2, Health = 40, Stamina = 40, Regen = 3,
            Desc = "Lake fish fried in their own oil with forest mushrooms and the witch's woodland herbs. Set it out for everyone.",
            Recipe = new[] { ("VDW_Prep_fillet", 6), ("VDW_Mat_oil", 2), ("SpiceForests", 1), ("Mushroom", 4) } },
        new FeastDef {
            Id = "mountain", Name = "Fin and Onion Hotpot", Level = 3, Health = 55, Stamina = 50, Regen = 3,
            Desc = "A great pot of fin broth and onions, peppered hot with mountain peak powder.",
            Recipe = new[] { ("VDW_Prep_fillet", 6), ("VDW_Mat_fins", 4), ("SpiceMountains", 1), ("Onion", 4) } },
        new FeastDef {
            Id = "ocean", Name = "Sea-Fish Spread", Level = 3, Health = 50, Stamina = 60, Regen = 4,
            Desc = "Sea fish laid out on fresh seaweed with roe and the seafarer's herbs.",
            Recipe = new[] { ("VDW_Prep_fillet", 6), ("VDW_Mat_roe", 2), ("SpiceOceans", 1), ("FreshSeaweed", 3) } },
        new FeastDef {
            Id = "plains", Name = "Roe and Barley Platter", Level = 4, Health = 60, Stamina = 70, Regen = 4,
            Desc = "Bread and brined roe heaped with fillets, dusted with the grasslands herbalist's harvest.",
            Recipe = new[] { ("VDW_Prep_roe", 4), ("VDW_Prep_fillet", 4), ("SpicePlains", 1), ("Bread", 2) } },
        new FeastDef {
            Id = "mistlands", Name = "Abyssal Ink Banquet", Level = 5, Health = 60, Stamina = 45, Eitr = 70, Regen = 5,
            Desc = "Black-inked fish and jotun puffs from the hidden hills. It hums on the table.",
            Recipe = new[] { ("VDW_Prep_fillet", 6), ("VDW_Mat_ink", 2), ("SpiceMistlands", 1), ("MushroomJotunPuffs", 4) } },
        new FeastDef {
            Id = "ashlands", Name = "Ember Fish Platter", Level = 5, Health = 85, Stamina = 60, Regen = 6,
            Desc = "Fillets seared on cinder scales and glazed with vineberries and fiery spice.",
            Recipe = new[] { ("VDW_Prep_fillet", 6), ("VDW_Mat_cinder", 2), ("SpiceAshlands", 1), ("Vineberry", 4) } },
        new FeastDef {
            Id = "deepnorth", Name = "Rime Fish Smorgasbord", Level = 5, Health = 90, Stamina = 75, Eitr = 35, Regen = 6,
            Desc = "Dried and rime-cured fish with lingonberries and northern spice, laid out for a long night.",
            Recipe = new[] { ("VDW_Prep_dried", 4), ("VDW_Mat_rime", 2), ("SpiceDeepNorth", 1), ("Lingonberry", 4) }, Duration = 3000 },
    };

    // Item, stack, price, and the global key that unlocks it (empty = always sold).
    private static readonly (string Item, int Stack, int Price, string Key)[] Stock =
    {
        ("VDW_Bait_stinkbait", 10, 60, ""),
        ("VDW_Buff_lantern_float", 2, 120, ""),
        ("VDW_Buff_spawning_musk", 1, 250, "defeated_bonemass"),
        ("VDW_Bait_lure_antler", 1, 300, "defeated_eikthyr"),
        ("VDW_Bait_lure_root", 1, 500, "defeated_gdking"),
        ("VDW_Bait_lure_ooze", 1, 700, "defeated_bonemass"),
        ("VDW_Bait_lure_wyrm", 1, 900, "defeated_dragon"),
        ("VDW_Bait_lure_ember", 1, 1200, "defeated_goblinking"),
        ("VDW_Bait_lure_chitin", 1, 1500, "defeated_queen"),
    };

    public static void Register()
    {
        foreach (var feast in Feasts)
        {
            // Caught per feast, so one broken recipe or missing prefab costs only that feast and
            // the trader stock still gets added.
            try { AddFeast(feast); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Fish feast '{feast.Id}' failed: {ex.Message}");
            }
        }
        StockTrader();
    }

    /// <summary>
    /// A feast material crafted at the cauldron, the food served from it, and the table piece
    /// that sets it out, all copied from Valheim's own feast.
    /// </summary>
    private static void AddFeast(FeastDef f)
    {
        // Kept in a variable because the table piece's requirement names the same id, which ties
        // the piece to this material.
        string materialId = $"VDW_Feast_{f.Id}_Material";

        var material = new CustomItem(materialId, "FeastOceans_Material", new ItemConfig
        {
            Amount = 1,
            CraftingStation = "piece_cauldron",
            MinStationLevel = f.Level,
            Requirements = f.Recipe
                .Select(r => new RequirementConfig(r.Item, r.Amount, 0, true)).ToArray(),
        });
        // A null ItemDrop means the clone source wasn't found; nothing for this feast has been
        // registered yet, so returning leaves no half-built feast.
        if (material.ItemDrop == null)
        {
            Plugin.Log.LogWarning("Fish feasts: vanilla 'FeastOceans_Material' not found.");
            return;
        }
        var ms = material.ItemDrop.m_itemData.m_shared;
        // One name token is shared by the material, the serving and the piece, so all three show
        // the same feast name.
        string name = Loc.Token($"vdw_feast_{f.Id}", f.Name);
        ms.m_name = name;
        // Only the material carries the Serving Tray hint; the serving and the piece use the bare
        // description.
        ms.m_description = Loc.Token($"vdw_feast_{f.Id}_desc", f.Desc + "\n\nSet it down with a Serving Tray.");
        ms.m_value = 0;
        ItemManager.Instance.AddItem(material);

        // The food served from the table, copied from the vanilla fish wraps.
        var serving = new CustomItem($"VDW_Feast_{f.Id}_Serving", "FishWraps");
        // Reaching this return leaves the material registered but no serving or piece for it.
        if (serving.ItemDrop == null)
        {
            Plugin.Log.LogWarning("Fish feasts: vanilla 'FishWraps' not found.");
            return;
        }
        var ss = serving.ItemDrop.m_itemData.m_shared;
        ss.m_name = name;
        ss.m_description = Loc.Token($"vdw_feast_{f.Id}_desc", f.Desc);
        // Set explicitly so the serving is eaten as food whatever type the cloned wraps carried.
        ss.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        ss.m_food = f.Health;
        ss.m_foodStamina = f.Stamina;
        ss.m_foodEitr = f.Eitr;
        ss.m_foodRegen = f.Regen;
        ss.m_foodBurnTime = f.Duration;
        ss.m_value = 0;
        ItemIcons.ApplyHandMadeOnly(serving.ItemPrefab, $"piece_feast_{f.Id}");
        ItemManager.Instance.AddItem(serving);

        // The table piece to set out, built from the vanilla ocean feast.
        string pieceId = $"VDW_Feast_{f.Id}";
        string model = $"piece_feast_{f.Id}";
        var piece = new CustomPiece(pieceId, "FeastOceans", new PieceConfig
        {
            Name = name,
            Description = Loc.Token($"vdw_feast_{f.Id}_desc", f.Desc),
            PieceTable = "_FeasterPieceTable",
            Requirements = new[] { new RequirementConfig(materialId, 1, 0, true) }
        });
        // The copied table still serves the ocean feast's food; pointing m_foodItem at the new
        // serving makes eating from it give this feast's stats.
        var feast = piece.PiecePrefab.GetComponent<Feast>();
        if (feast != null)
        {
            feast.m_foodItem = serving.ItemDrop;
        }
        else
        {
            Plugin.Log.LogWarning($"Fish feast '{f.Id}': the copied table has no Feast component.");
        }

        // The custom model, with its full, half-eaten and almost gone food parts.
        if (CustomModels.ApplyToPrefab(piece.PiecePrefab, model))
        {
            PieceDressing.Dress(piece.PiecePrefab);
            foreach (var body in piece.PiecePrefab.GetComponentsInChildren<Rigidbody>(true))
            {
                // Held still: the table must not fall or drift.
                body.isKinematic = true;
                // Kinematic with gravity off keeps every child body, inactive ones included, from
                // moving the placed table. Each one found is logged.
                body.useGravity = false;
                Plugin.Log.LogInfo(
                    $"Fish feast '{f.Id}': held still ('{body.name}' had physics).");
            }
            // A slightly smaller footprint than the copied table's collider.
            var box = piece.PiecePrefab.GetComponent<BoxCollider>();
            if (box != null)
            {
                // Each horizontal side shrinks by 0.06 but never below 0.1. For example, x = 2.0
                // becomes 1.94, while x = 0.12 becomes 0.1. Height is left alone.
                box.size = new Vector3(
                    Mathf.Max(0.1f, box.size.x - 0.06f), box.size.y,
                    Mathf.Max(0.1f, box.size.z - 0.06f));
            }
            // The parts live under the custom model holder.
            var holder = piece.PiecePrefab.transform.Find("vdw_model");
            // Returns the first descendant of the holder, inactive ones included, whose name
            // starts with n, or null when the holder or any match is missing.
            static GameObject part(string n, ref Transform h) =>
                h == null ? null
                : h.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.StartsWith(n))?.gameObject;
            var full = part("food_full", ref holder);
            var half = part("food_half", ref holder);
            var low = part("food_low", ref holder);
            if (feast != null && full != null)
            {
                // Full shows at 0.66 and above. Half shows below 0.66 down to 0.33, and low shows
                // below 0.33 down to 0.01. By these thresholds a tray at 0.5 shows the half part.
                // The list is replaced only when a full part exists.
                feast.m_feastParts = new List<Feast.FeastLevel>
                {
                    new Feast.FeastLevel { m_onAboveEquals = full, m_threshold = 0.66f },
                    new Feast.FeastLevel { m_onBelow = half, m_threshold = 0.66f, m_thresholdBelowMax = 0.33f },
                    new Feast.FeastLevel { m_onBelow = low, m_threshold = 0.33f, m_thresholdBelowMax = 0.01f },
                };
                // The game switches these itself as the feast is eaten; left active from here
                // the food would read as eaten from the start.
                if (half != null) half.SetActive(false);
                // Half and low may be missing in the model; each is hidden only if found, and the
                // game is left to show them.
                if (low != null) low.SetActive(false);
            }
        }

        // The material's icon comes from the feast's table model rather than from the cloned ocean
        // material.
        ItemIcons.ApplyHandMadeOnly(material.ItemPrefab, model);
        // Added last, after the Feast component and its parts are wired, so the registered piece
        // is fully configured.
        PieceManager.Instance.AddPiece(piece);
    }

    private static void StockTrader()
    {
        // The Trader is edited on the prefab, so the added stock applies to the witch spawned from
        // it.
        var witch = PrefabManager.Instance.GetPrefab("BogWitch")?.GetComponent<Trader>();
        if (witch == null)
        {
            Plugin.Log.LogWarning("Bog Witch not found; her fishing stock isn't added.");
            return;
        }
        foreach (var (item, stack, price, key) in Stock)
        {
            // Looked up by prefab name at registration time, so these items must already be
            // registered by then.
            var prefab = PrefabManager.Instance.GetPrefab(item)?.GetComponent<ItemDrop>();
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"Bog Witch: '{item}' doesn't exist; not stocked.");
                continue;
            }
            // Entries are appended to the witch's existing list, so each call to StockTrader adds
            // the whole stock again.
            witch.m_items.Add(new Trader.TradeItem
            {
                m_prefab = prefab,
                m_stack = stack,
                m_price = price,
                m_requiredGlobalKey = key,
            });
        }
    }
}
