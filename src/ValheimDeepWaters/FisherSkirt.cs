using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Drives the eight extra bones a skirt mesh is skinned to. Each bone hangs from the hips and swings
/// around a hinge. The swing trails the hips' movement, leans down-wind with a slow wobble and a small
/// flutter, and rides up in front of a thigh that swings out over the bone's side.
/// </summary>
sealed class FisherSkirt : MonoBehaviour
{
    public string HipsName = "Hips";

    // Tunables:
    // - Trail: how far the swing target trails the hips, per m/s of hips speed.
    // - Wind: how far the swing target leans down-wind, per unit of wind intensity.
    // - MaxAngle: the largest swing, in degrees, that trail and wind can give.
    // - LegPush: degrees of swing per degree a thigh has swung out from straight down, scaled by how far it points along the bone's side.
    internal static float Trail = 0.07f, Wind = 0.32f, MaxAngle = 40, LegPush = 1.1f;

    const float Radius = 0.55f, Stiffness = 28f, Damping = 7f;   // spring pulling the swing offset toward its target

    SkinnedMeshRenderer _smr;
    Transform _hips;
    Transform[] _bones = [], _thighs = [], _knees = [];
    Vector3[] _dirs = [];   // each extra bone's weighted vertex centre, relative to the hips' bind position, in mesh space
    int _hipsIdx = -1;
    Vector3 _lastHips, _vel, _offset, _offsetVel;
    float _seed;

    void Start()
    {
        _smr = GetComponent<SkinnedMeshRenderer>();
        // Random.value is in [0,1), so the seed is in [0,100) and shifts the phase of both the
        // wobble and the flutter.
        _seed = Random.value * 100f;   // its own little swing, so the suits don't stream in lockstep
    }

    // Adds the eight extra bones the mesh expects after the body's own, parented to the hips, and works out
    // each one's direction from the hips as the weighted average of the vertices it moves. Returns false
    // while the renderer or its skeleton isn't ready.
    bool EnsureBones()
    {
        // Returns false until the renderer exists and has a mesh. LateUpdate keeps calling this
        // every frame until it succeeds.
        if (_smr == null || _smr.sharedMesh == null) return false;
        int boneCount = _smr.sharedMesh.bindposes.Length; // a skin's bone and bindpose arrays always match
        Transform[] bones = _smr.bones;
        // The bones are already in place: the array has the full count and the bones this
        // component made still exist.
        if (bones.Length == boneCount && _bones.Length > 0 && _bones[0] != null) return true;
        if (bones.Length + 8 != boneCount && bones.Length != boneCount) return false;

        // The extras always take the last eight bone indices. Every index below this one belongs
        // to the body.
        int body = boneCount - 8; // joints that aren't one of our extras
        _hips = null;
        for (int i = 0; i < body && i < bones.Length; i++)
            if (bones[i] != null && bones[i].name == HipsName) { _hips = bones[i]; break; }
        if (_hips == null) return false;

        Transform[] rebuilt = new Transform[boneCount];
        // Only the body joints are copied. Any existing tail of eight is replaced by freshly made
        // bones.
        System.Array.Copy(bones, rebuilt, body);
        _bones = new Transform[8];
        for (int k = 0; k < _bones.Length; k++)
        {
            Transform t = new GameObject("vdw_skirt" + k).transform;
            t.SetParent(_hips, false);
            _bones[k] = t;
            rebuilt[body + k] = t;
        }
        _smr.bones = rebuilt;
        _lastHips = _hips.position;

        Mesh m = _smr.sharedMesh;
        BoneWeight[] bw = m.boneWeights;
        Vector3[] verts = m.vertices;
        _hipsIdx = System.Array.IndexOf(rebuilt, _hips);
        // The inverse bindpose is the hips' bind transform in mesh space. Its origin is where the
        // hips sat in the bind pose.
        Matrix4x4 hipWorld = m.bindposes[_hipsIdx].inverse;
        Vector3 hipBind = hipWorld.MultiplyPoint3x4(Vector3.zero);
        Vector3[] sum = new Vector3[_bones.Length];
        float[] wsum = new float[_bones.Length];
        for (int v = 0; v < bw.Length && v < verts.Length; v++)
        {
            Add(bw[v].boneIndex0, bw[v].weight0);
            Add(bw[v].boneIndex1, bw[v].weight1);
            Add(bw[v].boneIndex2, bw[v].weight2);
            Add(bw[v].boneIndex3, bw[v].weight3);
            void Add(int b, float w)
            {
                // Weights on body joints give a negative or out-of-range index here and are
                // ignored.
                int s = b - body;
                if (s >= 0 && s < _bones.Length && w > 0f)
                {
                    sum[s] += (verts[v] - hipBind) * w;
                    wsum[s] += w;
                }
            }
        }
        _dirs = new Vector3[_bones.Length];
        for (int i = 0; i < _bones.Length; i++)
            _dirs[i] = wsum[i] > 0f ? sum[i] / wsum[i] : Vector3.zero;

        // The legs that push the skirt up.
        _thighs = [Bone("LeftUpLeg"), Bone("RightUpLeg")];
        _knees  = [Bone("LeftLeg"),   Bone("RightLeg")];
        return true;

        Transform Bone(string name)
        {
            for (int i = 0; i < body && i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return bones[i];
            return null;
        }
    }

    void LateUpdate()
    {
        if (!EnsureBones() || _hips == null || _smr == null) return;
        // The clamp keeps the velocity division finite when a frame reports zero delta time.
        float dt = Mathf.Max(Time.deltaTime, 1e-4f);

        // Hips velocity, smoothed so foot-step bounce doesn't shake the skirt; teleports are ignored
        Vector3 vel = (_hips.position - _lastHips) / dt;
        _lastHips = _hips.position;
        // 400 is 20 m/s squared. Any faster jump is treated as a teleport and ignored.
        if (vel.sqrMagnitude > 400f) vel = Vector3.zero;
        // This blend does not depend on frame rate. At dt = 0.016 it moves about 15% of the way
        // toward the new velocity.
        _vel = Vector3.Lerp(_vel, vel, 1f - Mathf.Exp(-dt * 10f));

        // Target the swing chases: behind the movement and down-wind; a slow wobble keeps it alive
        Vector3 target = -_vel * Trail;
        if (EnvMan.instance != null)
        {
            // The product of the two sines lies in [-1, 1], so the wobble stays between 0.5 and 1.
            float wobble = 0.75f + 0.25f * Mathf.Sin(Time.time * 1.7f + _seed) * Mathf.Sin(Time.time * 0.63f + _seed * 2f);
            target += EnvMan.instance.GetWindDir() * (EnvMan.instance.GetWindIntensity() * Wind * wobble);
        }
        // The target is kept horizontal, because only its horizontal direction and length drive
        // the swing.
        target.y = 0f;

        // The swing offset chases its target on a damped spring (explicit Euler).
        _offsetVel += ((target - _offset) * Stiffness - _offsetVel * Damping) * dt;
        _offset += _offsetVel * dt;

        // The offset is read as an arc on a 0.55 m hinge. An offset of 0.1 m gives 0.1 / 0.55 rad
        // ≈ 10.4°.
        float angle = Mathf.Min(MaxAngle, _offset.magnitude / Radius * Mathf.Rad2Deg);
        // With no offset the axis is zero, so facing becomes 0 and only flutter and leg push
        // remain.
        Vector3 axis = _offset.sqrMagnitude > 1e-8f ? _offset.normalized : Vector3.zero;

        for (int b = 0; b < _bones.Length; b++)
        {
            if (_bones[b] == null) continue;
            if (b >= _dirs.Length || _dirs[b].sqrMagnitude < 1e-10f) { _bones[b].rotation = _hips.rotation; continue; }

            // The current hips transform times the hips bindpose maps mesh-space directions into
            // the world, so they turn with the hips.
            Matrix4x4 world = _hips.localToWorldMatrix * _smr.sharedMesh.bindposes[_hipsIdx];
            Vector3 dir = world.MultiplyVector(_dirs[b]);               // bone's direction from the hips, in world space
            Vector3 outward = Vector3.ProjectOnPlane(dir, Vector3.up);
            // A bone hanging straight below the hips has no side to swing toward.
            if (outward.sqrMagnitude < 1e-10f) { _bones[b].rotation = _hips.rotation; continue; }
            outward.Normalize();

            // How much of the swing falls on this bone: all of it on the side the offset points to, a little back on the far side.
            float facing = Mathf.Clamp(Vector3.Dot(axis, outward), -0.15f, 1f);

            float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
            // The flutter is at most ±1.5° per unit of wind. Offsetting the phase by bone index
            // keeps neighbouring bones out of step.
            float flutter = Mathf.Sin(Time.time * 3.1f + b * 1.3f + _seed) * 1.5f * wind;

            // A thigh swung out over this bone's side lifts it.
            float legPush = 0f;
            for (int p = 0; p < _thighs.Length; p++)
            {
                if (_thighs[p] == null || _knees[p] == null) continue;
                Vector3 thigh = (_knees[p].position - _thighs[p].position).normalized;
                Vector3 side = Vector3.ProjectOnPlane(thigh, Vector3.up);
                if (side.sqrMagnitude < 1e-6f) continue;                   // thigh straight down, nothing to push
                float overlap = Vector3.Dot(side.normalized, outward);
                if (overlap <= 0f) continue;
                // A thigh 30° out from straight down with overlap 0.8 gives 30 · 0.8 · 1.1 =
                // 26.4°. The stronger of the two legs wins.
                legPush = Mathf.Max(legPush, Vector3.Angle(Vector3.down, thigh) * overlap * LegPush);
            }

            // Leg push only takes over when it exceeds the swing, and it never goes past 110°.
            float driven = Mathf.Max(angle * facing + flutter, Mathf.Min(legPush, 110f));
            Vector3 axisB = Vector3.Cross(Vector3.down, outward);             // the +angle direction
            // The rotation is rebuilt from the hips every frame, so nothing builds up between
            // frames.
            _bones[b].rotation = Quaternion.AngleAxis(driven, axisB) * _hips.rotation;
        }
    }

    void OnDestroy()
    {
        // Only the bones this component created are destroyed.
        foreach (Transform b in _bones)
            if (b != null) Destroy(b.gameObject);
    }
}
