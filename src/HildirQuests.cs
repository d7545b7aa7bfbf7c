/*
 * Adds fishing quests to the Hildir trader prefab and an extra section to her trade panel.
 * Register builds one returnable box item per Box entry and lets Hildir take it back, setting that
 * box's global key. It also slips the box into the listed biome chests and adds tackle, a tackle
 * chest and dyed fisher gear, all gated by that key. Section is called through
 * TraderPanel.ExtraSection and offers the first carried box not yet returned, or else the day's
 * bounty from Today, checked against the pack with Meets. TurnIn pays the reward, then records the
 * day and a running count in the player's m_customData, which Section reads back. Today is seeded
 * by day and player, so Section and TurnIn agree on the ask.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// Hildir's tackle-box quests and her bounty board. Each tackle box hides in
/// the chests of the biome it was lost in; handed back to her, it unlocks
/// tackle, a tackle chest and fisher gear dyed for that biome. The bounty
/// board asks for one fish a day.
internal static class Hildir
{
    /// <summary>
    /// One returnable tackle box and everything it unlocks. Id is used to build the box, tackle
    /// chest and dyed gear prefab names, and Key is the global key that gates every trade item
    /// added for this box.
    /// </summary>
    private sealed class Box
    {
        public string Id = "";
        public string Name = "";
        public string Where = "";
        public string Key = "";
        public string Dye = "";
        /// <summary>
        /// Multiplied into each copied material's _Color in AddDyed, so a component above 1, such
        /// as the 1.05 blue of the rime set, brightens that channel.
        /// </summary>
        public Color Tint;
        /// <summary>
        /// Price of the biome tackle chest; at zero or below, Register does not list the chest and
        /// logs a warning instead.
        /// </summary>
        public int BoxPrice;
        /// <summary>
        /// Container prefab names whose default drop tables get this box in AddToChest.
        /// </summary>
        public string[] Chests = new string[0];
        public string Line = "";
        /// <summary>
        /// Bait prefab, stack size and price, listed once Key is set; a prefab that can't be found
        /// is skipped without a message.
        /// </summary>
        public (string Prefab, int Amount, int Price)[] Tackle = new (string, int, int)[0];
    }

    /// <summary>
    /// Walked in this order by both Register and Section, so Section offers the first carried box
    /// in this list that hasn't been returned.
    /// </summary>
    private static readonly Box[] Boxes =
    {
        new Box
        {
            Id = "mistlands", Name = "Hildir's Dvergr-Mended Tackle Box",
            Where = "the dvergr ruins of the Mistlands", Key = "vdw_tacklebox_mistlands",
            Dye = "Mist-Dyed", Tint = new Color(0.78f, 0.64f, 0.98f),
            Chests = new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower" },
            Line = "The dvergr mended it! Look at these hinges. The mist-dyed set is yours to buy, and the deep-water tackle.",
            Tackle = new[] { ("VDW_Bait_lure_bone_jig", 3, 220), ("VDW_Bait_deep_bait", 10, 200) },
            BoxPrice = 1000,
        },
        new Box
        {
            Id = "swamp", Name = "Hildir's Charred Tackle Box",
            Where = "the Ashlands", Key = "vdw_tacklebox_swamp",
            Dye = "Ash-Dyed", Tint = new Color(0.62f, 0.56f, 0.52f),
            Chests = new[] { "TreasureChest_ashland_stone", "TreasureChest_charredfortress" },
            Line = "From the Ashlands? It's still warm! Here - the ash-dyed set, and the swimbaits I'd been keeping.",
            Tackle = new[] { ("VDW_Bait_lure_silver_swimbait", 2, 260), ("VDW_Bait_deep_bait", 10, 220) },
            BoxPrice = 1300,
        },
        new Box
        {
            Id = "mountain", Name = "Hildir's Rime-Crusted Tackle Box",
            Where = "the Deep North", Key = "vdw_tacklebox_mountain",
            Dye = "Rime-Dyed", Tint = new Color(0.78f, 0.88f, 1.05f),
            Chests = new[] { "TreasureChest_deepnorth_village", "TreasureChest_morkhalla" },
            Line = "You found it in the Deep North? It's rimed right through. Have the rime-dyed set, and my frostcore jigs.",
            Tackle = new[] { ("VDW_Bait_lure_frostcore_jig", 3, 260), ("VDW_Bait_northern_bait", 10, 180) },
            BoxPrice = 1600,
        },
    };

    /// <summary>
    /// Base prefab, piece name and price. Each box gets its own dyed copy of every piece, named
    /// from the box's Dye and the piece, e.g. "Mist-Dyed Sou'wester".
    /// </summary>
    private static readonly (string Prefab, string Piece, int Price)[] Gear =
    {
        ("VDW_FisherHat", "Sou'wester", 250),
        ("VDW_FisherCoat", "Oilskin Coat", 450),
        ("VDW_FisherShirt", "Striped Fisher's Shirt", 300),
        ("VDW_FisherOveralls", "Oilskin Overalls", 450),
    };

    /// <summary>
    /// AddBox creates the item under this name and Section matches inventory items against it, so
    /// both rely on this one helper.
    /// </summary>
    private static string BoxPrefab(Box b) => "VDW_TackleBox_" + b.Id;

    /// <summary>The day the last bounty was handed in, and how many have been handed in so far.</summary>
    private const string DoneKey = "vdw_bounty_done_day";
    private const string CountKey = "vdw_bounties";

    /// The running total at each milestone, and what Hildir gives for it.
    private static readonly (int Count, string Prefab, int Amount, string What)[] Milestones =
    {
        (5, "$item_helmet_yule", 1, "a Yule Hat"),
        (10, "$item_thunderstone", 1, "a Thunder Stone"),
        (15, "VDW_Buff_relic_horn", 1, "the Horn of Ægir"),
        (20, "$item_helmet_dverger", 1, "a Dverger Circlet"),
        (30, "$item_beltstrength", 1, "Megingjord"),
    };

    /// <summary>
    /// Each box runs in its own try block, so a failure in one box leaves the others registered.
    /// </summary>
    public static void Register()
    {
        Trader trader = PrefabManager.Instance.GetPrefab("Hildir")?.GetComponent<Trader>();
        // Returning here also skips hooking the panel section, so without the trader neither the
        // boxes nor the bounty appear.
        if (trader == null) { Plugin.Log.LogWarning("Hildir not found; her fishing quests aren't added."); return; }

        foreach (Box b in Boxes)
        {
            try
            {
                ItemDrop box = AddBox(b);
                // If the box item can't be built, nothing else for that biome is added.
                if (box == null) continue;
                // Handing this item over sets b.Key, removes the box and shows b.Line; every trade
                // entry below waits on that key.
                trader.m_useItems.Add(new Trader.TraderUseItem
                {
                    m_prefab = box, m_setsGlobalKey = b.Key, m_removesItem = true, m_dialog = b.Line,
                });

                // Hide it in the chests of the biome it was lost in.
                foreach (string chest in b.Chests) AddToChest(chest, box.gameObject);

                // What she'll sell once the box is back in her hands.
                foreach ((string prefab, int amount, int price) in b.Tackle)
                {
                    ItemDrop tackle = PrefabManager.Instance.GetPrefab(prefab)?.GetComponent<ItemDrop>();
                    if (tackle != null) trader.m_items.Add(new Trader.TradeItem
                    {
                        m_prefab = tackle, m_stack = amount, m_price = price, m_requiredGlobalKey = b.Key,
                    });
                }

                // She also sells a tackle chest for the biome, at the box's price.
                ItemDrop sellBox = PrefabManager.Instance.GetPrefab("VDW_TackleChest_" + b.Id)?.GetComponent<ItemDrop>();
                // The warning also fires when the chest prefab exists but BoxPrice is zero or
                // below.
                if (sellBox != null && b.BoxPrice > 0)
                    trader.m_items.Add(new Trader.TradeItem
                    {
                        m_prefab = sellBox, m_stack = 1, m_price = b.BoxPrice, m_requiredGlobalKey = b.Key,
                    });
                else
                    Plugin.Log.LogWarning("Hildir: her " + b.Id + " tackle box to sell wasn't found.");

                // And the fisher gear, dyed for where the box was found.
                foreach ((string prefab, string piece, int price) in Gear)
                {
                    ItemDrop dyed = AddDyed(prefab, b, piece);
                    if (dyed != null) trader.m_items.Add(new Trader.TradeItem
                    {
                        m_prefab = dyed, m_stack = 1, m_price = price, m_requiredGlobalKey = b.Key,
                    });
                }
            }
            catch (System.Exception e)
            {
                // Only the message is logged; entries already added to the trader for this box
                // stay in place.
                Plugin.Log.LogError("Hildir's tackle box '" + b.Id + "' failed: " + e.Message);
            }
        }

        // And her panel section: tackle boxes to hand back, then the bounty board.
        TraderPanel.ExtraSection = (player, t) => Section(player, t);
    }

    /// <summary>
    /// Clones the "Ruby" prefab and turns it into a single-stacking, zero-value material named and
    /// described for the box.
    /// </summary>
    private static ItemDrop AddBox(Box b)
    {
        var item = new CustomItem(BoxPrefab(b), "Ruby");
        if (item.ItemDrop == null) return null;

        ItemDrop.ItemData.SharedData d = item.ItemDrop.m_itemData.m_shared;
        d.m_name = Loc.Token("vdw_tacklebox_" + b.Id, b.Name);
        d.m_description = Loc.Token("vdw_tacklebox_" + b.Id + "_desc",
            "A battered tackle box with Hildir's mark on the lid, lost in " + b.Where + ". She'd want it back.");
        d.m_itemType = ItemDrop.ItemData.ItemType.Material;
        d.m_value = 0;
        d.m_maxStackSize = 1;
        d.m_weight = 3f;
        d.m_teleportable = true;
        // The collider is refitted only when a custom model was actually applied.
        if (CustomModels.ApplyToPrefab(item.ItemPrefab, "tacklebox_" + b.Id)) GroundPose.FitCollider(item.ItemPrefab);
        VanillaFx.AttachToBox(item.ItemPrefab, b.Id);

        // Registered with ItemManager before the ItemDrop is returned to Register.
        ItemManager.Instance.AddItem(item);
        return item.ItemDrop;
    }

    /// Adds a tackle box to a chest's drop table, weighted so the chest holds
    /// it roughly one time in four.
    private static void AddToChest(string chestName, GameObject box)
    {
        var container = PrefabManager.Instance.GetPrefab(chestName)?.GetComponent<Container>();
        // A missing chest prefab only loses that one hiding place; the box's other chests still
        // get it.
        if (container == null) { Plugin.Log.LogWarning("Hildir: chest '" + chestName + "' not found; its tackle box can't turn up there."); return; }

        DropTable table = container.m_defaultItems;
        // Sum of the existing weights, used to size the new entry against them.
        float total = table.m_drops.Sum(d => d.m_weight);
        // A chest makes about (m_dropMin+m_dropMax)/2 picks, at least one, so
        // the chance per pick is set for one chest in four to hold the box.
        float perRoll = Mathf.Max(1f, (table.m_dropMin + table.m_dropMax) / 2f);
        // Per-pick chance p with 1-(1-p)^picks = 0.25. Example: dropMin 2 and dropMax 4 give 3
        // picks, so p = 1-0.75^(1/3) ≈ 0.091; one pick gives 0.25. The result is kept between 0.02
        // and 0.5.
        float chance = Mathf.Clamp(1f - Mathf.Pow(1f - 0.25f, 1f / perRoll), 0.02f, 0.5f);
        // A weight w makes w/(total+w) = chance, so w = total*chance/(1-chance): total 30 and
        // chance 0.25 give w = 10, and 10/40 = 0.25. With an empty table, w is 1 and the box is
        // the only drop.
        table.m_drops.Add(new DropTable.DropData
        {
            m_item = box, m_stackMin = 1, m_stackMax = 1,
            m_weight = total > 0 ? total * chance / (1f - chance) : 1f,
            m_dontScale = true,
        });
    }

    /// A fisher-gear piece Hildir sells, dyed for where her box was found. It's
    /// its own item, copied from the undyed piece.
    private static ItemDrop AddDyed(string basePrefab, Box b, string piece)
    {
        // Without the undyed base prefab there is nothing to copy, so that piece is simply not
        // sold.
        if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return null;

        // The copy's prefab name is the base name plus the box id, e.g. VDW_FisherHat_mistlands.
        var item = new CustomItem(basePrefab + "_" + b.Id, basePrefab);
        if (item.ItemDrop == null) return null;
        item.ItemDrop.m_itemData.m_shared.m_name = Loc.Token("vdw_" + basePrefab.ToLowerInvariant() + "_" + b.Id, b.Dye + " " + piece);

        // New materials, not the prefab's own ones, so the undyed piece keeps
        // its colours; each copy is tinted once.
        foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
        {
            // Every renderer, inactive ones included, gets a fresh array of copied materials; null
            // slots stay null.
            r.sharedMaterials = r.sharedMaterials.Select(m =>
            {
                if (m == null) return m;
                var copy = new Material(m)
                {
                    name = m.name + "_" + b.Id,
                };
                // Only materials with a _Color property are tinted; the rest are copied unchanged.
                if (copy.HasProperty("_Color")) copy.SetColor("_Color", copy.GetColor("_Color") * b.Tint);
                return copy;
            }).ToArray();
        }

        ItemManager.Instance.AddItem(item);

        // A disabled workbench recipe from the undyed piece, so the dyed one
        // can be repaired at the workbench.
        var recipe = new RecipeConfig
        {
            Name = "Recipe_" + item.ItemPrefab.name,
            Item = item.ItemPrefab.name,
            CraftingStation = "piece_workbench",
            RepairStation = "piece_workbench",
            MinStationLevel = 2,
            Enabled = false,
            Requirements = new[] { new RequirementConfig(basePrefab, 1, 0, true) },
        };
        // The recipe is registered after the item itself, which it names through Item.
        ItemManager.Instance.AddRecipe(new CustomRecipe(recipe));

        return item.ItemDrop;
    }

    // ------------------------------------------------------------ The bounty

    /// A bounty: a fish, at least so heavy, and an optional condition it must
    /// have been caught under. She only asks for fish you've landed yourself;
    /// a different one each day for each player.
    private sealed class Bounty
    {
        /// <summary>
        /// Picked from fish the player has landed, so the bounty never names an unknown fish.
        /// </summary>
        public FishDefinition Fish;
        /// <summary>
        /// Minimum weight, inclusive: Meets rejects only kg below it.
        /// </summary>
        public float MinKg;
        /// <summary>
        /// One of "", "rain", "night" or "trophy"; any other value is treated as no condition.
        /// </summary>
        public string Condition = "";
        public int Coins;

        /// <summary>
        /// Builds a line such as "Bring me a &lt;fish&gt; of at least &lt;weight&gt;, caught at
        /// night.", with the weight formatted by Units.Kg using "0.#".
        /// </summary>
        public string Text
        {
            get
            {
                string what = Fish.Name;
                string weight = Units.Kg(MinKg, "0.#");
                string cond = Condition switch
                {
                    "rain" => ", caught in the rain.",
                    "night" => ", caught at night.",
                    "trophy" => " - a Trophy-size one.",
                    _ => ".",
                };
                return "Bring me a " + what + " of at least " + weight + cond;
            }
        }
    }

    /// <summary>
    /// Falls back to day 0 without EnvMan, and to time 0 without ZNet.
    /// </summary>
    private static int Day()
    {
        return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
    }

    private static Bounty Today(Player player)
    {
        // Keeps logged fish the registry knows that are not legendary and have no CatchBait,
        // sorted by Id so the seeded pick below sees the same list each time.
        List<FishDefinition> landed = CatchLog.Load(player).Keys
            .Select(id => ContentRegistry.Fish.TryGetValue(id, out FishDefinition f) ? f : null)
            .Where(f => f != null && !f.Legendary && string.IsNullOrWhiteSpace(f.CatchBait))
            .OrderBy(f => f.Id).ToList();
        // With no qualifying catches there is no bounty, and Section shows a prompt instead.
        if (landed.Count == 0) return null;

        // Seeded by the day and the player, so it's the same ask all day and
        // everyone on the server calls for their own fish.
        var rng = new System.Random(Day() * 7919 + (int)(player.GetPlayerID() & int.MaxValue));
        // The draws must stay in this order (fish, condition, then the weight fraction), or every
        // player's ask changes.
        FishDefinition fish = landed[rng.Next(landed.Count)];
        // "" fills two of the five slots, so no condition comes up 2 times in 5, and rain, night
        // and trophy 1 in 5 each.
        string cond = new[] { "", "", "rain", "night", "trophy" }[rng.Next(5)];
        // A night ask for a fish active only by day becomes no condition, which also cuts the
        // reward back to base.
        if (cond == "night" && string.Equals(fish.ActiveTime, "Day", System.StringComparison.OrdinalIgnoreCase)) cond = "";

        // Most asks are over his minimum; "Trophy" asks for his biggest.
        float want = cond == "trophy" ? FishingController.TrophyThreshold : 0.35f + 0.3f * (float)rng.NextDouble();
        // Example: a 2 to 10 kg fish with want 0.5 asks for at least 6 kg. A trophy ask uses the
        // trophy threshold and makes no NextDouble draw.
        float kg = fish.MinWeightKg + (fish.MaxWeightKg - fish.MinWeightKg) * want;

        // The reward grows with the fish's size and fight, and half again for
        // a condition, rounded to tens.
        int coins = Mathf.RoundToInt((60f + fish.MaxWeightKg * 4f + fish.FightStrength * 25f)
                                     * (cond == "" ? 1f : 1.5f) / 10f) * 10;
        return new Bounty { Fish = fish, MinKg = kg, Condition = cond, Coins = coins };
    }

    /// <summary>
    /// A fish qualifies only when its drop prefab matches, its stored weight parses and is at least
    /// MinKg, and any condition flag is "1" or its quality reaches FishSize.MaxClass.
    /// </summary>
    private static bool Meets(ItemDrop.ItemData item, Bounty b)
    {
        if (item.m_dropPrefab == null || ContentRegistry.DropFor(b.Fish)?.gameObject.name != item.m_dropPrefab.name) return false;
        if (item.m_customData == null || !item.m_customData.TryGetValue("vdw_weight_kg", out string w)
            || !float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float kg)
            || kg < b.MinKg) return false;
        return b.Condition switch
        {
            "rain" => item.m_customData.TryGetValue("vdw_caught_rain", out string r) && r == "1",
            "night" => item.m_customData.TryGetValue("vdw_caught_night", out string n) && n == "1",
            "trophy" => item.m_quality >= FishSize.MaxClass,
            _ => true,
        };
    }

    /// <summary>
    /// Returns 0 when the weight entry is missing or won't parse, so such fish sort lightest and
    /// never meet a bounty.
    /// </summary>
    private static float WeightOf(ItemDrop.ItemData item)
    {
        return item.m_customData != null && item.m_customData.TryGetValue("vdw_weight_kg", out string w)
            && float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float kg)
                ? kg : 0f;
    }

    /// The bait Hildir pays with, per fish: something it takes.
    private static string BaitFor(FishDefinition fish)
    {
        // The first preferred bait the registry knows, else "worm". TurnIn builds the reward
        // prefab from it as "VDW_Bait_" plus this id.
        return fish.PreferredBaits.FirstOrDefault(id => ContentRegistry.Baits.ContainsKey(id)) ?? "worm";
    }

    /// <summary>
    /// Looks only at the heaviest matching fish. Returns "" when none is carried, and otherwise the
    /// reason that fish fails, weight first and then the condition.
    /// </summary>
    private static string WhyNot(Player player, Bounty b)
    {
        string prefab = ContentRegistry.DropFor(b.Fish)?.gameObject.name ?? "";
        List<ItemDrop.ItemData> have = player.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
            .OrderByDescending(WeightOf).ToList();
        if (have.Count == 0) return "";
        float kg = WeightOf(have[0]);
        if (kg < b.MinKg) return "Your biggest " + b.Fish.Name + " is " + Units.Kg(kg) + " - too light.";
        return b.Condition switch
        {
            "rain" => "Your " + b.Fish.Name + " wasn't caught in the rain.",
            "night" => "Your " + b.Fish.Name + " wasn't caught at night.",
            "trophy" => "Your " + b.Fish.Name + " isn't Trophy-size.",
            _ => "Your " + b.Fish.Name + " doesn't count.",
        };
    }

    private static PanelSection Section(Player player, Trader trader)
    {
        // Other traders get no extra section.
        if (TraderSales.KeyOf(trader) != "Hildir") return null;

        Inventory inv = player.GetInventory();
        // A tackle box in the pack gets handed back to unlock her gear.
        foreach (Box b in Boxes)
        {
            ItemDrop.ItemData box = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == BoxPrefab(b));
            if (box == null) continue;
            // A box whose key is already set is skipped, so a second copy of a returned box gets
            // no hand-back offer.
            bool owned = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(b.Key);
            if (owned) continue;
            // Returns at once, so a box to return replaces the bounty on the panel until it is
            // handed back. Press passes the carried item to trader.UseItem.
            return new PanelSection
            {
                Title = Localization.instance.Localize(box.m_shared.m_name),
                Icon = box.GetIcon(),
                Body = owned ? "Another of my tackle boxes? I've had this one back already - keep it as a keepsake."
                             : "That's my tackle box, lost in " + b.Where + "! Give it back and I'll sell you the " + b.Dye + " gear and tackle that was in it.",
                Button = owned ? "" : "Give it back",
                CanPress = !owned,
                Press = () => trader.UseItem(player, box),
            };
        }

        // Same count read as in TurnIn, defaulting to 0.
        int done = player.m_customData.TryGetValue(CountKey, out string doneRaw) && int.TryParse(doneRaw, out int d) ? d : 0;
        // The first milestone above the count, or null after the last. Example: 7 done gives 10,
        // shown as "3 more for a Thunder Stone".
        int? next = Milestones.Where(m => m.Count > done).Select(m => (int?)m.Count).FirstOrDefault();
        string count = "Bounties done: <color=#ffcc55>" + done + "</color>"
                       + (next == null ? "  -  you've won all her prizes"
                          : "  -  " + (next - done) + " more for " + Milestones.First(m => m.Count == next).What);

        Bounty bounty = Today(player);
        // No bounty means no button, only the prompt and the count.
        if (bounty == null) return new PanelSection { Title = "Hildir's bounty", Body = "Catch me something first - I only ask for fish you know.\n" + count };
        ItemDrop drop = ContentRegistry.DropFor(bounty.Fish);

        string bait = BaitFor(bounty.Fish);
        string baitName = ContentRegistry.Baits.TryGetValue(bait, out BaitDefinition bd) ? bd.Name : bait;
        string cond = bounty.Condition switch { "rain" => "\nCaught in the rain", "night" => "\nCaught at night", "trophy" => "\nTrophy-size", _ => "" };
        var s = new PanelSection
        {
            Title = "Hildir's bounty - day " + Day(),
            Icon = drop != null ? drop.m_itemData.GetIcon() : null,
            Body = "<b>" + bounty.Fish.Name + "</b>, at least <color=#ffcc55>" + Units.Kg(bounty.MinKg) + "</color><color=#9fd4ff>" + cond + "</color>\n"
                   + "Reward: <color=#ffcc55>" + bounty.Coins + " coins</color> and " + 10 + " " + baitName + "\n" + count,
        };
        // One bounty a day: once today's is handed in, the next comes tomorrow.
        if (player.m_customData.TryGetValue(DoneKey, out string doneDay) && doneDay == Day().ToString(CultureInfo.InvariantCulture))
        {
            // Today's bounty was already handed in, so the panel shows only the count until Day()
            // moves on. Without EnvMan both sides compare against day 0.
            s.Body = "<b>Done for today.</b> Come back tomorrow for a new one.\n" + count;
            s.Icon = null;
            return s;
        }

        // Takes the lightest fish that qualifies, so heavier catches stay in the pack.
        ItemDrop.ItemData fish = inv.GetAllItems().Where(i => Meets(i, bounty)).OrderBy(WeightOf).FirstOrDefault();
        if (fish != null)
        {
            s.Status = "Your " + Units.Kg(WeightOf(fish)) + " " + bounty.Fish.Name + " will do.";
            s.StatusColor = TraderPanel.Good;
            s.Button = "Hand it in";
            s.CanPress = true;
            // The closure holds this bounty and fish, and TurnIn checks them again before paying.
            s.Press = () => TurnIn(player, trader, bounty, fish);
        }
        else
        {
            string why = WhyNot(player, bounty);
            // An empty reason means no matching fish is carried; that case shows in the plain
            // colour rather than the bad one.
            s.Status = why != "" ? why : "You aren't carrying a " + bounty.Fish.Name + ".";
            s.StatusColor = why != "" ? TraderPanel.Bad : TraderPanel.Plain;
        }
        return s;
    }

    private static void TurnIn(Player player, Trader trader, Bounty b, ItemDrop.ItemData fish)
    {
        // Checks again because the panel may be stale, and the fish may have changed or left the
        // pack. Only one item from the stack is removed.
        if (fish == null || !Meets(fish, b)) return;
        Inventory inv = player.GetInventory();
        inv.RemoveItem(fish, 1);

        void Give(string prefab, int n)
        {
            // A prefab missing from ObjectDB gives nothing, without any message.
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop == null) return;
            // When the pack can't hold the stack, it is dropped into the world just above the
            // player instead.
            if (!inv.CanAddItem(drop.m_itemData, n))
                UnityEngine.Object.Instantiate(drop.gameObject, player.transform.position + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>().SetStack(n);
            else inv.AddItem(prefab, n, 1, 0, 0L, "", false, false);
        }

        Give("Coins", b.Coins);
        Give("VDW_Bait_" + BaitFor(b.Fish), 10);

        // Increments the stored count; a missing or bad value restarts from 0, so the first
        // hand-in records 1.
        int done = (player.m_customData.TryGetValue(CountKey, out string raw) && int.TryParse(raw, out int d) ? d : 0) + 1;
        player.m_customData[CountKey] = done.ToString(CultureInfo.InvariantCulture);

        string say = "Bounty done: " + b.Coins + " coins and bait.";
        // Marks today as done, which Section checks before offering a button.
        player.m_customData[DoneKey] = Day().ToString(CultureInfo.InvariantCulture);
        // Matches on equality, and the count rises by one per hand-in, so each milestone prize is
        // given once, on reaching its count.
        foreach ((int Count, string Prefab, int Amount, string What) m in Milestones.Where(m => m.Count == done))
        {
            Rewards.Give(player, m.Prefab, m.Amount);
            say += "\nHildir gives you " + m.What + " for " + done + " bounties!";
        }

        player.Message(MessageHud.MessageType.Center, say);
        // Called after payment and messaging are finished.
        trader.OnSold();
    }
}
