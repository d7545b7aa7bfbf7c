// Stand-in for Valheim's items (ItemDrop, ItemData, Inventory, ObjectDB, Recipe, Piece, CraftingStation): inventory and crafting rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    [NonSerialized] public ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        public enum HelmetHairType { Default, Hidden, Hair, Beard }
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public float m_time;

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_variants, m_setSize, m_toolTier;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f, m_movementModifier;
            public float m_armor, m_armorPerLevel = 1f, m_blockPower, m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime;
            public bool m_teleportable = true, m_useDurability, m_canBeReparied = true, m_destroyBroken = true, m_questItem;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect, m_setStatusEffect, m_attackStatusEffect;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair, m_helmetHideBeard;
            public PieceTable m_buildPieces;
            public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList();
        }

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow || t == ItemType.Shield
                || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }
        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetNonStackedWeight() => m_shared.m_weight;
        public int GetValue() => m_shared.m_value * m_stack;
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useNonStackedWeight = false)
        {
            var s = item.m_shared;
            var sb = new System.Text.StringBuilder(s.m_description);
            sb.Append("\nWeight: " + (useNonStackedWeight ? item.GetNonStackedWeight() : item.GetWeight(stackOverride)).ToString("0.0"));
            if (s.m_maxQuality > 1) sb.Append("\nQuality: " + qualityLevel);
            if (s.m_useDurability) sb.Append("\nDurability: " + item.m_durability.ToString("0") + "/" + item.GetMaxDurability(qualityLevel).ToString("0"));
            if (s.m_food > 0f || s.m_foodStamina > 0f) sb.Append("\nHealth: " + s.m_food.ToString("0") + "\nStamina: " + s.m_foodStamina.ToString("0") + "\nDuration: " + (s.m_foodBurnTime / 60f).ToString("0") + "m");
            if (s.m_value > 0) sb.Append("\nValue: " + s.m_value);
            return sb.ToString();
        }
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
    }

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        string prefab = Utils.GetPrefabName(gameObject);
        var proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (proto != null && proto != gameObject)
        {
            var pd = proto.GetComponent<ItemDrop>();
            if (pd != null) m_itemData.m_shared = pd.m_itemData.m_shared;
        }
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = proto;
    }
    public virtual void Start() { AutoStackItems(); }
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack <= 0 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        foreach (var other in FindObjectsOfType<ItemDrop>())
        {
            if (other == this || !other.enabled || other.m_itemData.m_stack <= 0 || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) break;
            int take = Mathf.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += take; other.m_itemData.m_stack -= take;
            if (other.m_itemData.m_stack <= 0) Destroy(other.gameObject);
        }
    }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); }
    public void SetQuality(int quality) { m_itemData.m_quality = quality; }
    /// <summary>
    /// Always returns true in this stub and ignores the argument, whereas Valheim can refuse a
    /// pickup, for example during a short delay after the item has spawned.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => true;
    public void Pickup(Humanoid character) => character?.Pickup(gameObject);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.m_shared.m_name) : null);
        GameObject go;
        if (prefab != null) go = Instantiate(prefab, position, rotation);
        else { go = new GameObject(item.m_shared.m_name); go.transform.position = position; go.AddComponent<ItemDrop>(); }
        go.SetActive(true);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.SetQuality(drop.m_itemData.m_quality);
        return drop;
    }
    public static void SaveToZDO(ItemData itemData, ZDO zdo) => SaveToZDO(itemData, zdo, -1);
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        zdo.Set(p + "durability", itemData.m_durability);
        zdo.Set(p + "stack", itemData.m_stack);
        zdo.Set(p + "quality", itemData.m_quality);
        zdo.Set(p + "variant", itemData.m_variant);
        zdo.Set(p + "crafterID", itemData.m_crafterID);
        zdo.Set(p + "crafterName", itemData.m_crafterName ?? "");
        zdo.Set(p + "dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData) { zdo.Set(p + "data_" + i, kv.Key); zdo.Set(p + "data__" + i, kv.Value); i++; }
    }
    public static void LoadFromZDO(ItemData itemData, ZDO zdo) => LoadFromZDO(itemData, zdo, -1);
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(p + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(p + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(p + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(p + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(p + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(p + "crafterName", itemData.m_crafterName);
        int n = zdo.GetInt(p + "dataCount", 0);
        itemData.m_customData.Clear();
        for (int i = 0; i < n; i++) itemData.m_customData[zdo.GetString(p + "data_" + i, "")] = zdo.GetString(p + "data__" + i, "");
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character != null && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) items.Add(i); }
    public List<ItemDrop.ItemData> GetAllItemsSorted() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public void UpdateTotalWeight() { m_totalWeight = 0f; foreach (var i in m_inventory) m_totalWeight += i.GetWeight(); }

    public void Changed(bool triggerOnChanged = true, bool updateWeight = true)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ItemCheated(string name) => false;
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var i in m_inventory) if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) worn.Add(i);
    }
    public void GetValuableItems(List<ItemDrop.ItemData> items) { foreach (var i in m_inventory) if (i.m_shared.m_value > 0) items.Add(i); }
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return d != null && CanAddItem(d.m_itemData, stack);
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = FindFreeStackSpaceQ(item) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return free >= stack;
    }
    int FindFreeStackSpaceQ(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool added = false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var stackTo = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stackTo == null || stackTo == item) break;
                int n = Mathf.Min(item.m_stack, stackTo.m_shared.m_maxStackSize - stackTo.m_stack);
                stackTo.m_stack += n; item.m_stack -= n; added = true;
            }
            if (item.m_stack <= 0) { Changed(); return true; }
        }
        var slot = FindEmptySlot(true);
        if (slot.x < 0) { if (added) Changed(); return added; }
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (!at.IsSameType(item) || at.m_quality != item.m_quality || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack; Changed(); return true;
        }
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        item.m_gridPos = pos; m_inventory.Add(item); Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        var copy = item.Clone(); copy.m_stack = amount;
        return AddItem(copy, new Vector2i(x, y));
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount) => prefab == null ? null : AddItem(prefab.name, amount, 1, 0, 0L, "");
    public ItemDrop.ItemData AddItem(string name, int amount) => AddItem(name, amount, 1, 0, 0L, "");
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool cheat = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        ItemDrop.ItemData last = null;
        int max = Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize);
        while (stack > 0)
        {
            var item = d.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = Mathf.Min(stack, max); item.m_quality = quality; item.m_variant = variant;
            item.m_durability = item.GetMaxDurability(quality); item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp;
            stack -= item.m_stack;
            if (!AddItem(item)) return last;
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public void RemoveItem(int index) { if (index >= 0 && index < m_inventory.Count) { m_inventory.RemoveAt(index); Changed(); } }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(i.m_stack, amount);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        bool ok = AddItem(item);
        if (!ok) fromInventory.AddItem(item);
        return ok;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0) return false;
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null && !(at.IsSameType(item) && at.m_quality == item.m_quality && at.m_stack + amount <= at.m_shared.m_maxStackSize))
        {
            if (amount != item.m_stack) return false;
            fromInventory.RemoveItem(item); RemoveItem(at);
            at.m_gridPos = item.m_gridPos; fromInventory.m_inventory.Add(at); fromInventory.Changed();
            item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); Changed();
            return true;
        }
        if (amount >= item.m_stack)
        {
            fromInventory.RemoveItem(item);
            if (at != null) { at.m_stack += item.m_stack; Changed(); }
            else { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); Changed(); }
        }
        else
        {
            fromInventory.RemoveItem(item, amount);
            if (at != null) { at.m_stack += amount; Changed(); }
            else { var c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y); m_inventory.Add(c); Changed(); }
        }
        return true;
    }
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width; m_height = Math.Max(m_height, original.m_height);
        foreach (var i in original.m_inventory) { i.m_equipped = false; m_inventory.Add(i); }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos);
            pkg.Write(i.m_equipped); pkg.Write(i.m_quality); pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
        }
    }
    public void Load(ZPackage pkg)
    {
        // The leading version number is read and then discarded in this stub, so every package is
        // parsed in the single layout that Save writes. Valheim instead checks the version to
        // decide which fields older saves contain.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float dur = pkg.ReadSingle(); var pos = pkg.ReadVector2i();
            bool eq = pkg.ReadBool(); int q = pkg.ReadInt(); int v = pkg.ReadInt();
            long cid = pkg.ReadLong(); string cname = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int dc = pkg.ReadInt();
            for (int j = 0; j < dc; j++) data[pkg.ReadString()] = pkg.ReadString();
            int wl = pkg.ReadInt(); bool picked = pkg.ReadBool();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null) { Debug.Log("Inventory.Load: missing item prefab " + name); continue; }
            var it = d.m_itemData.Clone();
            it.m_dropPrefab = prefab; it.m_stack = stack; it.m_durability = dur; it.m_gridPos = pos; it.m_equipped = eq;
            it.m_quality = q; it.m_variant = v; it.m_crafterID = cid; it.m_crafterName = cname; it.m_customData = data; it.m_worldLevel = wl; it.m_pickedUp = picked;
            m_inventory.Add(it);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (var se in VanillaPrefabs.StatusEffects())
            if (!m_StatusEffects.Any(s => s != null && s.name == se.name)) m_StatusEffects.Add(se);
        UpdateRegisters();
        foreach (var r in VanillaPrefabs.Recipes(this))
            if (!m_recipes.Any(x => x != null && x.name == r.name)) m_recipes.Add(r);
    }
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items; m_recipes = other.m_recipes; m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var i in m_items) if (i != null) m_itemByHash[i.name.GetStableHashCode()] = i;
    }
    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var p = GetItemPrefab(name.GetStableHashCode());
        return p != null ? p : m_items.FirstOrDefault(i => i != null && i.GetComponent<ItemDrop>() is ItemDrop d && d.m_itemData.m_shared.m_name == name);
    }
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var p) && p != null) return p;
        p = m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (p != null) m_itemByHash[hash] = p;
        return p;
    }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i != null ? i.GetComponent<ItemDrop>() : null).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith)).ToList();
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0; singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_canBeRemoved = true, m_enabled = true;
    public EffectList m_placeEffect = new EffectList();
    public bool m_groundPiece, m_allowAltGroundPlacement, m_groundOnly, m_cultivatedGroundOnly, m_waterPiece, m_clipGround, m_clipEverything,
        m_noInWater, m_notOnWood, m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor, m_noClipping, m_onlyInTeleportArea, m_allowedInDungeons,
        m_allowRotatedOverlap, m_vegetationGroundOnly;
    public float m_spaceRequirement;
    [NonSerialized] public long m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_showBasicRecipies, m_canRepair = true;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList(), m_repairItemDoneEffects = new EffectList();
    public void Awake() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    public void OnDestroy() => m_allStations.Remove(this);
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        var names = new HashSet<string>();
        foreach (var e in StationExtension.m_allExtensions)
            if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name && e.isActiveAndEnabled
                && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance) names.Add(Utils.GetPrefabName(e.gameObject));
        return 1 + names.Count;
    }
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.isActiveAndEnabled && (name == null || s.m_name == name) && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p) || p != Player.m_localPlayer) return false;
        p.m_knownStations.Add(m_name);
        p.SetCraftingStation(this);
        InventoryGui.instance?.Show(null, 3);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public void Awake() { if (!m_allExtensions.Contains(this)) m_allExtensions.Add(this); }
    public void OnDestroy() => m_allExtensions.Remove(this);
}

[Serializable]
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public int m_variant = -1; public bool m_attach, m_inheritParentRotation, m_randomRotation, m_scale; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);
    /// <summary>
    /// The scale argument and the m_scale, m_randomRotation and m_inheritParentRotation flags are
    /// ignored in this stub, so each effect spawns at baseRot with its prefab's own scale. Valheim
    /// applies these flags when it creates effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnedBy = default(ZDOID))
    {
        var list = new List<GameObject>();
        if (m_effectPrefabs == null) return list.ToArray();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (e.m_variant >= 0 && variant >= 0 && e.m_variant != variant)) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.SetActive(true);
            list.Add(go);
        }
        return list.ToArray();
    }
}
