using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    internal static class VanillaFx
    {
        private static readonly Color Frost = new(0.58f, 0.91f, 1f);
        private static readonly Color SkyBolt = new(0.6f, 0.85f, 1f);
        private static readonly Color FrostCloud = new(0.78f, 0.9f, 1f, 0.55f);
        private static readonly Color BrightBolt = new(0.75f, 0.92f, 1f);
        private static readonly Color StormPuff = new(0.72f, 0.85f, 1f, 0.7f);

        /// <summary>
        /// Keyed by fish id. Arguments are vanilla prefab, child path found with Transform.Find,
        /// keep-light, tint, rate and size. A pair may repeat across entries and still be warned
        /// about only once.
        /// </summary>
        private static readonly Dictionary<string, Fx[]> FishFx = new()
        {
            ["eikthyr_elver"] = new[]
            {
                new Fx("SwordNiedhoggLightning", "attach/default/glow/Lightning", true, BrightBolt, 2.4f, 0.62f) { AlongBody = true },
                new Fx("StaffLightning", "attach/Loaded/Clouds", false, StormPuff, 1f, 1f),
            },
            ["elder_bass"] = new[]
            {
                new Fx("SwordNiedhoggNature", "attach/default/glow/Spores", true, null, 1.6f, 1.8f),
                new Fx("SwordNiedhoggNature", "attach/default/glow/Spores_World", false, null, 1.6f, 1.8f),
            },
            ["bonemass_catfish"] = new[]
            {
                new Fx("BowDraugrFang", "attach/DraugrFangBow/Particle System", false, null, 1.1f, 0.9f),
                new Fx("BowDraugrFang", "attach/Point light", true, null, 1f, 1f),
            },
            ["moder_scale"] = new[]
            {
                new Fx("MaceSilver", "attach/effects/soft cloud", false, FrostCloud, 0.5f, 0.7f),
                new Fx("MaceSilver", "attach/effects/vfx_BloodHit 1", false, null, 1f, 1f),
            },
            ["yagluthgill"] = new[]
            {
                new Fx("SwordDyrnwyn", "attach/Burny vfx", false, null, 1f, 1f),
                new Fx("SwordDyrnwyn", "attach/Point Light", true, null, 1f, 1f),
            },
            ["queen_eel"] = new[]
            {
                new Fx("StaffSkeleton", "attach/fi_vil_combs_props_bone_skull/equiped/flames", true, null, 1.5f, 0.6f),
                new Fx("StaffSkeleton", "attach/fi_vil_combs_props_bone_skull/equiped/embers", false, null, 1f, 1f),
            },
            ["fimbul_salmon"] = new[]
            {
                new Fx("StaffIceShards", "attach/default (1)/effects/embers (1)", true, Frost, 2f, 1f),
                new Fx("MaceSilver", "attach/effects/soft cloud", false, FrostCloud, 0.5f, 0.7f),
            },
            ["odinfin"] = new[]
            {
                new Fx("SwordMistwalker", "attach/Mistwalker/Particle System", false, null, 2f, 1f),
                new Fx("SwordMistwalker", "attach/Mistwalker/Point light", true, null, 1f, 1f),
            },
            ["thorhammerhead"] = new[]
            {
                new Fx("SwordNiedhoggLightning", "attach/default/glow/Lightning", true, null, 0.6f, 0.7f),
                new Fx("SwordNiedhoggLightning", "attach/default/glow/Clouds", false, null, 1f, 1f),
            },
            ["fenringfin"] = new[]
            {
                new Fx("SwordNiedhoggBlood", "attach/default/glow/Swirls", false, null, 1.5f, 0.5f) { Orbit = 2.5f },
                new Fx("SwordNiedhoggBlood", "attach/default/glow/blood drip", false, null, 1f, 1f),
            },
        };
        /// <summary>
        /// Same layout, keyed by rod id. These are laid along the Rod.N bones when the model has
        /// them.
        /// </summary>
        private static readonly Dictionary<string, Fx[]> RodFx = new()
        {
            ["yggdrasil"] = new[]
            {
                new Fx("SwordNiedhoggNature", "attach/default/glow/Spores", false, null, 1f, 1f),
            },
            ["ashwood"] = new[]
            {
                new Fx("SwordDyrnwyn", "attach/Burny vfx", false, null, 0.18f, 0.36f) { Life = 0.42f, Skip = new[] { "flare" }, Vary = true },
                new Fx("SwordDyrnwyn", "attach/Point Light", true, null, 1f, 1f),
            },
            ["frostwood"] = new[]
            {
                new Fx("MaceSilver", "attach/effects/vfx_BloodHit 1", false, null, 0.5f, 0.6f),
                new Fx("MaceSilver", "attach/effects/soft cloud", false, FrostCloud, 0.35f, 0.15f) { Life = 0.5f },
            },
            ["leviathan"] = new[]
            {
                new Fx("SwordMistwalker", "attach/Mistwalker/Particle System", false, null, 1f, 1f),
            },
            ["allfather"] = new[]
            {
                new Fx("SwordMistwalker", "attach/Mistwalker/Particle System", false, null, 0.5f, 0.55f),
                new Fx("MaceSilver", "attach/effects/vfx_BloodHit 1", false, null, 0.4f, 0.6f),
                new Fx("SwordNiedhoggLightning", "attach/default/glow/Lightning", false, null, 0.55f, 0.65f) { Ribbon = true },
                new Fx("SwordMistwalker", "attach/Mistwalker/Point light", true, SkyBolt, 1f, 1f),
            },
        };
        private static readonly Dictionary<string, Fx[]> BoxFx = new()
        {
            ["mistlands"] = new[]
            {
                new Fx("SwordMistwalker", "attach/Mistwalker/Particle System", false, new Color(0.7f, 0.45f, 1f), 0.3f, 0.55f),
            },
            ["swamp"] = new[]
            {
                new Fx("StaffFireball", "attach/equiped/embers", false, null, 1.6f, 1.3f),
                new Fx("SwordDyrnwyn", "attach/Burny vfx", false, null, 0.12f, 0.3f) { Life = 0.4f, Skip = new[] { "flare" } },
            },
            ["mountain"] = new[]
            {
                new Fx("MaceSilver", "attach/effects/vfx_BloodHit 1", false, null, 0.3f, 0.5f),
                new Fx("MaceSilver", "attach/effects/soft cloud", false, FrostCloud, 0.2f, 0.3f) { Life = 0.6f },
            },
        };
        private static readonly Dictionary<string, Fx[]> LureFx = new()
        {
            ["lure_sparkler"] = new[]
            {
                new Fx("Sparkler", "attach", true, null, 0.8f, 0.6f) { LightRange = 6f, LightBoost = 2.2f, AllOn = true },
            },
        };
        /// <summary>
        /// This set holds both missing-source keys and the "dump:" keys of the content log, and it
        /// is never cleared.
        /// </summary>
        private static readonly HashSet<string> Warned = new();

        /// <summary>
        /// Each effect is copied onto every joint, so every copy emits at half rate.
        /// </summary>
        private const float BoneRate = 0.5f;
        /// <summary>
        /// Eight entries, so joint 9 reuses the first value.
        /// </summary>
        private static readonly float[] VaryPattern = { 0.55f, 1.15f, 0.8f, 1.35f, 0.65f, 1f, 0.5f, 1.25f };

        public static void AttachToBox(GameObject root, string boxId)
        {
            // The empty "vdw_fx" child marks effects as already added, so repeated calls add
            // nothing. It is created only when Attach gets past its emitter and mesh checks, so a
            // root with no usable mesh is tried again on the next call.
            if (!BoxFx.TryGetValue(boxId, out var fx) || root.transform.Find("vdw_fx") != null) return;
            Attach(root.transform, fx, Emitter(root.transform), "tacklebox_" + boxId);
        }

        public static void AttachToLure(GameObject root, string baitId)
        {
            if (!LureFx.TryGetValue(baitId, out var fx) || root.transform.Find("vdw_fx") != null) return;
            Attach(root.transform, fx, Emitter(root.transform), "lure_" + baitId);
        }

        public static void AttachToFish(GameObject root, string fishId)
        {
            if (!FishFx.TryGetValue(fishId, out var fx) || root.transform.Find("vdw_fx") != null) return;
            Attach(root.transform, fx, Emitter(root.transform), "fish_" + fishId);
        }

        public static void AttachToRod(GameObject itemPrefab, string rodId)
        {
            if (!RodFx.TryGetValue(rodId, out var fx)) return;
            // Rods are searched under their "attach" child when it exists, otherwise under the
            // prefab root.
            Transform attach = itemPrefab.transform.Find("attach") ?? itemPrefab.transform;
            if (attach.Find("vdw_fx") != null) return;

            // the rod's own bones, when it has them, win over the whole-mesh emitter
            if (AttachAlongBones(attach, fx, "rod_" + rodId)) return;

            Attach(attach, fx, Emitter(attach), "rod_" + rodId);
        }

        // Lays a copy of each effect source on every joint of the model's Rod.1, Rod.2, ... chain,
        // each one stretched from its bone to the next (the last to Rod.Tip). Lights are kept once,
        // on the middle joint. False when the model has fewer than two such bones, and then the
        // caller falls back to the whole model.
        private static bool AttachAlongBones(Transform attach, Fx[] list, string what)
        {
            List<Transform> chain = new();
            // Bones are numbered from 1 and the search stops at the first missing number, so
            // Rod.1, Rod.2, Rod.4 gives a chain of two. Inactive children count.
            for (int i = 1; ; i++)
            {
                Transform b = attach.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Rod." + i);
                if (b == null) break;
                chain.Add(b);
            }
            // Rod.Tip may be absent. The last joint then has no end point and is skipped.
            Transform tip = attach.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Rod.Tip");
            // With fewer than two joints nothing has been created yet, so the whole-mesh fallback
            // can still add its own marker.
            if (chain.Count < 2) return false;

            // This is the marker the "vdw_fx" guards look for. The copies themselves hang off the
            // bones, not this object.
            GameObject go = new("vdw_fx");
            go.transform.SetParent(attach, false);
            int n = 0;

            foreach (Fx fx in list)
            {
                Transform src = Source(fx);
                if (src == null) continue;

                for (int i = 0; i < chain.Count; i++)
                {
                    Transform bone = chain[i];
                    Transform next = i + 1 < chain.Count ? chain[i + 1] : tip;
                    if (next == null) continue;
                    // With 5 joints the middle is index 2. With 4 it is also index 2, the third
                    // joint.
                    bool middle = i == chain.Count / 2;

                    // A fixed pattern, not a random seed: the same every run.
                    float taper = fx.Vary ? VaryPattern[i % VaryPattern.Length] : 1f;
                    // A light source without particles is only copied once, onto the middle joint.
                    if (fx.Light && !middle && src.GetComponentsInChildren<ParticleSystem>(true).Length == 0) continue;

                    // The copy is parented straight to the bone, not to the marker.
                    GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, bone, false);
                    copy.name = "vdw_fx_" + src.name;
                    // The source may be inactive in its prefab, so the copy is switched on.
                    copy.SetActive(true);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.transform.localScale = Vector3.one;

                    foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
                        if (r is MeshRenderer or SkinnedMeshRenderer) r.enabled = false;
                    foreach (var c in copy.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(c);
                    // The list is copied first because destroying during the walk would change it.
                    // A child whose parent was already destroyed compares equal to null.
                    foreach (var t in copy.GetComponentsInChildren<Transform>(true)
                                          .Where(t => fx.Skip.Contains(t.name)).ToArray())
                        if (t != null && t != copy.transform)
                            UnityEngine.Object.DestroyImmediate(t.gameObject);

                    // The span is in the bone's local frame. spanLen turns it into world length
                    // using only the x scale: 0.5 local at scale 2 is 1.
                    Vector3 span = bone.InverseTransformPoint(next.position);
                    float spanLen = span.magnitude * bone.lossyScale.x;

                    foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        // Local simulation keeps particles on their joint while the rod swings.
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        main.scalingMode = ParticleSystemScalingMode.Shape;
                        if (fx.Tint is Color tint) main.startColor = tint;
                        main.startSizeMultiplier *= fx.Size * taper;
                        // This is a stronger slowdown than the whole-mesh path's 0.4, since each
                        // joint's box is small.
                        main.startSpeedMultiplier *= 0.15f;
                        main.startLifetimeMultiplier *= fx.Life * taper;

                        var noise = ps.noise;
                        if (noise.enabled) noise.strengthMultiplier *= fx.Size;
                        var trails = ps.trails;
                        if (trails.enabled)
                        {
                            // Ribbon trails would join the copies into one long line across the
                            // joints; unless the effect asks for the ribbon, each particle keeps
                            // a short trail of its own.
                            if (trails.mode == ParticleSystemTrailMode.Ribbon && !fx.Ribbon)
                            {
                                trails.mode = ParticleSystemTrailMode.PerParticle;
                                // The lifetime is set, not multiplied, so any vanilla trail length
                                // is replaced.
                                trails.lifetimeMultiplier = 0.35f;
                            }
                            // The width keeps a floor of half the vanilla width.
                            trails.widthOverTrailMultiplier *= Mathf.Max(fx.Size, 0.5f);
                        }
                        // The source's orbital and radial drift is cleared; the shape along the
                        // joint gives the spread instead.
                        var orbit = ps.velocityOverLifetime;
                        if (orbit.enabled) { orbit.orbitalXMultiplier = 0; orbit.orbitalYMultiplier = 0; orbit.orbitalZMultiplier = 0; orbit.radialMultiplier = 0; }

                        // A thin box in the bone's own frame, reaching from this joint to the next.
                        var shape = ps.shape;
                        shape.enabled = true;
                        shape.shapeType = ParticleSystemShapeType.Box;
                        shape.boxThickness = Vector3.zero;
                        shape.position = span * 0.5f;
                        shape.rotation = Quaternion.FromToRotation(Vector3.up, span).eulerAngles;
                        // A world radius of 0.04 converted to bone units. At bone scale 0.5 this
                        // is 0.08. The floor stops a zero scale from dividing by zero.
                        float r = 0.04f / Mathf.Max(bone.lossyScale.x, 1e-4f);
                        shape.scale = new Vector3(r, span.magnitude, r);

                        var emission = ps.emission;
                        // Worked example: Rate 0.18, a joint 0.3 long, BoneRate 0.5, taper 1.15
                        // gives 0.18 × 0.3 × 0.5 × 1.15 ≈ 0.031 of the source rate. The clamp
                        // keeps joints under 0.1 from going silent and joints over 1 from
                        // flooding.
                        float flow = fx.Rate * Mathf.Clamp(spanLen, 0.1f, 1f) * BoneRate * taper;
                        emission.rateOverTimeMultiplier *= flow;
                        emission.rateOverDistanceMultiplier *= flow;
                        // Bursts are scaled down like the rate, but never below one particle.
                        var bursts = new ParticleSystem.Burst[emission.burstCount];
                        emission.GetBursts(bursts);
                        for (int b = 0; b < bursts.Length; b++)
                            bursts[b].count = new ParticleSystem.MinMaxCurve(Mathf.Max(1, bursts[b].count.constant * fx.Rate * BoneRate));
                        emission.SetBursts(bursts);

                        ps.Play(true);
                    }

                    // Only the first light of the copy on the middle joint is kept, halfway along it.
                    var lights = copy.GetComponentsInChildren<Light>(true);
                    for (int l = 0; l < lights.Length; l++)
                    {
                        // Only the Light component is destroyed. Its object and any particles on
                        // it stay.
                        if (!fx.Light || !middle || l > 0) UnityEngine.Object.DestroyImmediate(lights[l]);
                        else
                        {
                            // A source range of 1 is raised to 2, then becomes 3.
                            lights[l].range = Mathf.Max(lights[l].range, 2f) * 1.5f;
                            lights[l].transform.localPosition = span * 0.5f;
                            if (fx.Tint is Color tint) lights[l].color = tint;
                        }
                    }
                    n++;
                }
            }

            if (n > 0) Plugin.Log.LogDebug($"Effects: '{what}' carries {n} vanilla effect copies along its bones.");
            return n > 0;
        }

        // The renderer effects are emitted from: the biggest skinned mesh not made by us,
        // otherwise the biggest enabled plain mesh.
        private static Renderer Emitter(Transform t)
        {
            // Skinned meshes are taken even when disabled or inactive. Plain meshes must be
            // enabled. Size is compared in mesh space, ignoring scale. The result is null when
            // neither kind exists.
            return t.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.sharedMesh != null && !r.name.StartsWith("vdw_"))
                    .OrderByDescending(r => r.sharedMesh.bounds.size.sqrMagnitude).FirstOrDefault()
                ?? (Renderer)t.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => r.enabled && r.GetComponent<MeshFilter>()?.sharedMesh != null)
                    .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude).FirstOrDefault();
        }

        private static Transform Source(Fx fx)
        {
            // ObjectDB may not exist yet during early loading. The lookup then yields null and the
            // effect is skipped with a warning.
            var prefab = PrefabManager.Instance.GetPrefab(fx.Prefab) ?? ObjectDB.instance?.GetItemPrefab(fx.Prefab);
            var src = prefab != null ? prefab.transform.Find(fx.Path) : null;
            // Each missing prefab/path pair is warned about once for the process, however many
            // items use it.
            if (src == null && Warned.Add(fx.Prefab + "/" + fx.Path))
                Plugin.Log.LogWarning($"Effects: '{fx.Path}' not found on vanilla '{fx.Prefab}'; that effect is left out.");
            return src;
        }

        private static void Attach(Transform parent, Fx[] list, Renderer emitter, string what)
        {
            if (emitter == null) { Plugin.Log.LogWarning($"Effects: '{what}' has no model to emit from."); return; }
            var mesh = emitter is SkinnedMeshRenderer sr ? sr.sharedMesh : emitter.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return;

            // Bounds are OBJECT-space extents; without the renderer's own lossy scale a 40cm
            // piece that sits at 0.35 local scale would read as full-size and blow its trails.
            float extent = Vector3.Scale(mesh.bounds.size, emitter.transform.lossyScale).magnitude
                / Mathf.Max(parent.lossyScale.x, 1e-4f);
            // Emission and light range follow the model's size within sane limits; particle
            // sizes shrink for small models but never grow past vanilla's own.
            float size = Mathf.Clamp(extent, 0.4f, 8f);
            // Worked example: a mesh 1 × 0.2 × 0.2 gives a diagonal of about 1.04. At renderer
            // scale 0.35 under a parent of scale 1, extent is about 0.36, so size clamps to 0.4
            // and rate to 0.3. An extent of 2.4 or more gives rate 1.
            float rate = Mathf.Clamp(extent / 1.2f, 0.3f, 1f);

            GameObject go = new("vdw_fx");
            go.transform.SetParent(parent, false);
            int n = 0;

            foreach (Fx fx in list)
            {
                Transform src = Source(fx);
                if (src == null) continue;

                GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, go.transform, false);
                copy.name = "vdw_fx_" + src.name;
                copy.SetActive(true);
                // standalone sources carry their leaves inside an inactive child, not on the root
                if (fx.AllOn)
                    foreach (var child in copy.GetComponentsInChildren<Transform>(true)) child.gameObject.SetActive(true);
                // Logs what each source holds, once per item and prefab, so a missing or
                // silent effect can be traced.
                if (Warned.Add("dump:" + what + "/" + fx.Prefab))
                    Plugin.Log.LogInfo($"Effects: '{what}' copies {fx.Prefab}/{fx.Path}: "
                        + string.Join(", ", copy.GetComponentsInChildren<Transform>(true).Select(t => t.name
                            + (t.gameObject.activeSelf ? "" : " (off)")
                            + (t.GetComponent<ParticleSystem>() is ParticleSystem p
                                ? $" [particles, rate {p.emission.rateOverTimeMultiplier:0.#}/s + {p.emission.rateOverDistanceMultiplier:0.#}/m]" : "")
                            + (t.GetComponent<Light>() != null ? " [light]" : ""))));
                // The copy is moved from the marker to the emitter's own transform. The zeroed
                // pose then puts it at the mesh origin, so the "vdw_fx" marker ends up holding
                // none of the copies.
                copy.transform.SetParent(emitter.transform, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;

                // several of these prefabs carry their own flipbook and dust billboard meshes,
                // which would walk over the item mesh; every mesh in the copy is a vanilla part
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer or SkinnedMeshRenderer) r.enabled = false;
                foreach (var c in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(c);
                // The list is copied first; destroying a child while walking the hierarchy would
                // change it.
                foreach (var t in copy.GetComponentsInChildren<Transform>(true)
                                      .Where(t => fx.Skip.Contains(t.name)).ToArray())
                    UnityEngine.Object.DestroyImmediate(t.gameObject);

                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                    if (fx.Tint is Color tint) main.startColor = tint;
                    main.startSizeMultiplier *= rate * fx.Size;
                    main.startSpeedMultiplier *= 0.4f;
                    // d is the shrink factor shared by noise, trails and stretched billboards. For
                    // example, rate 0.3 × Size 1.6 gives 0.48.
                    float d = rate * fx.Size;
                    var noise = ps.noise;
                    if (noise.enabled) noise.strengthMultiplier *= d;
                    var trails = ps.trails;
                    if (trails.enabled)
                    {
                        // Ribbon trails are turned into short per-particle trails, then
                        // shortened with the particle size; the width keeps a floor.
                        if (trails.mode == ParticleSystemTrailMode.Ribbon)
                        {
                            trails.mode = ParticleSystemTrailMode.PerParticle;
                            trails.lifetimeMultiplier = 0.35f;
                        }
                        // After a ribbon conversion this is 0.35 × d. At d 0.5 it becomes 0.175.
                        trails.lifetimeMultiplier *= d;
                        trails.widthOverTrailMultiplier *= Mathf.Max(d, 0.5f);
                    }
                    var render = ps.GetComponent<ParticleSystemRenderer>();
                    if (render != null && render.renderMode == ParticleSystemRenderMode.Stretch)
                    { render.lengthScale *= d; render.velocityScale *= d; }
                    // The source's own orbital and radial drift is cleared.
                    var orbit = ps.velocityOverLifetime;
                    if (orbit.enabled) { orbit.orbitalXMultiplier = 0; orbit.orbitalYMultiplier = 0; orbit.orbitalZMultiplier = 0; orbit.radialMultiplier = 0; }
                    // Particles circle the model's longest axis, about the centre of its mesh.
                    if (fx.Orbit > 0f)
                    {
                        var wb = mesh.bounds;
                        var e = wb.extents;
                        // Ties go to x, then y. A cube orbits about x.
                        int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        orbit.enabled = true;
                        orbit.space = ParticleSystemSimulationSpace.Local;
                        orbit.x = orbit.y = orbit.z = new ParticleSystem.MinMaxCurve(0f);
                        orbit.orbitalX = new ParticleSystem.MinMaxCurve(axis == 0 ? fx.Orbit : 0f);
                        orbit.orbitalY = new ParticleSystem.MinMaxCurve(axis == 1 ? fx.Orbit : 0f);
                        orbit.orbitalZ = new ParticleSystem.MinMaxCurve(axis == 2 ? fx.Orbit : 0f);
                        // The offset is the mesh-space centre of the bounds, so the circle is
                        // centred on the model rather than its pivot.
                        orbit.orbitalOffsetX = new ParticleSystem.MinMaxCurve(wb.center.x);
                        orbit.orbitalOffsetY = new ParticleSystem.MinMaxCurve(wb.center.y);
                        orbit.orbitalOffsetZ = new ParticleSystem.MinMaxCurve(wb.center.z);
                        orbit.radial = new ParticleSystem.MinMaxCurve(0f);
                        // Speed is set to zero, not scaled, so the orbit is the only motion.
                        main.startSpeedMultiplier = 0f;
                        // particles live longer so they get further round before dying
                        main.startLifetimeMultiplier *= 1.5f;
                    }
                    // vanilla sources ride the model's own shape, so the sparks run along it;
                    // they are parented into this hierarchy, so they follow the attach pose too
                    var shape = ps.shape;
                    shape.enabled = true;
                    // The cast holds because Emitter returns only skinned or plain mesh renderers.
                    if (emitter is SkinnedMeshRenderer skin) { shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape.skinnedMeshRenderer = skin; }
                    else { shape.shapeType = ParticleSystemShapeType.MeshRenderer; shape.meshRenderer = (MeshRenderer)emitter; }
                    shape.position = Vector3.zero;
                    shape.rotation = Vector3.zero;
                    shape.scale = Vector3.one;
                    if (fx.AlongBody)
                    {
                        // A box down the model's long axis rather than its surface, so the
                        // particles run up and down the body instead of spraying off every face.
                        var wb = mesh.bounds;
                        var e = wb.extents;
                        int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
                        // a third of the thickness across, nearly the full length along
                        Vector3 box = wb.size * 0.35f;
                        // Bounds of 2 × 0.4 × 0.3 give a box of 1.8 × 0.14 × 0.105.
                        box[axis] = wb.size[axis] * 0.9f;
                        shape.shapeType = ParticleSystemShapeType.Box;
                        shape.boxThickness = Vector3.zero;
                        shape.position = wb.center;
                        shape.scale = box;
                        // local space keeps the particles on the body while it moves
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        main.startSpeedMultiplier = 0f;
                        // and they drift less off it
                        if (noise.enabled) noise.strengthMultiplier *= 0.3f;
                        if (orbit.enabled) { orbit.x = orbit.y = orbit.z = new ParticleSystem.MinMaxCurve(0f); }
                    }
                    // Lifetime is scaled here only when Life differs from 1.
                    if (fx.Life != 1f) main.startLifetimeMultiplier *= fx.Life;
                    var em = ps.emission;
                    // Only the per-second rate follows the model here; the per-distance rate is
                    // left as vanilla's. A size of 4 doubles it, and Rate 2.4 at size 0.4 gives
                    // about 1.52.
                    em.rateOverTimeMultiplier *= fx.Rate * Mathf.Sqrt(size);
                    ps.Play(true);
                }

                var lights = copy.GetComponentsInChildren<Light>(true);
                for (int l = 0; l < lights.Length; l++)
                {
                    if (!fx.Light || l > 0) UnityEngine.Object.DestroyImmediate(lights[l]);
                    else
                    {
                        // Worked example: a source range of 5 on a size 8 model gives 5 × 3 = 15,
                        // and a range of 1 at size 0.4 gives 2 × 0.6 = 1.2. A set LightRange
                        // ignores both.
                        lights[l].range = fx.LightRange > 0f ? fx.LightRange : Mathf.Max(lights[l].range, 2f) * Mathf.Clamp(size, 0.6f, 3f);
                        lights[l].intensity *= fx.LightBoost;
                        // The copy sits at the mesh origin, so this puts the light at the centre
                        // of the mesh bounds.
                        lights[l].transform.localPosition = mesh.bounds.center;
                        if (fx.Tint is Color tint) lights[l].color = tint;
                    }
                }
                n++;
            }

            if (n > 0) Plugin.Log.LogDebug($"Effects: '{what}' carries {n} vanilla effect(s).");
        }

        /// <summary>
        /// Rate, Size and Life are multipliers on the vanilla values, and 1 leaves them unchanged.
        /// A null Tint keeps vanilla's colours.
        /// </summary>
        private sealed class Fx
        {
            public string Prefab = "", Path = "";
            public float Rate = 1f, Size = 1f, Life = 1f;
            public Color? Tint;
            public bool Light; public float LightBoost = 1f;
            public string[] Skip = Array.Empty<string>();
            public float Orbit; // orbital speed about the model's longest axis
            public bool AlongBody; // emits from a box down the model's longest axis
            public bool Ribbon; // keeps vanilla's ribbon trails when laid along bones
            public bool Vary;   // each joint along the bones gets its own taper
            public float LightRange; // a fixed light range instead of one scaled with the model
            public bool AllOn; // the source ships under an inactive child that carries the whole read
            /// <summary>
            /// The arguments run in the order of the table entries: prefab, path, light, tint,
            /// rate, size.
            /// </summary>
            public Fx(string prefab, string path, bool light = false, Color? tint = null, float rate = 1f, float size = 1f)
            { Prefab = prefab; Path = path; Light = light; Tint = tint; Rate = rate; Size = size; }
        }
    }
}
