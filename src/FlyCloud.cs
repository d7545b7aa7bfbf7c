using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// One shared buzzing swarm for a spawn: vanilla Flies/FireFlies particle prefab plus Insect_Wings.
/// Members (FlyCritter) register; when the last leaves, the cloud stops and destroys itself. Vanilla
/// assets load once, from the prefab cache or through their soft reference.
/// </summary>
internal sealed class FlyCloud : MonoBehaviour
{
    private static GameObject _flies, _fireflies;
    private static AudioClip _wings;
    private static bool _loaded;

    private readonly List<FlyCritter> _members = new();
    private int _started;
    private ParticleSystem[] _systems = Array.Empty<ParticleSystem>();
    private float[] _rates = Array.Empty<float>();
    private AudioSource _buzz;
    private float _buzzVolume;

    public static FlyCloud Create(Vector3 pos, bool night)
    {
        LoadAssets();
        var prefab = night && _fireflies != null ? _fireflies : _flies;
        if (prefab == null) return null;

        var go = new GameObject("VDW_FlyCloud");
        go.transform.position = pos;
        // Keep the vanilla prefab's network view from registering this local copy.
        bool forceDisable = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            var child = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity, go.transform);
            // The vanilla prefab drags in a TimedDestruction that would delete the cloud mid-swarm.
            foreach (var timed in child.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.Destroy(timed);
        }
        finally
        {
            ZNetView.m_forceDisableInit = forceDisable;
        }
        var cloud = go.AddComponent<FlyCloud>();
        cloud._systems = go.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var ps in cloud._systems) FitToSwarm(ps);
        cloud._rates = cloud._systems.Select(ps => ps.emission.rateOverTimeMultiplier).ToArray();

        // Wing buzz for daytime flies, following the cloud.
        if (_wings != null && prefab == _flies)
        {
            var src = go.AddComponent<AudioSource>();
            src.clip = _wings;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 12f;
            src.volume = cloud._buzzVolume = 0.5f;
            src.outputAudioMixerGroup = FishingFx.SfxGroup;
            src.time = UnityEngine.Random.Range(0f, _wings.length);   // neighbouring clouds never buzz in unison
            src.Play();
            cloud._buzz = src;
        }
        return cloud;
    }

    /// <summary>The vanilla cloud emits across a much larger shape than a 2-4 fly swarm. Rescale and
    /// densify each emitter to hug the flies (only the per-instance copy is touched).</summary>
    private static readonly Vector3 SwarmSize = new(1.4f, 0.9f, 1.4f);

    private static void FitToSwarm(ParticleSystem ps)
    {
        var shape = ps.shape;
        if (!shape.enabled) return;
        var v = shape.scale;
        float prev = Mathf.Max(0.01f, v.x * v.y * v.z);
        shape.scale = SwarmSize;
        float cull = Mathf.Clamp(SwarmSize.x * SwarmSize.y * SwarmSize.z / prev, 0.15f, 1f);
        var em = ps.emission;  // compensate the density loss emission-side
        em.rateOverTimeMultiplier *= cull * 2.5f;
        var main = ps.main;    // and a touch bolder so the swarm still reads at distance
        main.startSizeMultiplier *= 1.5f;
        ps.Clear();
        ps.Play(true);         // pick up the new shape immediately
    }

    private static void LoadAssets()
    {
        if (_loaded) return;
        _loaded = true;
        _flies = LoadVanilla<GameObject>("Flies");
        _fireflies = LoadVanilla<GameObject>("FireFlies");
        _wings = LoadVanilla<AudioClip>("Insect_Wings");
    }

    /// <summary>Tries Jotunn's prefab cache first, then loads the asset through its soft reference.</summary>
    private static T LoadVanilla<T>(string name) where T : UnityEngine.Object
    {
        try
        {
            var prefab = PrefabManager.Cache.GetPrefab<T>(name);
            if (prefab != null) return prefab;
            var sr = AssetManager.Instance.GetSoftReference<T>(name);
            if (!sr.IsValid) return null;
            sr.Load();
            return sr.Asset;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Flies: couldn't load vanilla '{name}' ({ex.Message}).");
            return null;
        }
    }

    public void Add(FlyCritter fly)
    {
        _members.Add(fly);
        _started = _members.Count;
    }

    public void Remove(FlyCritter fly)
    {
        if (this == null || !_members.Remove(fly)) return;
        // Thin the cloud with the member count (proportional to the start) and quiet the buzz, so the
        // last staying fly doesn't sit under a full swarm; the cloud shuts off with the final member.
        float ratio = _started > 0 ? (float)_members.Count / _started : 0f;
        for (int i = 0; i < _systems.Length; i++)
        {
            if (_systems[i] == null) continue;
            var em = _systems[i].emission;
            em.rateOverTimeMultiplier = _rates[i] * ratio;
            if (_members.Count == 0) _systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (_buzz != null) _buzz.volume = _buzzVolume * ratio;
        if (_members.Count == 0) Destroy(gameObject, 4f);   // let the last particles fade out
    }

    private void Update()
    {
        var local = Player.m_localPlayer;
        if (local == null || Vector3.Distance(local.transform.position, transform.position) > 60f)
            Destroy(gameObject);
    }
}
