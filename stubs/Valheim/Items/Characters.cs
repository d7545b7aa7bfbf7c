// Stand-in for Valheim's characters (Character, Humanoid, Player, VisEquipment, skills, status effects, attacks): plain game rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_bossEvent = "";
    public bool m_boss;
    public float m_health = 25f;
    public float m_turnSpeed = 300f;
    public Transform m_eye;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public float m_hp = -1f;
    [NonSerialized] public bool m_dead;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_hp < 0f) m_hp = m_health;
        if (m_eye == null) m_eye = transform;
    }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    public virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
        UpdateRotation(m_turnSpeed, Time.deltaTime);
    }
    /// <summary>
    /// Never turns the character and always gives 0. In the game this turns the body toward the
    /// look direction at turnSpeed.
    /// </summary>
    public float UpdateRotation(float turnSpeed, float dt) => 0f;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : default(ZDOID);
    public bool IsDead() => m_dead;
    public float GetHealth() => m_hp;
    public virtual bool IsPlayer() => false;
    public virtual bool IsSwimming() => Floating.GetLiquidLevel(transform.position) - transform.position.y > 1.2f;
    /// <summary>
    /// Only the water depth decides this here. The game tracks real contact with the ground.
    /// </summary>
    public virtual bool IsOnGround() => !IsSwimming();
    public bool IsAttached() => this is Player p && p.m_attached;
    [NonSerialized] public Vector3 m_lookDir;
    public Vector3 GetLookDir() => m_lookDir == Vector3.zero ? transform.forward : m_lookDir;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon, false, localize);
    }
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    [NonSerialized] public VisEquipment m_visEquipment;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public float m_lastAttackTime = -10f;
    public ItemDrop.ItemData m_unarmedWeapon;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = OnInventoryChanged;
    }
    void OnInventoryChanged()
    {
        if (this is Player p) p.UpdateKnownRecipesList();
    }
    public override void Update()
    {
        base.Update();
        // A fixed 0.6 s after the start ends the attack here. In the game the attack animation
        // decides when it ends.
        if (m_currentAttack != null && Time.time - m_lastAttackTime > 0.6f) { m_currentAttack.Stop(); m_currentAttack = null; }
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : m_unarmedWeapon);
    public bool InAttack() => m_currentAttack != null;
    public IEnumerable<ItemDrop.ItemData> EquippedItems() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem }.Where(i => i != null);
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && EquippedItems().Contains(item);

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var proto = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (proto == null || proto.m_attackType == Attack.AttackType.None) return false;
        var attack = proto.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        // The hit is triggered at once, in the same call as the start. In the game it waits for
        // the hit event of the attack animation.
        attack.OnAttackTrigger();
        return true;
    }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        var t = item.m_shared.m_itemType;
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default:
                UnequipItem(m_rightItem, false);
                if (item.IsTwoHanded() || t == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false);
                if (t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) { UnequipItem(m_leftItem, false); m_leftItem = item; }
                else m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects && item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, true);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        SetupEquipment();
    }
    public void UnequipAllItems() { foreach (var i in EquippedItems().ToList()) UnequipItem(i, false); }

    public void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.m_rightItem = Prefab(m_rightItem);
        m_visEquipment.m_leftItem = Prefab(m_leftItem);
        m_visEquipment.m_chestItem = Prefab(m_chestItem);
        m_visEquipment.m_legItem = Prefab(m_legItem);
        m_visEquipment.m_helmetItem = Prefab(m_helmetItem);
        m_visEquipment.m_shoulderItem = Prefab(m_shoulderItem);
        m_visEquipment.m_utilityItem = Prefab(m_utilityItem);
        m_visEquipment.m_trinketItem = Prefab(m_trinketItem);
        UpdateEquipmentStatusEffects();
    }
    static string Prefab(ItemDrop.ItemData i) => i == null ? "" : i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name;

    public void UpdateEquipmentStatusEffects()
    {
        var sets = EquippedItems().Where(i => i.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(i.m_shared.m_setName))
            .GroupBy(i => i.m_shared.m_setName);
        foreach (var g in sets)
        {
            var se = g.First().m_shared.m_setStatusEffect;
            if (g.Count() >= g.First().m_shared.m_setSize) { if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se); }
            else m_seman.RemoveStatusEffect(se.NameHash());
        }
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (!fromInventoryGui && this is Player pl && pl.FindHoverObject() is GameObject hover && hover.GetComponentInParent<Interactable>() is Interactable target && target.UseItem(this, item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); return; }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player p) { p.ConsumeItem(inventory, item); return; }
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        drop.m_autoPickup = false;
        if (amount >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, item.GetIcon());
        return true;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup()) return false;
        var item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        ZNetScene.instance?.Destroy(go);
        if (go != null) Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid }
    public EffectList m_consumeItemEffects = new EffectList();
    public float m_maxStamina = 100f;
    public float m_interactDistance = 3f;
    public float m_autoPickupRange = 2.5f;
    [NonSerialized] public float m_stamina = 100f;
    [NonSerialized] public HashSet<string> m_knownRecipes = new HashSet<string>();
    [NonSerialized] public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] public Skills m_skills;
    [NonSerialized] public IDoodadController m_doodadController;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public bool m_attached, m_attachedToShip;
    [NonSerialized] public string m_playerName = "Viking";
    [NonSerialized] public long m_playerID = 1;
    [NonSerialized] public bool m_attack, m_attackHold, m_secondaryAttack, m_blocking, m_run, m_crouch;
    [NonSerialized] public List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();
    [NonSerialized] public bool m_noPlacementCost;
    [NonSerialized] public float m_knownTimer;

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_name = "Human";
        s_players.Add(this);
    }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlacementGhost(GameObject go) => go != null && go.name.Contains("(ghost)");
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public float GetStamina() => m_stamina;
    // Stamina comes back only a second after it was last used.
    [NonSerialized] public float m_staminaRegenTimer;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = 1f; }
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public bool IsRunning() => m_run;
    public bool IsCrouching() => m_crouch;
    /// <summary>
    /// Always false here. In the game it is true while the arrival intro plays.
    /// </summary>
    public bool InIntro() => false;
    // The noise a step makes fades as the player stands still.
    [NonSerialized] public float m_noiseRange; [NonSerialized] public Vector3 m_lastPos;
    public float GetNoiseRange() => m_noiseRange;
    public Ship GetStandingOnShip() => m_attachedToShip ? null : GetComponentInParent<Ship>();
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public bool TakeInput() => !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible();

    public override void Update()
    {
        base.Update();
        if (m_localPlayer != this || IsDead()) return;
        float dt = Time.deltaTime;
        if ((m_staminaRegenTimer -= dt) <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * dt);
        m_noiseRange = Mathf.Max(0f, m_noiseRange - 4f * dt);
        if (!m_attached && (transform.position - m_lastPos).sqrMagnitude > 1e-4f) m_noiseRange = Mathf.Max(m_noiseRange, m_run ? 30f : m_crouch ? 5f : 15f);
        m_lastPos = transform.position;
        bool input = TakeInput();
        if (input && m_doodadController == null)
            SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
                ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
        else SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        if (m_attack) { m_attack = false; StartAttack(null, false); }
        if (m_secondaryAttack) { m_secondaryAttack = false; StartAttack(null, true); }
        if (m_doodadController != null) UpdateDoodadControls(dt);
        if (input && ZInput.GetButtonDown("Use")) Interact(FindHoverObject(), false, ZInput.GetButton("AltPlace"));
        AutoPickup(dt);
        UpdateEnvStatusEffects();
        UpdateFood(dt);
        if ((m_knownTimer += dt) > 1f) { m_knownTimer = 0f; UpdateKnownRecipesList(); }
    }

    // A seated player goes where his seat goes (a ship's bench moves with the ship).
    public void LateUpdate()
    {
        if (m_attached && m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // movedir, jump, autoRun and dodge are dropped, so this call never makes the player walk,
        // jump or dodge as it does in the game.
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_blocking = blockHold; m_crouch = crouch; m_run = run;
    }

    // Items within reach (those spawned two metres ahead too) are pulled in and picked up; dropped ones and fish (taken with E) are not.
    void AutoPickup(float dt)
    {
        Vector3 at = transform.position + Vector3.up;
        foreach (var d in FindObjectsOfType<ItemDrop>())
        {
            float dist = Vector3.Distance(d.transform.position, at);
            if (!d.m_autoPickup || d.GetComponent<Fish>() != null || !d.isActiveAndEnabled || dist > m_autoPickupRange || !m_inventory.CanAddItem(d.m_itemData)) continue;
            if (dist < 0.3f) Pickup(d.gameObject); else d.transform.position += (at - d.transform.position).normalized * 15f * dt;
        }
    }

    public void UpdateEnvStatusEffects()
    {
        bool wet = EnvMan.instance != null && EnvMan.IsWet() && !m_attachedToShip;
        if (wet || IsSwimming()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f);
    }
    void UpdateFood(float dt)
    {
        foreach (var f in m_foods.ToList()) { f.m_time -= dt; if (f.m_time <= 0f) m_foods.Remove(f); }
    }

    public void UpdateDoodadControls(float dt)
    {
        if (m_doodadController == null) return;
        if (!m_doodadController.IsValid()) { StopDoodadControl(); return; }
        m_doodadController.ApplyControlls(Vector3.zero, transform.forward, false, false, false);
    }
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }
    public void StopDoodadControl() { m_doodadController?.OnUseStop(this); m_doodadController = null; }
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true; m_attachedToShip = onShip; m_attachPoint = attachPoint;
        if (attachPoint != null) transform.position = attachPoint.position;
    }
    public void AttachStop() { m_attached = false; m_attachedToShip = false; m_attachPoint = null; }

    /// <summary>
    /// Picks the nearest active Interactable within m_interactDistance, by straight distance from
    /// the player. The game finds the hover object with a ray from the camera.
    /// </summary>
    public GameObject FindHoverObject()
    {
        GameObject best = null; float bd = m_interactDistance;
        foreach (var mb in FindObjectsOfType<MonoBehaviour>())
        {
            if (!(mb is Interactable) || !mb.isActiveAndEnabled || mb.transform.IsChildOf(transform)) continue;
            float d = Vector3.Distance(mb.transform.position, transform.position);
            if (d <= bd) { bd = d; best = mb.gameObject; }
        }
        return best;
    }
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        if (go.GetComponentInParent<ItemDrop>() is ItemDrop drop) return Pickup(drop.gameObject);
        var i = go.GetComponentInParent<Interactable>();
        return i != null && i.Interact(this, hold, alt);
    }

    public override void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => base.UseItem(inventory, item, fromInventoryGui);

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || inventory == null) return false;
        var s = item.m_shared;
        var se = s.m_consumeStatusEffect;
        // one status of a category at a time: a second is refused while the first lasts
        if (se != null && (m_seman.HaveStatusEffect(se.NameHash()) || (se.m_category.Length > 0 && m_seman.m_statusEffects.Any(x => x.m_category == se.m_category))))
        { Message(MessageHud.MessageType.Center, "$msg_cantconsume"); return false; }
        if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
        {
            // Any food already eaten is refused. In the game the same food may be eaten again once
            // its timer runs low.
            if (m_foods.Count >= 3 || m_foods.Any(f => f.m_shared.m_name == s.m_name)) { Message(MessageHud.MessageType.Center, "$msg_nomore"); return false; }
            var food = item.Clone(); food.m_stack = 1; food.m_time = s.m_foodBurnTime; m_foods.Add(food);
        }
        if (se != null) m_seman.AddStatusEffect(se, true);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        inventory.RemoveOneItem(item);
        Message(MessageHud.MessageType.Center, "$msg_consumed " + s.m_name);
        return true;
    }

    public void UpdateKnownRecipesList()
    {
        foreach (var it in m_inventory.GetAllItems()) m_knownMaterial.Add(it.m_shared.m_name);
        foreach (var s in CraftingStation.m_allStations)
            if (s != null && s.isActiveAndEnabled && Vector3.Distance(s.transform.position, transform.position) <= s.m_discoverRange + s.m_rangeBuild) m_knownStations.Add(s.m_name);
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled || IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) || !HaveRequirements(r, true, 0)) continue;
            AddKnownRecipe(r);
            if (this == m_localPlayer) MessageHud.instance?.QueueUnlockMsg(r.m_item.m_itemData.GetIcon(), "$msg_newrecipe", r.m_item.m_itemData.m_shared.m_name);
        }
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public void AddKnownRecipe(Recipe recipe) { if (recipe?.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        var station = GetCurrentCraftingStation();
        foreach (var r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled) continue;
            bool stationOk = r.m_craftingStation == null || (station != null && station.m_name == r.m_craftingStation.m_name);
            if (!stationOk) continue;
            if (!IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) && !HaveRequirements(r, true, 1)) continue;
            available.Add(r);
        }
    }
    [NonSerialized] public CraftingStation m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation != null ? m_currentStation : CraftingStation.HaveBuildStationInRange(null, transform.position);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (discover)
        {
            if (recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return false;
            var needed = recipe.m_resources.Where(r => r.m_resItem != null && r.m_amount > 0).Select(r => IsKnownMaterial(r.m_resItem.m_itemData.m_shared.m_name));
            return m_noPlacementCost || (recipe.m_requireOnlyOneIngredient ? needed.Any(k => k) : needed.All(k => k));
        }
        if (!HaveRequirementItems(recipe, false, qualityLevel, amount)) return false;
        var station = recipe.GetRequiredStation(qualityLevel);
        if (station != null)
        {
            var near = CraftingStation.HaveBuildStationInRange(station.m_name, transform.position);
            if (near == null || near.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)) return false;
        }
        return true;
    }
    bool KnowStationLevel(string name, int level) => m_noPlacementCost || m_knownStations.Contains(name);
    [NonSerialized] public HashSet<string> m_knownStations = new HashSet<string>();

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (m_noPlacementCost) return true;
        foreach (var r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            int need = r.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < need)
                if (!piece.m_requireOnlyOneIngredient) return false;
        }
        return !piece.m_requireOnlyOneIngredient || piece.m_resources.Any(r => r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (piece.m_craftingStation != null && mode != RequirementMode.IsKnown && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null && !m_noPlacementCost) return false;
        if (m_noPlacementCost) return true;
        foreach (var r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            string n = r.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !IsKnownMaterial(n) : m_inventory.CountItems(n) < r.m_amount) return false;
        }
        return true;
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount)
    {
        foreach (var r in recipe.m_resources)
        {
            if (r.m_resItem == null) continue;
            int need = r.GetAmount(qualityLevel);
            var it = inventory.GetItem(r.m_resItem.m_itemData.m_shared.m_name);
            if (need > 0 && it != null && inventory.CountItems(it.m_shared.m_name) >= need) { amount = need; extraAmount = r.m_extraAmountOnlyOneIngredient; return it; }
        }
        amount = 0; extraAmount = 0; return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
        {
            if (r.m_resItem == null) continue;
            int n = r.GetAmount(qualityLevel) * multiplier;
            if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored and no valkyrie brings the player in, unlike the game.
        m_localPlayer = this;
        Game.instance?.GetPlayerProfile()?.LoadPlayerData(this);
        Message(MessageHud.MessageType.Center, "$msg_welcome");
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        var go = Instantiate(piece.gameObject, pos, rot);
        go.SetActive(true);
        var placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        placed.m_placeEffect.Create(pos, rot, go.transform);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        Message(MessageHud.MessageType.TopLeft, "$msg_built " + Localization.instance.Localize(piece.m_name));
        return true;
    }

    public void Save(ZPackage pkg)
    {
        // Only name, inventory, known recipes and custom data are written, with no format version,
        // and Load reads them back in this order. The game's save also holds skills, foods, known
        // stations and more.
        pkg.Write(m_playerName);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count); foreach (var s in m_knownRecipes) pkg.Write(s);
        pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }
    public void Load(ZPackage pkg)
    {
        m_playerName = pkg.ReadString();
        m_inventory.Load(pkg);
        int n = pkg.ReadInt(); m_knownRecipes.Clear(); for (int i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        n = pkg.ReadInt(); m_customData.Clear(); for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        foreach (var it in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { it.m_equipped = false; EquipItem(it, false); }
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        // A bare object with only a Container is made here, where the game spawns its tombstone
        // prefab.
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        var c = go.AddComponent<Container>();
        c.m_name = "$piece_tombstone";
        c.m_inventory = new Inventory(c.m_name, null, m_inventory.m_width, m_inventory.m_height + 1);
        c.m_inventory.MoveInventoryToGrave(m_inventory);
    }
    public void OnDeath() { m_dead = true; CreateTombStone(); Message(MessageHud.MessageType.Center, "$msg_youdied"); }
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand, m_helmet, m_backShield, m_backMelee;
    public SkinnedMeshRenderer m_bodyModel;
    public Texture m_emptyLegsTexture, m_emptyBodyTexture;
    [NonSerialized] public string m_rightItem = "", m_leftItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "";
    [NonSerialized] public GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;
    [NonSerialized] public List<GameObject> m_utilityItemInstances, m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances;
    [NonSerialized] public int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentTrinketItemHash;

    public void Awake()
    {
        if (m_rightHand == null) m_rightHand = Child("RightHand");
        if (m_leftHand == null) m_leftHand = Child("LeftHand");
        if (m_helmet == null) m_helmet = Child("Helmet");
    }
    Transform Child(string n) { var t = new GameObject(n).transform; t.SetParent(transform, false); return t; }
    public void Update() => UpdateEquipmentVisuals();

    public void UpdateEquipmentVisuals()
    {
        int h;
        if ((h = Hash(m_rightItem)) != m_currentRightItemHash) { m_currentRightItemHash = h; m_rightItemInstance = Attach(m_rightItemInstance, m_rightItem, m_rightHand); }
        if ((h = Hash(m_leftItem)) != m_currentLeftItemHash) { m_currentLeftItemHash = h; m_leftItemInstance = Attach(m_leftItemInstance, m_leftItem, m_leftHand); }
        if ((h = Hash(m_helmetItem)) != m_currentHelmetItemHash) { m_currentHelmetItemHash = h; m_helmetItemInstance = Attach(m_helmetItemInstance, m_helmetItem, m_helmet); }
        if ((h = Hash(m_chestItem)) != m_currentChestItemHash) { m_currentChestItemHash = h; m_chestItemInstances = Attach(m_chestItemInstances, m_chestItem); }
        if ((h = Hash(m_legItem)) != m_currentLegItemHash) { m_currentLegItemHash = h; m_legItemInstances = Attach(m_legItemInstances, m_legItem); }
        if ((h = Hash(m_shoulderItem)) != m_currentShoulderItemHash) { m_currentShoulderItemHash = h; m_shoulderItemInstances = Attach(m_shoulderItemInstances, m_shoulderItem); }
        if ((h = Hash(m_utilityItem)) != m_currentUtilityItemHash) { m_currentUtilityItemHash = h; m_utilityItemInstances = Attach(m_utilityItemInstances, m_utilityItem); }
        m_currentTrinketItemHash = Hash(m_trinketItem);
    }
    static int Hash(string n) => string.IsNullOrEmpty(n) ? 0 : n.GetStableHashCode();
    GameObject Attach(GameObject old, string item, Transform parent)
    {
        if (old != null) Destroy(old);
        if (string.IsNullOrEmpty(item)) return null;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        var src = prefab != null ? prefab.transform.Find("attach") : null;
        var go = src != null ? Instantiate(src.gameObject, parent ?? transform, false) : new GameObject(item);
        go.name = item;
        if (src == null) go.transform.SetParent(parent ?? transform, false);
        go.SetActive(true);
        return go;
    }
    List<GameObject> Attach(List<GameObject> old, string item)
    {
        if (old != null) foreach (var g in old) if (g != null) Destroy(g);
        var go = Attach(null, item, transform);
        return go == null ? null : new List<GameObject> { go };
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Values are only kept in this dictionary, and a trigger set here stays true. The game passes
    /// them to the Animator and shares them over the network.
    /// </summary>
    [NonSerialized] public Dictionary<int, object> m_values = new Dictionary<int, object>();
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetTrigger(string name) => m_values[GetHash(name)] = true;
    public void SetBool(string name, bool value) => m_values[GetHash(name)] = value;
    public void SetBool(int hash, bool value) => m_values[hash] = value;
    public void SetFloat(string name, float value) => m_values[GetHash(name)] = value;
    public void SetFloat(int hash, float value) => m_values[hash] = value;
    public void SetInt(string name, int value) => m_values[GetHash(name)] = value;
    public void SetInt(int hash, int value) => m_values[hash] = value;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
    [NonSerialized] public Player m_player;
    [NonSerialized] public Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    [NonSerialized] public Dictionary<SkillType, float> m_accumulator = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType t) => m_levels.TryGetValue(t, out var v) ? v : 0f;
    public float GetSkillFactor(SkillType t) => Mathf.Clamp01(GetSkillLevel(t) / 100f);
    public void RaiseSkill(SkillType t, float factor = 1f)
    {
        if (t == SkillType.None) return;
        float lvl = GetSkillLevel(t);
        if (lvl >= 100f) return;
        float acc = (m_accumulator.TryGetValue(t, out var a) ? a : 0f) + factor;
        float need = Mathf.Pow(Mathf.Floor(lvl + 1f), 1.5f) * 0.5f + 0.5f;
        if (acc >= need)
        {
            acc = 0f; m_levels[t] = Mathf.Floor(lvl) + 1f;
            m_player?.Message(MessageHud.MessageType.TopLeft, "Skill improved " + t + ": " + m_levels[t]);
        }
        m_accumulator[t] = acc;
    }
}

public class SEMan
{
    public static int s_statusEffectWet = "Wet".GetStableHashCode();
    public static int s_statusEffectCold = "Cold".GetStableHashCode();
    public static int s_statusEffectRested = "Rested".GetStableHashCode();
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short originPlayerId = 0)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        var se = ObjectDB.instance.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short originPlayerId = 0)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        if (!string.IsNullOrEmpty(se.m_startMessage)) m_character.Message(se.m_startMessageType, se.m_startMessage);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop(); m_statusEffects.Remove(se);
        return true;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "", m_startMessage = "", m_stopMessage = "", m_repeatMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft;
    public Sprite m_icon;
    public float m_ttl, m_cooldown;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;
    [NonSerialized] public int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());
    public StatusEffect Clone() { var c = Instantiate(this); c.name = name; c.m_nameHash = 0; return c; }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform); }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop()
    {
        if (m_character != null && !string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
    }
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect { }

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point, m_dir;
    public Character m_attacker;
    public Skills.SkillType m_skill;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "", m_drawAnimationState = "";
    public float m_attackRange = 1.5f, m_attackStamina = 10f, m_projectileVel = 10f, m_damageMultiplier = 1f;
    public bool m_hitTerrain = true, m_harvest;
    public GameObject m_spawnOnTrigger, m_attackProjectile;
    public EffectList m_triggerEffect = new EffectList(), m_startEffect = new EffectList();
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        if (character is Player p)
        {
            if (!p.HaveStamina(0f) && m_attackStamina > 0f) { p.Message(MessageHud.MessageType.Center, "$msg_nostamina"); return false; }
            p.UseStamina(m_attackStamina);
        }
        if (!string.IsNullOrEmpty(m_attackAnimation)) character.m_zanim?.SetTrigger(m_attackAnimation);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        return true;
    }
    public void OnAttackTrigger()
    {
        if (m_character == null) return;
        var t = m_character.transform;
        m_triggerEffect.Create(t.position, t.rotation);
        if (m_spawnOnTrigger != null) UnityEngine.Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
        if ((m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) && m_attackProjectile != null) FireProjectile();
        if (m_weapon != null && m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        if (m_character is Player p) p.RaiseSkill(m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.Unarmed, 0.2f);
    }
    void FireProjectile()
    {
        var t = m_character.transform;
        var pos = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        var aim = m_character.GetLookDir();
        var go = UnityEngine.Object.Instantiate(m_attackProjectile, pos, t.rotation);
        go.SetActive(true);
        var proj = go.GetComponent<Projectile>() ?? go.AddComponent<Projectile>();
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_attacker = m_character, m_skill = m_weapon.m_shared.m_skillType };
        proj.Setup(m_character, (aim + Vector3.up * 0.15f).normalized * m_projectileVel, 10f, hit, m_weapon, null);
        if (m_weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || m_weapon.m_shared.m_skillType == Skills.SkillType.Spears && m_attackType == AttackType.Projectile)
        {
            m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
    }
    public void Stop() { }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity = 9.81f, m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList();
    public bool m_spawnItemOnHit = true;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public ItemDrop.ItemData m_spawnItem;
    [NonSerialized] public HitData m_originalHitData;
    [NonSerialized] public bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_originalHitData = hitData;
        if (item != null && (item.m_shared.m_skillType == Skills.SkillType.Spears)) m_spawnItem = item;
    }
    public void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        var p = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        var next = p + m_vel * dt;
        // Only the ground and the water surface stop the projectile here, and it deals no damage.
        // The game's projectile checks for colliders along its path and damages what it hits.
        float water = Floating.GetLiquidLevel(next);
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(next) : 0f;
        if (next.y <= ground) { OnHit(null, new Vector3(next.x, ground, next.z), false, Vector3.up); return; }
        if (next.y <= water && ground < water) { OnHit(null, new Vector3(next.x, water, next.z), true, Vector3.up); return; }
        transform.position = next;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        if (m_spawnItem != null && m_spawnItemOnHit) ItemDrop.DropItem(m_spawnItem, 0, hitPoint + Vector3.up * 0.3f, Quaternion.identity);
        Destroy(gameObject);
    }
}
