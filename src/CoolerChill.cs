using System;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>A chest that owns an ice chest's behaviour — its own lid + frost and, on the
/// owning client, the chill. The inventory container itself stays a plain Container, so vanilla
/// save/serialization keeps working; this just does the cooler's side of things.</summary>
internal sealed class CoolerChill : MonoBehaviour
{
    private Container _cont;
    private ZNetView _nview;
    private LidDriver _lid;
    private Coolers.Tier _tier;
    private static readonly int InUse = "inUse".GetStableHashCode();

    /// <summary>How far the lid swings open.</summary>
    public const float OpenDeg = 68.3f;

    // The chill: the game's own "Cold" status-effect effects — the prefabs, not the status's
    // HUD icon. Only prefabs that carry particle systems are used. That Cold puff is wider than
    // the actual cooler, so our instance gets squared down and sits centred in the box.
    private GameObject _cold;
    private bool _coldOn;
    private static GameObject[] _coldPrefabs;

    private void Start()
    {
        _cont   = GetComponent<Container>();
        _nview  = GetComponent<ZNetView>();
        _tier   = Coolers.TierOfPlaced(this);
        var model = transform.Find("vdw_model");
        if (model != null) _lid = new LidDriver(model.gameObject, OpenDeg);
        if (_cont != null && _cont.GetInventory() != null)
            Coolers.CoolerInventories.Add(_cont.GetInventory());
        Coolers.Placed.Add(this);
    }

    private void OnDestroy()
    {
        if (_cont != null && _cont.GetInventory() != null)
            Coolers.CoolerInventories.Remove(_cont.GetInventory());
        Coolers.Placed.Remove(this);
    }

    /// Called once a second by the Coolers chill loop (owners only).
    public void Tick()
    {
        // The chill runs only on the owner, so each inventory is changed by a single client.
        if (_cont == null || _tier == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var inv = _cont.GetInventory(); if (inv == null) return;
        Coolers.Chill(inv, _tier);
    }

    /// The lid swings open while anyone's looking in (same "inUse" ZDO flag as the food chest),
    /// and the frost runs while it's open.
    private void Update()
    {
        if (_nview == null || !_nview.IsValid() || _cont == null) return;
        // Only the owner's Container knows who is looking in, so other clients read the shared
        // "inUse" ZDO flag, where 1 means open.
        bool open = _nview.IsOwner() ? _cont.IsInUse() : _nview.GetZDO().GetInt(InUse) == 1;
        _lid?.Update(open, Time.deltaTime);
        SetChill(open);
    }

    private void SetChill(bool open)
    {
        // This acts only when the open state changes, so Play and Stop are not called every frame.
        if (open == _coldOn) return;
        _coldOn = open;
        // The effect is built lazily on first open. If no prefabs exist, _cold stays null and the
        // lid still works.
        if (open && _cold == null) _cold = BuildCold();
        if (_cold == null) return;
        foreach (var ps in _cold.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (open) ps.Play(true);
            else      ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// Instantiates the Cold effect, scaled and centred over the cooler. Client effect copies
    /// get their ZNetViews removed and TimedDestruction stripped (they'd destroy themselves).
    private GameObject BuildCold()
    {
        // This is static, so the lookup and its log line run once for all coolers, including when
        // the result is empty.
        _coldPrefabs ??= ColdEffects();
        if (_coldPrefabs.Length == 0) return null;
        var model = transform.Find("vdw_model");
        var bounds = TackleBoxes.Bounds((model != null ? model.gameObject : gameObject));
        var holder = new GameObject("vdw_cold");
        holder.transform.SetParent(transform, false);
        // The effect sits 35% up the model's height. For bounds from y 0 to 1, that is y 0.35.
        holder.transform.position = new Vector3(bounds.center.x,
            bounds.min.y + bounds.size.y * 0.35f, bounds.center.z);
        var target = new Vector3(bounds.size.x * 0.7f, bounds.size.y * 0.3f, bounds.size.z * 0.6f);
        // Setting this while copying keeps the prefabs' ZNetViews from initialising as networked
        // objects. The previous value is restored in finally, even if Instantiate throws.
        bool wasForceDisableInit = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            foreach (var prefab in _coldPrefabs)
            {
                var copy = Instantiate(prefab, holder.transform, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                foreach (var nv in copy.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(nv);
                foreach (var td in copy.GetComponentsInChildren<TimedDestruction>(true)) DestroyImmediate(td);
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Hierarchy scaling lets the localScale set on each copy shrink its particles
                    // too.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.loop = true;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    var shape = ps.shape;
                    if (shape.enabled && (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer ||
                        shape.shapeType == ParticleSystemShapeType.MeshRenderer ||
                        shape.shapeType == ParticleSystemShapeType.Mesh))
                    {
                        // Mesh-shaped emitters get squared into a box the size of the cooler.
                        shape.shapeType = ParticleSystemShapeType.Box;
                        shape.scale = target;
                        shape.position = Vector3.zero;
                    }
                    // Copies start silent and cleared, so nothing shows until SetChill plays them
                    // on open.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                // The whole copy scales with cooler width against 0.8. A 1.0-wide cooler gives
                // target.x 0.7, so scale 0.875. Anything 1.14 or wider clamps to 1, and narrower
                // than about 0.34 clamps to 0.3.
                copy.transform.localScale = Vector3.one * Mathf.Clamp(target.x / 0.8f, 0.3f, 1f);
            }
        }
        finally { ZNetView.m_forceDisableInit = wasForceDisableInit; }
        return holder;
    }

    private static GameObject[] ColdEffects()
    {
        var status = ObjectDB.instance?.GetStatusEffect("Cold".GetStableHashCode());
        GameObject[] gos = status?.m_startEffects?.m_effectPrefabs?
            .Where(e => e != null && e.m_enabled && e.m_prefab != null)
            .Select(e => e.m_prefab)
            .Where(p => p.GetComponentsInChildren<ParticleSystem>(true).Length > 0)
            .ToArray();
        gos ??= Array.Empty<GameObject>();

        if (gos.Length == 0)
            Plugin.Log.LogWarning("Coolers: the game's Cold effect wasn't found; coolers open without their frost.");
        else
            Plugin.Log.LogDebug("Coolers: cold effect from " +
                string.Join(", ", gos.Select(p => p.name)) + ".");
        return gos;
    }
}
