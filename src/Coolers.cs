/*
 * Adds carryable coolers in three tiers, plus a placeable chest version of each, that hold only
 * caught fish and fish products. Register builds both prefabs for each tier and fills the lookups
 * that TierOf and TierOfPlaced read. A carried cooler's contents live in an Inventory that
 * Contents creates on first use and caches per item. That inventory is saved as base64 into the
 * item's custom data on every change, and SetDown and PickUp move its items to and from the placed
 * chest. Every five seconds UpdateLocal runs Chill on each carried cooler and Tick on each entry
 * in Placed, stamping fish with a freshness deadline that the tooltip and cleaning patches later
 * read. Harmony patches redirect use and Shift+E, filter what may enter a cooler, and add the
 * contents to the cooler's weight.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>Ice chests that keep fish fresh. Carried, each tier has its own
/// stack count and grid size; set down, the cooler is a proper container that
/// cools its contents too, and Shift+E picks it back up with everything in it.</summary>
internal static class Coolers
{
    /// <summary>
    /// Settings for one tier. Id is built into the item, placed and model names below, so two tiers
    /// sharing an Id would overwrite each other's lookup entries.
    /// </summary>
    internal sealed class Tier
    {
        public string Id = "", Name = "", Desc = "", Station = "", Biome = "", Fallback = "", ColdText = "";
        public Color Tint = Color.white;
        /// <summary>
        /// Pairs of prefab name and amount, which RegisterItem turns into Jotunn requirement
        /// configs.
        /// </summary>
        public (string Item, int Amount)[] Recipe = Array.Empty<(string, int)>();
        /// <summary>Grid size, carried and placed: a width by a height, same thing.</summary>
        public int W, H;
        /// <summary>
        /// Minimum level of Station needed to craft this tier.
        /// </summary>
        public int Level;
        /// <summary>
        /// Length of the window Chill writes past the current time. For example, 10 gives 600
        /// seconds.
        /// </summary>
        public float FreshMinutes;
        public string ItemPrefab => $"VDW_Cooler_{Id}";
        public string PlacedPrefab => $"VDW_CoolerPlaced_{Id}";
        public string ModelKey => $"cooler_{Id}";
    }

    /// <summary>
    /// Each entry is registered on its own, so the order here affects nothing but the registration
    /// order.
    /// </summary>
    internal static readonly Tier[] Tiers =
    {
        new() { Id = "c1", Name = "Wooden Cooler", Biome = "Black Forest", W = 4, H = 3,
            Station = "piece_workbench", Level = 2, FreshMinutes = 10f, Fallback = "tacklebox_t1",
            Tint = new Color(0.78f, 0.86f, 0.95f),
            Desc = "A sealed wooden box packed with damp moss. Your catch keeps cool in it.",
            Recipe = new[] { ("FineWood", 8), ("Resin", 6), ("LeatherScraps", 4) } },
        new() { Id = "c2", Name = "Iron-Banded Cooler", Biome = "Swamp", W = 5, H = 3,
            Station = "forge", Level = 2, FreshMinutes = 20f, Fallback = "tacklebox_t2",
            Tint = new Color(0.72f, 0.82f, 0.92f),
            Desc = "Tarred planks banded with iron, tight against the warm and the wet.",
            Recipe = new[] { ("FineWood", 10), ("Iron", 4), ("Guck", 4), ("VDW_Mat_oil", 4) } },
        new() { Id = "c3", Name = "Frost Cooler", Biome = "Mountain", W = 6, H = 4,
            Station = "forge", Level = 4, FreshMinutes = 45f, Fallback = "tacklebox_t3",
            Tint = new Color(0.70f, 0.88f, 1.00f),
            Desc = "Lined with freeze glands and packed with mountain ice. Fish come out of it as cold as they went in.",
            Recipe = new[] { ("FineWood", 10), ("Silver", 4), ("FreezeGland", 4), ("Crystal", 2) } },
    };

    /// <summary>
    /// Looks the tier up by the shared name token that RegisterItem assigned. Returns null for a
    /// null item, null shared data, or any item that isn't a cooler.
    /// </summary>
    public static Tier TierOf(ItemDrop.ItemData item) =>
        item?.m_shared?.m_name != null && ByItemName.TryGetValue(item.m_shared.m_name, out var t) ? t : null;
    /// <summary>
    /// Keys by the GameObject's prefab name, which has to match a PlacedPrefab stored by
    /// RegisterPlaced.
    /// </summary>
    internal static Tier TierOfPlaced(Component c) =>
        ByPlaced.TryGetValue(Utils.GetPrefabName(c.gameObject), out var t) ? t : null;
    /// <summary>
    /// Filled only when RegisterItem runs through to its end.
    /// </summary>
    private static readonly Dictionary<string, Tier> ByItemName = new();
    /// <summary>
    /// Filled only when RegisterPlaced found a model; a tier without one has no entry here.
    /// </summary>
    private static readonly Dictionary<string, Tier> ByPlaced = new();

    /// <summary>
    /// DataKey holds a cooler's saved contents as base64 on the cooler item. FreshKey holds, on
    /// each fish, the server time in whole seconds until which it counts as fresh.
    /// </summary>
    private const string DataKey = "vdw_cooler", FreshKey = "vdw_fresh_until";

    // Fish kept fresh cost this much extra at the trader, and the Cleaning Table
    // gives one more of what you caught.
    public const float SellBonus = 0.25f;
    /// <summary>
    /// Extra output per fresh cleaning, added by the FreshCleaning postfix.
    /// </summary>
    public const int CleanBonus = 1;

    /// <summary>
    /// Uniform scale applied to the model when the cooler is set down.
    /// </summary>
    private const float PlacedScale = 1.6f;

    /// <summary>
    /// Holds one contents Inventory per cooler item object. The table holds its keys weakly, so an
    /// entry doesn't keep a dropped item alive.
    /// </summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Inventory>
        Cache = new();

    /// <summary>Every cooler's contents inventory, for the filter patches.</summary>
    internal static readonly HashSet<Inventory> CoolerInventories = new();

    /// <summary>Coolers set down in the world, so the local client can keep
    /// them ticking.</summary>
    internal static readonly List<CoolerChill> Placed = new();

    /// <summary>
    /// Inventory's Changed method, found by reflection. Chill calls it so that m_onChanged fires
    /// and the contents get saved; if the lookup returns null, the ?. call is skipped.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ChangedMethod =
        AccessTools.Method(typeof(Inventory), "Changed");

    /// <summary>
    /// Layers the SetDown raycast may treat as ground.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    /// <summary>
    /// Each tier gets its own try, so one failure is logged and the other tiers still register. If
    /// RegisterItem throws, RegisterPlaced is skipped for that tier.
    /// </summary>
    public static void Register()
    {
        foreach (var t in Tiers)
        {
            try
            {
                RegisterItem(t);
                RegisterPlaced(t);
            }
            catch (Exception e) { Plugin.Log.LogError($"Cooler '{t.Id}' failed: {e}"); }
        }
    }

    /// <summary>
    /// Returns ModelKey when the bundle holds that prefab, otherwise Fallback. The out flag is true
    /// exactly when Fallback was chosen, and callers use it to decide whether to tint.
    /// </summary>
    private static string ModelFor(Tier t, out bool standIn)
    {
        standIn = CustomModels.GetBundlePrefab(t.ModelKey) == null;
        return standIn ? t.Fallback : t.ModelKey;
    }

    /// <summary>
    /// Clones the BeltStrength item as the base, then overwrites the belt-specific shared data so
    /// the result is a plain misc item.
    /// </summary>
    private static void RegisterItem(Tier t)
    {
        var ci = new Jotunn.Entities.CustomItem(t.ItemPrefab, "BeltStrength", new()
        {
            CraftingStation = t.Station,
            MinStationLevel = t.Level,
            Requirements = t.Recipe.Select(r =>
                new Jotunn.Configs.RequirementConfig(r.Item, r.Amount, 0, true)).ToArray()
        });
        var shared = ci.ItemDrop.m_itemData.m_shared;
        shared.m_name = Loc.Token("vdw_cooler_item_" + t.Id, t.Name);
        // For c1 this reads 4 × 3 = 12 stacks and 10 minutes, and P0 writes SellBonus as the whole
        // percentage 25.
        shared.m_description = Loc.Token("vdw_cooler_item_" + t.Id + "_desc",
            t.Desc + $" Holds {t.W * t.H} stacks of fish, raw fish, fillets, roe and dried fish. " +
            $"Right-click it to set it down; E opens it and Shift+E picks it up again, catch and all. " +
            $"Fish kept in it stay fresh while they're in it and for " +
            $"{t.FreshMinutes:0} minutes after: a fresh fish sells for {SellBonus:P0} more and gives " +
            $"one more material at the Cleaning Table.");
        shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        // Clears the equip and set effects inherited from the belt.
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_movementModifier = 0f;
        shared.m_weight = 4f;
        // Keeping each cooler in a stack of one keeps it its own ItemData, which matters because
        // its contents are tied to that object and its custom data.
        shared.m_maxStackSize = 1;
        shared.m_teleportable = true;
        shared.m_value = 0;
        shared.m_useDurability = false;

        // Removes the base prefab's attach_skin child before the cooler model is applied.
        var attach = ci.ItemPrefab.transform.Find("attach_skin");
        if (attach != null) UnityEngine.Object.DestroyImmediate(attach.gameObject);
        var model = ModelFor(t, out bool standIn);
        // Tinting and the collider fit happen only if the model was actually applied.
        if (CustomModels.ApplyToPrefab(ci.ItemPrefab, model))
        {
            if (standIn) Tint(ci.ItemPrefab, t.Tint);
            GroundPose.FitCollider(ci.ItemPrefab);
        }

        Jotunn.Managers.ItemManager.Instance.AddItem(ci);
        // TierOf looks items up by this token, so the key has to match the m_name the item carries
        // at runtime.
        ByItemName[shared.m_name] = t;
    }

    /// <summary>The cooler set down: an ordinary chest as far as the game is
    /// concerned, in the cooler's grid, holding whatever was in the box you
    /// carried, plus the cooling itself.</summary>
    private static void RegisterPlaced(Tier t)
    {
        var model = ModelFor(t, out bool standIn);
        var pref = CustomModels.GetBundlePrefab(model);
        // Without a model no placed prefab is added, so SetDown later finds none and tells the
        // player.
        if (pref == null)
        {
            Plugin.Log.LogWarning($"Cooler '{t.Id}': no {model} model; it can't be set down.");
            return;
        }
        // The clone of the wood chest keeps its Container and Piece, which the code below adjusts.
        var placed = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(t.PlacedPrefab, "piece_chest_wood");

        // The chest's own chest body goes; the model and the hitbox are ours.
        foreach (var r in placed.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // Destroyed immediately, not at frame end, so the chest's colliders are gone before the
        // cooler's own box collider is added.
        foreach (var c in placed.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        var wnt = placed.GetComponent<WearNTear>();
        if (wnt != null) UnityEngine.Object.DestroyImmediate(wnt);
        // The model is parented to the placed object and keeps its own local transform (false =
        // not world-positioned).
        var skin = UnityEngine.Object.Instantiate(pref, placed.transform, false);
        skin.name = "vdw_model";
        // The box is shaped for the hand; a cooler on the ground is sat on, so
        // it has to read from across the yard.
        skin.transform.localScale = Vector3.one * PlacedScale;
        // The model's own colliders are removed; the single BoxCollider built below is the hitbox.
        foreach (var c in skin.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        if (standIn) Tint(skin, t.Tint);

        var bounds = TackleBoxes.Bounds(skin);
        var box = placed.AddComponent<BoxCollider>();
        // The bounds centre is a world point, so it is converted into the placed object's local
        // space.
        box.center = placed.transform.InverseTransformPoint(bounds.center);
        box.size = bounds.size;

        // The grid matches the carried grid, so every m_gridPos copied by SetDown and PickUp fits.
        var container = placed.GetComponent<Container>();
        container.m_name = Loc.Token("vdw_cooler_item_" + t.Id, t.Name);
        container.m_width = t.W;
        container.m_height = t.H;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = true;
        // An emptied placed cooler stays in the world.
        container.m_autoDestroyEmpty = false;
        container.m_open = null;
        container.m_closed = null;
        // An empty drop table means a newly placed cooler starts with only what SetDown moves into
        // it.
        container.m_defaultItems = new DropTable();
        var piece = placed.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_name = container.m_name;
            // The build tool can't remove it, so PickUp is the way it comes back as an item along
            // with its contents.
            piece.m_canBeRemoved = false;
        }
        placed.AddComponent<CoolerChill>();
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(placed);
        ByPlaced[t.PlacedPrefab] = t;
    }


    /// <summary>
    /// Copies each material before changing it, so the source shared materials stay untinted.
    /// _Color is multiplied component-wise; white times the c1 tint gives (0.78, 0.86, 0.95).
    /// </summary>
    private static void Tint(GameObject g, Color c)
    {
        foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = r.sharedMaterials.Select(m =>
            {
                // Empty material slots are passed through unchanged.
                if (m == null) return m;
                var n = new Material(m) { name = m.name + "_cooler" };
                if (n.HasProperty("_Color")) n.SetColor("_Color", n.GetColor("_Color") * c);
                return n;
            }).ToArray();
    }

    /// <summary>
    /// Needs a drop prefab. Accepts anything RareFish counts as a fish, FishRaw, and the three
    /// VDW_Prep products.
    /// </summary>
    public static bool IsCatch(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && (
            RareFish.IsFishItem(item) ||
            item.m_dropPrefab.name == "FishRaw" ||
            item.m_dropPrefab.name is "VDW_Prep_fillet" or "VDW_Prep_roe" or "VDW_Prep_dried");

    /// <summary>
    /// Returns the same Inventory for the same item object every time. A new one is loaded from the
    /// saved base64, if there is any.
    /// </summary>
    public static Inventory Contents(ItemDrop.ItemData item)
    {
        var t = TierOf(item);
        if (item == null || t == null) return null;
        if (Cache.TryGetValue(item, out var inv)) return inv;
        inv = new Inventory(Loc.Text(item.m_shared.m_name), null, t.W, t.H);
        if (item.m_customData.TryGetValue(DataKey, out var saved) && !string.IsNullOrEmpty(saved))
        {
            // If the saved data can't be read, the failure is logged and the inventory is kept
            // with whatever Load left in it.
            try { inv.Load(new ZPackage(saved)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Cooler: couldn't read its contents ({e.Message})."); }
        }
        // The item is captured for the handler below, so each change is saved onto the cooler it
        // belongs to.
        var owner = item;
        // Every change rewrites the whole contents as one snapshot into the item's custom data,
        // and that data persists with the item.
        inv.m_onChanged += () =>
        {
            var package = new ZPackage();
            inv.Save(package);
            owner.m_customData[DataKey] = package.GetBase64();
        };
        // Add would throw on an existing key; the TryGetValue above rules that out.
        Cache.Add(item, inv);
        CoolerInventories.Add(inv);
        return inv;
    }

    /// <summary>
    /// Server time in seconds. Without ZNet it is 0, so any positive stamp then counts as in the
    /// future.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    /// <summary>
    /// True only for fish items whose stamp parses and lies after Now. A missing or malformed stamp
    /// means not fresh.
    /// </summary>
    public static bool IsFresh(ItemDrop.ItemData item) =>
        item?.m_customData != null && RareFish.IsFishItem(item) &&
        item.m_customData.TryGetValue(FreshKey, out var t) &&
        double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > Now;

    /// <summary>
    /// For a stamp of 1000 with Now at 700, this gives 300 / 60 = 5 minutes. Past stamps clamp to
    /// 0. It reads m_customData without a null check and is called here only after IsFresh.
    /// </summary>
    public static float FreshMinutesLeft(ItemDrop.ItemData item) =>
        item.m_customData.TryGetValue(FreshKey, out var t) &&
        double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? (float)Math.Max(0, (n - Now) / 60d) : 0f;

    /// <summary>Refreshes the fish in a cooler's contents, so a catch put in
    /// keeps counting down instead of freezing at whatever window it brought
    /// in with it. Chill only ever extends an existing window, so a fish that
    /// came in still fresh isn't cut short by stacking back onto an old one.</summary>
    internal static bool Chill(Inventory inv, Tier t)
    {
        var wanted = Now + t.FreshMinutes * 60d;
        var any = false;
        foreach (var item in inv.GetAllItems())
        {
            if (!RareFish.IsFishItem(item)) continue;
            var freshUntil = item.m_customData.TryGetValue(FreshKey, out var s) &&
                      double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
            // Skips any fish whose stamp is already within a minute of the target or beyond it.
            // With c1 at Now 1000, wanted is 1600: a stamp of 1580 is left alone, while 1530 is
            // raised to 1600. So a fish is rewritten about once a minute, not on every 5-second
            // tick.
            if (freshUntil > wanted - 60) continue;
            // Whole seconds in invariant culture, matching what IsFresh parses.
            item.m_customData[FreshKey] = wanted.ToString("0", CultureInfo.InvariantCulture);
            any = true;
        }
        // The saved copy only updates when the inventory says it changed.
        if (any) ChangedMethod?.Invoke(inv, new object[] { false, false });
        return any;
    }

    /// <summary>Keeps every cooler you carry and every placed cooler
    /// chilling what's in it.</summary>
    public static void UpdateLocal()
    {
        // Runs at most once every TickSeconds. _nextTick starts at 0, so the first frame with ZNet
        // present runs a tick.
        if (Time.time < _nextTick || ZNet.instance == null) return;
        _nextTick = Time.time + TickSeconds;
        // Only the local player's own inventory is chilled here.
        var p = Player.m_localPlayer;
        if (p != null)
            foreach (var item in p.GetInventory().GetAllItems())
            {
                var t = TierOf(item);
                if (t == null) continue;
                var inv = Contents(item);
                if (inv != null) Chill(inv, t);
            }
        // Iterates over a copy, so a Tick that changes Placed doesn't break the loop.
        foreach (var c in Placed.ToList()) c.Tick();
    }
    private static float _nextTick;
    private const float TickSeconds = 5f;

    /// <summary>Places the cooler you were carrying in front of you: a chest
    /// with its catch still in it, that can be opened and picked back up
    /// with Shift+E.</summary>
    private static void SetDown(Player p, ItemDrop.ItemData box, Tier t)
    {
        // Refuses while swimming, seated or attached, or standing on a ship.
        if (p.IsSwimming() || p.IsAttached() || p.GetStandingOnShip() != null)
        {
            p.Message(MessageHud.MessageType.Center, "Find solid ground to set it down.");
            return;
        }
        // Null when RegisterPlaced skipped this tier.
        var prefab = ZNetScene.instance?.GetPrefab(t.PlacedPrefab);
        if (prefab == null)
        {
            p.Message(MessageHud.MessageType.Center, "This cooler can't be set down (its model is missing).");
            return;
        }
        // Aims one metre in front of the player. The ray starts 1.5 m above that spot and reaches
        // 4 m down, so it finds ground from 1.5 m above to 2.5 m below.
        var spot = p.transform.position + p.transform.forward * 1f;
        if (Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, GroundMask))
            spot = hit.point;
        else
        {
            p.Message(MessageHud.MessageType.Center, "There's no room to set it down there.");
            return;
        }
        // Turned to face back toward the player.
        var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(-p.transform.forward, Vector3.up));
        var chest = go.GetComponent<Container>().GetInventory();
        var contents = Contents(box);
        // Walks a snapshot, because items are removed from contents during the loop. Each item
        // keeps its grid position, since both grids share one size.
        foreach (var it in contents.GetAllItems().ToList())
        {
            contents.RemoveItem(it);
            chest.AddItem(it, it.m_gridPos);
        }
        // The carried cooler is removed only after its items have moved into the chest.
        p.GetInventory().RemoveItem(box);
        p.Message(MessageHud.MessageType.Center, $"You set the {Loc.Text(box.m_shared.m_name)} down.");
    }

    /// <summary>Picks a set-down cooler back up: Shift+E on it. Whatever was in
    /// it, including anything added while it was down, travels with it.</summary>
    private static bool PickUp(Container c, Player p, Tier t)
    {
        // Returns true on every path, including refusals, and that value becomes the Interact
        // result.
        var view = c.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return true;
        // Another client marks the chest in use in its ZDO while it is open.
        if (!view.IsOwner() && view.GetZDO().GetInt("inUse".GetStableHashCode(), 0) == 1)
        {
            p.Message(MessageHud.MessageType.Center, "Someone's using it.");
            return true;
        }
        // The cooler needs an empty slot of its own, since it never stacks.
        if (!p.GetInventory().HaveEmptySlot())
        {
            p.Message(MessageHud.MessageType.Center, "No room in your inventory.");
            return true;
        }
        // A fresh item object, so Contents builds a new empty inventory for it to receive the
        // chest's items.
        var item = p.GetInventory().AddItem(t.ItemPrefab, 1, 1, 0, 0L, "", false);
        if (item == null) return true;
        var box = Contents(item);
        var chest = c.GetInventory();
        foreach (var it in chest.GetAllItems().ToList())
        {
            chest.RemoveItem(it);
            box.AddItem(it, it.m_gridPos);
        }
        // Takes ownership of the networked object so this client may destroy it.
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(c.gameObject);
        p.Message(MessageHud.MessageType.Center, $"You pick up the {Loc.Text(item.m_shared.m_name)}.");
        return true;
    }

    /// <summary>A cooler only accepts things you'd catch.</summary>
    private static bool Refuse(Inventory into, ItemDrop.ItemData item)
    {
        // Inventories that aren't coolers are never filtered.
        if (!CoolerInventories.Contains(into)) return false;
        if (IsCatch(item)) return false;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only your catch goes in a cooler.");
        return true;
    }

    // ----------------------------------------------------------------- patches -

    // Carried, a cooler used from the carrier's own inventory is set down in
    // front of them.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static class UsePatch
    {
        /// <summary>
        /// Returning false skips the game's own UseItem, so using a cooler sets it down instead.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (__instance is not Player p || p != Player.m_localPlayer) return true;
            if (TierOf(item) is not { } t) return true;
            // A null inventory is treated as the player's own; any other inventory falls through
            // to the game.
            if (inventory != null && inventory != p.GetInventory()) return true;
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            SetDown(p, item, t);
            return false;
        }
    }

    /// <summary>You pick a placed cooler up the way you would a chest: hold
    /// Shift and press E on it. Plain E still opens it.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class PickUpPatch
    {
        /// <summary>
        /// Only a plain press with alt is taken over; a held interaction, or E without alt, runs
        /// the normal chest code.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (hold || !alt) return true;
            if (character is not Player p || TierOfPlaced(__instance) is not { } t) return true;
            __result = PickUp(__instance, p, t);
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class HoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (TierOfPlaced(__instance) == null) return;
            // Appends the pick-up key hint and the freshness note, shown only on placed coolers.
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Pick up\n<color=#9fd3ff>Keeps fish fresh</color>");
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    private static class FilterMove
    {
        // Reports failure for refused items and skips the move, so the item stays where it was.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Refuse(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    private static class FilterMoveAny
    {
        // For this overload, returning false alone cancels the move.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item) => !Refuse(__instance, item);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    private static class FilterAdd
    {
        // A refused add reports false and leaves the cooler inventory unchanged.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Refuse(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>A cooler's weight is what's in it, so carrying a full one slows
    /// you like anything else you're hauling.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    private static class WeightPatch
    {
        /// <summary>
        /// Adds the contents' total weight to the cooler's own base weight of 4.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (TierOf(__instance) != null && Contents(__instance) is { } inv)
                __result += inv.GetTotalWeight();
        }
    }

    /// <summary>Says so on the item, and how long it's worth.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class FreshTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Only fresh fish get the line, together with the remaining minutes rounded to a whole
            // number.
            if (!IsFresh(item)) return;
            __result += $"\n<color=#9fd3ff>Fresh</color> ({FreshMinutesLeft(item):0} min): " +
                $"sells for {SellBonus:P0} more, +{CleanBonus} when cleaned";
        }
    }

    /// <summary>A fresh catch cleans into one more fillet/roe/dried than the
    /// recipe says. Counted around DoCrafting rather than editing the recipe,
    /// so the plain 1 a fish was worth is still there.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class FreshCleaning
    {
        /// <summary>
        /// Private field read by reflection to find the recipe being crafted. If it isn't found,
        /// both hooks do nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RecipeField =
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        /// <summary>
        /// Applies only to recipes whose name starts with Recipe_VDW_Clean_ and whose first
        /// required item is fresh. It records the product's prefab name and the product count
        /// before crafting.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out (string, int)? __state)
        {
            __state = null;
            if (RecipeField?.GetValue(__instance) is not Recipe recipe) return;
            if (recipe.m_item == null || !recipe.name.StartsWith("Recipe_VDW_Clean_")) return;
            if (!IsFresh(player.GetFirstRequiredItem(player.GetInventory(), recipe, 1, out _, out _))) return;
            var target = recipe.m_item.m_itemData.m_shared.m_name;
            __state = (recipe.m_item.name, player.GetInventory().CountItems(target));
        }

        private static void Postfix(InventoryGui __instance, Player player, (string, int)? __state)
        {
            if (__state == null) return;
            if (RecipeField?.GetValue(__instance) is not Recipe recipe) return;
            var target = recipe.m_item.m_itemData.m_shared.m_name;
            // The bonus is given only if crafting raised the count. For example, 3 before and 4
            // after becomes 5.
            if (player.GetInventory().CountItems(target) <= __state.Value.Item2) return;
            // A null result from AddItem, such as with a full inventory, gives no bonus and no
            // message.
            if (player.GetInventory().AddItem(__state.Value.Item1, CleanBonus) != null)
                player.Message(MessageHud.MessageType.TopLeft,
                    $"Fresh catch: +{CleanBonus} {Loc.Text(recipe.m_item.m_itemData.m_shared.m_name)}");
        }
    }
}
