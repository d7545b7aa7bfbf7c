/*
 * Samples the player's skinned body bones over a timed window and writes them to a JSON file.
 * Start checks the player and the name, then attaches a Recorder. The Recorder waits out the
 * delay, captures bone transforms at the chosen rate in LateUpdate, and at the end writes the rest
 * pose and every frame before removing itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

// Records every bone's transform, relative to the player, each frame, to
// <config>\ValheimDeepWaters\poses\pose_<name>.json
internal static class PoseRecorder
{
    internal static string Dir => System.IO.Path.Combine(Plugin.ConfigDirectory, "poses");

    internal static string Start(Player p, string name, float seconds, float delay, float fps)
    {
        var body = p.GetComponent<VisEquipment>()?.m_bodyModel;
        if (body == null || body.sharedMesh == null) return "No body model to record.";
        // The Recorder component itself acts as the lock, so a player has at most one recording
        // running at a time.
        if (p.GetComponent<Recorder>() != null) return "Already recording; wait for it to finish.";
        // Keeps only letters, digits, _ and -, so the name can go into the file name and the JSON
        // key without escaping; "my pose!" becomes "mypose".
        name = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        if (name.Length == 0) return "Give the recording a name (letters, digits, _ or -).";
        var r = p.gameObject.AddComponent<Recorder>();
        // Clamps the duration to 0.2–30 s, the delay to 0–30 s and the rate to 1–60 fps, so asking
        // for 120 fps records at 60.
        r.Init(p, body, name, Mathf.Clamp(seconds, 0.2f, 30f), Mathf.Clamp(delay, 0f, 30f), Mathf.Clamp(fps, 1f, 60f));
        return $"Recording '{name}' for {r.Seconds:0.#} s at {r.Fps:0} fps, starting in {r.Delay:0.#} s. Close the console and do the move.";
    }

    // A matrix's transform relative to a root, as position + rotation
    private static void Append(StringBuilder sb, Transform root, Matrix4x4 m, string name, bool first)
    {
        var mm = root.worldToLocalMatrix * m;
        var pos = (Vector3)mm.GetColumn(3);
        // After moving into player space, column 3 is the translation, and the rotation is rebuilt
        // from the forward and up columns, so bone scale is not stored.
        var rot = Quaternion.LookRotation(mm.GetColumn(2), mm.GetColumn(1));
        sb.Append(first ? "" : ",").Append('"').Append(name).Append("\":[");
        // Round-trip format with the invariant culture keeps a dot as the decimal separator in any
        // locale, so the JSON numbers stay readable.
        sb.Append(string.Join(",", new[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
        sb.Append(']');
    }

    private class Recorder : MonoBehaviour
    {
        private Player _p = null!;
        private SkinnedMeshRenderer _body = null!;
        private string _name = "";
        internal float Seconds, Delay, Fps;
        private float _t, _next;
        private bool _announced;
        private readonly List<string> _frames = new();

        internal void Init(Player p, SkinnedMeshRenderer body, string name, float seconds, float delay, float fps)
        { _p = p; _body = body; _name = name; Seconds = seconds; Delay = delay; Fps = fps; _t = -delay; }

        private void LateUpdate()
        {
            // If the player or the body model is destroyed, the recording ends without saving.
            if (_p == null || _body == null) { Destroy(this); return; }
            _t += Time.deltaTime;
            if (_t < 0f) return;
            if (!_announced) { _announced = true; _p.Message(MessageHud.MessageType.Center, $"Recording '{_name}'...", 0, null); }
            if (_t >= _next)
            {
                // At most one sample is taken per update, so after a long frame _next lags and the
                // following updates each sample until it catches up. A 2 s clip at 30 fps gives
                // about 61 frames.
                _next += 1f / Fps;
                var sb = new StringBuilder("{");
                bool first = true;
                foreach (var bone in _body.bones)
                {
                    // Null bones are skipped, and first turns false only after a bone has been
                    // written, which keeps the commas correct.
                    if (bone == null) continue;
                    Append(sb, _p.transform, bone.localToWorldMatrix, bone.name, first);
                    first = false;
                }
                _frames.Add(sb.Append('}').ToString());
            }
            if (_t >= Seconds) { Save(); Destroy(this); }
        }

        private void Save()
        {
            var sb = new StringBuilder("{\"rest\":{");
            var bindposes = _body.sharedMesh.bindposes;
            bool first = true;
            var bones = _body.bones;
            // Bones and bind poses are paired by index, and the loop stops at the shorter of the
            // two arrays.
            for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
            {
                if (bones[i] == null) continue;
                // rest pose = where the bind pose puts the bone in the model's space; back to the root
                Append(sb, _p.transform, _body.transform.localToWorldMatrix * bindposes[i].inverse, bones[i].name, first);
                first = false;
            }
            sb.Append("},\"clips\":{\"").Append(_name).Append("\":[")
                .Append(string.Join(",", _frames)).Append("]}}");
            System.IO.Directory.CreateDirectory(Dir);
            var path = System.IO.Path.Combine(Dir, "pose_" + _name + ".json");
            System.IO.File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo($"Pose recording '{_name}': {_frames.Count} frames of {bones.Length} bones -> {path}");
            _p.Message(MessageHud.MessageType.Center, $"Saved '{_name}' ({_frames.Count} frames)", 0, null);
        }
    }
}
