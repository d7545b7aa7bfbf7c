using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// The rod, as a single piece of wood that flexes: its captured pose, the measured line
    /// from grip to tip, the reel, and the event it is acting out.
    /// </summary>
    internal sealed class RodAnimator
    {
        public Transform Rod;
        public RodRig Rig;

        /// <summary>The rod's local pose as it was captured, put back on Restore.</summary>
        public Quaternion BaseLocal = Quaternion.identity;
        public Vector3 BaseLocalPos;
        // Where the rod's tip is, in the rod's own frame.
        public bool HasTip;
        public bool Fresh;
        public Vector3 TipLocal;
        // The same rod measured at the grip.
        public Vector3 GripLocal;
        // The rod's centreline, from the grip to the tip, and which way it bows.
        public Vector3 AxisLocal = Vector3.up;
        public Vector3 UpLocal = Vector3.forward;
        // The reel, where the prefab keeps it, and the axle its spool turns on.
        public bool HasReel;
        public Vector3 ReelLocal;
        public Vector3 AxleLocal = Vector3.right;
        // Rods shorter than this, grip to tip, count as short.
        public const float ShortRod = 1.3f;

        public float Elevation = 35f;

        public bool Short;
        public bool Carry;

        // Events: what is happening, since when.
        public RodEvent Event;
        public float EventStart;

        public float Lean;

        public float IdleW;
        public float PoseW;

        // Set once the rod has been put down into the world; cleared on every capture.
        public bool Placed;

        /// <summary>
        /// Order matters here: the rig is put at rest first, so every measurement below is taken
        /// from the neutral pose, not from a bent one.
        /// </summary>
        public void Capture(Transform rod, Player player)
        {
            Rod = rod;
            Carry = false;
            BaseLocal = rod.localRotation;
            BaseLocalPos = rod.localPosition;
            Rig = rod.GetComponentInChildren<RodRig>(true);
            // The neutral pose, before anything is measured off the rig.
            Rig?.Rest();
            RodMotion.ComputeTip(this, rod);
            GripLocal = Rig?.Grip != null ? rod.InverseTransformPoint(Rig.Grip.position) : Vector3.zero;
            // For the tip, the rig's own marker comes first, then the computed tip, and last one
            // unit above the grip.
            Vector3 tip = Rig?.Tip != null ? rod.InverseTransformPoint(Rig.Tip.position) : HasTip ? TipLocal : GripLocal + Vector3.up;
            // A grip and tip that coincide would give a zero axis, so the axis falls back to up.
            AxisLocal = (tip - GripLocal).sqrMagnitude > 1e-6f ? (tip - GripLocal).normalized : Vector3.up;
            // The measured length decides whether this is a short rod.
            Short = (tip - GripLocal).magnitude * rod.lossyScale.x < ShortRod;
            // The rod bows away from the bend marker. Without one, it bows along the player's up,
            // flattened onto the rod's cross-section.
            Vector3 spine = Rig?.BendDir != null ? -Vector3.ProjectOnPlane(
                rod.InverseTransformPoint(Rig.BendDir.position) - GripLocal, AxisLocal) :
                Vector3.ProjectOnPlane(rod.InverseTransformDirection(player.transform.up), AxisLocal);
            UpLocal = spine.sqrMagnitude > 1e-6f ? spine.normalized : Vector3.Cross(AxisLocal, Vector3.right).normalized;
            HasReel = Rig?.Spool != null;
            if (HasReel) { ReelLocal = rod.InverseTransformPoint(Rig.Spool.position); AxleLocal = rod.InverseTransformDirection(Rig.SpoolAxis).normalized; }
            if (player == Player.m_localPlayer)
            {
                // A trace of the local rod's measured rig: where the reel sits along and off
                // the grip-to-tip line, scale-corrected to metres.
                float s = rod.lossyScale.x;
                float along = Vector3.Dot(ReelLocal - GripLocal, AxisLocal) * s;
                Plugin.Log.LogDebug($"Rod rig: {rod.name}, reel {(HasReel ? $"{along:0.00} m from the grip point, {Vector3.ProjectOnPlane(ReelLocal - GripLocal, AxisLocal).magnitude * s:0.00} m off the rod" : "none")}, scale {s:0.00}.");
            }
            // Capture always yields a held, freshly measured rod.
            Placed = false;
            Fresh = true;
        }

        public void Restore()
        {
            if (Rod != null) { Rod.localRotation = BaseLocal; Rod.localPosition = BaseLocalPos; }
            Rig?.Rest();
        }

        public void Trigger(RodEvent e) { Event = e; EventStart = Time.time; }

        /// <summary>
        /// Any event other than the current one reports 99 s, reading as long finished.
        /// </summary>
        public float Since(RodEvent e) => Event != e ? 99f : Time.time - EventStart;
    }
}
