using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Rows the fishing boat. FishingBoat switches the vanilla steering off for it, so the rower's keys come
    /// here: forward and back set the speed (never past slow), left and right the rudder. The oars sweep
    /// round their pins while the boat moves, and the local rower leans into the stroke with his hands on the
    /// handles. Also the pose helpers the other poses share: bones by name, the animator's pose kept and
    /// blended, clips sampled onto the upper body, curled fingers and a two-bone arm solver.
    /// </summary>
    internal sealed class FishingBoatOars : MonoBehaviour
    {
        private const float StrokeTime = 1.6f;      // seconds per stroke

        [SerializeField] private Transform _body, _holdfast;
        [SerializeField] private List<Transform> _oars = new List<Transform>();
        [SerializeField] private Quaternion[] _rest;
        [SerializeField] private Vector3[] _handles;   // oar-local, at the pins' height OarInboard in from them
        private Ship _ship;
        private float _stroke;
        private bool _rowing;

        public void Setup(Transform body, List<Transform> oars, float pinHeight, Transform holdfast)
        {
            _body = body;
            _holdfast = holdfast;
            _oars = oars;
            _rest = oars.Select(o => o.localRotation).ToArray();
            _handles = oars.Select(o =>
            {
                Vector3 pin = body.InverseTransformPoint(o.position);
                Vector3 handle = new Vector3(pin.x - Mathf.Sign(pin.x) * FishingBoat.OarInboard, pinHeight, pin.z);
                return o.InverseTransformPoint(body.TransformPoint(handle));
            }).ToArray();
        }

        private void Awake() => _ship = GetComponent<Ship>();

        private bool Rower(Player p) =>
            Seated(p, out bool atOars) && atOars && AttachPoint(p).GetComponentInParent<FishingBoatOars>() == this;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            _rowing = _ship != null && p != null && Rower(p);
            if (!_rowing) return;
            static float Keys(string plus, string minus) => (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);
            _ship.ApplyControlls(new Vector3(Keys("Right", "Left"), 0f, Keys("Forward", "Backward")));
        }

        private void LateUpdate()
        {
            if (_ship == null || _rest == null) return;
            bool moving = _ship.GetSpeedSetting() != Ship.Speed.Stop;
            if (moving) _stroke += Time.deltaTime * 2f * Mathf.PI / StrokeTime;
            float sweep = moving ? Mathf.Sin(_stroke) * 28f : 0f;
            float lift = moving ? Mathf.Cos(_stroke) * 8f : 0f;
            for (int i = 0; i < _oars.Count; i++)
            {
                if (_oars[i] == null) continue;
                float side = Mathf.Sign(_oars[i].localPosition.x);
                _oars[i].localRotation = Quaternion.Euler(0f, -sweep * side, lift * side) * _rest[i];
            }

            Player p = Player.m_localPlayer;
            bool idle = p != null && _idle.id == p.GetInstanceID() && Time.time - _idle.at < 0.1f;
            if (!_rowing || (idle && !_idle.hands)) return;
            BeginPose(p);
            try
            {
                Transform pt = p.transform;
                if (!idle)
                {
                    // Leaning back as the blades pull, forward as they come round.
                    float lean = moving ? Mathf.Cos(_stroke) * 14f : 0f;
                    foreach (var (bone, w) in new[] { ("Spine", 0.3f), ("Spine1", 0.4f), ("Spine2", 0.3f) })
                    {
                        Transform b = Bone(p, bone);
                        if (b != null) b.rotation = Quaternion.AngleAxis(lean * w, pt.right) * b.rotation;
                    }
                }
                for (int i = 0; i < _oars.Count; i++)
                {
                    if (_oars[i] == null) continue;
                    Vector3 handle = _oars[i].TransformPoint(_handles[i]);
                    float sign = Vector3.Dot(handle - pt.position, pt.right) >= 0f ? 1f : -1f;
                    string side = sign > 0f ? "Right" : "Left";
                    Transform arm = Bone(p, side + "Arm"), fore = Bone(p, side + "ForeArm"), hand = Bone(p, side + "Hand");
                    if (arm == null || fore == null || hand == null) continue;
                    SolveArm(arm, fore, hand, handle, arm.position + pt.right * (sign * 0.4f) - pt.up * 0.3f);
                    CurlFingers(p, side, pt.right * sign);
                }
            }
            finally { EndPose(p); }
        }

        // ---- who sits where ----

        private static readonly AccessTools.FieldRef<Player, Transform> AttachField = Fields.Ref<Player, Transform>("m_attachPoint");

        private static Transform AttachPoint(Player p) => p != null && p.IsAttached() && AttachField != null ? AttachField(p) : null;

        /// <summary>Whether the player sits in a fishing boat (the bow holdfast is held standing), and whether
        /// that seat is the rowing bench.</summary>
        public static bool Seated(Player player, out bool atOars)
        {
            Transform at = AttachPoint(player);
            FishingBoatOars boat = at != null ? at.GetComponentInParent<FishingBoatOars>() : null;
            Ship ship = boat != null ? boat.GetComponent<Ship>() : null;
            atOars = ship != null && ship.m_shipControlls != null && at == ship.m_shipControlls.m_attachPoint;
            return boat != null && at != boat._holdfast;
        }

        private static (int id, float at, bool hands) _idle;

        /// <summary>This frame the seated body keeps its idle pose: no rowing lean, and the hands stay on the
        /// oars only when asked.</summary>
        public static void IdleBody(Player player, bool handsOnOars) => _idle = (player.GetInstanceID(), Time.time, handsOnOars);

        // ---- bones and poses ----

        private static readonly Dictionary<(int, string), Transform> Bones = new Dictionary<(int, string), Transform>();

        private static Transform[] Skeleton(Player p) => p.GetComponent<VisEquipment>()?.m_bodyModel?.bones ?? new Transform[0];

        /// <summary>The player's skeleton bone of that name (Hips, Spine1, Head, LeftArm, RightHandMiddle1...).</summary>
        public static Transform Bone(Player player, string name)
        {
            if (player == null) return null;
            var key = (player.GetInstanceID(), name);
            if (Bones.TryGetValue(key, out Transform bone) && bone != null) return bone;
            bone = Skeleton(player).FirstOrDefault(b => b != null && b.name == name)
                   ?? player.GetComponentsInChildren<Transform>(true).FirstOrDefault(b => b.name == name);
            Bones[key] = bone;
            return bone;
        }

        private static readonly List<(Transform bone, Quaternion rotation)> Kept = new List<(Transform, Quaternion)>();
        private static int _posing;

        /// <summary>Keeps the animator's pose of this frame, so that what is placed after it can be blended back
        /// (BlendPose); EndPose closes it. Nested calls share the outer one's pose.</summary>
        public static void BeginPose(Player player)
        {
            if (_posing++ > 0) return;
            Kept.Clear();
            foreach (Transform b in Skeleton(player))
                if (b != null) Kept.Add((b, b.localRotation));
        }

        /// <summary>Blends every bone from the animator's pose (0) to the one placed since BeginPose (1).</summary>
        public static void BlendPose(Player player, float weight)
        {
            foreach (var (bone, rotation) in Kept)
                if (bone != null) bone.localRotation = Quaternion.Slerp(rotation, bone.localRotation, weight);
        }

        public static void EndPose(Player player)
        {
            if (_posing > 0 && --_posing == 0) Kept.Clear();
        }

        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();

        /// <summary>The first of the player's animation clips named one of these (case aside), or null.</summary>
        public static AnimationClip PlayerClip(Player player, string[] names)
        {
            string key = string.Join("|", names);
            if (Clips.TryGetValue(key, out AnimationClip clip) && clip != null) return clip;
            AnimationClip[] all = player.GetComponentInChildren<Animator>()?.runtimeAnimatorController?.animationClips ?? new AnimationClip[0];
            clip = names.Select(n => all.FirstOrDefault(c => c != null && c.name.Equals(n, System.StringComparison.OrdinalIgnoreCase))).FirstOrDefault(c => c != null);
            Clips[key] = clip;
            return clip;
        }

        /// <summary>Samples the clip at that time onto the upper body: the legs keep the seated pose, the hips
        /// their place (and their turn too when keepHips).</summary>
        public static void SampleUpper(Player player, AnimationClip clip, float time, bool keepHips)
        {
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null || clip == null) return;
            var kept = Skeleton(player).Where(b => b != null && (b.name == "Hips" || b.name.Contains("Leg") || b.name.Contains("Foot") || b.name.Contains("Toe")))
                .Select(b => (b, b.localPosition, b.localRotation)).ToList();
            Transform root = animator.transform;
            Vector3 at = root.position;
            Quaternion turn = root.rotation;
            clip.SampleAnimation(animator.gameObject, time);
            root.SetPositionAndRotation(at, turn);
            foreach (var (b, pos, rot) in kept)
            {
                b.localPosition = pos;
                if (b.name != "Hips" || keepHips) b.localRotation = rot;
            }
        }

        /// <summary>Curls the four fingers of that hand about the axis, as round a rod or a handle.</summary>
        public static void CurlFingers(Player player, string side, Vector3 axis)
        {
            foreach (string finger in new[] { "Index", "Middle", "Ring", "Pinky" })
                for (int i = 1; i <= 3; i++)
                {
                    Transform joint = Bone(player, side + "Hand" + finger + i);
                    if (joint != null) joint.rotation = Quaternion.AngleAxis(i == 1 ? 40f : 55f, axis) * joint.rotation;
                }
        }

        /// <summary>Two-bone arm: turns the upper arm and forearm so the hand reaches the target (as near as the
        /// arm's length allows), the elbow bent towards the hint; the hand keeps its turn in the world.</summary>
        public static void SolveArm(Transform arm, Transform fore, Transform hand, Vector3 target, Vector3 elbowHint)
        {
            Quaternion handTurn = hand.rotation;
            Vector3 a = arm.position;
            float upper = (fore.position - a).magnitude, lower = (hand.position - fore.position).magnitude;
            Vector3 reach = target - a;
            Vector3 dir = reach.sqrMagnitude > 1e-8f ? reach.normalized : (hand.position - a).normalized;
            float d = Mathf.Clamp(reach.magnitude, Mathf.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
            Vector3 bend = Vector3.ProjectOnPlane(elbowHint - a, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(fore.position - a, dir);
            float cos = Mathf.Clamp((upper * upper + d * d - lower * lower) / Mathf.Max(1e-6f, 2f * upper * d), -1f, 1f);
            Vector3 elbow = a + dir * (upper * cos) + bend.normalized * (upper * Mathf.Sqrt(1f - cos * cos));
            arm.rotation = Quaternion.FromToRotation(fore.position - a, elbow - a) * arm.rotation;
            fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, a + dir * d - fore.position) * fore.rotation;
            hand.rotation = handTurn;
        }
    }
}
