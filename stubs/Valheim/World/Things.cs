// Stand-in for Valheim's world objects and game driver (Game, Pickable, TreeLog, TerrainOp, Ship, WearNTear, Destructible, SmokeSpawner).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simplified world objects for the game's driver, pickables, breakables, terrain ops, smoke, ships
/// and timed removal. Pickable asks its ZNetView for a pick RPC; the pick drops items and
/// broadcasts the picked state, and that state either hides a child until the respawn timer runs
/// out or removes the object. Destructible, TreeLog and WearNTear subtract each hit's total damage
/// and remove themselves at zero or below. Ship steps its speed setting up or down on control
/// presses and moves its own transform. Each removal goes through a valid ZNetView when one exists
/// and otherwise through Unity's Destroy.
/// </summary>
public enum PlayerStatType { Deaths, Jumps, Fish, Fish0, Fish1, Fish2, Fish3, Fish4, Fish5 }

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_started;
    public PlayerProfile m_playerProfile;
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Start() => m_started = true;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// In this stub the allowPlayerProfile argument is ignored and totals go only into this
    /// object's m_stats dictionary, so nothing is written to the PlayerProfile, unlike the game,
    /// which records player stats on the profile.
    /// </summary>
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool allowPlayerProfile = true)
    {
        m_stats[stat] = (m_stats.TryGetValue(stat, out var v) ? v : 0f) + amount;
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_picked;
    public double m_pickedTime;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    public void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && ZNet.instance != null
            && ZNet.instance.GetTimeSeconds() - m_pickedTime > m_respawnTimeMinutes * 60f)
            SetPicked(false);
    }

    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : Utils.GetPrefabName(gameObject);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector?.Create(at, Quaternion.identity, null, 1f);
        int total = m_amount + bonus;
        for (int i = 0; i < total && m_itemPrefab != null; i++) Drop(m_itemPrefab, i, 1);
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetPicked", true);
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        var pos = transform.position + Vector3.up * m_spawnOffset + new Vector3(0.2f * offset, 0f, 0f);
        var go = Instantiate(prefab, pos, Quaternion.identity);
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null) drop.SetStack(stack);
    }

    public void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked && ZNet.instance != null) m_pickedTime = ZNet.instance.GetTimeSeconds();
        m_nview?.GetZDO()?.Set(ZDOVars.s_picked, picked);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (picked && m_respawnTimeMinutes <= 0f) m_nview.Destroy();
    }

}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public bool m_destroyed;

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null || hit.m_toolTier < m_minToolTier) return;
        m_hitEffect?.Create(transform.position, Quaternion.identity, null, 1f);
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy();
    }

    public void Destroy()
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation, null, 1f);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public bool m_destroyed;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null || hit.m_toolTier < m_minToolTier) return;
        m_hitEffect?.Create(transform.position, Quaternion.identity, null, 1f);
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy();
    }

    public void Destroy()
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation, null, 1f);
        var wood = ZNetScene.instance?.GetPrefab("Wood");
        if (wood != null) Instantiate(wood, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    /// <summary>
    /// In this stub a terrain op changes no ground at all: it only plays its placed effect and
    /// destroys itself, unlike Valheim, where placing a TerrainOp levels, raises, smooths or paints
    /// the terrain within its radii.
    /// </summary>
    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        m_onPlacedEffect?.Create(transform.position, Quaternion.identity, null, 1f);
        Destroy(gameObject);
    }

    public float GetRadius()
    {
        float r = 0f;
        if (m_settings.m_level) r = Mathf.Max(r, m_settings.m_levelRadius);
        if (m_settings.m_raise) r = Mathf.Max(r, m_settings.m_raiseRadius);
        if (m_settings.m_smooth) r = Mathf.Max(r, m_settings.m_smoothRadius);
        return Mathf.Max(r, m_settings.m_paintRadius);
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;

    public void Awake() => s_allInstances.Add(this);
    public void OnDestroy() => s_allInstances.Remove(this);

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || hit == null) return;
        float health = zdo.GetFloat("health", m_health) - hit.GetTotalDamage();
        zdo.Set("health", health);
        m_hitEffect?.Create(transform.position, Quaternion.identity, null, 1f);
        if (health <= 0f) Destroy();
    }

    public bool Remove(bool blockDrop = false)
    {
        Destroy();
        return true;
    }

    public void Destroy()
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation, null, 1f);
        m_onDestroyed?.Invoke();
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public float m_testRadius = 0.5f;
    public float m_time;
    public int m_spawned;

    public void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        Spawn();
    }

    public void Spawn()
    {
        if (IsBlocked()) return;
        m_spawned++;
        if (m_smokePrefab != null) Destroy(Instantiate(m_smokePrefab, transform.position, Quaternion.identity), 2f);
    }

    public bool IsBlocked()
    {
        foreach (var c in Physics.OverlapSphere(transform.position + Vector3.up * 0.5f, m_testRadius))
            if (c != null && !c.isTrigger && !c.transform.IsChildOf(transform.root)) return true;
        return false;
    }
}

public class Ladder : MonoBehaviour
{
    public Transform m_targetPos;
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public Speed m_speed;
    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public GameObject m_rudderObject;
    public Transform m_controlGuiPos;
    public bool m_hasSail = true;
    public float m_waterLevelOffset;
    public float m_sailForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_backwardForce = 50f;
    public float m_rudderSpeed = 0.5f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_waterImpactDamage = 10f;
    public float m_rudderValue;
    public bool m_forwardPressed, m_backwardPressed;
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Forward() =>
        m_speed = m_speed switch { Speed.Back => Speed.Stop, Speed.Stop => Speed.Slow, Speed.Slow => Speed.Half, _ => Speed.Full };

    public void Backward() =>
        m_speed = m_speed switch { Speed.Full => Speed.Half, Speed.Half => Speed.Slow, Speed.Slow => Speed.Stop, _ => Speed.Back };

    public void Stop() => m_speed = Speed.Stop;
    public Speed GetSpeedSetting() => m_speed;

    public void ApplyControlls(Vector3 dir)
    {
        bool fwd = dir.z > 0.5f, back = dir.z < -0.5f;
        if (fwd && !m_forwardPressed) Forward();
        if (back && !m_backwardPressed) Backward();
        m_forwardPressed = fwd;
        m_backwardPressed = back;
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * Time.deltaTime * m_rudderSpeed, -1f, 1f);
    }

    public void Update() => Move(Time.deltaTime);

    /// <summary>
    /// In this stub the ship moves its transform at a fixed speed per setting (Back -1, Slow 2,
    /// Half 4, Full 7 per second), turns by up to 20 degrees per second from the rudder, and stops
    /// when the next position's ground rises above water level minus 0.5. There is no rigidbody,
    /// buoyancy or sail wind, unlike Valheim's physics-driven Ship.
    /// </summary>
    public void Move(float dt)
    {
        float v = m_speed switch { Speed.Back => -1f, Speed.Slow => 2f, Speed.Half => 4f, Speed.Full => 7f, _ => 0f };
        if (v == 0f || dt <= 0f) return;
        transform.rotation = Quaternion.Euler(0f, m_rudderValue * 20f * dt, 0f) * transform.rotation;
        var next = transform.position + transform.forward * v * dt;
        var zs = ZoneSystem.instance;
        if (zs != null && zs.GetGroundHeight(next) > zs.m_waterLevel - 0.5f) { m_speed = Speed.Stop; return; }
        transform.position = next;
    }

}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public string m_hoverText = "$piece_ship_controls";
    public Ship m_ship;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";

    public void Awake() { if (m_ship == null) m_ship = GetComponentInParent<Ship>(); }

    public bool IsValid() => this != null && m_ship != null;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_ship == null) return false;
        player.StartDoodadControl(this);
        if (m_attachPoint != null) player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        return true;
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => m_ship?.ApplyControlls(moveDir);
    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public void OnUseStop(Player player) => player.AttachStop();
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public float m_at = -1f;
    public void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => m_at = Time.time + m_timeout;
    public void Update() { if (m_at >= 0f && Time.time >= m_at) DestroyNow(); }
    public void DestroyNow()
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}
