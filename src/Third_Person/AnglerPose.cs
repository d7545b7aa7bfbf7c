using System;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Procedural rod pose for the third-person rig. Every frame the rod and both hands are placed relative to
/// the player's body. Short sine animations are added on top: a lift on a hook set, a hand drop on a line
/// pop, and a nod on a nibble.
/// </summary>
internal static class AnglerPose
{
    private const float HookSetTime = 0.55f;        // how long the tip bend from a hook set holds
    private const float PopDown = 0.07f;            // hand drop: first half of the twitch sine
    private const float PopBack = 0.2f;             // hand drop: second half — the twitch travels up the rod
    private const float NodTime = 0.35f;            // length of a nibble nod
    private const float CastAnimTime = 0.9f;        // how long the cast swing holds after release
    /// <summary>
    /// Half-sine bump: 0 at the start, 1 at the middle, 0 at the end, and 0 outside [0, length].
    /// With length 0.35 and since 0.175 it returns 1.
    /// </summary>
    private static float Pulse(float since, float length)
    {
        if (since < 0f || since > length) return 0f;
        return Mathf.Sin(Mathf.Clamp01(since / length) * Mathf.PI);
    }

    /// <summary>Strength of the line pop right now, 0..1: the hand drops after a lure twitch and comes back up.</summary>
    public static float Pop(RodAnimator a)
    {
        // Triangle, not sine: rises over PopDown, then falls over PopBack, 0.27 s in all. At since
        // 0.17 it gives 1 - 0.10/0.20 = 0.5.
        float since = a.Since(RodEvent.Twitch);
        if (since > PopDown + PopBack) return 0f;
        return since < PopDown
            ? since / PopDown                                                    // hand drops to the chest
            : 1f - (since - PopDown) / PopBack;                                  // and comes back up
    }

    /// <summary>Strength of a nibble nod, 0..1: a short dip-and-back of the rod's pitch.</summary>
    public static float Nod(RodAnimator a) => Pulse(a.Since(RodEvent.Nibble), NodTime);

    // ---- grip tuneables: the rod's hold point relative to the shoulders and the hands' offsets on the rod ----
    internal static Vector3 Hold = new Vector3(0.30f, 0.40f, 0.12f);          // rod hold offset from the shoulders
    internal static float LeftAlong = 0.09f;
    internal static float LeftUp = 0.0f;
    internal static float LeftRight = 0.0f;
    internal static float LeftRoll = -50f;
    internal static float LeftForward = 0.0f;
    internal static float RightAlong = -0.22f;
    internal static float RightUp = 0.0f;
    internal static float RightRight = 0.0f;
    internal static float RightRoll = 0f;
    internal static float RightForward = 0f;
    internal static float IdleLeftAlong = 0.5f;                              // how far along the rod the left hand rests while idle
    internal static Vector3 IdleShift = new Vector3(0.06f, 0f, 0.06f);        // right hand's own rest drift from the working grip

    /// <summary>Pose the rod and hands for this frame, after the animator has written its clip.</summary>
    public static void Pose(Player player, RodAnimator a, in AnglerState st)
    {
        if (a.Rod == null) return;
        float dt = Time.deltaTime;
        float now = Time.time;

        // PoseW blends between the animator's own pose (0) and the placed rod and hands (1). Casting, and idling
        // while standing with a long rod, fade to the animator's pose.
        bool seatedNow = FishingBoatOars.Seated(player, out bool atOars);
        bool noIdleHold = seatedNow || a.Short;       // seated or short rod: no idle hold
        float sinceCast = a.Since(RodEvent.Cast);
        bool castAnimating = st.Charging || sinceCast < CastAnimTime;
        bool wantPose = castAnimating || (!noIdleHold && st.Phase == 0);
        // Fading out to the animator's pose runs at 8/s (about 0.125 s). Fading in to the placed
        // pose runs at 3/s (about 0.33 s), so casts take over quickly.
        a.PoseW = Mathf.MoveTowards(a.PoseW, wantPose ? 0f : 1f, (wantPose ? 8f : 3f) * dt);
        // IdleW is forced to 0 whenever there is no idle hold. Otherwise it eases at 4/s towards 1
        // only while idle and not cast-animating.
        a.IdleW = noIdleHold ? 0f : Mathf.MoveTowards(a.IdleW, st.Phase == 0 && !castAnimating ? 1f : 0f, 4f * dt);
        if (a.Fresh)
        {
            // Without the snap, the first frame would ease in from whatever PoseW and IdleW held
            // before, and the rod would visibly slide into place.
            a.Fresh = false;           // the first pose snaps to where the rod is actually held
            a.PoseW = wantPose ? 0f : 1f;
            a.IdleW = noIdleHold ? 0f : st.Phase == 0 && !castAnimating ? 1f : 0f;
        }
        if (a.Short)
            RodMotion.SetCarryState(player, a, !seatedNow && !castAnimating && st.Phase == 0);
        if (a.Short && !seatedNow && !castAnimating)
        {
            // A short rod standing idle is carried in the left hand instead of placed. Returning
            // here skips all placement, so Placed is cleared for the next snap.
            if (st.Phase == 0) { a.PoseW = 0f; a.Placed = false; RodMotion.AttachToLeftHand(player, a); return; }
            a.PoseW = 1f;                                                // short rods have no Placed rest between casts
        }

        // At the oars and not casting: the body goes back to its idle pose.
        if (atOars && !castAnimating) FishingBoatOars.IdleBody(player, false);

        // Seated casts sample the player's own cast clips.
        if (seatedNow)
        {
            // Keeps sampling the clips up to 3 s after release while PoseW is still below 1, so
            // the body does not drop out of the throw while the blend finishes.
            if (castAnimating || (sinceCast < 3f && a.PoseW < 1f)) SeatedCast(player, st, sinceCast);
        }

        // Clearing Placed makes the next placed frame snap Elevation and Lean to their targets
        // instead of easing from stale values.
        if (a.PoseW <= 0f)                                               // between casts: back on the hips
        {
            a.Placed = false;
            if (a.IdleW > 0f) IdleLeftHand(player, a);
            return;
        }

        Transform playerTransform = player.transform;

        // Target elevation and lean per phase, and the hold offsets from the shoulders.
        float targetEl = 35f;
        float targetLean = 0f;
        float holdFwd = Hold.x;
        float holdUp = Hold.y;
        float holdRight = Hold.z;
        if (a.Short && !seatedNow && st.Phase == 1) { targetEl = st.Reeling ? -6f : -12f; }
        // Angled above horizontal: tip end up a little, hands parked chest-height.
        else if (st.Phase == 1) { targetEl = st.Lure && st.Reeling ? 14f : 30f; if (st.Lure) { holdFwd = Hold.x + PopDown; holdUp = Hold.y - 0.02f; } }
        else if (st.Phase == 2) { targetEl = 30f + Mathf.Sin(now * 35f) * 3f; }
        else if (st.Phase == 3)
        {
            // Fight: the rod rises and leans with the load while the fish pulls, and drops while it runs.
            if (st.Pulling) { targetEl = 62f + 8f * st.Load; targetLean = 12f + 8f * st.Load; holdFwd = Hold.x - 0.10f; holdUp = Hold.y - PopBack; }
            else if (st.Running) { targetEl = 20f - 6f * st.Load; targetLean = 10f + 6f * st.Load; holdFwd = Hold.x + 0.14f; }
            else if (st.Reeling) { targetEl = 24f; targetLean = 3f; }
            else { targetEl = 34f + 8f * st.Load; targetLean = 5f * st.Load; }
        }
        if (a.Short && !seatedNow) { holdFwd += 0.30f; holdUp += 0.05f; }               // short rod straight out of the chest, not centered on the body

        // Once placed, elevation is rate-limited to 160°/s and lean to 50°/s. On the first placed
        // frame both jump straight to their targets.
        a.Elevation = a.Placed ? Mathf.MoveTowards(a.Elevation, targetEl, 160f * dt) : targetEl;
        a.Lean = a.Placed ? Mathf.MoveTowards(a.Lean, targetLean, 50f * dt) : targetLean;
        a.Placed = true;

        float hookSet = Pulse(a.Since(RodEvent.HookSet), HookSetTime);
        float pop = Pop(a);
        float nod = Nod(a);
        float runShake = st.Phase == 3 && st.Running ? Mathf.Sin(now * 26f) * 3f : 0f;
        // Low 10 bits of the instance ID, times 0.37, give a fixed per-player offset of 0 to about
        // 378 rad. For example, ID 5 gives 1.85.
        float phase = (player.GetInstanceID() & 1023) * 0.37f;                  // de-sync the players
        // CastAnimTime's value (0.9) is also used as this sway's angular speed in rad/s, so
        // changing the cast hold time changes the sway too.
        float idleSway = Mathf.Sin(now * CastAnimTime + phase) * 2.0f + Mathf.Sin(now * 2.3f + phase * 1.7f) * 0.7f;
        float rodYaw = Mathf.Sin(now * 0.6f + phase * 1.3f) * 2.5f;
        float rodSway = Mathf.Sin(now * 0.75f + phase) * 1.2f;
        float rodWave = Mathf.Sin(now * 1.6f + phase) * 0.012f;                 // slow bob of the hands
        // Degrees added on top of the eased elevation: hook set +45 at its peak, pop -32, nod -8,
        // plus shake and sway. The event pitch is left out while the current event is a cast.
        float elevation = a.Elevation + hookSet * 45f - pop * 32f - nod * 8f - (a.Event == RodEvent.Cast ? 0f : RodMotion.EventPitch(a)) + runShake + idleSway;

        // Spines first: the chest leans against the rod's lean, so the body follows the rod.
        FishingBoatOars.BeginPose(player);
        // The finally block keeps EndPose paired with BeginPose, including the early return when
        // an arm bone is missing.
        try
        {
        // Half the twist goes on each of the two spine bones, so the chest turns by the full lean
        // plus hook set and sway.
        float spineTwist = -(a.Lean + hookSet * 14f + rodSway) / 2f;
        foreach (string spine in new[] { "Spine1", "Spine2" })
        {
            Transform t = FishingBoatOars.Bone(player, spine);
            if (t != null) t.rotation = Quaternion.AngleAxis(spineTwist, playerTransform.right) * t.rotation;
        }

        Transform leftArm = FishingBoatOars.Bone(player, "LeftArm");
        Transform rightArm = FishingBoatOars.Bone(player, "RightArm");
        if (leftArm == null || rightArm == null) return;

        Vector3 shoulders = (leftArm.position + rightArm.position) * 0.5f;
        // NodTime (0.35) doubles as the factor on the fight angle. Pitching by -elevation about
        // the player's right raises the tip, since a positive angle tips forward downwards.
        Vector3 chestFwd = Quaternion.AngleAxis((st.Phase == 3 ? st.Angle * NodTime : 0f) + rodYaw, Vector3.up) * Quaternion.AngleAxis(-elevation, playerTransform.right) * playerTransform.forward;
        Vector3 rodRight = Vector3.ProjectOnPlane(playerTransform.right, chestFwd).normalized;   // rod-local right, level with the ground
        Vector3 rodUp = Vector3.Cross(chestFwd, rodRight);                                        // rod-local up
        Vector3 castUp = Vector3.ProjectOnPlane(playerTransform.up, chestFwd);
        // LookRotation needs an up that is not parallel to the aim. Near ±90° elevation the
        // projection vanishes, so a fallback up is used.
        if (castUp.sqrMagnitude < 1e-6f) castUp = -playerTransform.forward;   // never aim the rod's up at the board

        // Rod rotation: its local axis along the aim, its local up towards the player's up.
        Quaternion rot = Quaternion.LookRotation(chestFwd, castUp) * Quaternion.Inverse(Quaternion.LookRotation(a.AxisLocal, a.UpLocal));

        // Rod-local offsets are read in the rod model's scale.
        float scale = Mathf.Max(1e-4f, a.Rod.lossyScale.x);
        Vector3 gripTarget = shoulders
            + playerTransform.forward * (holdFwd - pop * 0.05f)
            - playerTransform.up * (holdUp - hookSet * 0.12f - rodWave)
            + playerTransform.right * holdRight;

        // The rod is placed by its reel foot, or by the grip when it has no reel.
        Vector3 anchor = ReelFoot(a);

        Vector3 pos = Vector3.zero;
        Vector3 leftT = Vector3.zero, rightT = Vector3.zero, leftFingers = Vector3.zero, rightFingers = Vector3.zero;
        // Rod-local nudges of the hand targets.
        Vector3 Nudge(float right, float up, float fwd) => RodNudge(rodRight, rodUp, chestFwd, right, up, fwd);
        void Place(Vector3 lg)
        {
            // Chosen so that the anchor (reel foot or grip) lands exactly on lg.
            pos = lg - rot * (anchor * scale);
            leftT = a.Short ? W(a.GripLocal) + Nudge(LeftRight, LeftUp, LeftForward) : W(anchor + a.AxisLocal * (LeftAlong / scale)) + Nudge(LeftRight, LeftUp, LeftForward);
            leftFingers = Quaternion.AngleAxis(LeftRoll, chestFwd) * Vector3.ProjectOnPlane(playerTransform.right - playerTransform.up * 0.30f, chestFwd);
            if (a.HasReel && a.Rig != null)
            {
                // The right hand sits 6 cm off the reel along its axle, turned with the reel's spin.
                Vector3 ra = W(a.ReelLocal);
                Vector3 yn = (rot * a.AxleLocal).normalized;
                // The axle is flipped to point to the player's right, so the hand always sits on
                // the right side of the reel whichever way the axle was modelled.
                if (Vector3.Dot(yn, playerTransform.right) < 0f) yn = -yn;
                Vector3 f = Vector3.ProjectOnPlane(playerTransform.up, yn);
                // Fallback for an axle that points straight up, where the projection onto its
                // plane is zero.
                if (f.sqrMagnitude < 1e-6f) f = Vector3.ProjectOnPlane(playerTransform.forward, yn);
                f = Quaternion.AngleAxis(a.Rig.Spin, yn) * f.normalized;
                // 6 cm out along the axle and 5 cm round it in the spin direction, so the hand
                // circles with the reel.
                rightT = ra + yn * 0.06f + f * 0.05f + Nudge(RightRight, RightUp, RightForward);
                rightFingers = Quaternion.AngleAxis(RightRoll, yn) * (-playerTransform.up + playerTransform.forward * 0.30f);
            }
            else
            {
                rightT = W(a.GripLocal + a.AxisLocal * (RightAlong / scale)) + Nudge(RightRight, RightUp, RightForward);
                rightFingers = Quaternion.AngleAxis(RightRoll, chestFwd) * Vector3.ProjectOnPlane(-playerTransform.right - playerTransform.up * 0.30f, chestFwd);
            }
        }
        // Rod-local point to world at the current placement.
        Vector3 W(Vector3 local) => pos + rot * (local * scale);

        // Always true here, so both hands are always reach-checked and grasped.
        bool dual = true;
        Place(gripTarget);
        // Reach check: pull the shared grip towards the shoulder of the hand that overreaches most, then place
        // the rod again.
        for (int pass = 0; pass < 6; pass++)
        {
            float budget = a.Short && !seatedNow ? 0.97f : 0.85f;   // short rod standing: allow more of the full reach
            float lo = Overreach(player, "Left", leftT, budget);
            float ro = dual ? Overreach(player, "Right", rightT, budget) : 0f;
            if (lo <= 0.002f && ro <= 0.002f) break;
            bool left = lo >= ro;
            Vector3 fromHand = (left ? leftArm : rightArm).position - (left ? leftT : rightT);
            gripTarget += fromHand.normalized * Mathf.Max(lo, ro);
            Place(gripTarget);
        }
        Grasp(player, "Left", leftT, -1f, leftFingers, chestFwd, 0.03f);
        if (dual) Grasp(player, "Right", rightT, 1f, rightFingers, chestFwd, 0.025f);

        a.Rod.SetPositionAndRotation(pos, rot);
        // The rod is first set in world space, then its local pose is read back so it can be
        // slerped from the animator's base local pose by PoseW.
        if (a.PoseW < 1f)
        {
            // Blend from the animator's own pose to the placed one.
            Quaternion placed = a.Rod.localRotation;
            Vector3 placedPos = a.Rod.localPosition;
            FishingBoatOars.BlendPose(player, a.PoseW);
            a.Rod.localRotation = Quaternion.Slerp(a.BaseLocal, placed, a.PoseW);
            a.Rod.localPosition = Vector3.Lerp(a.BaseLocalPos, placedPos, a.PoseW);
        }
        }
        finally
        {
            FishingBoatOars.EndPose(player);
        }
    }

    /// <summary>Upper body for a seated cast, sampled straight from the player's clips: while charging the
    /// "Load" clip at the charge, otherwise the "Throw" clip at the time since release, held at its end.</summary>
    private static void SeatedCast(Player player, in AnglerState st, float sinceCast)
    {
        if (st.Charging)
        {
            var load = FishingBoatOars.PlayerClip(player, new[] { "Load" });
            // Charge is scaled by 1.5 and clamped, so the Load clip reaches its end at charge
            // 0.67. Charge 0.4 samples 60% in. The 0.999 factor keeps the sample just short of the
            // clip's end.
            if (load != null) FishingBoatOars.SampleUpper(player, load, load.length * Mathf.Clamp01(st.Charge * 1.5f) * 0.999f, true);
        }
        else
        {
            var throwClip = FishingBoatOars.PlayerClip(player, new[] { "Throw" });
            // Holds the last frame (0.999 of the length) once the time since release passes the
            // clip length.
            if (throwClip != null) FishingBoatOars.SampleUpper(player, throwClip, Mathf.Min(sinceCast, throwClip.length * 0.999f), true);
        }
    }

    // ---- the rod in hand ------------------------------------------------------

    /// <summary>The rod-local point under the reel: the reel projected onto the rod axis through the grip. A rod
    /// without a reel uses the grip.</summary>
    private static Vector3 ReelFoot(RodAnimator a)
    {
        if (!a.HasReel) return a.GripLocal;
        // Projects the reel onto the axis line through the grip, taking AxisLocal as unit length.
        // With axis (0,0,1), grip at the origin and reel (0.03,-0.04,0.2), the foot is (0,0,0.2).
        return a.GripLocal + a.AxisLocal * Vector3.Dot(a.ReelLocal - a.GripLocal, a.AxisLocal);
    }

    /// <summary>Idle hold between casts: the right hand drifts a little from its grip, and the rod turns
    /// towards a rest point in front of and below the left shoulder, as far as the left arm can reach. It then
    /// rolls tip-down, and the left hand grasps it further along the axis. All of it is blended in by IdleW.</summary>
    private static void IdleLeftHand(Player player, RodAnimator a)
    {
        if (a.Rod == null) return;
        Transform leftArm = FishingBoatOars.Bone(player, "LeftArm");
        if (leftArm == null) return;
        Transform playerTransform = player.transform;
        float scale = Mathf.Max(1e-4f, a.Rod.lossyScale.x);
        FishingBoatOars.BeginPose(player);
        try
        {
        // The right hand drifts by IdleShift from where the clip holds it, keeping its rotation.
        Transform rh = FishingBoatOars.Bone(player, "RightHand");
        if (rh != null)
        {
            Quaternion keptR = rh.rotation;
            Arm(player, "Right", rh.position + playerTransform.right * IdleShift.x + playerTransform.up * IdleShift.y + playerTransform.forward * IdleShift.z, 1f);
            rh.rotation = keptR;
        }

        Vector3 grip = a.Rod.TransformPoint(a.GripLocal);
        // Distance from grip to reel foot along the axis, converted to world metres by the model's
        // scale.
        float footAlong = Vector3.Dot(ReelFoot(a) - a.GripLocal, a.AxisLocal) * scale;   // stored metres, this model's scale
        bool Reaches(Vector3 bb, float by) =>
            Overreach(player, "Left", grip + bb * (footAlong + by), 0.95f) <= 0f;
        Vector3 axisNow = (a.Rod.rotation * a.AxisLocal).normalized;     // rod axis right now
        // Rest point for the left hand: in front of and below the left shoulder.
        Vector3 target = leftArm.position + playerTransform.forward * 0.38f - playerTransform.up * 0.38f + playerTransform.right * 0.12f;
        // If the rest point is within 1 cm of the grip, there is no usable direction, so the
        // current axis is kept.
        Vector3 D = (target - grip).sqrMagnitude > 1e-4f ? (target - grip).normalized : axisNow;  // rest grip direction
        // Turn the rod towards the rest direction only as far as the left hand can still reach along it; if even
        // the current axis is out of reach, shorten the hold distance.
        float L = Mathf.Clamp(IdleLeftAlong, 0.05f, 1.5f);
        Vector3 newAxis = D;
        // Tries 11 directions from the rest direction back to the current axis (i = 10). The first
        // one the left hand can reach wins.
        for (int i = 0; i <= 10; i++)
        {
            Vector3 d = Vector3.Slerp(D, axisNow, i / 10f);
            if (Reaches(d, L)) { newAxis = d; break; }
        }
        // Bisects the hold distance over [0.05, L] in 12 steps, to within L/4096. If nothing
        // reaches, L ends at the 0.05 floor.
        if (!Reaches(newAxis, L))
        {
            float lo = 0.05f, hi = L;
            for (int i = 0; i < 12; i++) { float mid = (lo + hi) * 0.5f; if (Reaches(newAxis, mid)) lo = mid; else hi = mid; }
            L = lo;
        }
        // Only IdleW of the turn is applied, so the idle hold fades in and out smoothly.
        newAxis = Vector3.Slerp(axisNow, newAxis, a.IdleW);
        a.Rod.rotation = Quaternion.FromToRotation(axisNow, newAxis) * a.Rod.rotation;

        // Roll the rod about its axis so its down side faces the ground.
        Vector3 u = Vector3.ProjectOnPlane(a.Rod.rotation * -a.UpLocal, newAxis);
        Vector3 down = Vector3.ProjectOnPlane(Vector3.down, newAxis);
        // The roll is skipped when the axis is nearly vertical, where "down" has no direction
        // across the rod.
        if (u.sqrMagnitude > 1e-6f && down.sqrMagnitude > 1e-6f)
            a.Rod.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(u, down, newAxis) * a.IdleW, newAxis) * a.Rod.rotation;
        // The rotations above turn the rod about its pivot, not the grip. This puts the grip back
        // where the right hand holds it.
        a.Rod.position += grip - a.Rod.TransformPoint(a.GripLocal);      // grip point back on the hand
        Vector3 ax = newAxis;                                                // rod axis now

        // Rod-local right at this attitude.
        Vector3 rodRight = Vector3.ProjectOnPlane(playerTransform.right, ax).normalized;
        Vector3 rodUp = Vector3.Cross(ax, rodRight);

        // The left hand grasps the rod L along the axis from the reel foot.
        Vector3 holdLocal = ReelFoot(a) + a.AxisLocal * (L / scale);
        Vector3 leftTarget = a.Rod.TransformPoint(holdLocal)
            + RodNudge(rodRight, rodUp, ax, LeftRight, LeftUp, LeftForward);
        Vector3 lf = Quaternion.AngleAxis(LeftRoll, ax) * Vector3.ProjectOnPlane(playerTransform.right - playerTransform.up * 0.30f, ax);
        Grasp(player, "Left", leftTarget, -1f, lf, ax, 0.03f);

        FishingBoatOars.BlendPose(player, a.IdleW);
        }
        finally
        {
            FishingBoatOars.EndPose(player);
        }
    }

    /// <summary>Grasp the rod: solve the arm to the palm target, turn the hand so <c>fingers</c> and
    /// <c>thumb</c> line up, move the palm off the rod by <c>thickness</c>, and curl the fingers. Returns the
    /// grip point of the hand in its final pose.</summary>
    internal static Vector3 Grasp(Player player, string side, Vector3 palmAt, float sign, Vector3 fingers, Vector3 thumb, float thickness)
    {
        Transform hand = FishingBoatOars.Bone(player, side + "Hand");
        if (hand == null)
        {
            Arm(player, side, palmAt, sign);
            return palmAt;
        }

        // Solve once, orient the hand, then solve again so the grip point (not the wrist) lands on the target.
        Arm(player, side, palmAt, sign);
        Vector3 pos = Orient(player, side, hand, fingers, thumb);
        Vector3 palmFacing = PalmFacing(player, side, hand, sign);
        // The second solve aims the wrist so the grip point, not the wrist, lands on the target,
        // lifted off the rod surface by thickness along the palm normal.
        Arm(player, side, palmAt - palmFacing * thickness - (pos - hand.position), sign);
        pos = Orient(player, side, hand, fingers, thumb);
        Transform knuckle = FishingBoatOars.Bone(player, side + "HandMiddle1");
        // The curl is skipped when the palm normal could not be built (missing thumb or middle
        // bone, or a degenerate hand).
        if (knuckle != null && palmFacing != Vector3.zero)
        {
            Vector3 fWorld = (knuckle.position - hand.position).normalized;
            FishingBoatOars.CurlFingers(player, side, Vector3.Cross(fWorld, PalmFacing(player, side, hand, sign)));
        }
        return pos;
    }

    private static Vector3 PalmFacing(Player player, string side, Transform hand, float sign)
    {
        Transform middle = FishingBoatOars.Bone(player, side + "HandMiddle1");
        Transform thumb = FishingBoatOars.Bone(player, side + "HandThumb1");
        if (middle == null || thumb == null) return Vector3.zero;
        // sign is -1 for the left hand and +1 for the right, mirroring the cross product so the
        // normal points out of the palm on both hands.
        Vector3 n = Vector3.Cross(middle.position - hand.position, thumb.position - hand.position) * sign;
        return n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.zero;
    }

    /// <summary>Turn the hand so the middle finger runs along <c>fingers</c>, then spin it about that axis so
    /// the thumb lines up with <c>thumb</c>. Returns the hand's grip point in the new pose.</summary>
    private static Vector3 Orient(Player player, string side, Transform hand, Vector3 fingers, Vector3 thumb)
    {
        Transform middle = FishingBoatOars.Bone(player, side + "HandMiddle1");
        Transform thumbBone = FishingBoatOars.Bone(player, side + "HandThumb1");
        if (middle == null || fingers.sqrMagnitude < 1e-6f) return hand.position;
        fingers.Normalize();
        Vector3 toFingers = middle.position - hand.position;
        if (toFingers.sqrMagnitude > 1e-8f)
            hand.rotation = Quaternion.FromToRotation(toFingers, fingers) * hand.rotation;
        if (thumbBone != null)
        {
            Vector3 fromThumb = Vector3.ProjectOnPlane(thumbBone.position - hand.position, fingers);
            Vector3 wantThumb = Vector3.ProjectOnPlane(thumb, fingers);
            if (fromThumb.sqrMagnitude > 1e-8f && wantThumb.sqrMagnitude > 1e-8f)
                hand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(fromThumb, wantThumb, fingers), fingers) * hand.rotation;
        }
        // The grip point is taken 60% of the way from the wrist to the middle knuckle.
        return hand.position + (middle.position - hand.position) * 0.6f;
    }

    /// <summary>Rod-local nudge, with the up and forward parts tilted by 30 degrees.</summary>
    private static Vector3 RodNudge(Vector3 rodRight, Vector3 rodUp, Vector3 along, float right, float up, float forward)
    {
        // 0.5235988 rad is 30°, giving cos ≈ 0.866 and sin = 0.5. With up = 0.1 the nudge is
        // 0.0866 across and 0.05 along the rod.
        float tipUp = Mathf.Cos(0.5235988f);
        float tipFwd = Mathf.Sin(0.5235988f);
        float upRot = up * tipUp - forward * tipFwd;
        float alongRot = up * tipFwd + forward * tipUp;
        return rodRight * right + rodUp * upRot + along * alongRot;
    }

    /// <summary>How far the target lies beyond <c>limit</c> times the arm's reach (upper arm, forearm and a
    /// little extra) from the shoulder; 0 when it is within reach or the bones are missing.</summary>
    private static float Overreach(Player player, string side, Vector3 target, float limit = 0.85f)
    {
        Transform shoulder = FishingBoatOars.Bone(player, side + "Arm");
        Transform elbow = FishingBoatOars.Bone(player, side + "ForeArm");
        Transform wrist = FishingBoatOars.Bone(player, side + "Hand");
        if (shoulder == null || elbow == null || wrist == null) return 0f;
        // Reach is upper arm plus forearm plus PopDown (0.07 m) of slack, so retuning the pop also
        // changes reach.
        float reach = (elbow.position - shoulder.position).magnitude + (wrist.position - elbow.position).magnitude + PopDown;
        return Mathf.Max(0f, (target - shoulder.position).magnitude - reach * limit);
    }

    private static void Arm(Player player, string side, Vector3 target, float sign)
    {
        Transform arm = FishingBoatOars.Bone(player, side + "Arm");
        Transform forearm = FishingBoatOars.Bone(player, side + "ForeArm");
        Transform hand = FishingBoatOars.Bone(player, side + "Hand");
        if (arm == null || forearm == null || hand == null) return;
        Transform playerTransform = player.transform;
        // sign pushes the elbow hint 0.5 m out to that arm's side and 0.3 m down, so the elbows
        // bend outwards and downwards.
        Vector3 elbowHint = arm.position + playerTransform.right * (sign * 0.5f) - playerTransform.up * 0.30f + playerTransform.forward * 0.05f;
        FishingBoatOars.SolveArm(arm, forearm, hand, target, elbowHint);
    }
}
