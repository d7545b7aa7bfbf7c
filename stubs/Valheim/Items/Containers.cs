// Stand-in for Valheim's interactables and drops (Hoverable, Interactable, Container, Trader, ItemStand, DropTable, Fish, stations, Chair...): plain rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Interactables, drop tables and a player profile that keep their state in plain fields and act on
/// the scene at once: interacting opens a GUI, spawns prefabs or moves items between inventories.
/// </summary>
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IMonoUpdater { void CustomUpdate(float deltaTime, float time); void CustomFixedUpdate(float fixedDeltaTime); void CustomLateUpdate(float deltaTime); }

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "$piece_chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public DropTable m_defaultItems = new DropTable();
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public bool m_inUse;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        foreach (var go in m_defaultItems.GetDropList())
            if (go != null && go.GetComponent<ItemDrop>() is ItemDrop d) m_inventory.AddItem(go, d.m_itemData.m_stack);
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
        m_nview?.GetZDO()?.Set("inUse".GetStableHashCode(), inUse ? 1 : 0);
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    /// <summary>
    /// This stub ignores m_privacy and m_checkGuardStone and opens for the local player with no
    /// access check, whereas Valheim's container refuses another player's private chest and checks
    /// ward access when guard stones apply.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p) || p != Player.m_localPlayer) return false;
        InventoryGui.instance?.Show(this, 1);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

[Serializable]
public class DropTable
{
    [Serializable] public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    public List<GameObject> GetDropList(int amount)
    {
        var res = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return res;
        var pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight), r = UnityEngine.Random.Range(0f, total), acc = 0f;
            var pick = pool[pool.Count - 1];
            foreach (var d in pool) { acc += d.m_weight; if (r <= acc) { pick = d; break; } }
            int n = Mathf.Max(1, UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1));
            for (int k = 0; k < n; k++) res.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
        }
        return res;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale; }
    public List<Drop> m_drops = new List<Drop>();
    public void OnDeath()
    {
        foreach (var d in m_drops)
            if (d.m_prefab != null && UnityEngine.Random.value <= d.m_chance)
                for (int i = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1); i > 0; i--)
                    Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity).SetActive(true);
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1, m_price = 100; public string m_requiredGlobalKey = ""; }
    [Serializable] public class TraderUseItem { public ItemDrop m_prefab; public string m_setsGlobalKey = "", m_dialog = ""; public bool m_removesItem; }
    public string m_name = "";
    public float m_standRange = 15f, m_greetRange = 5f, m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<string> m_randomTalk = new List<string>(), m_randomGreets = new List<string>(), m_randomGoodbye = new List<string>(), m_randomStartTrade = new List<string>(), m_randomBuy = new List<string>(), m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList(), m_randomGreetFX = new EffectList(), m_randomBuyFX = new EffectList(), m_randomSellFX = new EffectList();

    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => i.m_prefab != null && (string.IsNullOrEmpty(i.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)))).ToList();
    /// <summary>
    /// The line goes to the process console here, whereas Valheim shows trader lines as speech text
    /// above the trader in the game world.
    /// </summary>
    public void Say(string text) { if (!string.IsNullOrEmpty(text)) System.Console.WriteLine("[" + Localization.instance.Localize(m_name) + "] " + Localization.instance.Localize(text)); }
    public void OnBought(TradeItem item) { Say(Pick(m_randomBuy)); m_randomBuyFX.Create(transform.position, Quaternion.identity); }
    public void OnSold() { Say(Pick(m_randomSell)); m_randomSellFX.Create(transform.position, Quaternion.identity); }
    static string Pick(List<string> l) => l == null || l.Count == 0 ? "" : l[UnityEngine.Random.Range(0, l.Count)];
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player)) return false;
        Say(Pick(m_randomStartTrade));
        StoreGui.instance?.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var use = m_useItems.FirstOrDefault(u => u.m_prefab != null && item != null && u.m_prefab.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (use == null) { Say("$npc_dontneedthis"); return false; }
        if (!string.IsNullOrEmpty(use.m_setsGlobalKey)) ZoneSystem.instance?.SetGlobalKey(use.m_setsGlobalKey);
        if (use.m_removesItem) user.GetInventory().RemoveOneItem(item);
        Say(use.m_dialog);
        return true;
    }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public bool m_canBeRemoved = true, m_autoAttach;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>(), m_unsupportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList(), m_destroyEffects = new EffectList();
    [NonSerialized] public GameObject m_visualItem;
    [NonSerialized] public ItemDrop m_visualItemDrop;
    [NonSerialized] public ItemDrop.ItemData m_item;
    [NonSerialized] public string m_visualName = "";
    [NonSerialized] public int m_visualVariant;

    public bool HaveAttachment() => m_item != null;
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null) return false;
        string n = item.m_dropPrefab.name;
        if (m_unsupportedItems.Any(u => u != null && u.name == n)) return false;
        if (m_supportedItems.Count > 0 && m_supportedItems.Any(u => u != null && u.name == n)) return true;
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment()) return false;
        if (!CanAttach(item)) { user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach"); return true; }
        if (item.m_equipped) user.UnequipItem(item);
        m_item = item.Clone(); m_item.m_stack = 1; m_item.m_equipped = false;
        user.GetInventory().RemoveOneItem(item);
        m_effects.Create(transform.position, transform.rotation);
        SetVisualItem(m_item.m_dropPrefab.name, m_item.m_variant, m_item.m_quality);
        return true;
    }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        if (!character.GetInventory().AddItem(m_item)) { character.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        m_item = null;
        SetVisualItem("", 0, 1);
        return true;
    }
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        if (m_visualName == itemName && m_visualVariant == variant) return;
        m_visualName = itemName; m_visualVariant = variant;
        if (m_visualItem != null) { Destroy(m_visualItem); m_visualItem = null; m_visualItemDrop = null; }
        if (string.IsNullOrEmpty(itemName)) return;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        if (prefab == null) return;
        var src = prefab.transform.Find("attach");
        m_visualItem = Instantiate(src != null ? src.gameObject : prefab, m_attachOther != null ? m_attachOther : transform, false);
        m_visualItem.name = itemName;
        m_visualItem.SetActive(true);
        m_visualItemDrop = prefab.GetComponent<ItemDrop>();
        var d = m_visualItem.GetComponent<ItemDrop>();
        if (d != null) { d.enabled = false; d.m_itemData.m_quality = quality; d.m_itemData.m_variant = variant; m_visualItemDrop = d; }
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_item != null ? " (" + m_item.m_shared.m_name + ")" : " ( $piece_itemstand_empty )"));
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Fish : MonoBehaviour, IMonoUpdater, Hoverable, Interactable
{
    [Serializable] public class BaitSetting { public ItemDrop m_bait; public float m_chance; }
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public string m_name = "";
    public float m_speed = 1f, m_swimRange = 10f, m_minDepth = 1f, m_height = 0.2f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public DropTable m_extraDrops = new DropTable();
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public EffectList m_jumpEffects = new EffectList();
    [NonSerialized] public Vector3 m_spawnPoint, m_goal;

    public void Awake() { m_spawnPoint = transform.position; m_goal = m_spawnPoint; }
    public void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    public void OnDisable() => Instances.Remove(this);
    public void Update() => CustomUpdate(Time.deltaTime, Time.time);
    public void CustomUpdate(float deltaTime, float time)
    {
        var p = transform.position;
        if (Vector3.Distance(p, m_goal) < 0.5f)
        {
            var r = UnityEngine.Random.insideUnitSphere * m_swimRange;
            var g = m_spawnPoint + new Vector3(r.x, 0f, r.z);
            float water = Floating.GetLiquidLevel(g), ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(g) : water - 10f;
            if (water - ground < m_minDepth) return;
            g.y = Mathf.Clamp(p.y, ground + 0.5f, water - m_height);
            m_goal = g;
        }
        transform.position = Vector3.MoveTowards(p, m_goal, m_speed * deltaTime);
    }
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    public void CustomLateUpdate(float deltaTime) { }
    public bool IsOutOfWater() => transform.position.y > Floating.GetLiquidLevel(transform.position) + 0.1f;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !IsOutOfWater() || m_pickupItem == null) return false;
        var item = character.GetInventory().AddItem(m_pickupItem, m_pickupItemStackSize);
        if (item == null) { character.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        character.Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, m_pickupItemStackSize, item.GetIcon());
        Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class FishingFloat : MonoBehaviour
{
    public float m_maxDistance = 30f, m_moveForce = 10f, m_pullLineSpeed = 1f;
    public EffectList m_nibbleEffect = new EffectList(), m_lineBreakEffect = new EffectList();
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public string m_name = "$piece_cookingstation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    /// <summary>
    /// This list has no size limit, so any number of items can cook at once, unlike Valheim's
    /// cooking station, which has a fixed number of slots.
    /// </summary>
    [NonSerialized] public List<(ItemConversion conv, float t)> m_cooking = new List<(ItemConversion, float)>();
    public void Update()
    {
        for (int i = m_cooking.Count - 1; i >= 0; i--)
        {
            var (c, t) = m_cooking[i];
            m_cooking[i] = (c, t + Time.deltaTime);
        }
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + string.Concat(m_cooking.Select(x => "\n" + x.conv.m_from.m_itemData.m_shared.m_name +
        (x.t >= x.conv.m_cookTime * 2f && m_overCookedItem != null ? ": burnt" : x.t >= x.conv.m_cookTime ? ": done" : ": cooking"))));
    public string GetHoverName() => Localization.instance.Localize(m_name);
    // E takes a done item off (burnt past twice its time), else puts the first cookable item of the bag on.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        int i = m_cooking.FindIndex(x => x.t >= x.conv.m_cookTime);
        if (i >= 0)
        {
            var (c, t) = m_cooking[i];
            m_cooking.RemoveAt(i);
            var made = t >= c.m_cookTime * 2f && m_overCookedItem != null ? m_overCookedItem : c.m_to;
            Instantiate(made.gameObject, transform.position + Vector3.up, Quaternion.identity).SetActive(true);
            return true;
        }
        var item = user.GetInventory().GetAllItems().FirstOrDefault(it => m_conversion.Any(x => x.m_from != null && x.m_from.m_itemData.m_shared.m_name == it.m_shared.m_name));
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        return UseItem(user, item);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var c = m_conversion.FirstOrDefault(x => x.m_from != null && x.m_to != null && item != null && x.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (c == null) { user.Message(MessageHud.MessageType.Center, "$msg_cantcook"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_cooking.Add((c, 0f));
        return true;
    }
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }
    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    [NonSerialized] public ItemConversion m_current;
    [NonSerialized] public float m_time;
    /// <summary>
    /// Finished output spawns on its own once the duration passes, and Interact always returns
    /// false, whereas Valheim's fermenter waits in a ready state until a player taps it to collect.
    /// </summary>
    public void Update()
    {
        if (m_current == null) return;
        m_time += Time.deltaTime;
        if (m_time < m_fermentationDuration) return;
        for (int i = 0; i < m_current.m_producedItems; i++) Instantiate(m_current.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity).SetActive(true);
        m_current = null;
    }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_current != null) return false;
        var c = m_conversion.FirstOrDefault(x => x.m_from != null && x.m_to != null && item != null && x.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (c == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_current = c; m_time = 0f;
        return true;
    }
}

public class Feast : MonoBehaviour
{
    [Serializable] public class FeastLevel { public GameObject m_onAboveEquals, m_onBelow; public float m_threshold, m_thresholdBelowMax; }
    public ItemDrop m_foodItem;
    public List<FeastLevel> m_feastParts = new List<FeastLevel>();
}

/// <summary>
/// This stub holds only fields, with no fuel or burning logic, unlike Valheim's fireplace, which
/// consumes fuel over time and can be refueled.
/// </summary>
public class Fireplace : MonoBehaviour
{
    [Serializable] public class FireworkItem { public ItemDrop m_fireworkItem; public int m_fireworkItemCount = 1; public EffectList m_fireworksEffects = new EffectList(); }
    public string m_name = "$piece_fire";
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        p.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PlayerProfile
{
    public string m_playerName = "Viking";
    public long m_playerID = 1;
    public Vector3 m_logoutPoint;
    public bool m_haveLogoutPoint;
    public Dictionary<string, float> m_knownPickables = new Dictionary<string, float>();
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public byte[] m_playerData;
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        SetLogoutPoint(player.transform.position);
    }
    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName; player.m_playerID = m_playerID;
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; m_haveLogoutPoint = true; }
    public void IncrementStatPickable(string pickable, float amount = 1f, bool allowZero = false) =>
        m_knownPickables[pickable] = (m_knownPickables.TryGetValue(pickable, out var v) ? v : 0f) + amount;
}
