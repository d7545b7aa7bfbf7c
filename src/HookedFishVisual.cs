using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// The hooked fish's own local-only visual, rebuilt from its prefab's meshes (or a custom model),
    /// so the angler can see the catch under the line during the fight and watch it leap, surface
    /// and rear.
    /// </summary>
    internal sealed class HookedFishVisual : MonoBehaviour
    {
        public Vector3 Position;          // buoy-centre-equivalent
        public float Intensity;           // 0 drift .. 1 reel
        public bool OnSurface;
        public bool Flying;               // popped above the surface (line snap)
        public float StayUnder = -1f;     // detached/flying fish: always stay at least this far below the surface (-1 = off)

        public static HookedFishVisual Create(GameObject prefab, string customModelKey = null, float scale = 1f)
        {
            var go = new GameObject("VDW_FishVisual");
            bool any = false;
            FishModelAnimator created = null;
            try
            {
                var anim = customModelKey != null ? CustomModels.GetAnimated(customModelKey) : null;
                if (anim != null)
                {
                    created = CustomModels.SpawnAnimated(anim, go.transform);
                    created.Driven = true;  // pose is driven from this visual rather than free-running
                    any = true;
                }
                else if (customModelKey != null && CustomModels.TryGetCustom(customModelKey, out var m, out var mat))
                {
                    any = CopyRenderer(go.transform, null, m, new[] { mat });
                }
                else if (prefab != null)
                {
                    // three passes until something is found: visible renderers outside "attach" nodes,
                    // then visible renderers including "attach" nodes, then everything.
                    for (int pass = 0; pass < 3 && !any; pass++)
                    {
                        foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                        {
                            var mr = mf.GetComponent<MeshRenderer>();
                            if (mf.sharedMesh == null || mr == null) continue;
                            if (pass < 2 && !Shown(mr, prefab.transform, pass == 1)) continue;
                            any |= CopyRenderer(go.transform, mf.transform, mf.sharedMesh, mr.sharedMaterials);
                        }
                        foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            if (smr.sharedMesh == null) continue;
                            if (pass < 2 && !Shown(smr, prefab.transform, pass == 1)) continue;
                            any |= CopyRenderer(go.transform, smr.transform, smr.sharedMesh, smr.sharedMaterials);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Fish visual: failed reading mesh data ({ex.Message}).");
                Object.Destroy(go);
                return null;
            }
            if (!any)
            {
                Plugin.Log.LogWarning($"Fish visual: no mesh found for '{customModelKey ?? prefab?.name ?? "(none)"}'.");
                Object.Destroy(go);
                return null;
            }
            go.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            var rs = go.GetComponentsInChildren<Renderer>();
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            if (customModelKey != null && customModelKey.StartsWith("fish_"))
                VanillaFx.AttachToFish(go, customModelKey.Substring(5));
            var hv = go.AddComponent<HookedFishVisual>();
            hv._topOffset = b.max.y;     // top of the model, used to sit it at the water line
            hv._anim = created;
            return hv;
        }

        // the water level at the point, or 2m below it if the point is above the water's reach;
        // null where there's no water.
        static float? SurfaceAt(Vector3 p)
        {
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.All);
            if (level < -1000f)
                level = Floating.GetLiquidLevel(p + Vector3.down * 2f, 1f, LiquidType.All);
            if (!(level < -1000f))
                return level;
            return null;
        }

        static bool Shown(Renderer r, Transform root, bool allowAttach = false)
        {
            if (!r.enabled) return false;
            for (var t = r.transform; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf || (!allowAttach && t.name == "attach")) return false;
            return true;
        }

        static bool CopyRenderer(Transform parent, Transform source, Mesh sharedMesh, Material[] sharedMaterials)
        {
            var child = new GameObject(source != null ? source.name : "custom");
            child.transform.SetParent(parent, false);
            if (source != null)
            {
                child.transform.localPosition = source.localPosition;
                child.transform.localRotation = source.localRotation;
                child.transform.localScale = source.localScale;
            }
            child.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = sharedMaterials;
            return true;
        }

        Quaternion _facing = Quaternion.identity;
        Vector3 _renderPos;
        bool _initialized;
        float _leapStart = -999f, _leapEnd = -999f, _leapHeight, _leapBaseY;
        float _humpStart = -999f, _humpEnd = -999f, _humpHeight;
        float _topOffset;
        FishModelAnimator _anim;

        void Update()
        {
            if (Player.m_localPlayer == null) { Destroy(gameObject); return; }
            if (!_initialized) { _renderPos = Position; _initialized = true; }
            // glides toward the target point instead of snapping to it; Intensity makes the glide
            // snappier.
            var prev = _renderPos;
            float follow = Mathf.Lerp(2f, 6.5f, Mathf.Clamp01(Intensity));
            _renderPos = Vector3.Lerp(_renderPos, Position, 1f - Mathf.Exp(-follow * Time.deltaTime));
            var move = _renderPos - prev;
            if (OnSurface) move.y = 0f; // a buoy swaying on open water shouldn't bob this too
            if (move.sqrMagnitude > 1e-7f)
                _facing = Quaternion.Slerp(_facing, Quaternion.LookRotation(move.normalized, Vector3.up),
                    1f - Mathf.Exp(-Mathf.Lerp(2.5f, 8f, Mathf.Clamp01(Intensity)) * Time.deltaTime));
            // idle bob, quicker and heavier with fight intensity.
            float bob = Mathf.Sin(Time.time * (4f + Intensity * 12f)) * (0.02f + Intensity * 0.09f);
            // side-to-side thrash, much smaller when an animated model does its own swimming.
            float lookAround = Mathf.Sin(Time.time * (4f + Intensity * 18f)) * (5f + Intensity * 38f) * (_anim != null ? 0.15f : 1f);
            if (_anim != null) _anim.Intensity = Intensity;
            var pos = _renderPos + new Vector3(0f, bob, 0f);
            var rot = _facing * Quaternion.Euler(0f, lookAround, 0f);
            float leapT = Time.time < _leapEnd
                ? Mathf.InverseLerp(_leapStart, _leapEnd, Time.time) : -1f;
            float rearT = Time.time - _rearStart;
            float humpT = Time.time < _humpEnd
                ? Mathf.InverseLerp(_humpStart, _humpEnd, Time.time) : -1f;
            if (rearT >= 0f && rearT < _rearRise + _rearHold + _rearFall)
            {
                // rear: rise nose-up, hold with a slight sway, then fall back under.
                float eff;   // how much of the rear's height currently applies (rise + hold + fall)
                float pitch, roll;
                if (rearT < _rearRise)
                {
                    var t = Mathf.SmoothStep(0f, 1f, rearT / _rearRise);
                    eff = t; pitch = -65f * t;
                }
                else if (rearT < _rearRise + _rearHold)
                {
                    eff = 1f; pitch = -65f + Mathf.Sin((rearT - _rearRise) * 3f) * 6f;
                }
                else
                {
                    // ease-in the fall.
                    var t = (rearT - _rearRise - _rearHold) / _rearFall;
                    eff = 1f - (t * t); pitch = Mathf.Lerp(-65f, 20f, t);
                }
                // and turn toward the given point.
                var turn = _rearFace - pos; turn.y = 0f;
                if (turn.sqrMagnitude > 0.01f)
                    _facing = Quaternion.Slerp(_facing, Quaternion.LookRotation(turn.normalized, Vector3.up),
                        1f - Mathf.Exp(-6f * Time.deltaTime));
                float surfaceY = SurfaceAt(pos) ?? pos.y;
                // lifts by the rear's effective amount for the current phase.
                pos.y = Mathf.Lerp(pos.y, surfaceY + _rearHeight, eff);
                rot = _facing * Quaternion.Euler(pitch, 0f, Mathf.Sin(rearT * 2.2f) * 8f * eff);
            }
            else if (humpT >= 0f)
            {
                // hump: swell up toward the surface to a crest and back.
                var surfaceY = SurfaceAt(pos) ?? pos.y;
                float crest = Mathf.Sin(humpT * Mathf.PI);
                pos.y = Mathf.Max(pos.y, surfaceY - _topOffset + _humpHeight * crest - 0.05f);
                rot *= Quaternion.Euler(Mathf.Lerp(-12f, 12f, humpT), 0f, 0f);
            }
            else if (leapT >= 0f)
            {
                pos.y = Mathf.Max(pos.y, _leapBaseY + 4f * _leapHeight * leapT * (1f - leapT));
                rot *= Quaternion.Euler(Mathf.Lerp(-50f, 50f, leapT), 0f, 0f);
            }
            else if (!Flying)
            {
                // keep a surfaced fish sitting at the water line instead of poking below it.
                bool sitting = false;
                if (OnSurface)
                {
                    var surfaceY = SurfaceAt(pos);
                    if (surfaceY.HasValue)
                    {
                        if (pos.y < surfaceY.Value + 0.25f) { pos.y = surfaceY.Value - _topOffset + 0.015f + bob * 0.25f; sitting = true; }
                    }
                }
                // otherwise keep it at least StayUnder below the surface.
                if (!sitting && StayUnder >= 0f)
                {
                    var surfaceY = SurfaceAt(pos);
                    if (surfaceY.HasValue) pos.y = Mathf.Min(pos.y, surfaceY.Value - StayUnder - _topOffset);
                }
            }
            transform.SetPositionAndRotation(pos, rot);
        }

        /// <summary>Hump: swell up toward the surface to a crest of the given height and back.</summary>
        public void Surface(float height, float duration)
        {
            _humpStart = Time.time;
            _humpEnd = Time.time + Mathf.Max(0.3f, duration);
            _humpHeight = height;
        }

        /// <summary>
        /// Rear: rise nose-up above the surface facing <paramref name="toward"/>, hold, then fall back under.
        /// </summary>
        public void Rear(Vector3 toward, float height, float rise, float hold, float fall)
        {
            _rearStart = Time.time;
            _rearFace = toward;
            _rearHeight = height;
            _rearRise = rise;
            _rearHold = hold;
            _rearFall = fall;
        }
        float _rearStart = -999f;
        Vector3 _rearFace;
        float _rearHeight, _rearRise, _rearHold, _rearFall;

        /// <summary>
        /// Puts an animated model into its on-hook state; does nothing for a model without an animator.
        /// </summary>
        public void SetOnHook()
        {
            if (_anim != null) _anim.OnHook = true;
        }

        /// <summary>Line-tension bump for driven playbacks (see FishModelAnimator.Burst).</summary>
        public void Dart()
        {
            if (_anim != null) _anim.Burst = 0.4f;
        }

        /// <summary>Leap: the model arcs out of the water and back in over the given duration.</summary>
        public void Leap(float height, float duration)
        {
            _leapStart = Time.time; _leapEnd = Time.time + Mathf.Max(0.2f, duration);
            _leapHeight = height;
            _leapBaseY = (SurfaceAt(transform.position) ?? transform.position.y) - 0.1f;
        }
    }
}
