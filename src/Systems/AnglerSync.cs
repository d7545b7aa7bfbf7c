using System.Collections.Generic;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Remote-player angler state, from ZDO. Vanilla Player syncs position and a
/// &quot;holding weapon&quot; flag, nothing about the rig - so where the rod and the
/// pole are truly held, whether the clickety reel is turning, whose tip a
/// bobber lands on, and the pull/run/lure line effects were all invisible from
/// anyone else's screen: their rig sat in the idle stance with a bare hook.
///
/// Values are ZDO hashes so only the owner writes and the rest just read.
/// Discrete changes go straight out; continuous ones are rounded and throttled.
/// </summary>
internal static class AnglerSync
{
    private static readonly int KeyBits       = "vdw_ang".GetStableHashCode();
    private static readonly int KeyLoad       = "vdw_ang_load".GetStableHashCode();
    private static readonly int KeyCharge     = "vdw_ang_charge".GetStableHashCode();
    private static readonly int KeyAngle      = "vdw_ang_angle".GetStableHashCode();
    private static readonly int KeyTarget     = "vdw_ang_target".GetStableHashCode();
    private static readonly int KeyEvent      = "vdw_ang_event".GetStableHashCode();

    private static int _sentBits = -1;
    private static float _sentLoad = -1, _sentCharge = -1, _sentAngle = 999;
    private static float _nextSend;
    private static int _eventCount;
    private static readonly Dictionary<int, int> SeenEvent = new();
    private static Vector3 _sentTarget;

    private static readonly int KeyFx    = "vdw_ang_fx".GetStableHashCode();
    private static readonly int KeyFxArg = "vdw_ang_fxarg".GetStableHashCode();
    private static int _fxCount;
    private static readonly Dictionary<int, int> SeenFx = new();

    private static readonly int KeyFloat = "vdw_ang_float".GetStableHashCode();
    private static readonly int KeyFish  = "vdw_ang_fish".GetStableHashCode();

    private static readonly int KeyFishScale = "vdw_ang_fscale".GetStableHashCode();
    private static string _sentFloat = "", _sentFish = "";
    private static float _sentScale = -1f;

    private static ZDO Zdo(Player p)
    {
        ZNetView view = p.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    private static int Bits(in AnglerState s) =>
        (s.RodOut ? 1 : 0) | (s.Reeling ? 2 : 0) | (s.Pulling ? 4 : 0) |
        (s.Running ? 8 : 0) | (s.Lure ? 16 : 0) | (s.Charging ? 32 : 0) | (s.HasTarget ? 64 : 0) |
        (s.Phase << 8);

    public static void Write(Player p, in AnglerState s)
    {
        ZDO zdo = Zdo(p);
        if (zdo == null || !zdo.IsOwner()) return;

        int bits = Bits(s);
        if (bits != _sentBits) { zdo.Set(KeyBits, bits); _sentBits = bits; }

        if (Time.time < _nextSend) return;
        _nextSend = Time.time + 0.1f;

        float load = Mathf.Round(s.Load * 20f) / 20f, charge = Mathf.Round(s.Charge * 20f) / 20f, angle = Mathf.Round(s.Angle);
        if (load != _sentLoad) { zdo.Set(KeyLoad, load); _sentLoad = load; }
        if (charge != _sentCharge) { zdo.Set(KeyCharge, charge); _sentCharge = charge; }
        if (angle != _sentAngle) { zdo.Set(KeyAngle, angle); _sentAngle = angle; }
        if (s.HasTarget && (s.Target - _sentTarget).sqrMagnitude > 0.04f) { zdo.Set(KeyTarget, s.Target); _sentTarget = s.Target; }
    }

    /// <summary>
    /// A one-shot event. A counter rides inside the value, since sending the
    /// same kind twice in a row would otherwise not be noticed.
    /// </summary>
    public static void Event(Player p, RodEvent e)
    {
        ZDO zdo = Zdo(p);
        if (zdo == null || !zdo.IsOwner()) return;
        _eventCount = (_eventCount + 1) & 0xFFFFFFF;
        zdo.Set(KeyEvent, (_eventCount << 4) | ((int)e & 0xF));
    }

    // --- One-shot effect broadcast ---
    // Resolving the outcome is local, so a remote fisher's water effects are
    // fired explicitly. The argument is sent first so a receiver only ever
    // reads a counter it can already interpret.

    /// <summary>
    /// Queue a one-shot water effect for remote viewers. The argument rides
    /// along first so a receiver can only ever read a counter it can already
    /// interpret; resending the same kind in a row still registers because the
    /// counter is part of the value.
    /// </summary>
    public static void Fx(Player p, FishFx kind, float arg = 0f)
    {
        if (p == null) return;
        ZDO zdo = Zdo(p);
        if (zdo == null || !zdo.IsOwner()) return;
        _fxCount = (_fxCount + 1) & 0xFFFFFFF;
        zdo.Set(KeyFxArg, arg);
        zdo.Set(KeyFx, (_fxCount << 4) | ((int)kind & 0xF));
    }

    /// <summary>
    /// Publish how this player is geared up (float and fish ids) when it changes. Like
    /// the scale this rides a ZDO so the owner writes once and everyone else just reads,
    /// instead of each viewer hashing the same id again every frame.
    /// </summary>
    public static void SetLook(Player p, string floatId, string fishId, float fishScale)
    {
        ZDO zdo = Zdo(p);
        if (zdo == null || !zdo.IsOwner()) return;

        if (floatId != _sentFloat) { zdo.Set(KeyFloat, floatId); _sentFloat = floatId; }
        if (fishId != _sentFish) { zdo.Set(KeyFish, fishId); _sentFish = fishId; }
        if (Mathf.Abs(fishScale - _sentScale) > 0.01f) { zdo.Set(KeyFishScale, fishScale); _sentScale = fishScale; }
    }

    /// <summary>The player's current float and fish ids and fish scale, as mirrored onto their ZDO.</summary>
    public static (string floatId, string fishId, float fishScale) ReadLook(Player p)
    {
        ZDO zdo = Zdo(p);
        return zdo == null ? ("", "", 1f) : (zdo.GetString(KeyFloat, ""), zdo.GetString(KeyFish, ""), zdo.GetFloat(KeyFishScale, 1f));
    }

    /// <summary>
    /// Pull a new effect, if one has arrived since last read. Each returns its
    /// argument alongside its kind, because the same kind needs two
    /// different radii (a fight and a landing).
    /// </summary>
    public static FishFx ReadFx(Player p, out float arg)
    {
        arg = 0f;
        ZDO zdo = Zdo(p);
        if (zdo == null) return FishFx.None;
        int raw = zdo.GetInt(KeyFx);
        int key = p.GetInstanceID();
        if (!SeenFx.TryGetValue(key, out int last)) { SeenFx[key] = raw; return FishFx.None; }
        if (raw == last) return FishFx.None;
        SeenFx[key] = raw;
        arg = zdo.GetFloat(KeyFxArg);
        return (FishFx)(raw & 0xF);
    }

    /// <summary>
    /// Raw state for a player that is not us, returning only the events that
    /// are new since last read. New means different, not just increased, so no
    /// assumption is made about what has gone before.
    /// </summary>
    public static AnglerState Read(Player p, out RodEvent fresh)
    {
        fresh = RodEvent.None;
        AnglerState s = default;

        ZDO zdo = Zdo(p);
        if (zdo == null) return s;

        int b = zdo.GetInt(KeyBits);
        s.RodOut = (b & 1) != 0;
        s.Reeling = (b & 2) != 0;
        s.Pulling = (b & 4) != 0;
        s.Running = (b & 8) != 0;
        s.Lure = (b & 16) != 0;
        s.Charging = (b & 32) != 0;
        s.HasTarget = (b & 64) != 0;
        s.Phase = (b >> 8) & 3;

        s.Load = zdo.GetFloat(KeyLoad);
        s.Charge = zdo.GetFloat(KeyCharge);
        s.Angle = zdo.GetFloat(KeyAngle);
        s.Target = zdo.GetVec3(KeyTarget, p.transform.position + p.transform.forward * 10f);

        int e = zdo.GetInt(KeyEvent);
        int key = p.GetInstanceID();
        if (!SeenEvent.TryGetValue(key, out int last)) SeenEvent[key] = e;
        else if (e != last) { SeenEvent[key] = e; fresh = (RodEvent)(e & 0xF); }

        return s;
    }
}
