using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>Gives a fly a soft glow that pulses: emissive per-instance material copies plus a small
/// point light without shadows. The material copies are destroyed with the fly.</summary>
internal sealed class FireflyGlow : MonoBehaviour
{
    private static readonly Color Glow = new(0.85f, 1.0f, 0.30f);
    private Material[] _mats = Array.Empty<Material>();
    private Light _light;
    private float _phase;

    public static void Add(GameObject fly, int seed)
    {
        var glow = fly.AddComponent<FireflyGlow>();
        glow._phase = (seed & 0xffff) / 65535f * Mathf.PI * 2f;

        var mats = new List<Material>();
        foreach (var r in fly.GetComponentsInChildren<Renderer>(true))
        {
            var mat = r.material;          // per-instance copy so the pulse touches only this fly
            mat.EnableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Glow * 2.5f);
            mats.Add(mat);
        }
        glow._mats = mats.ToArray();

        var lightObj = new GameObject("glow");
        lightObj.transform.SetParent(fly.transform, false);
        glow._light = lightObj.AddComponent<Light>();
        glow._light.type = LightType.Point;
        glow._light.color = Glow;
        glow._light.range = 1.8f;
        glow._light.shadows = LightShadows.None;
    }

    private void Update()
    {
        // Slow per-fly flicker, offset by seed so a swarm never pulses in unison.
        float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.2f + _phase);
        float pulse = 0.35f + 0.65f * Mathf.Pow(wave, 3f);
        if (_light != null) _light.intensity = 1.4f * pulse;
        foreach (var mat in _mats)
            if (mat != null && mat.HasProperty("_EmissionColor"))
                mat.SetColor("_EmissionColor", Glow * (0.6f + 3f * pulse));
    }

    private void OnDestroy()
    {
        foreach (var mat in _mats) if (mat != null) Destroy(mat);
    }
}
