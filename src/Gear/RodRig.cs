/*
 * Bends a fishing rod's bone chain and turns its reel spool. Init runs lazily from every public
 * member and finds bones by name. It caches the numbered Rod.N blank bones in order, with their
 * rest rotations and a bend share per bone, plus the tip, grip, bend direction and spool. Pose
 * advances the spool angle, calls Rest to return the blank bones to rest, then rotates each bone
 * about one hinge so the chain curves toward a target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>The rod's own bones, resolved in the rig's space. Valid once the animator has written this frame's pose.</summary>
sealed class RodRig : MonoBehaviour
{
    // The Rod.0.. bottom->tip chain, the Reel.Spool, Rod.Grip, Rod.BendDir and Rod.Tip resolved
    // in the rig's own space.
    Transform[] _blank = Array.Empty<Transform>();
    /// <summary>
    /// This array runs parallel to _blank and holds the local rotations captured at Init.
    /// </summary>
    Quaternion[] _blankRest = Array.Empty<Quaternion>();
    /// <summary>
    /// Each bone's share of the total bend. The shares sum to 1 unless grip stiffening zeroes every
    /// bone.
    /// </summary>
    float[] _share = Array.Empty<float>();

    Transform _tip;
    Transform _bendDir;
    Transform _spool;
    Transform _grip;
    Quaternion _spoolRest;
    /// <summary>
    /// The accumulated spool angle, kept in the range 0 to 360 degrees.
    /// </summary>
    float _spin;
    /// <summary>
    /// This is set before any lookup, so Init runs once even when bones are missing.
    /// </summary>
    bool _ready;

    public Transform Tip { get { Init(); return _tip; } }
    public Transform Grip { get { Init(); return _grip; } }
    public Transform BendDir { get { Init(); return _bendDir; } }
    public Transform Spool { get { Init(); return _spool; } }
    /// <summary>
    /// Spinning about the axis does not move the axis, so the rest rotation in the parent's frame
    /// is enough. Without a spool the axis is world right.
    /// </summary>
    public Vector3 SpoolAxis { get { Init(); return _spool == null ? Vector3.right
        : ((_spool.parent != null ? _spool.parent.rotation : Quaternion.identity) * (_spoolRest * _spoolAxis)).normalized; } }

    Vector3 _spoolAxis = Vector3.right;
    public float Spin => _spin;

    void Init()
    {
        if (_ready) return;
        _ready = true;
        var all = GetComponentsInChildren<Transform>(true);
        // Find the rod's own bones BY NAME, sorted numerically - GetChild(i) order is Unity's
        // child insertion order.
        var blanks = new System.Collections.Generic.List<(int K,Transform T)>();
        foreach (var tf in all)
            if (tf.name.StartsWith("Rod.") && int.TryParse(tf.name.Substring(4), out var k))
                blanks.Add((k, tf));
        _blank = blanks.OrderBy(b => b.K).Select(b => b.T).ToArray();
        _blankRest = _blank.Select(t => t.localRotation).ToArray();
        Transform Nm(string n) => all.FirstOrDefault(t => t.name == n);
        // Weights grow toward the tip as ((i+1)/n)^1.6. With n = 4 the shares come to about 0.05,
        // 0.16, 0.31 and 0.48.
        float Pow(int i) => Mathf.Pow((i + 1f) / _blank.Length, 1.6f);
        _share = Enumerable.Range(0, _blank.Length).Select(Pow).ToArray();
        float iw = _share.Sum();
        for (int i = 0; i < _share.Length; i++) _share[i] /= Mathf.Max(iw, 0.0001f);
        // Without a Rod.Tip bone, the last numbered bone serves as the tip.
        _tip = Nm("Rod.Tip") ?? (_blank.Length > 0 ? _blank[^1] : null);
        _bendDir = Nm("Rod.BendDir");
        _grip = Nm("Rod.Grip");
        // Sections up to just past the grip stay rigid; only the blank beyond it bends.
        if (_grip != null && _tip != null && _blank.Length > 0)
        {
            // Distances are measured along the base-to-tip axis. Bones closer than the grip plus
            // 0.12 units (scaled by the rig's x scale) get no share, and the rest are
            // renormalized.
            var axis = _tip.position - _blank[0].position; float s = Mathf.Max(1e-4f, transform.lossyScale.x);
            if (axis.sqrMagnitude > 1e-8f)
            {
                axis.Normalize();
                float g = Vector3.Dot(_grip.position - _blank[0].position, axis);
                for (int i = 0; i < _blank.Length; i++)
                    if (Vector3.Dot(_blank[i].position - _blank[0].position, axis) < g + 0.12f * s) _share[i] = 0f;
                float t = _share.Sum();
                if (t > 1e-4f) for (int i = 0; i < _share.Length; i++) _share[i] /= t;
            }
        }
        _spool = Nm("Reel.Spool");
        var aim = Nm("Reel.Axis");
        if (_spool != null)
        {
            _spoolRest = _spool.localRotation;
            if (aim != null && (aim.position - _spool.position).sqrMagnitude > 1e-8f)
                _spoolAxis = Quaternion.Inverse(_spool.rotation) * (aim.position - _spool.position).normalized;
        }
    }

    public void Rest()
    {
        Init();
        for (int i = 0; i < _blank.Length; i++) if (_blank[i] != null) _blank[i].localRotation = _blankRest[i];
        // The accumulated spin is reapplied here, so resetting the bones never resets the spool
        // angle.
        if (_spool != null) _spool.localRotation = _spoolRest * Quaternion.AngleAxis(_spin, _spoolAxis);
    }

    /// <summary>Bend the shaft and spin the spool, on top of what the animator has just written.</summary>
    public void Pose(float bendDegrees, Vector3? toward, float spinDegrees)
    {
        Init();
        // The angle wraps around, so 350 plus 20 gives 10.
        _spin = Mathf.Repeat(_spin + spinDegrees, 360f);
        Rest();
        // Rest has already run, so a bend that is skipped leaves the blank straight.
        if (_blank.Length == 0 || _tip == null || Mathf.Abs(bendDegrees) < 0.01f) return;
        var axis = _tip.position - _blank[0].position;
        if (axis.sqrMagnitude < 1e-8f) return;
        axis.Normalize();
        // The target is the given point, then the BendDir marker, then world down.
        var want = toward.HasValue ? toward.Value - _tip.position
            : (_bendDir != null ? _bendDir.position - _tip.position : Vector3.down);
        var perp = Vector3.ProjectOnPlane(want, axis);
        // If the target lies along the rod axis, world down is tried; if that is parallel too, no
        // bend is applied.
        if (perp.sqrMagnitude < 1e-8f) perp = Vector3.ProjectOnPlane(Vector3.down, axis);
        if (perp.sqrMagnitude < 1e-8f) return;
        // A positive angle about axis × perp swings the tip toward the target, and a negative
        // angle swings it away. Each bone's world rotation is premultiplied, so the bends add up
        // along the chain toward the tip.
        var hinge = Vector3.Cross(axis, perp.normalized).normalized;
        for (int i = 0; i < _blank.Length; i++)
            _blank[i].rotation = Quaternion.AngleAxis(bendDegrees * _share[i], hinge) * _blank[i].rotation;
    }
}
