/*
 * Bends, aims and spins the fishing rods that player characters hold, and plays the player's draw
 * and attack animations. Apply packs the local angler's session into an AnglerState, publishes it
 * through AnglerSync and animates it. ApplyOthers reads that synced state back for every other
 * player. Both go through Animate, which keeps one RodAnimator per player instance id in Anglers,
 * recaptures it when the equipped rod object changes, and hands the rig to PoseRig. SetCharge and
 * Trigger feed the local charge and one-shot events into that path, and PoseMenuRods keeps a
 * separate MenuRods table for the character select screen.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Drives each angler's equipped rod: bend, reel spin and event motion, for the local player
/// and for everyone else in view.
/// </summary>
internal static class RodMotion
{
    /// <summary>
    /// Reads the right-hand item instance that VisEquipment spawns; both live rod lookup and menu
    /// posing read the rod object through it.
    /// </summary>
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisRightItem = Fields.Ref<VisEquipment, GameObject>("m_rightItemInstance");
    /// <summary>
    /// Keyed by the Player's Unity instance id, so an entry belongs to one character object and not
    /// to a network identity.
    /// </summary>
    static readonly Dictionary<int, RodAnimator> Anglers = new();

    static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnimField = Fields.Ref<Character, ZSyncAnimation>("m_zanim");
    /// <summary>
    /// These are written together in SetCarryState, as float and int, with the same animation state
    /// value.
    /// </summary>
    static readonly int StateF = ZSyncAnimation.GetHash("statef");
    static readonly int StateI = ZSyncAnimation.GetHash("statei");
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = Fields.Ref<Humanoid, ItemDrop.ItemData>("m_leftItem");
    /// <summary>
    /// Menu rods are keyed by the VisEquipment instance id and are kept apart from Anglers, so the
    /// menu never disturbs in-game entries.
    /// </summary>
    static readonly Dictionary<int, RodAnimator> MenuRods = new();
    /// <summary>
    /// Cached scan result that PoseMenuRods refreshes at most once per second.
    /// </summary>
    static VisEquipment[] _menuVis = System.Array.Empty<VisEquipment>();

    /// <summary>
    /// Keeps the missing-rod warning to one log line per session.
    /// </summary>
    static bool _warnedNoRod;
    /// <summary>
    /// The charge set by SetCharge is stored here so that Apply can copy it into the synced
    /// AnglerState on its next call.
    /// </summary>
    static bool _charging;
    static float _chargeFraction;
    static float _menuScan;

    /// <summary>
    /// This is null when there is no local player or when Animate has not yet captured that
    /// player's rod.
    /// </summary>
    static RodAnimator Local => Player.m_localPlayer != null
        && Anglers.TryGetValue(Player.m_localPlayer.GetInstanceID(), out var a) ? a : null;

    public static void SetCharge(bool active, float fraction)
    {
        var zan = LocalAnim(out var attack);
        // While the player is seated at the oars, the draw animation is not touched, but the
        // charge values below are still stored.
        if (Player.m_localPlayer != null && FishingBoatOars.Seated(Player.m_localPlayer, out _)) zan = null;
        // An attack with an empty draw state has no draw animation to drive.
        if (zan != null && attack != null && attack.m_drawAnimationState != "")
        {
            if (active)
            {
                zan.SetBool(attack.m_drawAnimationState, true);
                zan.SetFloat("drawpercent", Mathf.Clamp01(fraction));
            }
            else if (_charging)
            {
                // The draw bool is cleared only when charging actually stops, so repeated idle
                // calls do not keep writing it.
                zan.SetBool(attack.m_drawAnimationState, false);
            }
        }
        _charging = active;
        // Stored clamped, so a fraction of 1.4 becomes 1 and -0.2 becomes 0.
        _chargeFraction = Mathf.Clamp01(fraction);
    }

    public static void Trigger(RodEvent e)
    {
        // In quiet mode a Nibble only produces the parked-line effect, and every event is dropped
        // before it reaches the local rod or AnglerSync.
        if (FishingController.Quiet)
        {
            if (e == RodEvent.Nibble) ParkedLines.Fx(FishFx.Nibble, 0f);
            return;
        }
        // The order is: the local rod reacts, other clients are told, and for Cast the player's
        // own attack animation is triggered unless the player is seated.
        Local?.Trigger(e);
        if (Player.m_localPlayer != null) AnglerSync.Event(Player.m_localPlayer, e);
        if (e == RodEvent.Cast)
        {
            var zan = LocalAnim(out var attack);
            bool seated = Player.m_localPlayer != null && FishingBoatOars.Seated(Player.m_localPlayer, out _);
            if (!seated && zan != null && attack != null && attack.m_attackAnimation != "")
                zan.SetTrigger(attack.m_attackAnimation);
        }
    }

    static ZSyncAnimation LocalAnim(out Attack attack)
    {
        // attack is set whenever a rod is wielded, even if the animation field lookup then fails
        // and null is returned.
        attack = null;
        var player = Player.m_localPlayer;
        var weapon = player != null ? player.GetCurrentWeapon() : null;
        if (player == null || weapon == null || !ContentRegistry.IsRod(weapon)) return null;
        attack = weapon.m_shared.m_attack;
        if (ZAnimField == null) return null;
        return ZAnimField(player);
    }

    public static void Tap(float strength)
    {
        // Tap goes through Trigger as a Nibble, so it follows the same quiet-mode and sync rules.
        Trigger(RodEvent.Nibble);
    }

    public static void Reset()
    {
        // Each captured rod is restored before the table is emptied, so no rod is left in a posed
        // state.
        foreach (var a in Anglers.Values) a.Restore();
        Anglers.Clear();
        _charging = false;
    }

    internal static void AttachToLeftHand(Player player, RodAnimator a)
    {
        if (a.Rod == null || !player.TryGetComponent(out VisEquipment vis) || vis.m_leftHand == null) return;
        // The rod is placed at its captured base offset and rotation relative to the left-hand
        // bone; this does nothing without a rod, VisEquipment or left hand.
        var h = vis.m_leftHand; a.Rod.SetPositionAndRotation(h.TransformPoint(a.BaseLocalPos), h.rotation * a.BaseLocal);
    }

    internal static void SetCarryState(Player player, RodAnimator a, bool carry)
    {
        // Returns early when the state is already set, so the animator parameters are written only
        // on a change.
        if (a.Carry == carry) return;
        if (carry && LeftItem != null && LeftItem(player) != null) return;            // real shield/weapon already carried
        var zan = player.GetComponent<ZSyncAnimation>();
        if (zan == null) return;
        // Carrying switches the animation to Unarmed; releasing puts back the FishingRod state.
        var st = carry ? ItemDrop.ItemData.AnimationState.Unarmed : ItemDrop.ItemData.AnimationState.FishingRod;
        zan.SetFloat(StateF, (float)st);
        zan.SetInt(StateI, (int)st);
        a.Carry = carry;
    }

    /// <summary>Pose rods held by characters at the character select screen (no game running yet).</summary>
    public static void PoseMenuRods()
    {
        // This works only before a network session exists; once ZNet is up, the menu table is
        // cleared on every call.
        if (ZNet.instance != null || VisRightItem == null) { MenuRods.Clear(); return; }
        if (Time.unscaledTime > _menuScan)
        {
            // Unscaled time keeps the one-second rescan throttle running even when Time.timeScale
            // is 0.
            _menuScan = Time.unscaledTime + 1f;
            _menuVis = Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None);
        }
        foreach (var vis in _menuVis)
        {
            if (vis == null) continue;
            int id = vis.GetInstanceID();
            var player = vis.GetComponent<Player>();
            var rod = VisRightItem(vis);
            // An entry is dropped for equipment that has no Player or no right-hand item.
            if (player == null || rod == null)
            { MenuRods.Remove(id); continue; }
            // A fresh animator is captured when there is no entry or when the right-hand object
            // has been swapped.
            if (!MenuRods.TryGetValue(id, out var a) || a.Rod != rod.transform)
            {
                MenuRods[id] = a = new RodAnimator();
                a.Capture(rod.transform, player);
            }
            // Only short rods that have a rig are moved to the left hand.
            if (a.Rig != null && a.Short) AttachToLeftHand(player, a);
        }
    }

    public static bool IsShort(Player p)
    {
        // This returns false when the player has no entry or the captured rod object has been
        // destroyed.
        return Anglers.TryGetValue(p.GetInstanceID(), out var a) && a.Rod != null && a.Short;
    }

    public static bool TryGetTip(Player p, out Vector3 tip)
    {
        // A missing entry leaves a as null, which TipOf treats as having no tip.
        Anglers.TryGetValue(p.GetInstanceID(), out var a);
        return TipOf(a, out tip);
    }

    public static bool TryGetTip(out Vector3 tip)
    {
        return TipOf(Local, out tip);
    }

    /// <summary>
    /// The rig's Tip bone is preferred; otherwise the mesh-derived TipLocal from ComputeTip is
    /// converted to world space; otherwise it returns zero and false.
    /// </summary>
    static bool TipOf(RodAnimator a, out Vector3 tip)
    {
        var rod = a != null ? a.Rod : null;
        if (rod != null && a.Rig != null && a.Rig.Tip != null)
        {
            tip = a.Rig.Tip.position;
            return true;
        }
        if (rod != null && a.HasTip)
        {
            tip = a.Rod.TransformPoint(a.TipLocal);
            return true;
        }
        tip = Vector3.zero;
        return false;
    }

    public static void Apply(Player player, FishingSession s, bool rodActive, bool reeling)
    {
        var st = new AnglerState { RodOut = rodActive, Charging = _charging, Charge = _chargeFraction, Reeling = reeling };
        if (s != null)
        {
            // PoseRig switches on these numbers: Waiting is 1, Bite is 2 and any other phase is 3.
            // Without a session, Phase keeps its default of 0, so no phase bend applies.
            st.Phase = s.Phase == FishingPhase.Waiting ? 1 : s.Phase == FishingPhase.Bite ? 2 : 3;
            st.Pulling = s.Pulling;
            st.Running = s.Running;
            // A hidden bobber counts as lure fishing just like an actual lure.
            st.Lure = s.Lure != null || (s.Bobber != null && s.Bobber.Hidden);
            // Load is tension over break tension, with the divisor floored at 1. For example,
            // tension 30 against BreakTension 60 gives 0.5, and a BreakTension of 0.5 divides by
            // 1. Outside a fight, Load is 0.
            st.Load = s.Phase == FishingPhase.Fighting ? Mathf.Clamp01(s.Tension / Mathf.Max(1f, s.Rod.BreakTension)) : 0f;
            st.Angle = s.Angle;
            Vector3? bobber = FishingController.CurrentBobberPosition();
            st.HasTarget = bobber.HasValue;
            if (bobber.HasValue) st.Target = bobber.Value;
        }
        AnglerSync.Write(player, in st);
        bool fighting = s != null && s.Phase == FishingPhase.Fighting;
        // The fight look is the fish id, with "#" and the variant appended when the variant is
        // non-zero, such as "Id#2". Its scale is the boss scale times the model scale for the
        // fish's weight, and 1 when not fighting.
        AnglerSync.SetLook(player, FishingBuffs.ActiveFloat(player)?.Id ?? "",
            fighting ? s.Fish.Id + (s.Variant != 0 ? "#" + s.Variant : "") : "",
            fighting ? BossFish.ScaleFor(s.Fish.Id) * FishSize.ModelScale(s.Fish, s.FishWeight) : 1f);
        // Local events already reach the animator through Trigger, so no fresh event is passed
        // here.
        Animate(player, in st, RodEvent.None);
    }

    public static void ApplyOthers(Player local)
    {
        foreach (var other in Player.GetAllPlayers())
        {
            if (other == null || other == local) continue;
            var st = AnglerSync.Read(other, out var fresh);
            // Dead players and players not holding a rod are treated as having no rod out, so
            // Animate restores and drops their entry.
            st.RodOut &= !other.IsDead() && ContentRegistry.HoldsRod(other);
            Animate(other, in st, fresh);
        }
        // Pruning starts only past 8 entries. Destroyed rods are collected first because removing
        // keys while enumerating a Dictionary throws.
        if (Anglers.Count > 8)
        {
            var gone = new List<int>();
            foreach (var kv in Anglers)
                if (kv.Value.Rod == null) gone.Add(kv.Key);
            foreach (int id in gone) Anglers.Remove(id);
        }
    }

    static void Animate(Player player, in AnglerState st, RodEvent fresh)
    {
        int id = player.GetInstanceID();
        var rod = st.RodOut ? FindRod(player) : null;
        Anglers.TryGetValue(id, out var a);
        if (rod == null)
        {
            // When the rod is put away or missing, the captured rod is restored and the entry is
            // removed.
            if (a != null)
            {
                a.Restore();
                Anglers.Remove(id);
            }
            return;
        }
        if (a == null) Anglers[id] = a = new RodAnimator();
        // Swapping the rod object restores the old one before the new one is captured.
        if (a.Rod != rod)
        {
            a.Restore();
            a.Capture(rod, player);
        }
        if (fresh != RodEvent.None) a.Trigger(fresh);
        a.Restore();
        AnglerPose.Pose(player, a, in st);
        if (a.Rig != null) PoseRig(player, a, in st);
        // An event expires 1.2 s after it starts, and PoseRig then falls back to phase-based
        // bending.
        if (a.Event != RodEvent.None && Time.time - a.EventStart > 1.2f) a.Event = RodEvent.None;
    }

    static Transform FindRod(Player player)
    {
        GameObject rod = null;
        try
        {
            // Any exception from the reflected field read is swallowed and treated as no rod.
            if (VisRightItem != null && player.TryGetComponent(out VisEquipment vis)) rod = VisRightItem(vis);
        }
        catch { }
        if (rod == null && player == Player.m_localPlayer && !_warnedNoRod)
        {
            _warnedNoRod = true;
            Plugin.Log.LogWarning("Rod animation: could not find the equipped rod instance; rod motion and line anchoring are disabled.");
        }
        return rod != null ? rod.transform : null;
    }

    static void PoseRig(Player player, RodAnimator a, in AnglerState st)
    {
        // The priority is: charging overrides events, and events override the fishing phase.
        // Reeling spin is added in every case.
        float bend = 0f;
        float spin = 0f;
        float dt = Time.deltaTime;
        float now = Time.time;
        // The default aim point is 12 m ahead of the player and 2 m down.
        var ahead = player.transform.position + player.transform.forward * 12f + Vector3.down * 2f;
        Vector3? toward = st.HasTarget ? st.Target : ahead;
        if (st.Charging)
        {
            // Charging bends backward, reaching -16° at a full charge.
            bend = -16f * st.Charge;
            toward = ahead;
        }
        else if (a.Event is RodEvent.Cast or RodEvent.CatchLift or RodEvent.Snap or RodEvent.HookSet)
        {
            float t = now - a.EventStart;
            switch (a.Event)
            {
                case RodEvent.Cast:
                    toward = ahead;
                    // The bend ramps from -16° to 30° in the first 0.06 s, then rings as a damped
                    // cosine. At t = 0.03 it is 7°. By t = 0.56 the envelope is 30·e^-3.5, about
                    // 0.9°.
                    bend = t < 0.06f ? Mathf.Lerp(-16f, 30f, t / 0.06f)
                        : 30f * Mathf.Exp(-(t - 0.06f) * 7f) * Mathf.Cos((t - 0.06f) * 28f);
                    // The spool spins at -2200°/s for the first 0.6 s of the cast.
                    if (t < 0.6f) spin = -2200f * dt;
                    break;
                case RodEvent.CatchLift:
                    // The lift is a sine arch that peaks at 32° at 0.4 s and is back to 0 at 0.8
                    // s, aimed 2 m ahead and 3 m down.
                    bend = 32f * Mathf.Sin(Mathf.Clamp01(t / 0.8f) * Mathf.PI);
                    toward = player.transform.position + player.transform.forward * 2f + Vector3.down * 3f;
                    break;
                case RodEvent.Snap:
                    float fade = 1f - Mathf.Clamp01(t / 0.5f);
                    // A snap is a backward oscillation whose amplitude fades linearly to 0 over
                    // 0.5 s.
                    bend = -24f * fade * Mathf.Cos(t * 40f);
                    break;
                case RodEvent.HookSet:
                    // The hook set peaks at 46° at 0.275 s.
                    bend = 46f * Mathf.Sin(Mathf.Clamp01(t / 0.55f) * Mathf.PI);
                    break;
            }
        }
        else
        {
            switch (st.Phase)
            {
                case 1:
                    // The base bend is 20° for a lure being reeled, 12° for an idle lure and 14°
                    // for a bobber, plus a slow ±2° sway and the pop and nod offsets.
                    bend = (st.Lure ? (st.Reeling ? 20f : 12f) : 14f) + Mathf.Sin(now * 1.5f) * 2f
                        + AnglerPose.Pop(a) * 18f + AnglerPose.Nod(a) * 14f;
                    break;
                case 2:
                    // A bite shakes the rod quickly at 22 ± 8°.
                    bend = 22f + Mathf.Sin(now * 35f) * 8f;
                    break;
                case 3:
                    // A fight bends by 72·Load^0.85. For example, Load 0.5 gives about 40°.
                    // Pulling lifts this to at least 40° and then multiplies by 1.25, so the bend
                    // is at least 50°.
                    bend = 72f * Mathf.Pow(st.Load, 0.85f);
                    if (st.Pulling) bend = Mathf.Max(bend, 40f) * 1.25f;
                    if (st.Running) bend += Mathf.Sin(now * 28f) * 5f * (0.4f + st.Load);
                    if (st.Reeling) bend += Mathf.Sin(now * 14f) * 1.5f;
                    // A running fish turns the spool backward only while the player is not
                    // reeling.
                    if (st.Running && !st.Reeling) spin -= 600f * st.Load * dt;
                    break;
            }
        }
        // Reeling adds 900°/s of spool spin.
        if (st.Reeling) spin += 900f * dt;
        a.Rig.Pose(bend, toward, spin);
    }

    internal static float EventPitch(RodAnimator a)
    {
        // Each event has its own pitch curve, which is 0 once it runs out. HookSet and every other
        // event have no pitch.
        float t = Time.time - a.EventStart;
        switch (a.Event)
        {
            case RodEvent.Cast:
                if (t > 0.3f) return 0f;
                // The cast pitch swings from -48° to 32° in 0.06 s, then returns to 0 by 0.3 s.
                if (t < 0.06f) return Mathf.Lerp(-48f, 32f, t / 0.06f);
                return Mathf.Lerp(32f, 0f, Mathf.Clamp01((t - 0.06f) / 0.24f));
            case RodEvent.CatchLift:
                return t > 0.8f ? 0f : -40f * Mathf.Sin(Mathf.Clamp01(t / 0.8f) * Mathf.PI);
            case RodEvent.Snap:
                if (t > 0.5f) return 0f;
                float fade = 1f - Mathf.Clamp01(t / 0.5f);
                return -40f * fade + Mathf.Sin(t * 45f) * 6f * fade;
            default:
                return 0f;
        }
    }

    /// <summary>Find the rod's tip from its meshes: the point furthest out along the longest axis.</summary>
    internal static void ComputeTip(RodAnimator a, Transform rod)
    {
        // HasTip is cleared first, so a rod with no usable mesh keeps no stale tip.
        a.HasTip = false;
        var filters = rod.GetComponentsInChildren<MeshFilter>();
        var min = Vector3.zero;
        var max = Vector3.zero;
        bool any = false;
        foreach (var mf in filters)
        {
            if (mf.sharedMesh == null) continue;
            // The first pass collects the bounding box of every point in the rod's local space.
            foreach (var p in EnumeratePoints(rod, mf))
            {
                if (!any) { min = max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
        }
        if (!any) return;
        var size = max - min;
        int axis = 0;
        // The longest axis wins. Ties between x and another axis keep x, and a y–z tie picks y.
        if (size.y > size.x && size.y >= size.z) axis = 1;
        else if (size.z > size.x && size.z >= size.y) axis = 2;
        float Along(Vector3 v) => axis == 1 ? v.y : axis == 0 ? v.x : v.z;
        float lo = Along(min);
        float hi = Along(max);
        // The end chosen is the extreme farther from the rod's origin. For example, lo -0.1 and hi
        // 1.8 pick 1.8.
        float end = Mathf.Abs(hi) >= Mathf.Abs(lo) ? hi : lo;
        float best = float.MaxValue;
        // The second pass keeps the point whose coordinate along that axis is closest to the end;
        // on ties, the first point found is kept.
        foreach (var mf in filters)
        {
            if (mf.sharedMesh == null) continue;
            foreach (var p in EnumeratePoints(rod, mf))
            {
                float d = Mathf.Abs(Along(p) - end);
                if (d < best)
                {
                    best = d;
                    a.TipLocal = p;
                    a.HasTip = true;
                }
            }
        }
    }

    // Unreadable meshes only offer their bounds, so their eight corners stand in for the vertices.
    static IEnumerable<Vector3> EnumeratePoints(Transform rod, MeshFilter mf)
    {
        var mesh = mf.sharedMesh;
        if (mesh.isReadable)
        {
            foreach (var v in mesh.vertices)
                yield return rod.InverseTransformPoint(mf.transform.TransformPoint(v));
        }
        else
        {
            var b = mesh.bounds;
            // The three low bits of i pick minus or plus per axis. For example, i = 5 gives +x,
            // -y, +z.
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + new Vector3(
                    (i & 1) == 0 ? -b.extents.x : b.extents.x,
                    (i & 2) == 0 ? -b.extents.y : b.extents.y,
                    (i & 4) == 0 ? -b.extents.z : b.extents.z);
                yield return rod.InverseTransformPoint(mf.transform.TransformPoint(corner));
            }
        }
    }
}
