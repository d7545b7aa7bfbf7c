using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimDeepWaters;

/// <summary>
/// Drilling the hole. You hold the auger in both hands, the T-handle at the top, and push down and twist it,
/// head-first, until the bit has gone through the ice. So the model does that - the whole movement, not just
/// a drill bit spinning on the spot.
///
/// The difference between this and the other tools is what's doing it. A pickaxe swings at a rock, the
/// engine decides when the hit lands, and nothing about the pickaxe needs telling when. The auger is the
/// tool that drills as it goes, so "how far in is it" has to be a number - and ZDO variables are the only
/// per-player state this game will hold for a player that isn't you, because it's what replicates across the
/// network. The swing animation doesn't, so there's no other place to put one.
/// </summary>
internal static class IceDrill
{
    public const string AugerModel = "tool_ice_auger";

    // How far out from the torso the grips go, out along the arm - an Ik target *is* the grip, so it has to
    // be where the hand has to go, not where the object's origin sits.
    public const float GripFromPoint = 0.8f;

    public const float Seconds = 4f;

    private const float Reach = 0.62f;
    private const float Sink = 0.35f; // metres drilled
    private const float GripOut = 0.17f;

    private const string KeyStart = "vdw_drill";
    private const string KeyAt = "vdw_drill_at";
    private const string KeyYaw = "vdw_drill_yaw";
    private static Vector3 _from;

    /// <summary>
    /// Network time when there is a ZNet, so every client measures a remote player's drill against
    /// the same clock as the start stamp.
    /// </summary>
    private static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks;

    private static ZDO Zdo(Player p)
    {
        var nv = p.GetComponent<ZNetView>();
        // Null when the view isn't valid. Callers treat that as not drilling.
        return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
    }

    private static float Progress(Player p, out Vector3 at, out float yaw)
    {
        at = Vector3.zero;
        yaw = 0f;
        var z = Zdo(p);
        if (z == null)
        {
            return -1f;
        }

        var start = z.GetLong(KeyStart, 0);
        if (start <= 0)
        {
            return -1f;
        }

        // Ticks to seconds: 25,000,000 ticks elapsed gives t = 2.5.
        var t = (float)((Now - start) / (double)TimeSpan.TicksPerSecond);
        // A start older than Seconds + 1 (5 s) reads as not drilling, so a start key that is never
        // cleared expires by itself. The extra second past Seconds is when RunLocal can still see
        // the drill and make the hole. A negative t, where the start is ahead of this clock, is
        // also ignored.
        if (t < 0f || t > Seconds + 1f)
        {
            return -1f;
        }

        at = z.GetVec3(KeyAt, p.transform.position);
        yaw = z.GetFloat(KeyYaw, 0f);
        return t;
    }

    public static bool Busy(Player p) => Progress(p, out _, out _) >= 0f;

    public static void Begin(Player player)
    {
        if (Busy(player))
        {
            return;
        }

        if (player.IsSwimming() || player.IsAttached() || !player.IsOnGround())
        {
            return;
        }

        var dir = player.transform.forward;
        dir.y = 0f;
        dir.Normalize();
        var spot = player.transform.position + dir * Reach;

        if (IceHole.Near(spot, 0.9f) != null)
        {
            // Within 2 s of making a hole, another swing at it is ignored quietly rather than
            // telling you the hole is there.
            if (Time.time - _madeAt < 2f)
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, "There's a hole here already - clear its slush with [E].");
            return;
        }

        if (!IceFishing.IceAt(spot, out var iceY, out var water))
        {
            player.Message(MessageHud.MessageType.Center, "There's no ice here to drill.");
            return;
        }

        if (water < IceFishing.MinWaterUnderIce)
        {
            player.Message(MessageHud.MessageType.Center, "The ice here is frozen solid to the bottom.");
            return;
        }

        var z = Zdo(player);
        if (z == null)
        {
            return;
        }

        z.Set(KeyStart, Now);
        z.Set(KeyAt, new Vector3(spot.x, iceY, spot.z));
        z.Set(KeyYaw, Quaternion.LookRotation(dir).eulerAngles.y);
        // Kept only for the local player, for RunLocal's movement check.
        _from = player.transform.position;
    }

    private static void Stop(Player p)
    {
        var z = Zdo(p);
        if (z != null && z.GetLong(KeyStart, 0) > 0)
        {
            // The L keeps this on the long overload that GetLong reads. Zero is the "not drilling"
            // value Progress checks for.
            z.Set(KeyStart, 0L);
        }
    }

    // ---------- the model ----------

    private static readonly Dictionary<int, Rig> Rigs = new();
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static float _madeAt = -100f;

    private static readonly string[] ChipFx = { "fx_footstep_ice_run", "fx_footstep_snow_run" };

    private sealed class Rig
    {
        public GameObject Auger;
        public float NextChip;
        public GameObject Hidden;
        public List<Renderer> Off = new();
    }

    public static void LateUpdate()
    {
        if (!VdwConfig.Enabled.Value)
        {
            return;
        }

        var local = Player.m_localPlayer;
        if (local != null)
        {
            RunLocal(local);
        }

        // A drill nobody else can see is half a tool.
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null)
            {
                continue;
            }

            var t = Progress(p, out var at, out var yaw);
            if (t >= 0f && t <= Seconds && !p.IsDead())
            {
                Pose(p, t, at, yaw);
            }
            else
            {
                // Everything else that poses a player releases itself when the *reason* ends
                // (an oar out of your hand, an anchor cast). This one drills for a fixed time and then the
                // work is done, so without this the hold would run on until you went looking for it.
                Release(p);
            }
        }
    }

    private static void RunLocal(Player p)
    {
        var t = Progress(p, out var at, out var _);
        if (t < 0f)
        {
            return;
        }

        var moved = p.transform.position - _from;
        moved.y = 0f;
        // Moving more than 0.35 m sideways, or putting the auger away, cancels the drill.
        if (p.IsDead() || p.IsSwimming() || p.IsAttached() || !IceFishing.IsAuger(p.GetCurrentWeapon())
            || moved.magnitude > 0.35f)
        {
            Stop(p);
            if (!p.IsDead())
            {
                p.Message(MessageHud.MessageType.Center, "You stop drilling.");
            }

            return;
        }

        if (t < Seconds)
        {
            return;
        }

        // Clearing the key before MakeHole ends the drill here, so the next frames don't make the
        // hole a second time.
        Stop(p);
        IceFishing.MakeHole(p, at);
        _madeAt = Time.time;
    }

    private static void Pose(Player p, float t, Vector3 at, float yaw)
    {
        var id = p.GetInstanceID();
        if (!Rigs.TryGetValue(id, out var rig))
        {
            Rigs[id] = rig = new Rig();
        }

        // The length of the bit - measured off the loaded mesh by CustomModels, 1.43 if there is none.
        var shape = CustomModels.Shape(AugerModel);
        // At t = 2 this gives 0.5, so down = 0.35 * SmoothStep(0.5) = 0.175 m.
        var p01 = Mathf.Clamp01(t / Seconds);

        // Down, by how far the drill has gone in.
        var down = Sink * Mathf.SmoothStep(0f, 1f, p01);

        // The twist - continuous, because the bit has to turn as it goes. And reverses every turn or two:
        // the actual technique is rock-and-drill, which stops it binding up in the ice.
        var twist = Mathf.Sin(t * Mathf.PI * 2f * 0.9f) * 65f;
        var spin = Quaternion.Euler(0f, yaw + twist, 0f);

        var point = at + Vector3.down * down;
        var length = shape != null ? shape.Length : 1.43f;

        // The wielded auger is hidden while the drilling one is shown.
        var vis = p.GetComponent<VisEquipment>();
        var wielded = vis != null ? RightItem(vis) : null;
        var auger = rig.Auger;
        // When the wielded instance changes, the old one's renderers are restored before the new
        // one is hidden.
        if (wielded != null && rig.Hidden != wielded)
        {
            Hide(rig, false);
            rig.Hidden = wielded;
            Hide(rig, true);
        }

        // Built once per rig, and only when the custom mesh exists. Without it no drilling model
        // is shown, but the hold still poses against the 1.43 length.
        if (auger == null && shape != null && CustomModels.TryGetCustom(AugerModel, out var mesh, out var mat))
        {
            rig.Auger = new GameObject("vdw_drilling_auger");
            var m = new GameObject("model");
            m.transform.SetParent(rig.Auger.transform, false);
            // Maps the mesh's own axes onto the rig's, shape.Up onto +Y and shape.Cross onto +X.
            // The first factor works out to identity.
            m.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right, Vector3.up), Vector3.up)
                * Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(shape.Cross, shape.Up), shape.Up));
            // Shifts the model so shape.Point sits at the rig's origin, which is placed at point.
            m.transform.localPosition = -(m.transform.localRotation * shape.Point);
            m.AddComponent<MeshFilter>().sharedMesh = mesh;
            m.AddComponent<MeshRenderer>().sharedMaterial = mat;
            auger = rig.Auger;
        }

        if (auger != null)
        {
            auger.transform.position = point;
            auger.transform.rotation = spin;
        }

        // A puff of chips every 0.4 s, about ten over a drill.
        if (Time.time >= rig.NextChip)
        {
            rig.NextChip = Time.time + 0.4f;
            Chips(p, at + Vector3.up * 0.03f);
        }

        // ---- the hold ----
        // Top of the handle is the auger's origin, point down, shaft +Y - the tip is at the far end,
        // Length along. So onto that line: both hands at the handle, both pushing the same way.
        var bit = point + Vector3.up * (length - 0.025f);
        var across = spin * Vector3.right;

        // EndPose sits in finally, so it runs even if posing a bone throws part-way.
        FishingBoatOars.BeginPose(p);
        try
        {
            var tf = p.transform;

            // Leaned onto it - a body the arms hang off is what makes a hold read as one, the same reason
            // the rowing pose leans. A little more the further in it goes.
            var push = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 2f * 0.9f));
            // From 10° to 24° across the drill, plus up to 5° with each push.
            var lean = Mathf.Lerp(10f, 24f, p01) + push * 5f;
            // The shoulders follow at 0.45 of the twist, up to about ±29°.
            var torque = twist * 0.45f;
            // The weights sum to 1, so the whole lean and torque are shared across the three spine
            // bones.
            foreach (var (bone, w) in new[] { ("Spine", 0.25f), ("Spine1", 0.4f), ("Spine2", 0.35f) })
            {
                var b = FishingBoatOars.Bone(p, bone);
                if (b != null)
                {
                    b.rotation = Quaternion.AngleAxis(torque * w, Vector3.up) * Quaternion.AngleAxis(lean * w, tf.right) * b.rotation;
                }
            }

            var head = FishingBoatOars.Bone(p, "Head");
            if (head != null)
            {
                // Watching the bit, turning against the shoulders' twist.
                head.rotation = Quaternion.AngleAxis(-torque * 0.7f, Vector3.up) * Quaternion.AngleAxis(8f, tf.right) * head.rotation;
            }

            // Both hands onto the handle, one either side of the shaft.
            foreach (var (side, sign) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                var arm = FishingBoatOars.Bone(p, side + "Arm");
                var fore = FishingBoatOars.Bone(p, side + "ForeArm");
                var hand = FishingBoatOars.Bone(p, side + "Hand");
                if (arm == null || fore == null || hand == null)
                {
                    continue;
                }

                // Flips the side when across points to the player's left, so the left hand always
                // takes the grip on the player's left. The grips end up 0.34 m apart.
                var g = bit + across * (GripOut * (Vector3.Dot(across, tf.right) >= 0f ? sign : -sign));

                // Each hand points at its own grip, so the two forearms close in towards the bit.
                var aim = Vector3.ProjectOnPlane(tf.forward - Vector3.up * 0.5f, across);
                AnglerPose.Grasp(p, side, g, sign, aim, bit - g, 0.025f);
            }
        }
        finally
        {
            FishingBoatOars.EndPose(p);
        }
    }

    private static void Release(Player p)
    {
        var id = p.GetInstanceID();
        if (!Rigs.TryGetValue(id, out var rig))
        {
            return;
        }

        Hide(rig, false);
        if (rig.Auger != null)
        {
            Object.Destroy(rig.Auger);
        }

        Rigs.Remove(id);
    }

    private static void Hide(Rig rig, bool hide)
    {
        if (hide)
        {
            if (rig.Hidden == null)
            {
                return;
            }

            rig.Off.Clear();
            foreach (var r in rig.Hidden.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers that were on are recorded, so restoring never turns on one that
                // was already off.
                if (r.enabled)
                {
                    r.enabled = false;
                    rig.Off.Add(r);
                }
            }

            return;
        }

        foreach (var r in rig.Off)
        {
            // A renderer may have been destroyed since it was hidden.
            if (r != null)
            {
                r.enabled = true;
            }
        }

        rig.Off.Clear();
    }

    private static void Chips(Player p, Vector3 at)
    {
        try
        {
            foreach (var name in ChipFx)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null)
                {
                    continue;
                }

                // A networked prefab would replicate, so only the driller's client spawns it and
                // it appears once. The first prefab found wins; the second name is a fallback.
                if (prefab.GetComponent<ZNetView>() != null && p != Player.m_localPlayer)
                {
                    return; // a networked effect - only the driller's own client spawns it
                }

                Object.Instantiate(prefab, at, Quaternion.identity);
                return;
            }
        }
        catch (Exception e)
        {
            // Chips are only an effect, so a failure is only logged.
            Plugin.Log.LogDebug("Ice auger chips: " + e.Message);
        }
    }

    public static void Shutdown()
    {
        foreach (var rig in Rigs.Values)
        {
            Hide(rig, false);
            if (rig.Auger != null)
            {
                Object.Destroy(rig.Auger);
            }
        }

        Rigs.Clear();
    }

    // ---------- taking over the action ----------

    /// <summary>
    /// The auger being in your hand is what starts the drill - no Use, no menu, no sequence of clicks. The
    /// mouse button is the thing that means "I'm swinging it", and that's the whole interface.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class AttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (!VdwConfig.Enabled.Value || __instance is not Player p || !IceFishing.IsAuger(p.GetCurrentWeapon()))
                {
                    return true;
                }

                // Nothing happens - not the swing sound, not the stamina, not anyone nearby's view of it.
                // Begin() decides whether there's a hole to be made here and starts the rest of it.
                __result = false;
                // Only the owner starts the drill. Other clients learn of it through the ZDO keys.
                if (p == Player.m_localPlayer)
                {
                    Begin(p);
                }

                // Skips StartAttack entirely: no swing, no stamina.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ice auger: " + e.Message);
                // On error the normal attack runs.
                return true;
            }
        }
    }
}
