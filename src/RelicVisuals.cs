using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Utility relics and the crown, worn on the model, and the scale cape's
    /// retexture.
    ///
    /// The pearl belt rides the hips, the rune necklace the chest and the crown
    /// the head, each skinned to the body bones around it so it moves with the
    /// body. The crown rides the helmet slot and hides the helmet it replaces;
    /// the others hide the utility item they replace.
    /// </summary>
    internal static class RelicVisuals
    {
        private const string ScaleCape = "buff_relic_scale_cape";
        private const string PearlModel = "buff_relic_pearl";
        private const string PearlItem = "VDW_Buff_relic_pearl";
        private const string RuneModel = "buff_rune_njord";
        private const string RuneItem = "VDW_Buff_rune_njord";

        // The utility item instances are read off VisEquipment by reflection.
        private static readonly FieldInfo UtilityInstances =
            AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");

        private sealed class Worn
        {
            public string Item = "", Model = "", Label = "";
            public string[] Anchor = { "Hips" };
            public string Parent = "Hips";
            public string[] Bones = { "Hips" };
            /// <summary>Fraction of the weight given to the attach bone.</summary>
            public float Strength = 1f;
            public Vector4 Fit;            // x, y, z (metres), w = scale
            public Vector3 Rot = Vector3.zero;
            /// <summary>
            /// Stretch on its own axes, times the scale: 1 is the model as it came out.
            /// </summary>
            public Vector3 Shape = Vector3.one;
            public bool Helmet;            // rides m_currentHelmetItemHash instead of the utility slot
            private int _hash;
            /// <summary>
            /// Zero marks "not yet computed", so an item whose stable hash is zero is rehashed on
            /// each read, with the same result.
            /// </summary>
            public int Hash => _hash != 0
                ? _hash
                : _hash = StringExtensionMethods.GetStableHashCode(Item);
        }

        // The pearl belt rides the hips.
        private static readonly Worn Pearl = new Worn
        {
            Item = PearlItem, Model = PearlModel, Label = "Pearl belt",
            // Skinned to the belt bones, so the weight stays in the waist.
            Fit = new Vector4(0f, 0.29f, 0.01f, 1f), Shape = new Vector3(1.0f, 1.10f, 1.10f),
            Bones = new[] { "Hips", "Spine", "Spine1", "LeftUpLeg", "RightUpLeg" },
        };
        // Njord's rune hangs on the chest, placed from the neck.
        private static readonly Worn Rune = new Worn
        {
            Item = RuneItem, Model = RuneModel, Label = "Rune necklace",
            Anchor = new[] { "Neck", "Spine2" }, Parent = "Spine2",
            Bones = new[] { "Spine1", "Spine2", "Neck", "LeftShoulder", "RightShoulder" },
            // Half the weight on the attach bone.
            Strength = 0.5f,
            Fit = new Vector4(0f, 0.09f, 0.06f, 1.2f), Shape = new Vector3(1.00f, 1.00f, 1.15f),
        };

        // The regalia, on the Head bone, so it moves with the head. It rides the
        // helmet slot.
        private static readonly Worn Regalia = new Worn
        {
            Item = "VDW_Buff_regalia_njord", Model = "buff_regalia_njord",
            Label = "Regalia crown", Helmet = true,
            Anchor = new[] { "Head" }, Parent = "Head", Bones = new[] { "Head" },
            Fit = new Vector4(0.005f, 0.15f, 0.07f, 1f),
            // Tilted back a little.
            Rot = new Vector3(-10f, 0f, 0f),
            // Narrower than the model as it came out.
            Shape = new Vector3(0.80f, 1.00f, 1.00f),
        };

        private static readonly Worn[] WornRelics = { Pearl, Rune, Regalia };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The settings file a tuned placement is saved to. It is read once, when
        /// the first relic needs it, and written after each tune.
        /// </summary>
        private static string FitFile => Path.Combine(BepInEx.Paths.ConfigPath,
            "ValheimDeepWaters", "worn_fit.txt");

        /// <summary>
        /// Anything that is neither the crown nor the pearl is saved as the rune.
        /// </summary>
        private static string Key(Worn w) => ReferenceEquals(w, Regalia) ? "crown"
            : ReferenceEquals(w, Pearl) ? "pearl" : "rune";

        private static void SaveFits()
        {
            try
            {
                // Each line is a key and ten numbers, the eleven fields LoadFits requires. At most
                // four decimals are kept, so 0.00512 is saved as 0.0051.
                var lines = new[] { Regalia, Pearl, Rune }.Select(w => string.Join(" ",
                    new[] { Key(w) }.Concat(new[] { w.Fit.x, w.Fit.y, w.Fit.z, w.Fit.w,
                        w.Rot.x, w.Rot.y, w.Rot.z, w.Shape.x, w.Shape.y, w.Shape.z }
                        .Select(v => v.ToString("0.####", Inv)))));
                Directory.CreateDirectory(Path.GetDirectoryName(FitFile));
                File.WriteAllLines(FitFile, lines);
            }
            catch (Exception ex)
            {
                ValheimDeepWaters.Plugin.Log.LogWarning(
                    $"Worn fit: couldn't save {FitFile}: {ex.Message}");
            }
        }

        private static bool _fitsLoaded;

        private static void LoadFits()
        {
            if (_fitsLoaded) return;
            // Set before reading, so a file that fails to read is not tried again and later tunes
            // stay in memory.
            _fitsLoaded = true;
            try
            {
                if (!File.Exists(FitFile)) return;
                foreach (var line in File.ReadAllLines(FitFile))
                {
                    // Empty entries are dropped, so runs of spaces between numbers still give
                    // eleven fields.
                    var f = line.Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // Lines with any other field count, or an unknown name, are skipped.
                    var rel = f.Length == 11 ? WornByName(f[0]) : null;
                    if (rel == null) continue;
                    // The whole line is parsed before anything is assigned, so a bad number leaves
                    // that relic untouched; the throw ends the read, while relics read earlier
                    // keep their values.
                    var n = f.Skip(1).Select(s =>
                        float.Parse(s, Inv)).ToArray();
                    rel.Fit = new Vector4(n[0], n[1], n[2], n[3]);
                    rel.Rot = new Vector3(n[4], n[5], n[6]);
                    rel.Shape = new Vector3(n[7], n[8], n[9]);
                }
                // Logged whenever the file exists, even if no line matched.
                ValheimDeepWaters.Plugin.Log.LogInfo(
                    $"Worn fit: hand-tuned placements loaded from {FitFile}");
            }
            catch (Exception ex)
            {
                ValheimDeepWaters.Plugin.Log.LogWarning(
                    $"Worn fit: couldn't read {FitFile}: {ex.Message}");
            }
        }

        /// <summary>Which relics the dial turns.</summary>
        public static string WornNames { get { return "crown, pearl, rune"; } }
        private static Worn WornByName(string name)
        {
            // Only the first letter decides: "c", "Crown" or "cape" all pick the crown; an empty
            // name gives null.
            return name.StartsWith("c", StringComparison.OrdinalIgnoreCase) ? Regalia
                : name.StartsWith("p", StringComparison.OrdinalIgnoreCase) ? Pearl
                : name.StartsWith("r", StringComparison.OrdinalIgnoreCase) ? Rune
                : null;
        }

        /// <summary>
        /// Set one axis of one worn relic. <paramref name="relic"/> picks the
        /// relic, <paramref name="axis"/> the dial: x, y and z move it in
        /// metres; scale, pitch, yaw and roll are a single number;
        /// sx, sy, sz stretch it along its own axes.
        /// With <paramref name="nudge"/> the value is added to what is there.
        /// Refits immediately, so the change can be seen on the model, and saves.
        /// </summary>
        public static string Tune(Player p, string relic, string axis, float value,
            bool nudge)
        {
            LoadFits();
            var w = WornByName(relic);
            if (w == null) return $"Unknown relic '{relic}' ({WornNames}).";
            float Apply(float old) => nudge ? old + value : value;
            // A null axis throws here.
            switch (axis.ToLowerInvariant())
            {
                case "x": w.Fit.x = Apply(w.Fit.x); break;
                case "y": w.Fit.y = Apply(w.Fit.y); break;
                case "z": w.Fit.z = Apply(w.Fit.z); break;
                case "scale": case "s": w.Fit.w = Apply(w.Fit.w); break;
                case "pitch": w.Rot.x = Apply(w.Rot.x); break;
                case "yaw": w.Rot.y = Apply(w.Rot.y); break;
                case "roll": w.Rot.z = Apply(w.Rot.z); break;
                case "width": case "sx": w.Shape.x = Apply(w.Shape.x); break;
                case "height": case "sy": w.Shape.y = Apply(w.Shape.y); break;
                case "depth": case "sz": w.Shape.z = Apply(w.Shape.z); break;
                default: return "Axis: x, y, z, scale, pitch, yaw, roll, sx (width), sy (height), sz (depth)";
            }
            // Refit only throws the models away; they come back with the new values on the next
            // equipment refresh.
            Refit(p);
            SaveFits();
            string line = Describe(w);
            ValheimDeepWaters.Plugin.Log.LogInfo($"Worn fit: {line}");
            return line;
        }

        public static string Describe(string relic)
        {
            LoadFits();
            var w = WornByName(relic);
            return w != null ? Describe(w) : $"Unknown relic '{relic}' ({WornNames}).";
        }

        private static string Describe(Worn w)
        {
            return $"{w.Label}: x {w.Fit.x:0.000} y {w.Fit.y:0.000} z {w.Fit.z:0.000}"
                + $" | scale {w.Fit.w:0.00} sx {w.Shape.x:0.00} sy {w.Shape.y:0.00}"
                + $" sz {w.Shape.z:0.00}"
                + $" | pitch {w.Rot.x:0.0} yaw {w.Rot.y:0.0} roll {w.Rot.z:0.0}";
        }

        /// <summary>
        /// Throw the worn relics away so the next equipment change rebuilds them
        /// through the patch, which puts the current Fit, Shape and Rot to work.
        /// </summary>
        private static void Refit(Player p)
        {
            var vis = p.GetComponent<VisEquipment>();
            if (vis == null) return;
            // Remove takes the model and the component.
            foreach (var r in vis.GetComponents<WornRelic>()) r.Remove();
        }

        public static void Apply(GameObject prefab, string baseName)
        {
            // Only the scale relic gets the cape retexture.
            if (baseName == "buff_relic_scale") RetextureCape(prefab);

            // The worn models replace what the prefab shows, so the prefab's own
            // attached model is hidden too.
            if (baseName == PearlModel || baseName == RuneModel || baseName == "buff_regalia_njord")
                HideWornBelt(prefab);
        }

        private static void HideWornBelt(GameObject prefab)
        {
            // A prefab without attach_skin is left as it is.
            var attach = prefab.transform.Find("attach_skin");
            if (attach == null) return;
            // Renderers are off rather than the object, so the item stand can
            // still bolt its copy in place for the preview.
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        /// <summary>
        /// Turns off the renderers of every utility item instance on this player.
        /// </summary>
        private static void HideWornInstances(VisEquipment vis)
        {
            var list = UtilityInstances?.GetValue(vis) as List<GameObject>;
            if (list != null)
                foreach (var go in list)
                    if (go != null)
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                            if (r.enabled) r.enabled = false;
        }

        /// <summary>
        /// The linen cape repainted as scale. New materials rather than the shared
        /// ones, so the linen cape itself keeps its look.
        /// </summary>
        private static void RetextureCape(GameObject prefab)
        {
            var albedo = CustomModels.LoadBundleAsset<Texture2D>(ScaleCape + "_Albedo");
            // Without the albedo the cape is left untouched; the other maps are optional.
            if (albedo == null)
            {
                ValheimDeepWaters.Plugin.Log.LogWarning(
                    $"Jörmungandr's Scale: no '{ScaleCape}_Albedo' texture in the bundles; it stays a linen cape.");
                return;
            }
            var normal = CustomModels.LoadBundleAsset<Texture2D>(ScaleCape + "_Normal");
            var metal = CustomModels.LoadBundleAsset<Texture2D>(ScaleCape + "_MetallicSmoothness");
            var emission = CustomModels.LoadBundleAsset<Texture2D>(ScaleCape + "_Emission");

            void Surface(Material m)
            {
                m.SetTexture("_MainTex", albedo);
                // Styles would tint the scale, so they are switched off.
                m.SetColor("_Color", Color.white);
                // Each property is checked first, so shaders without it are left alone.
                if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
                if (m.HasProperty("_StyleTex"))
                    m.SetTexture("_StyleTex", Texture2D.whiteTexture);

                // Normal, metal and glow where the maps exist.
                if (normal != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", normal);
                    m.EnableKeyword("_NORMALMAP");
                }
                if (metal != null && m.HasProperty("_MetallicGlossMap"))
                {
                    m.SetTexture("_MetallicGlossMap", metal);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
                    if (m.HasProperty("_UseGlossmap")) m.SetFloat("_UseGlossmap", 1f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f);
                    if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 1f);
                }
                if (emission != null && m.HasProperty("_EmissionMap"))
                {
                    m.SetTexture("_EmissionMap", emission);
                    // A little above white, so the glow reads brighter than the base colour.
                    m.SetColor("_EmissionColor", Color.white * 1.2f);
                    m.EnableKeyword("_EMISSION");
                }
            }

            // One copy per source material, shared by every renderer that used it.
            var made = new Dictionary<Material, Material>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their own materials.
                if (r is ParticleSystemRenderer) continue;
                // This is a copy of the array; the change only lands when it is assigned back
                // below.
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int j = 0; j < mats.Length; j++)
                {
                    var m = mats[j];
                    // Only materials with a main texture are repainted.
                    if (m == null || !m.HasProperty("_MainTex")) continue;
                    if (!made.TryGetValue(m, out var copy))
                    {
                        // The copy is repainted; the source material, still used by the linen
                        // cape, is not changed.
                        copy = new Material(m) { name = "VDW_JormungandrScale" };
                        Surface(copy);
                        made[m] = copy;
                    }
                    mats[j] = copy;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }

            // No style variants: they would recolour the scale.
            var si = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // Zero variants leaves no style to pick.
            if (si != null) si.m_variants = 0;
            ValheimDeepWaters.Plugin.Log.LogDebug(
                $"Jörmungandr's Scale: linen cape retextured ({made.Count} material(s)).");
        }

        // ---- Worn on the model -------------------------------------------------

        /// <summary>
        /// One worn relic attached to one player. Its own component so several can
        /// ride at once.
        /// </summary>
        private sealed class WornRelic : MonoBehaviour
        {
            public Worn Spec;
            private GameObject _model;
            // The instance whose renderers were last switched off, so the hide is
            // not repeated on every refresh.
            private GameObject _hiddenBelt;

            /// <summary>
            /// Re-asserts that the worn-over renderer is off. Set-only, so checking
            /// every equipment refresh does not repeat the work.
            /// </summary>
            public void HideBelt(VisEquipment vis)
            {
                if (Spec != null && Spec.Helmet)
                {
                    // A helmet rides m_helmetItemInstance, a separate slot from the
                    // utility list; all its renderers go off.
                    var go = HelmetInstance != null ? HelmetInstance(vis) : null;
                    // The same instance is skipped; a helmet re-equipped as a new instance is
                    // hidden again.
                    if (go == null || go == _hiddenBelt) return;
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    _hiddenBelt = go;
                }
                else
                {
                    var list = RelicVisuals.UtilityInstances?.GetValue(vis) as List<GameObject>;
                    if (list == null || list.Count == 0) return;
                    // Only the first instance is compared, but every instance is hidden.
                    if (list[0] == _hiddenBelt) return;
                    // Every utility instance on the player is hidden.
                    RelicVisuals.HideWornInstances(vis);
                    _hiddenBelt = list[0];
                }
            }

            public void Attach(VisEquipment vis, Worn spec)
            {
                Spec = spec;
                // Bone reads _vis, so _vis has to be set before any bone is looked up below.
                _vis = vis;
                var asset = CustomModels.GetBundlePrefab(spec.Model);
                // The bone the position is worked out from: the first anchor the
                // body has.
                Transform fromBone = spec.Anchor.Select(Bone).FirstOrDefault(b => b != null);
                // The bone the model is parented to when skinning fails.
                Transform relBone = Bone(spec.Parent);
                // Spec is already set when this returns, so the patch counts this component as
                // present and never attaches again until it is removed; it then carries no model.
                if (asset == null || fromBone == null || relBone == null) return;
                _model = UnityEngine.Object.Instantiate(asset);
                _model.name = "VDW_Worn_" + spec.Model;
                // Colliders and rigidbodies go so the worn copy carries no physics of its own.
                foreach (var c in _model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                foreach (var r in _model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
                Transform player = vis.transform;
                // Placed from the attach bone's rest pose, offset along and turned
                // to the player's facing.
                var b = RestBone(vis.m_bodyModel, fromBone);
                var rel = RestBone(vis.m_bodyModel, relBone);
                // A stand-in for the parent bone at its rest pose, carrying the
                // bone's world scale.
                var restBone = new GameObject("vdw_rest_bone").transform;
                restBone.SetPositionAndRotation(rel.position, rel.rotation);
                // The bone's world scale is copied so the local values read after reparenting keep
                // the model at its world size.
                restBone.localScale = relBone.lossyScale;
                // Offsets run along the player's axes, not the bone's: the pearl belt sits 0.29 m
                // above the hips and 0.01 m forward. The turn is the player's facing, then Rot;
                // the crown is pitched -10 degrees.
                _model.transform.SetPositionAndRotation(
                    b.position + player.right * spec.Fit.x + player.forward * spec.Fit.z
                        + player.up * spec.Fit.y,
                    Quaternion.LookRotation(player.forward, player.up) * Quaternion.Euler(spec.Rot));
                // Shape times scale: the rune comes to (1.2, 1.2, 1.38) and the crown to (0.8, 1,
                // 1).
                _model.transform.localScale = spec.Shape * spec.Fit.w;

                // Key for the skinned copy, from everything that shapes it.
                string skinKey = $"{spec.Model}|{spec.Fit:F4}|{spec.Rot:F1}|{spec.Shape}|{spec.Strength}";
                // Skinned to the body bones. Failure leaves the fallback below in place.
                var skinned = WornSkinning.Skin(vis.m_bodyModel, _model, skinKey,
                    spec.Bones, spec.Parent, spec.Strength);
                // The skinned copy replaces the placed model; the placed one only served as its
                // template.
                if (skinned != null)
                {
                    UnityEngine.Object.Destroy(restBone.gameObject);
                    UnityEngine.Object.Destroy(_model);
                    _model = skinned;
                    return;
                }
                // Takes the placement relative to the rest pose stand-in, then
                // applies it under the live parent bone.
                _model.transform.SetParent(restBone, true);
                var place = _model.transform.localPosition;
                var scale = _model.transform.localScale;
                var spin = _model.transform.localRotation;
                _model.transform.SetParent(relBone, false);
                _model.transform.localPosition = place;
                _model.transform.localRotation = spin;
                _model.transform.localScale = scale;
                UnityEngine.Object.Destroy(restBone.gameObject);
            }

            /// <summary>Rest position and orientation of a body bone. With no
            /// bind pose to read the live bone is the next best guess.</summary>
            private static (Vector3 position, Quaternion rotation) RestBone(SkinnedMeshRenderer body,
                Transform bone)
            {
                // -1 when the bone is not among the body's bones, which sends it to the live bone
                // below.
                int i = Array.IndexOf(body.bones, bone);
                var poses = body.sharedMesh != null ? body.sharedMesh.bindposes : null;
                if (i < 0 || poses == null || i >= poses.Length)
                    return (bone.position, bone.rotation);
                // A bind pose is the inverse of the bone's rest matrix in mesh space, so the
                // body's world matrix times its inverse gives the bone's world rest matrix; column
                // 3 is its position.
                Matrix4x4 m = body.transform.localToWorldMatrix * poses[i].inverse;
                return (m.GetColumn(3), m.rotation);
            }

            public void Remove()
            {
                // The model is not a child of this component, so it is destroyed
                // along with it.
                if (_model != null) UnityEngine.Object.Destroy(_model);
                // The model is destroyed first, then this component; OnDestroy covers the model
                // when something else destroys the component.
                UnityEngine.Object.Destroy(this);
            }

            private void OnDestroy()
            {
                // Whatever destroys the component takes the model with it.
                if (_model != null) UnityEngine.Object.Destroy(_model);
            }
            /// <summary>The body bone with this name, or null.</summary>
            private Transform Bone(string name) =>
                _vis.m_bodyModel.bones.FirstOrDefault(b => b != null && b.name == name);

            private VisEquipment _vis;
        }

        /// <summary>Add, remove or switch the worn model to match what is equipped.</summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class UpdatePatch
        {
            private static void Postfix(VisEquipment __instance)
            {
                if (__instance.m_bodyModel == null || UtilityHash == null) return;
                int utility = UtilityHash(__instance);
                int helmet = HelmetHash != null ? HelmetHash(__instance) : 0;
                bool any = false;
                foreach (var r in WornRelics)
                    if ((r.Helmet ? helmet : utility) == r.Hash) { any = true; break; }
                // Nothing worn and nothing to take off: returns before the settings file is read
                // or components fetched.
                if (!any && !__instance.TryGetComponent<WornRelic>(out _)) return;
                LoadFits();
                // The relics this player already carries, fetched once: the patch
                // runs on every equipment refresh.
                __instance.GetComponents(Have);
                foreach (var r in WornRelics)
                {
                    // The crown is matched against the helmet hash, the others against the utility
                    // hash.
                    bool need = (r.Helmet ? helmet : utility) == r.Hash;
                    WornRelic cur = null;
                    foreach (var h in Have)
                        if (h != null && ReferenceEquals(h.Spec, r)) { cur = h; break; }
                    if (need && cur == null)
                        (cur = __instance.gameObject.AddComponent<WornRelic>()).Attach(__instance, r);
                    else if (!need && cur != null) { cur.Remove(); cur = null; }
                    // Checked on every refresh, as the game may bring up a new instance of the
                    // worn-over item.
                    if (cur != null) cur.HideBelt(__instance);
                }
            }
        }

        // Fields read off VisEquipment.
        private static readonly AccessTools.FieldRef<VisEquipment, int> UtilityHash =
            Fields.Ref<VisEquipment, int>("m_currentUtilityItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            Fields.Ref<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInstance =
            Fields.Ref<VisEquipment, GameObject>("m_helmetItemInstance");
        /// <summary>
        /// One buffer shared by all players and reused on each refresh.
        /// </summary>
        private static readonly List<WornRelic> Have = new List<WornRelic>();
    }
}
