using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// A fly from the shared biome swarm: hovers near its spot until you come close, then streaks off and
/// is gone. Interact to catch it for the fly bait item.
/// </summary>
internal sealed class FlyCritter : MonoBehaviour, Hoverable, Interactable
{
    public string Id = "";    // "cx,cz,slot,i" — shared across clients for the swarm

    private Vector3 _anchor, _target;
    private float _nextTarget, _dieAt;
    private bool _fleeing;
    // Cached: whether a custom fly model is available.
    private static bool? _hasModel;

    private double _endsAt;                 // server-time second the swarm window closes
    private Transform _wingL, _wingR;
    private FlyCloud _cloud;                // shared wing buzz + particle swarm
    private static Material _bodyMat, _eyeMat, _wingMat;
    private FishModelAnimator _anim;        // animated custom model, when one is available

    /// <summary>A custom per-fly body is available (bait_fly or fly): no vanilla cloud is spawned then.</summary>
    public static bool HasCustomModel => _hasModel ??= CustomModels.GetAnimated("bait_fly") != null || CustomModels.TryGetCustom("fly", out _, out _) || CustomModels.TryGetCustom("bait_fly", out _, out _);

    public static FlyCritter Create(Vector3 pos, FlyCloud cloud, string id, double endsAt)
    {
        var go = new GameObject("VDW_Fly");
        go.transform.position = pos;
        int item = LayerMask.NameToLayer("item");
        if (item >= 0) go.layer = item;

        var fly = go.AddComponent<FlyCritter>();
        fly._cloud = cloud;
        if (cloud != null) cloud.Add(fly);
        else
        {
            // No swarm (custom model wired, or vanilla prefabs missing): give it a visible body, because
            // the vanilla particle cloud it would otherwise lean on doesn't exist.
            var swarm = CustomModels.GetAnimated("bait_fly");     // an animated model first,
            if (swarm is not null)                                //   then a static mesh, then the default body.
            {
                fly._anim = CustomModels.SpawnAnimated(swarm, go.transform);
                fly._anim.Driven = true;
                fly._anim.Intensity = 0.15f;
            }
            else if (CustomModels.TryGetCustom("fly", out var customMesh, out var customMat)
                || CustomModels.TryGetCustom("bait_fly", out customMesh, out customMat))
            {
                var body = new GameObject("body");

                var mf = body.AddComponent<MeshFilter>();
                mf.sharedMesh = customMesh;

                var mr = body.AddComponent<MeshRenderer>();
                mr.sharedMaterial = customMat;

                body.transform.SetParent(go.transform, false);
            }
            else fly.BuildDefaultBody();
        }

        // Lone flies (no cloud around them) glow at night.
        if (cloud == null && EnvMan.instance != null && !EnvMan.IsDay())
            FireflyGlow.Add(go, id.GetHashCode());

        var col = go.AddComponent<SphereCollider>();
        // A cloud around the fly catches the aim more generously.
        col.radius = cloud != null ? 0.6f : 0.45f;

        fly._anchor = fly._target = pos;
        fly.Id = id;
        fly._endsAt = endsAt;
        fly._dieAt = float.MaxValue;  // ride out the shared swarm window
        return fly;
    }

    private void Update()
    {
        var local = Player.m_localPlayer;
        if (local == null || Time.time > _dieAt || (ZNet.instance != null && ZNet.instance.GetTimeSeconds() > _endsAt) || Vector3.Distance(local.transform.position, transform.position) > 45f)
        {
            Destroy(gameObject);
            return;
        }

        // Spooked when the player runs or attacks close by, or now and then when walking right up to it.
        // Latched once spooked so it commits to flying instead of eddying around the spot.
        if (!_fleeing)
        {
            float dist = Vector3.Distance(local.transform.position, transform.position);
            bool loud = local.IsRunning() || local.InAttack();
            bool casual = !local.IsCrouching() && dist < 1.5f;
            if ((loud && dist < 3f) || (casual && UnityEngine.Random.value < 0.05f * Time.deltaTime))
                FlyAway(share: true);
        }

        if (Time.time >= _nextTarget)
        {
            _target = _fleeing
                ? transform.position + (transform.position - local.transform.position).normalized * 6f + Vector3.up * 3f
                : _anchor + UnityEngine.Random.insideUnitSphere *
                (_cloud != null ? 0.4f : 0.8f);
            _nextTarget = Time.time + (_fleeing ? 10f : UnityEngine.Random.Range(0.4f, 1.1f));
        }

        float speed = _fleeing ? 8f : 1.6f;
        var next = Vector3.MoveTowards(transform.position, _target, speed * Time.deltaTime);
        next.y += Mathf.Sin(Time.time * 40f) * 0.004f;
        var toTarget = next - transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
        transform.position = next;
    }

    private void OnDestroy()
    {
        _cloud?.Remove(this);
    }

    // ---- default fly model: thorax, head and two flapping wings ------------------------------

    internal void BuildDefaultBody()
    {
        _bodyMat  ??= Mat(new Color(0.06f, 0.07f, 0.05f));
        _eyeMat   ??= Mat(new Color(0.35f, 0.08f, 0.05f));
        _wingMat  ??= Mat(new Color(0.85f, 0.9f, 0.95f, 0.45f));

        var thorax = Part(PrimitiveType.Capsule, new Vector3(0.022f, 0.022f, 0.045f), Vector3.zero, _bodyMat);
        thorax.localRotation = Quaternion.Euler(90f, 0f, 0f);          // capsule axis -> flight direction
        Part(PrimitiveType.Sphere, new Vector3(0.020f, 0.018f, 0.018f), new Vector3(0f, 0.002f, 0.026f), _eyeMat);
        _wingL = Part(PrimitiveType.Quad, new Vector3(0.035f, 0.018f, 1.0f), new Vector3(-0.020f, 0.012f, -0.004f), _wingMat);
        _wingR = Part(PrimitiveType.Quad, new Vector3(0.035f, 0.018f, 1.0f), new Vector3( 0.020f, 0.012f, -0.004f), _wingMat);
    }

    private static Material Mat(Color c) => new(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { color = c };

    private Transform Part(PrimitiveType type, Vector3 scale, Vector3 pos, Material mat)
    {
        var p = GameObject.CreatePrimitive(type);
        DestroyImmediate(p.GetComponent<Collider>());
        p.GetComponent<Renderer>().sharedMaterial = mat;
        p.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        p.transform.SetParent(transform, false);
        p.transform.localPosition = pos;
        p.transform.localScale = scale;
        return p.transform;
    }

    private void LateUpdate()
    {
        // Only the default body has a wing rig.
        if (_wingL == null || _wingR == null) return;
        float flap = Mathf.Sin(Time.time * 90f) * 35f;   // ~15 Hz wingbeat
        _wingL.localRotation = Quaternion.Euler(90f, 0f, 20f + flap);
        _wingR.localRotation = Quaternion.Euler(90f, 0f, -20f - flap);
    }

    public void FlyAway(bool share)
    {
        if (_fleeing) return;
        if (share) FlySwarm.Share(Id, false);
        _fleeing = true;
        _nextTarget = 0f;
        if (_anim != null) _anim.Intensity = 1f;   // the model panics too
        _dieAt = Mathf.Min(_dieAt, Time.time + 1.5f);   // gone shortly after taking off
    }

    // ---- Hoverable / Interactable -------------------------------------------------------------

    public string GetHoverText()
    {
        return _fleeing ? "" : Localization.instance.Localize("Fly\n[<color=yellow><b>$KEY_Use</b></color>] Catch");
    }
    public string GetHoverName() => "Fly";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || _fleeing || user is not Player player) return false;
        if (UnityEngine.Random.value > 0.7f)          // often you miss, it flits away
        {
            player.Message(MessageHud.MessageType.Center, "Missed! It got away.");
            FlyAway(share: true);
            return true;
        }
        var bait = ContentRegistry.BaitItems.TryGetValue("fly", out var b) ? b : null;
        var data = bait != null ? bait.GetComponent<ItemDrop>()?.m_itemData : null;
        if (data == null) return false;
        // Into the inventory; dropped on the ground only when it's full.
        if (player.GetInventory().CanAddItem(data, 1))
            player.GetInventory().AddItem(bait.name, 1, 1, 0, 0, "", false, false);
        else
            Drops.Spawn(bait.GetComponent<ItemDrop>(), 1, transform.position);
        player.Message(MessageHud.MessageType.TopLeft, "Caught a fly: " + Loc.Text(data.m_shared.m_name), 1, data.GetIcon());
        FlySwarm.Share(Id, true);                     // gone for the whole swarm
        Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
