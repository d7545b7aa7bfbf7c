using System.Collections.Generic;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Everyone else's bobber, as this player sees it. Driven by their AnglerSync transform
    /// updates and animated exactly as the caster sees their own: the float arrives, drifts
    /// with the water, dips and bobs. The fish, if one is on, joins them under the float — the
    /// same HookedFishVisual, and the same code, as the local angler's view. The catch itself
    /// belongs to the CATCHER and happens on their screen, where the reel in and the bar are
    /// real; this is just what the line does while it happens.
    ///
    /// Updates are interpolated, never snapped to; silence clears the view. 90 m is
    /// enough to show a fight going on nearby.
    /// </summary>
    internal static class RemoteAnglers
    {
        const float ShowWithin = 90f;

        /// <summary>Per peer: the bobber and fish views and the reel sound.</summary>
        sealed class Line
        {
            public BobberVisual Bobber;
            public HookedFishVisual Fish;
            public AudioSource Reel;
            public Vector3 At;
            public bool HasAt;
            public string FishId = "";
        }

        static readonly Dictionary<int, Line> Lines = new Dictionary<int, Line>();
        static readonly List<int> Gone = new List<int>();

        public static void Update(Player local)
        {
            // Every tracked peer starts out marked gone, and only those that qualify this frame
            // are spared. Anyone who leaves, dies, stows the rod or drifts past 90 m is cleared
            // below.
            Gone.Clear();
            Gone.AddRange(Lines.Keys);

            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == local) continue;
                int key = p.GetInstanceID();

                var st = AnglerSync.Read(p, out _);
                // Phase 0 and a missing target mean nothing is in the water, so no view is kept.
                if (st.RodOut && st.Phase >= 1 && st.HasTarget && !p.IsDead()
                    && ContentRegistry.HoldsRod(p)
                    && Vector3.Distance(p.transform.position, local.transform.position) < ShowWithin)
                {
                    Gone.Remove(key);
                    if (!Lines.TryGetValue(key, out var line)) Lines[key] = line = new Line();
                    Draw(p, line, in st);
                }
            }

            // This loops over Gone, not Lines, so removing from Lines inside the loop is allowed.
            foreach (int key in Gone)
            {
                Clear(Lines[key]);
                Lines.Remove(key);
            }
        }

        static void Draw(Player p, Line line, in AnglerState st)
        {
            // The fish id may carry a "#n" suffix that picks the tint, as in "id#3" giving skin 3.
            // If the number doesn't parse, TryParse leaves skin at 0.
            var (lure, fishId, load) = AnglerSync.ReadLook(p);
            int skin = 0;
            int hashAt = fishId.IndexOf('#');
            if (hashAt >= 0)
            {
                int.TryParse(fishId.Substring(hashAt + 1), out skin);
                fishId = fishId.Substring(0, hashAt);
            }

            // Where their line is, as nearly as their word can be believed: snap on the first
            // sample, then ride the updates.
            if (!line.HasAt)
            {
                line.At = st.Target;
                line.HasAt = true;
            }
            else
            {
                // An exponential ease owes nothing to the polling rate: 15 Hz and 60 Hz
                // converge the same way.
                line.At = Vector3.Lerp(line.At, st.Target,
                    1f - Mathf.Exp(-Time.deltaTime * 8f));
            }

            // Without a measured tip, the line leaves 1.5 m above and 1.5 m in front of the
            // player.
            Vector3 tip = RodMotion.TryGetTip(p, out var gripTip)
                ? gripTip
                : p.transform.position + Vector3.up * 1.5f + p.transform.forward * 1.5f;

            // The bobber is built once per line, so the cast flight from tip to target plays only
            // on the first sample.
            if (line.Bobber == null)
            {
                FishingBuffs.Buffs.TryGetValue(lure, out var buff);
                line.Bobber = BobberVisual.Create(tip, st.Lure, true, buff);
                line.Bobber.BeginCastTravel(tip, st.Target);
            }
            line.Bobber.WidthScale = RodMotion.IsShort(p) ? BobberVisual.ShortRodLine : 1f;

            var hole = IceHole.Near(line.At, 0.6f);
            var visual = line.Bobber;
            // Within 0.6 m of an ice hole, the line is routed through the hole, 2 cm above it.
            visual.Via = hole ? hole.transform.position + Vector3.up * 0.02f : (Vector3?)null;
            visual.Position = line.At;
            // The same flags the caster's line is drawn from: Thrashing draws it riding the
            // fish down a run, Dipped holds it taut under the weight.
            visual.Slack = st.Phase == 3 ? 0f : 0.12f;
            visual.Dipped = st.Phase == 2;
            visual.Thrashing = st.Phase == 3 && st.Running;
            visual.Refresh(p, tip);

            // What they have hooked, under the float where they are, playing out the fight
            // — each one the same model their own client shows for that fish.
            if (st.Phase == 3 && fishId.Length > 0)
            {
                if (line.Fish == null || line.FishId != fishId)
                {
                    if (line.Fish != null) Object.Destroy(line.Fish.gameObject);
                    line.Fish = null;
                    if (ContentRegistry.Fish.TryGetValue(fishId, out var def)
                        && ContentRegistry.FishItems.TryGetValue(fishId, out var pickup))
                    {
                        line.Fish = HookedFishVisual.Create(pickup, ContentRegistry.ModelKeyFor(def), load);
                        if (line.Fish != null) line.Fish.StayUnder = 0.05f;
                        RareFish.TintModel(line.Fish?.gameObject, skin);
                    }
                    // The id is recorded even when the lookup fails, so an unknown fish isn't
                    // looked up again every frame.
                    line.FishId = fishId;
                }
                if (line.Fish != null)
                {
                    // The fish rides 15 cm under the float.
                    line.Fish.Position = line.At + Vector3.down * 0.15f;
                    line.Fish.Intensity = st.Running ? 1f : 0.25f;
                }
            }
            else if (line.Fish != null)
            {
                Object.Destroy(line.Fish.gameObject);
                line.Fish = null;
                line.FishId = "";
            }

            // The fish's life at the surface, as they experience it: the float bobs harder, the
            // water throws up where it happened, and the heaviest surfacings shake the camera
            // if it is close enough.
            var fx = AnglerSync.ReadFx(p, out float power);
            switch (fx)
            {
                case FishFx.Bite:     FishingFx.Bite(line.At, false); break;
                case FishFx.Nibble:   FishingFx.Nibble(line.At, false); line.Bobber.Nibble(0.08f); break;
                case FishFx.HookSet:  FishingFx.HookSet(line.At, false); break;
                case FishFx.Splash:   FishingFx.FishSplash(line.At, power, false); break;
                case FishFx.Leap:
                    // Lerp clamps, so this scale runs from 0.7 at power 0 to 1.2 at power 2 and
                    // above. Power 1 gives 0.95.
                    line.Fish?.Leap(power, Mathf.Lerp(0.7f, 1.2f, power / 2f));
                    FishingFx.FishSplash(line.At, 0.5f + power * 0.4f, false);
                    break;
                case FishFx.Snap:     FishingFx.LineSnap(line.At, false); break;
                case FishFx.Landing:  FishingFx.Landing(line.At, false); break;
                case FishFx.Hump:
                    line.Fish?.Surface(power, 1.4f);
                    FishingFx.FishSplash(line.At, power * 2f, false);
                    break;
                case FishFx.TailSlap:
                    line.Fish?.Surface(power, 0.6f);
                    FishingFx.FishSplash(line.At, power * 7.2f, false);
                    Shake(line.At, 0.6f);
                    break;
                case FishFx.Rear:
                    line.Fish?.Rear(p.transform.position, power, 0.6f, 1.4f, 0.45f);
                    FishingFx.FishSplash(line.At, power * 2f, false);
                    Shake(line.At, 0.8f);
                    break;
                case FishFx.Crash:
                    FishingFx.FishSplash(line.At, 2.2f * power, false);
                    // The second splash lands 2 m from the float, toward the angler.
                    FishingFx.FishSplash(line.At + (p.transform.position - line.At).normalized * 2f, 1.4f * power, false);
                    Shake(line.At, 1.2f);
                    break;
            }

            // And the reel, where they are. Pitch rises with the strain — a rod that is
            // bowing makes the sound distress.
            if (st.Reeling)
            {
                // The reel source is made once and reused, and is only stopped between reels. It
                // is destroyed in Clear.
                line.Reel = line.Reel ?? FishingFx.MakeRemoteReel();
                if (line.Reel != null)
                {
                    line.Reel.transform.position = p.transform.position + Vector3.up * 1.2f;
                    line.Reel.volume = Mathf.Clamp01(VdwConfig.ReelVolume.Value) * 0.8f;
                    // Load 0 gives pitch 1 and load 1 or more gives 1.35. Load 0.5 gives 1.175.
                    line.Reel.pitch = Mathf.Lerp(1f, 1.35f, Mathf.Clamp01(st.Load));
                    if (!line.Reel.isPlaying) line.Reel.Play();
                }
            }
            else if (line.Reel != null && line.Reel.isPlaying)
            {
                line.Reel.Stop();
            }
        }

        /// <summary>The camera, if it is close enough to notice.</summary>
        static void Shake(Vector3 at, float strength)
        {
            // The shake reaches cameras within 25 m of the point.
            GameCamera.instance?.AddShake(at, 25f, strength, false);
        }

        /// <summary>
        /// Destroys every object a line owns. The line must not be drawn again afterwards.
        /// </summary>
        static void Clear(Line line)
        {
            if (line.Bobber != null) Object.Destroy(line.Bobber.gameObject);
            if (line.Fish != null) Object.Destroy(line.Fish.gameObject);
            if (line.Reel != null) Object.Destroy(line.Reel.gameObject);
        }
    }
}
