// Stand-in for Valheim's GUI and input (InventoryGui, InventoryGrid, StoreGui, Hud, MessageHud, Menu, TextInput, GameCamera, ZInput): state, printed to stdout.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIGroupHandler : MonoBehaviour { public bool m_active = true; public GameObject m_enableWhenActiveAndGamepad; }

public static class GuiBuild
{
    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    public static TMP_Text Label(string name, Transform parent) => Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
    public static Button Button(string name, Transform parent, string label, Action onClick)
    {
        var b = Rect(name, parent).gameObject.AddComponent<Button>();
        Label("Text", b.transform).text = label;
        b.onClick.AddListener(() => onClick());
        return b;
    }
    public static InventoryGrid Grid(string name, Transform parent)
    {
        var g = Rect(name, parent).gameObject.AddComponent<InventoryGrid>();
        g.m_gridRoot = Rect("Root", g.transform);
        g.m_uiGroup = g.gameObject.AddComponent<UIGroupHandler>();
        return g;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container, m_crafting;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_armor, m_weight, m_containerName, m_containerWeight;
    public TMP_Text m_recipeList;
    public RectTransform m_root;
    public EffectList m_craftItemEffects = new EffectList();
    [NonSerialized] public Recipe m_craftRecipe;
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem, m_dragItem;
    [NonSerialized] public Inventory m_dragInventory;
    [NonSerialized] public int m_dragAmount = 1, m_craftVariant;
    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public bool m_visible;
    [NonSerialized] public List<Recipe> m_availableRecipes = new List<Recipe>();

    /// <summary>
    /// The panel tree and its buttons are built in code here, while in the game these fields are
    /// filled from the serialized UI prefab.
    /// </summary>
    public void Awake()
    {
        instance = this;
        var root = m_root = GuiBuild.Rect("root", transform);
        m_player = GuiBuild.Rect("Player", root);
        m_playerGrid = GuiBuild.Grid("PlayerGrid", m_player);
        m_armor = GuiBuild.Label("Armor", m_player);
        m_weight = GuiBuild.Label("Weight", m_player);
        m_container = GuiBuild.Rect("Container", root);
        m_containerGrid = GuiBuild.Grid("ContainerGrid", m_container);
        m_containerName = GuiBuild.Label("container_name", m_container);
        m_containerWeight = GuiBuild.Label("Weight", GuiBuild.Rect("Wbkg", m_container));
        m_crafting = GuiBuild.Rect("Crafting", root);
        m_recipeList = GuiBuild.Label("RecipeList", m_crafting);
        GuiBuild.Button("RepairButton", m_crafting, "Repair", () => RepairOneItem());
        GuiBuild.Button("TakeAll", m_container, "Take all", TakeAll);
        GuiBuild.Button("StackAll", m_container, "Place stacks", StackAll);
        foreach (var g in new[] { m_playerGrid, m_containerGrid })
        {
            g.m_onSelected = OnSelectedItem; g.m_onRightClick = OnRightClickItem; g.m_onReleased = OnReleasedItem; g.m_onEnter = OnEnterElement;
            g.CanDropDragOntoItem = CanDropDragOntoItem;
        }
        m_container.gameObject.SetActive(false);
        root.gameObject.SetActive(false);
    }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        m_visible = true;
        m_root.gameObject.SetActive(true);
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_container.gameObject.SetActive(container != null);
        UpdateInventory(p);
        UpdateContainer(p);
        UpdateRecipeList(p);
        System.Console.WriteLine(Describe());
    }
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_root.gameObject.SetActive(false);
        if (m_currentContainer != null) { m_currentContainer.SetInUse(false); m_currentContainer = null; }
        m_container.gameObject.SetActive(false);
        m_dragItem = null; m_craftRecipe = null; m_craftUpgradeItem = null;
    }
    public void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        if (ZInput.GetButtonDown("Inventory") || (m_visible && ZInput.GetButtonDown("JoyButtonB"))) { if (m_visible) Hide(); else Show(null); }
        if (!m_visible) return;
        if ((object)m_currentContainer != null && (m_currentContainer == null || Vector3.Distance(m_currentContainer.transform.position, p.transform.position) > 4f)) Hide();
        if (!m_visible) return;
        UpdateInventory(p);
        UpdateContainer(p);
        UpdateRepair();
    }
    [NonSerialized] public bool m_canRepair;
    public void UpdateRepair()
    {
        var station = Player.m_localPlayer?.GetCurrentCraftingStation();
        m_canRepair = station != null && station.m_canRepair && HaveRepairableItems();
    }
    public bool CanRepair(ItemDrop.ItemData item)
    {
        var station = Player.m_localPlayer?.GetCurrentCraftingStation();
        if (station == null || !item.m_shared.m_canBeReparied) return false;
        var r = ObjectDB.instance?.GetRecipe(item);
        return r != null && (r.m_craftingStation == null || r.m_craftingStation.m_name == station.m_name || (r.m_repairStation != null && r.m_repairStation.m_name == station.m_name)) && station.GetLevel() >= r.m_minStationLevel;
    }
    public bool HaveRepairableItems()
    {
        var p = Player.m_localPlayer;
        if (p == null) return false;
        var worn = new List<ItemDrop.ItemData>();
        p.GetInventory().GetWornItems(worn);
        return worn.Any(CanRepair);
    }
    public bool RepairOneItem()
    {
        var p = Player.m_localPlayer;
        if (p == null) return false;
        var worn = new List<ItemDrop.ItemData>();
        p.GetInventory().GetWornItems(worn);
        var item = worn.FirstOrDefault(CanRepair);
        if (item == null) { p.Message(MessageHud.MessageType.Center, "$msg_norepairable"); return false; }
        item.m_durability = item.GetMaxDurability();
        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired " + item.m_shared.m_name));
        return true;
    }
    public void UpdateInventory(Player player)
    {
        var inv = player.GetInventory();
        m_playerGrid.UpdateInventory(inv, player, m_dragItem);
        // Carry capacity is printed against a fixed 300 here, whereas the game shows the player's
        // own maximum carry weight, which gear such as a belt can raise.
        m_weight.text = Mathf.CeilToInt(inv.GetTotalWeight()) + "/300";
        m_armor.text = player.EquippedItems().Sum(i => i.GetArmor()).ToString("0");
    }
    public void TakeAll()
    {
        var p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        var from = m_currentContainer.GetInventory();
        foreach (var it in from.GetAllItems().ToList()) p.GetInventory().MoveItemToThis(from, it);
    }
    public void StackAll()
    {
        var p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        var to = m_currentContainer.GetInventory();
        foreach (var it in p.GetInventory().GetAllItems().ToList())
            if (!it.m_equipped && to.GetAllItems().Any(x => x.IsSameType(it))) to.MoveItemToThis(p.GetInventory(), it);
    }
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        var inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inv.GetName());
        m_containerWeight.text = Mathf.CeilToInt(inv.GetTotalWeight()).ToString();
    }
    public void UpdateRecipeList(Player player)
    {
        m_availableRecipes.Clear();
        player.GetAvailableRecipes(ref m_availableRecipes);
        m_recipeList.text = m_availableRecipes.Count == 0 ? "" : "Crafting: " + string.Join(", ", m_availableRecipes.Select(r => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)));
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory != grid.GetInventory() || m_dragItem != item)
            {
                if (m_dragItem.m_equipped && m_dragInventory != grid.GetInventory()) p.UnequipItem(m_dragItem);
                grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            }
            m_dragItem = null; m_dragInventory = null;
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var from = grid.GetInventory();
            var to = from == p.GetInventory() ? m_currentContainer?.GetInventory() : p.GetInventory();
            if (to != null) { if (item.m_equipped) p.UnequipItem(item); to.MoveItemToThis(from, item); }
            return;
        }
        m_dragItem = item; m_dragInventory = grid.GetInventory(); m_dragAmount = mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack;
    }
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var p = Player.m_localPlayer;
        if (item == null || p == null) return;
        p.UseItem(grid.GetInventory(), item, true);
    }
    public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
    public void OnEnterElement(InventoryGrid grid, Vector2i pos) { }
    public bool CanDropDragOntoItem(ItemDrop.ItemData item) => m_dragItem != null && item != null && m_dragItem != item;

    public Recipe SelectRecipe(Player player, string name, bool upgrade = false)
    {
        UpdateRecipeList(player);
        bool Match(Recipe r) => r.m_item != null && (string.Equals(r.m_item.name, name, StringComparison.OrdinalIgnoreCase) || r.m_item.m_itemData.m_shared.m_name == name || r.name == name);
        var recipe = m_availableRecipes.FirstOrDefault(Match);
        m_craftRecipe = recipe; m_craftUpgradeItem = null;
        if (recipe == null)
        {
            bool exists = ObjectDB.instance != null && ObjectDB.instance.m_recipes.Any(r => r != null && Match(r));
            System.Console.WriteLine(exists ? "You can't craft " + name + " here (no " + (ObjectDB.instance.m_recipes.First(r => r != null && Match(r)).m_craftingStation?.m_name ?? "station") + " in reach, or not discovered)." : "No recipe for " + name + ".");
            return null;
        }
        if (upgrade)
        {
            var list = new List<ItemDrop.ItemData>();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, list);
            m_craftUpgradeItem = list.Where(i => i.m_quality < i.m_shared.m_maxQuality).OrderBy(i => i.m_quality).FirstOrDefault();
            if (m_craftUpgradeItem == null) { System.Console.WriteLine("Nothing to upgrade: " + name); m_craftRecipe = null; return null; }
        }
        return recipe;
    }
    public bool Craft(Player player, Recipe recipe, bool upgrade = false) => recipe != null && recipe.m_item != null && Craft(player, recipe.m_item.name, upgrade);
    public bool Craft(Player player, string name, bool upgrade = false)
    {
        if (SelectRecipe(player, name, upgrade) == null) return false;
        string sig = Signature(player.GetInventory());
        DoCrafting(player);
        bool done = sig != Signature(player.GetInventory());
        if (!done) System.Console.WriteLine("Crafting " + name + " failed.");
        return done;
    }
    static string Signature(Inventory inv) => string.Join(";", inv.GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack + "q" + i.m_quality));

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        int qualityLevel = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        var shared = m_craftRecipe.m_item.m_itemData.m_shared;
        if (qualityLevel > shared.m_maxQuality) return;
        if (!player.HaveRequirements(m_craftRecipe, false, qualityLevel))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            System.Console.WriteLine("[Requirements] " + string.Join(", ", m_craftRecipe.m_resources.Where(r => r.m_resItem != null).Select(r => Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name) + " x" + r.GetAmount(qualityLevel))));
            return;
        }
        if (m_craftUpgradeItem != null && !player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
        if (m_craftUpgradeItem == null && m_craftRecipe.m_noCraftOnlyUpgrade) return;
        if (m_craftUpgradeItem == null && !player.GetInventory().CanAddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount)) { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }
        // A recipe asking any one of its ingredients takes the first one carried (and gives its extra amount).
        int oneAmount = 0, extra = 0;
        var one = m_craftRecipe.m_requireOnlyOneIngredient ? player.GetFirstRequiredItem(player.GetInventory(), m_craftRecipe, qualityLevel, out oneAmount, out extra) : null;
        if (m_craftUpgradeItem != null)
        {
            var up = m_craftUpgradeItem;
            bool wasEquipped = up.m_equipped;
            if (wasEquipped) player.UnequipItem(up);
            var clone = up.Clone();
            clone.m_quality = qualityLevel; clone.m_worldLevel = 0; clone.m_equipped = false;
            clone.m_durability = clone.GetMaxDurability();
            player.GetInventory().RemoveItem(up);
            player.GetInventory().AddItem(clone);
            if (wasEquipped) player.EquipItem(clone, false);
            m_craftUpgradeItem = null;
        }
        else
        {
            int amount = m_craftRecipe.m_amount + (one != null ? extra : 0);
            if (qualityLevel > 1) amount = Mathf.RoundToInt(amount * m_craftRecipe.m_qualityResultAmountMultiplier);
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, amount, qualityLevel, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
        }
        if (one != null) player.GetInventory().RemoveItem(one.m_shared.m_name, oneAmount);
        else player.ConsumeResources(m_craftRecipe.m_resources, qualityLevel);
        var station = player.GetCurrentCraftingStation();
        if (station != null) { station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity); player.RaiseSkill(station.m_craftingSkill, 1f); }
        player.Message(MessageHud.MessageType.Center, "$msg_crafted " + Localization.instance.Localize(shared.m_name) + (qualityLevel > 1 ? " (quality " + qualityLevel + ")" : ""));
    }

    public string Describe()
    {
        var sb = new System.Text.StringBuilder();
        var p = Player.m_localPlayer;
        if (!m_visible || p == null) return "";
        sb.Append("[Inventory] " + Grid(p.GetInventory()) + " weight " + m_weight.text + "\n");
        if (m_currentContainer != null) sb.Append("[" + m_containerName.text + "] " + Grid(m_currentContainer.GetInventory()) + "\n");
        if (m_availableRecipes.Count > 0) sb.Append("[Crafting] " + string.Join(", ", m_availableRecipes.Select(r => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name))) + "\n");
        return sb.ToString().TrimEnd();
    }
    static string Grid(Inventory inv) => inv.NrOfItems() == 0 ? "(empty)" :
        string.Join(", ", inv.GetAllItemsSorted().Select(i => Localization.instance.Localize(i.m_shared.m_name) + (i.m_stack > 1 ? " x" + i.m_stack : "") + (i.m_quality > 1 ? " q" + i.m_quality : "") + (i.m_equipped ? " (equipped)" : "")));
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public class Element : MonoBehaviour { public Vector2i m_pos; public GameObject m_go; public Image m_icon; public TMP_Text m_amount; public bool m_used; }
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick, m_onReleased;
    public Action<InventoryGrid, Vector2i> m_onEnter;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public Action<Vector2i> OnMoveToLowerInventoryGrid, OnMoveToUpperInventoryGrid;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> OnSetTouchSelection;
    [NonSerialized] public List<Element> m_elements = new List<Element>();
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public int m_width = 4, m_height = 4;

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight() || m_elements.Any(e => e.m_go == null)) UpdateGui(player, dragItem);
        foreach (var e in m_elements)
        {
            var it = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = it != null;
            e.m_icon.sprite = it?.GetIcon();
            e.m_amount.text = it == null ? "" : Localization.instance.Localize(it.m_shared.m_name) + (it.m_stack > 1 ? " " + it.m_stack + "/" + it.m_shared.m_maxStackSize : "") + (it.m_equipped ? " (E)" : "");
        }
    }
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        foreach (var e in m_elements) if (e.m_go != null) Destroy(e.m_go);
        m_elements.Clear();
        m_width = m_inventory.GetWidth(); m_height = m_inventory.GetHeight();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                var rt = GuiBuild.Rect("Element (" + x + "," + y + ")", m_gridRoot != null ? (Transform)m_gridRoot : transform);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = rt.gameObject.AddComponent<Element>();
                e.m_pos = new Vector2i(x, y); e.m_go = rt.gameObject; e.m_icon = rt.gameObject.AddComponent<Image>();
                e.m_amount = GuiBuild.Label("amount", rt);
                m_elements.Add(e);
            }
    }
    public void Click(int x, int y, Modifier mod = Modifier.Select) => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(x, y), new Vector2i(x, y), mod);
    public void RightClick(int x, int y) => m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(x, y), new Vector2i(x, y));
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null) return false;
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && CanDropDragOntoItem != null && !CanDropDragOntoItem(at)) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public ItemDrop m_coinPrefab;
    public TMP_Text m_listText;
    public EffectList m_buyEffects = new EffectList(), m_sellEffects = new EffectList();
    [NonSerialized] public Trader m_trader;
    [NonSerialized] public Trader.TradeItem m_selectedItem;

    public void Awake()
    {
        instance = this;
        if (m_rootPanel == null) m_rootPanel = GuiBuild.Rect("Store", transform).gameObject;
        m_listText = GuiBuild.Label("Items", m_rootPanel.transform);
        m_rootPanel.SetActive(false);
    }
    public void Start()
    {
        if (m_coinPrefab == null && ObjectDB.instance != null) m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
    }
    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;
    public void Show(Trader trader)
    {
        if (m_coinPrefab == null && ObjectDB.instance != null) m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        m_trader = trader;
        m_selectedItem = null;
        m_rootPanel.SetActive(true);
        foreach (var b in m_rootPanel.GetComponentsInChildren<Button>(true)) if (b.name.StartsWith("Store_")) Destroy(b.gameObject);
        foreach (var i in GetItems())
        {
            var item = i;
            GuiBuild.Button("Store_" + item.m_prefab.name, m_rootPanel.transform, "Buy " + Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) + " (" + item.m_price + ")",
                () => { m_selectedItem = item; BuySelectedItem(); });
        }
        GuiBuild.Button("Store_Sell", m_rootPanel.transform, "Trade in valuables", () => SellItem());
        System.Console.WriteLine(Describe());
    }
    public void Hide() { m_trader = null; m_rootPanel.SetActive(false); }
    public void Update()
    {
        if (!IsVisible()) return;
        var p = Player.m_localPlayer;
        if (p == null || m_trader == null || Vector3.Distance(p.transform.position, m_trader.transform.position) > m_trader.m_standRange || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Inventory")) { Hide(); return; }
        m_listText.text = Describe();
    }
    public int GetPlayerCoins() => Player.m_localPlayer == null || m_coinPrefab == null ? 0 : Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    public List<Trader.TradeItem> GetItems() => m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
    public bool SelectItem(string name)
    {
        m_selectedItem = GetItems().FirstOrDefault(i => string.Equals(i.m_prefab.name, name, StringComparison.OrdinalIgnoreCase) || i.m_prefab.m_itemData.m_shared.m_name == name
            || string.Equals(Localization.instance.Localize(i.m_prefab.m_itemData.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase));
        return m_selectedItem != null;
    }
    public bool BuySelectedItem()
    {
        var p = Player.m_localPlayer;
        if (m_selectedItem == null || p == null || m_coinPrefab == null) return false;
        if (GetPlayerCoins() < m_selectedItem.m_price) { p.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins"); return false; }
        var inv = p.GetInventory();
        var d = m_selectedItem.m_prefab;
        if (!inv.CanAddItem(d.gameObject, m_selectedItem.m_stack)) { p.Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
        inv.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        inv.AddItem(d.gameObject.name, m_selectedItem.m_stack, d.m_itemData.m_quality, d.m_itemData.m_variant, 0L, "");
        m_buyEffects.Create(transform.position, Quaternion.identity);
        p.Message(MessageHud.MessageType.Center, "$msg_bought " + Localization.instance.Localize(d.m_itemData.m_shared.m_name));
        m_trader.OnBought(m_selectedItem);
        return true;
    }
    public ItemDrop.ItemData GetSellableItem()
    {
        var p = Player.m_localPlayer;
        if (p == null || m_coinPrefab == null) return null;
        var items = new List<ItemDrop.ItemData>();
        p.GetInventory().GetValuableItems(items);
        return items.Where(i => i.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name).OrderBy(i => i.GetValue()).FirstOrDefault();
    }
    public bool SellItem()
    {
        var p = Player.m_localPlayer;
        var item = GetSellableItem();
        if (item == null || p == null) return false;
        int value = item.GetValue();
        string name = Localization.instance.Localize(item.m_shared.m_name);
        p.GetInventory().RemoveItem(item);
        p.GetInventory().AddItem(m_coinPrefab.gameObject.name, value, 1, 0, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_sold", name, value.ToString()), 0, null, false);
        m_trader?.OnSold();
        return true;
    }
    public string Describe()
    {
        if (!IsVisible() || m_trader == null) return "";
        return "[" + Localization.instance.Localize(m_trader.m_name) + "'s store] coins " + GetPlayerCoins() + ": " +
            string.Join(", ", GetItems().Select(i => Localization.instance.Localize(i.m_prefab.m_itemData.m_shared.m_name) + (i.m_stack > 1 ? " x" + i.m_stack : "") + " = " + i.m_price));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName, m_status;
    [NonSerialized] public bool m_userHidden;
    public void Awake()
    {
        instance = this;
        m_rootObject = GuiBuild.Rect("hudroot", transform).gameObject;
        GuiBuild.Rect("KeyHints", m_rootObject.transform);
        m_hoverName = GuiBuild.Label("HoverName", m_rootObject.transform);
        m_status = GuiBuild.Label("Status", m_rootObject.transform);
    }
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public void Update()
    {
        var p = Player.m_localPlayer;
        var go = p != null ? p.FindHoverObject() : null;
        var h = go != null ? go.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
        m_status.text = Describe();
        m_rootObject.SetActive(!m_userHidden);
    }
    public string Describe()
    {
        var p = Player.m_localPlayer;
        if (p == null) return "";
        string hp = "HP " + p.GetHealth().ToString("0") + "  Stamina " + p.GetStamina().ToString("0");
        string se = string.Join(", ", p.GetSEMan().GetStatusEffects().Select(s => Localization.instance.Localize(s.m_name) + (s.m_ttl > 0 ? " " + s.GetRemaningTime().ToString("0") + "s" : "")));
        string hand = p.GetCurrentWeapon() != null ? "  Hand: " + Localization.instance.Localize(p.GetCurrentWeapon().m_shared.m_name) : "";
        return "[HUD] " + hp + hand + (se.Length > 0 ? "  Effects: " + se : "");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    [NonSerialized] public List<string> m_log = new List<string>();
    public TMP_Text m_messageText, m_messageCenterText;
    [NonSerialized] public float m_msgTimer, m_centerTimer;
    public void Awake()
    {
        instance = this;
        m_messageText = GuiBuild.Label("TopLeftMessage", transform);
        m_messageCenterText = GuiBuild.Label("CenterMessage", transform);
    }
    public void Update()
    {
        if ((m_msgTimer -= Time.deltaTime) <= 0f) m_messageText.text = "";
        if ((m_centerTimer -= Time.deltaTime) <= 0f) m_messageCenterText.text = "";
    }
    /// <summary>
    /// A new message here replaces the shown text at once and clears after 4 seconds; the game's
    /// message hud queues top-left messages and shows them one after another.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showTimer = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        string t = (localize ? Localization.instance.Localize(text) : text) + (amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center) { m_messageCenterText.text = t; m_centerTimer = 4f; }
        else { m_messageText.text = t; m_msgTimer = 4f; }
        Log("[" + (type == MessageType.Center ? "Center" : "TopLeft") + "] " + t);
    }
    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
    /// <summary>
    /// The biome name is only logged and playStinger is ignored, while the game shows the name on
    /// screen.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) => Log("[Biome] " + Localization.instance.Localize(text));
    /// <summary>
    /// The icon is ignored and the unlock is only logged, while the game shows it on screen.
    /// </summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => Log("[Unlock] " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description));
    void Log(string line)
    {
        m_log.Add(line);
        if (m_log.Count > 20) m_log.RemoveAt(0);
        System.Console.WriteLine(line);
    }
}

/// <summary>
/// Only a visibility flag is kept; nothing in this stub opens, closes or draws the game menu.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    [NonSerialized] public bool m_visible;
    public void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    [NonSerialized] public bool m_visible;
    public void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    [NonSerialized] public float m_shake;
    public void Awake() { instance = this; }
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        var p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(point, p.transform.position) <= range) m_shake = Mathf.Max(m_shake, strength);
    }
    [NonSerialized] public float m_distance = 4f;
    public void Update()
    {
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime);
        if (!InventoryGui.IsVisible()) m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 8f);
    }
}

/// <summary>
/// Buttons come only from names set through SetButton and a fixed key table, so there are no player
/// key bindings or gamepad axes, unlike the game, which lets the player rebind its buttons.
/// </summary>
public class ZInput
{
    public static ZInput instance = new ZInput();
    static readonly HashSet<string> s_down = new HashSet<string>(StringComparer.OrdinalIgnoreCase), s_prev = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static float s_scroll;
    public static void SetButton(string name, bool down) { if (down) s_down.Add(name); else s_down.Remove(name); }
    public static void SetScroll(float delta) => s_scroll = delta;
    public static void Tick() { s_prev.Clear(); s_prev.UnionWith(s_down); s_scroll = 0f; }
    public static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase) {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Use"] = KeyCode.E, ["Inventory"] = KeyCode.Tab, ["Jump"] = KeyCode.Space,
        ["Run"] = KeyCode.LeftShift, ["AltPlace"] = KeyCode.LeftShift, ["Crouch"] = KeyCode.LeftControl, ["Hide"] = KeyCode.R, ["JoyButtonB"] = KeyCode.Escape };
    static bool Key(string name, Func<KeyCode, bool> f) => s_keys.TryGetValue(name, out var k) && f(k);
    public static bool GetButton(string name) => s_down.Contains(name) || Key(name, Input.GetKey);
    public static bool GetButtonDown(string name) => (s_down.Contains(name) && !s_prev.Contains(name)) || Key(name, Input.GetKeyDown);
    public static bool GetButtonUp(string name) => (!s_down.Contains(name) && s_prev.Contains(name)) || Key(name, Input.GetKeyUp);
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();
    public static float Internal_GetMouseScrollWheel() => s_scroll != 0f ? s_scroll : Input.mouseScrollDelta.y;
}
