using UnityEngine;
using UnityEngine.Audio;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Fishing's juice: the cast, the splashes, the bite, the leap, the reel - borrowed from the game
    /// (the fishing rod's own cast sound, the fishing float's nibble/splash/line-snap effects, the fish's
    /// jump splash) rather than carrying dedicated mod audio. Missing any of it degrades to silence rather
    /// than an error.
    ///
    /// Looping sounds play through an <see cref="AudioSource"/> on the same mixer group the borrowed
    /// effects use.
    /// </summary>
    internal static class FishingFx
    {
        static bool _resolved;

        static EffectList _cast, _landSplash, _nibble, _lineBreak, _jump;

        static AudioSource _reel, _drag;
        static AudioClip _reelClip, _dragClip;
        static AudioMixerGroup _sfxGroup;
        static bool _lookedForSounds;

        /// <summary>
        /// The mixer group taken from the borrowed fishing effects' own audio sources.
        /// </summary>
        internal static AudioMixerGroup SfxGroup { get { Resolve(); return _sfxGroup; } }

        static void Resolve()
        {
            if (_resolved || ObjectDB.instance == null || ZNetScene.instance == null) return;
            _resolved = true;
            try
            {
                var attack = ObjectDB.instance.GetItemPrefab("FishingRod")?.GetComponent<ItemDrop>()
                    ?.m_itemData.m_shared.m_attack;
                _cast = attack?.m_startEffect;
                var bobber = attack?.m_attackProjectile;
                var comp = bobber != null ? bobber.GetComponent<FishingFloat>() : null;
                _nibble = comp != null ? comp.m_nibbleEffect : null;
                _lineBreak = comp != null ? comp.m_lineBreakEffect : null;
                // the float projectile's generic hit-water effect serves as the landing splash.
                _landSplash = bobber != null ? bobber.GetComponent<Projectile>()?.m_hitWaterEffects : null;

                // the jump splash is a Fish prefab's effect list, borrowed for the hooking leap.
                var jumpSource = ZNetScene.instance.GetPrefab("Fish1");
                _jump = jumpSource != null ? jumpSource.GetComponent<Fish>()?.m_jumpEffects : null;

                // if the game ever changed these out from under us, fall back to the specific splash/sound
                // prefabs directly rather than staying silent/unsplashed.
                _cast = Ensure(_cast, "sfx_fishingrod_swing");
                _landSplash = Ensure(_landSplash, "fx_float_hitwater");
                _nibble = Ensure(_nibble, "fx_float_nibble");

                Plugin.Log.LogDebug($"Effects: cast {(_cast != null && _cast.HasEffects() ? "ok" : "missing")}, " +
                    $"splash {(_landSplash != null && _landSplash.HasEffects() ? "ok" : "missing")}, " +
                    $"nibble {(_nibble != null && _nibble.HasEffects() ? "ok" : "missing")}.");

                // nibble's mixer group wins if present, else the landing splash's.
                _sfxGroup = FindMixerGroup(_nibble) ?? FindMixerGroup(_landSplash);

                _reelClip = FindReelClip();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Effects: couldn't find vanilla fishing effects ({ex.Message}); fishing will be quiet.");
            }
        }

        static EffectList Ensure(EffectList list, string prefab)
        {
            if (list != null && list.HasEffects()) return list;
            var found = ZNetScene.instance.GetPrefab(prefab);
            if (found == null) return list;
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = found, m_enabled = true } },
            };
        }

        static AudioMixerGroup FindMixerGroup(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return null;
            foreach (var entry in list.m_effectPrefabs)
            {
                var src = entry?.m_prefab != null ? entry.m_prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (src != null && src.outputAudioMixerGroup != null) return src.outputAudioMixerGroup;
            }
            return null;
        }

        static AudioClip FindReelClip()
        {
            var all = Resources.FindObjectsOfTypeAll<AudioClip>();
            return System.Linq.Enumerable.FirstOrDefault(all, c => c != null &&
                (c.name.IndexOf("reel", System.StringComparison.OrdinalIgnoreCase) >= 0
                 || c.name.IndexOf("winch", System.StringComparison.OrdinalIgnoreCase) >= 0));
        }

        static void Play(System.Func<EffectList> pick, Vector3 pos, float scale = 1f)
        {
            Resolve();
            var list = pick();
            if (list == null || !list.HasEffects()) return;
            try { list.Create(pos, Quaternion.identity, null, scale); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Effects: failed to play ({ex.Message})."); }
        }

        // ---- one-shots ------------------------------------------------------

        public static void Cast(Player player)
        {
            Play(() => _cast, player.transform.position + Vector3.up * 1.5f);
        }

        public static void Landed(Vector3 pos) { Play(() => _landSplash, pos, 0.6f); }

        static void Share(bool share, FishFx kind, float arg = 0f)
        {
            if (!share) return;
            if (FishingController.Quiet) ParkedLines.Fx(kind, arg);
            else AnglerSync.Fx(Player.m_localPlayer, kind, arg);
        }

        public static void Nibble(Vector3 pos, bool share = true, bool strong = false)
        {
            Play(() => _nibble, pos, strong ? 1.5f : 1f);
            Share(share, FishFx.Nibble);
        }

        /// <summary>The float getting pulled under - the nibble plus a heavier splash.</summary>
        public static void Bite(Vector3 pos, bool share = true)
        {
            Play(() => _nibble, pos);
            Play(() => _landSplash, pos, 0.8f);
            Share(share, FishFx.Bite);
        }

        public static void HookSet(Vector3 pos, bool share = true)
        {
            Play(() => _jump, pos, 0.8f);
            Share(share, FishFx.HookSet);
        }

        public static void FishSplash(Vector3 pos, float size, bool share = true, bool big = false)
        {
            if (big) size *= 2f;
            Play(() => _jump, pos, Mathf.Clamp(size, 0.4f, 1.6f));
            Share(share, FishFx.Splash, size);
        }

        public static void LineSnap(Vector3 pos, bool share = true)
        {
            Play(() => _lineBreak, pos);
            Share(share, FishFx.Snap);
        }

        /// <summary>Same jump splash as a hook set.</summary>
        public static void Landing(Vector3 pos, bool share = true)
        {
            Play(() => _jump, pos);
            Share(share, FishFx.Landing);
        }

        // ---- the reel, and the fight's low-line drag loop ------------------

        /// <summary>
        /// Looks once for the mod's own reel winding and drag sounds; a found winding sound replaces the
        /// vanilla reel clip, otherwise the vanilla one stays.
        /// </summary>
        static void FindReelSounds()
        {
            if (_lookedForSounds) return;
            _lookedForSounds = true;
            // a bundled clip wins; otherwise a loose .wav file is loaded (see Wav.Load).
            var wind = LoadSound("fishing_reel");
            if (wind != null) { _reelClip = wind; }
            _dragClip = LoadSound("fishing_reel_drag");
            Plugin.Log.LogDebug($"Reel sounds: winding {(wind != null ? "fishing_reel" : _reelClip != null ? "vanilla" : "none")}, drag {(_dragClip != null ? "fishing_reel_drag" : "none")}.");
        }

        static AudioClip LoadSound(string name)
        {
            var bundled = CustomModels.LoadBundleAsset<AudioClip>(name);
            if (bundled != null) return bundled;
            var path = CustomModels.FindFile(name + ".wav");
            return path != null ? Wav.Load(path) : null;
        }

        static AudioSource MakeLoop(string name, AudioClip clip)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // partly positional, so another player's reel fades with distance.
            src.spatialBlend = 0.6f;
            src.outputAudioMixerGroup = _sfxGroup;
            return src;
        }

        /// <summary>Another angler's reel loop.</summary>
        public static AudioSource MakeRemoteReel()
        {
            Resolve();
            FindReelSounds();
            return _reelClip != null ? MakeLoop("VDW_RemoteReel", _reelClip) : null;
        }

        /// <summary>
        /// <paramref name="reeling"/> plays the reel loop, its pitch rising with <paramref name="load01"/>.
        /// <paramref name="slip01"/> (0..1) fades the reel out and a separate drag loop in; the reel stops
        /// from 0.5 on.
        /// </summary>
        public static void UpdateReel(Player player, bool reeling, float load01, float slip01 = 0f)
        {
            Resolve();
            FindReelSounds();
            float vol = Mathf.Clamp01(VdwConfig.ReelVolume.Value);
            var head = player != null ? player.transform.position + Vector3.up * 1.2f : Vector3.zero;

            if (player != null && reeling && slip01 < 0.5f && _reelClip != null)
            {
                if (_reel == null) _reel = MakeLoop("VDW_ReelSound", _reelClip);
                _reel.transform.position = head;
                _reel.volume = vol * (1f - slip01);
                _reel.pitch = Mathf.Lerp(1f, 1.35f, Mathf.Clamp01(load01));
                if (!_reel.isPlaying) _reel.Play();
            }
            else if (_reel != null && _reel.isPlaying)
            {
                _reel.Stop();
            }

            if (player != null && slip01 > 0.05f && _dragClip != null)
            {
                if (_drag == null) _drag = MakeLoop("VDW_DragSound", _dragClip);
                _drag.transform.position = head;
                _drag.volume = vol * Mathf.Lerp(0.4f, 1f, slip01);
                _drag.pitch = Mathf.Lerp(0.9f, 1.25f, slip01);
                if (!_drag.isPlaying) _drag.Play();
            }
            else if (_drag != null && _drag.isPlaying)
            {
                _drag.Stop();
            }
        }
    }
}
