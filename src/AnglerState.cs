/*
 * Bundles mutable flags, floats, a phase number and a Vector3 target into one behavior-free value.
 */
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// As a struct, assignment copies every field, so edits to a copy stay local.
/// </summary>
internal struct AnglerState
{
    public bool RodOut;
    public int Phase;
    public bool Reeling;
    public bool Pulling;
    public bool Running;
    public bool Lure;
    public bool Charging;
    public float Charge;
    public float Load;
    public float Angle;
    public bool HasTarget;
    public Vector3 Target;
}
