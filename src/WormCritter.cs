using System;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// A rain worm rising from the ground. A free one is for the taking. They burrow back after a
/// few minutes, or as soon as the rain stops.
/// </summary>
internal sealed class WormCritter : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// In metres along the ground normal. Place uses it at rise 0.
    /// </summary>
    private const float Depth = 0.06f;                  // retracted: barely proud of the ground

    private Vector3 _ground;
    private Vector3 _normal;
    private float _bornAt;
    /// <summary>
    /// A negative value means not burrowing yet. Once set, it never goes back.
    /// </summary>
    private float _burrowStart = -1f;
    private float _burrowAt;
    private float _heading;
    private Transform[] _segments;
    private Transform _model;
    private bool _animated;
    /// <summary>
    /// One material shared by every segmented worm.
    /// </summary>
    private static Material _mat;

    public static WormCritter Create(Vector3 ground, Vector3 normal)
    {
        var go = new GameObject("VDW_RainWorm");
        // The "item" layer (reserved by the game) is what gives holding F anything to land on.
        int layer = LayerMask.NameToLayer("item");
        if (layer >= 0)
        {
            go.layer = layer;
        }
        var worm = go.AddComponent<WormCritter>();
        worm._ground = ground;
        worm._normal = normal;
        worm._heading = UnityEngine.Random.Range(0f, 360f);
        // It emerges rather than popping into being: ease up out of the ground.
        worm._bornAt = Time.time;
        // It stays out 60 to 120 seconds unless the rain stops first.
        worm._burrowAt = Time.time + UnityEngine.Random.Range(60f, 120f);

        // What it looks like comes from the animated model when it has one, the static custom
        // body when it has that, and the plain segments otherwise. The body rides on its own
        // child transform, so the hover collider below is never moved around.
        GameObject animPrefab = CustomModels.GetAnimated("bait_worm");
        if (animPrefab != null)
        {
            FishModelAnimator anim = CustomModels.SpawnAnimated(animPrefab, go.transform);
            anim.Driven = true;                         // the worm crawls on its own transform
            anim.Intensity = 0.15f;
            var skinned = anim.GetComponentInChildren<SkinnedMeshRenderer>();
            if (skinned != null && skinned.sharedMesh != null)
            {
                // Lifts the model so its lowest vertex sits on the ground. A bounds minimum of
                // -0.02 at scale 2 lifts it 0.04 m.
                anim.transform.localPosition = Vector3.up *
                    (-skinned.sharedMesh.bounds.min.y * skinned.transform.lossyScale.y);
            }
            worm._model = anim.transform;
            worm._animated = true;
        }
        else if (CustomModels.TryGetCustom("bait_worm", out var mesh, out var bodyMat))
        {
            // The custom worm mesh, resting on the ground.
            var body = new GameObject("body");
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = bodyMat;
            body.transform.SetParent(go.transform, false);
            var b = mesh.bounds;
            // Centres the mesh over the root and rests its bottom on the ground.
            body.transform.localPosition = new Vector3(-b.center.x, -b.min.y, -b.center.z);
            worm._model = body.transform;
        }
        else
        {
            worm.BuildDefaultBody();
        }

        var col = go.AddComponent<SphereCollider>();
        col.radius = 0.2f;
        col.center = new Vector3(0f, 0.05f, 0f);
        // Starts fully retracted, at Depth below the ground.
        worm.Place(0f);
        return worm;
    }

    private void BuildDefaultBody()
    {
        if (_mat == null)
        {
            // Falls back to a sprite shader where Standard isn't available.
            _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
            {
                color = new Color(0.55f, 0.3f, 0.27f)
            };
            if (_mat.HasProperty("_Glossiness"))
            {
                _mat.SetFloat("_Glossiness", 0.7f);
            }
        }

        const int segments = 7;
        _segments = new Transform[segments];
        for (int i = 0; i < segments; i++)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Only the root sphere should catch the hover. Removing these immediately leaves no
            // segment collider for even a frame.
            UnityEngine.Object.DestroyImmediate(s.GetComponent<Collider>());
            s.GetComponent<Renderer>().sharedMaterial = _mat;
            s.transform.SetParent(transform, false);
            // Tapered: fat near the middle, finer toward the ends.
            float taper = 1f - Mathf.Abs(i - 2.5f) / (segments - 1);
            s.transform.localScale = new Vector3(0.022f, 0.018f, 0.03f) * taper;
            _segments[i] = s.transform;
        }
    }

    private void Place(float rise)
    {
        // rise 0 puts it Depth below the surface along the normal. rise 1 puts it on the surface.
        var up = Quaternion.FromToRotation(Vector3.up, _normal);
        transform.SetPositionAndRotation(
            _ground + _normal * Mathf.Lerp(-Depth, 0f, rise),
            up * Quaternion.Euler(0f, _heading, 0f));
    }

    private void Update()
    {
        var me = Player.m_localPlayer;
        // No local player, or more than 45 m away, removes it at once.
        if (me == null || Vector3.Distance(me.transform.position, transform.position) > 45f)
        {
            Destroy(gameObject);
            return;
        }

        // It goes back in under its own power: after however long it's meant to stay, or as
        // soon as the rain lets up. Starting to withdraw commits it to finishing; if the
        // weather changes in the middle of that, it doesn't reverse back out.
        if (_burrowStart < 0f && (Time.time > _burrowAt || !RainWorms.Raining))
        {
            _burrowStart = Time.time;
        }
        // Emerges over 1.5 seconds.
        float rise = Mathf.Clamp01((Time.time - _bornAt) / 1.5f);
        if (_burrowStart >= 0f)
        {
            // Withdraws over 2 seconds. Min means a worm still emerging sinks from where it is
            // rather than jumping up. One second in, rise is capped at 0.5.
            rise = Mathf.Min(rise, 1f - (Time.time - _burrowStart) / 2f);
            if (rise <= 0f)
            {
                Destroy(gameObject);
                return;
            }
        }

        // Meanders: ambles a little and lets its head roam, never settling.
        _heading += Mathf.Sin(Time.time * 0.7f + _bornAt) * 20f * Time.deltaTime;
        var up = Quaternion.FromToRotation(Vector3.up, _normal);
        Vector3 forward = up * Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;
        // Crawls at between 0 and 1.5 cm per second, pulsing roughly twice a second.
        _ground += forward * (0.015f * Time.deltaTime * (0.5f + 0.5f * Mathf.Sin(Time.time * 3f)));
        Place(rise);

        // The wriggle: a travelling wave down the body. Animated models are driven by the
        // animator instead.
        float wave = Time.time * 4f + _bornAt;
        if (_segments != null)
        {
            for (int i = 0; i < _segments.Length; i++)
            {
                // Seven segments sit 2 cm apart, from -0.06 to 0.06 m along the body.
                float along = (i - (_segments.Length - 1) / 2f) * 0.02f;
                _segments[i].localPosition = new Vector3(
                    Mathf.Sin(wave - i * 0.9f) * 0.012f, 0.008f, along);
            }
        }
        else if (_model != null && !_animated)
        {
            _model.localRotation = Quaternion.Euler(0f, Mathf.Sin(wave) * 12f, 0f);
        }
    }

    /// <summary>
    /// Uses the worm bait's localized item name, or "Worm" if no bait item is known.
    /// </summary>
    private static string Name => BaitSources.WormBait != null
        ? Loc.Text(BaitSources.WormBait.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
        : "Worm";

    public string GetHoverText()
    {
        if (_burrowStart >= 0f)
        {
            // A withdrawing worm shows no prompt, matching Interact refusing it.
            return "";
        }
        return Localization.instance.Localize(
            Name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => Name;

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key is ignored so one press takes one worm. Only players can take it.
        if (hold || _burrowStart >= 0f || user is not Player player)
        {
            return false;
        }

        var bait = BaitSources.WormBait;
        var data = bait != null ? bait.GetComponent<ItemDrop>()?.m_itemData : null;
        if (data == null)
        {
            return false;
        }
        if (player.GetInventory().CanAddItem(data, 1))
        {
            // Adds one worm at quality 1.
            player.GetInventory().AddItem(bait.name, 1, 1, 0, 0L, "", false);
        }
        else
        {
            // A full inventory doesn't lose it: it comes out at the worm's spot.
            Drops.Spawn(bait.GetComponent<ItemDrop>(), 1, transform.position);
        }
        // The same message shows whether it went to the inventory or to the ground.
        player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + Name, 1, data.GetIcon());
        Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
