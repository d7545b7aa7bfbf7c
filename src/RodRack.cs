using System;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    // 10 slots around the post, 36 degrees apart, all kept in the piece's own record, each with its own visual (full rigged rods, leaning out). Never a line: a rod with something on it goes in a rod holder.
    internal sealed class RodRack : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Ten slots 36 degrees apart; slot k is stored under the keys ending in _k.
        /// </summary>
        private const int Slots = 10;
        private const float SlotR = 0.30f;     // the base of each leaning arm, from the post's centre
        private const float BaseH = 0.078f;    // the base ring's height
        /// <summary>
        /// In radians, as Mathf.Cos and Mathf.Sin take: 0.03 rad is about 1.7 degrees.
        /// </summary>
        private const float LeanOut = 0.03f;   // each rod leans out a little, so ten of them do not stand as one cone

        private ZNetView _nview;
        private readonly GameObject[] _shown = new GameObject[Slots];
        /// <summary>
        /// Starts as nulls, which never equal a key, so the first Update builds every slot.
        /// </summary>
        private readonly string[] _shownKey = new string[Slots];
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        // The direction out through a slot.
        private static Vector3 Out(int k) { float a = Mathf.PI * 2f * k / Slots; return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); }

        private void Update()
        {
            var z = Zdo; if (z == null) return;
            for (int k = 0; k < Slots; k++) {
                string key = z.GetString($"vdw_rodname_{k}", "") + "#" + z.GetInt($"vdw_rodq_{k}", 0);
                if (key == _shownKey[k]) continue;
                _shownKey[k] = key;
                if (_shown[k] != null) Destroy(_shown[k]);
                _shown[k] = null;
                var rod = RodHolders.LoadRod(z, k);
                if (rod == null) continue;
                var o = Out(k);
                var dir = (Vector3.up * Mathf.Cos(LeanOut) + o * Mathf.Sin(LeanOut)).normalized;
                _shown[k] = RodDisplay.Build(rod, transform, o * SlotR + Vector3.up * BaseH, dir, o, out _); // a still rod - the rig itself is not kept
            }
        }

        private int Aimed(ZDO z, bool wantFull)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            int best = -1; float bestAngle = float.MaxValue;
            for (int k = 0; k < Slots; k++) {
                // Only slots in the wanted state count: full to take from, empty to store into.
                if (Occupied(z, k) != wantFull) continue;
                var pos = transform.TransformPoint(Out(k) * SlotR + Vector3.up * 0.7f);
                // For a unit forward vector this is the distance of the slot from the line of
                // sight; without a camera the lowest slot index wins.
                float a = cam != null ? Vector3.Cross(cam.forward, pos - cam.position).magnitude : k; // distance of the slot from the line of sight
                if (a < bestAngle) { bestAngle = a; best = k; }
            }
            return best;
        }
        private bool Occupied(ZDO z, int k) => z.GetString($"vdw_rodname_{k}", "").Length > 0;

        // ---- Hoverable / Interactable ----
        public string GetHoverName() { return Loc.Text(Loc.Token("vdw_piece_rod_rack", "Rod Rack")); }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            var z = Zdo; if (z == null) return "";
            int count = Enumerable.Range(0, Slots).Count(k => Occupied(z, k));
            string key = "[<color=yellow><b>" + Loc.Text("$KEY_Use") + "</b></color>]";
            var player = Player.m_localPlayer;
            bool holding = player != null && ContentRegistry.IsRod(player.GetCurrentWeapon());
            int aimed = Aimed(z, true);
            string text = GetHoverName() + " (" + count + "/" + Slots + ")";
            // A rod in hand makes the prompt offer to store it, as Interact does, even when a full
            // slot is aimed at.
            if (holding && count < Slots) text += "\n" + key + " Stand your rod in it";
            else if (aimed >= 0) text += "\n" + key + " Take the " + RodHolders.RodName(RodHolders.LoadRod(z, aimed));
            return text;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
            var z = Zdo; if (z == null) return false;
            var held = player.GetCurrentWeapon();
            if (held != null && ContentRegistry.IsRod(held)) return Store(player, held);
            int k = Aimed(z, true);
            if (k < 0) { player.Message(MessageHud.MessageType.Center, "The rack is empty."); return false; }
            var rod = RodHolders.LoadRod(z, k); if (rod == null) return false;
            if (FishingController.HandSession != null) { player.Message(MessageHud.MessageType.Center, "Reel in your line first."); return false; }
            // The rod is handed over before the slot is cleared; if that fails, it stays in the
            // rack.
            if (!RodHolders.GiveRodInHand(player, rod)) return false;
            _nview.ClaimOwnership();
            RodHolders.SaveRod(z, k, null);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return user is Player player && player == Player.m_localPlayer && item != null && ContentRegistry.IsRod(item) && Store(player, item);
        }
        private bool Store(Player player, ItemDrop.ItemData rod)
        {
            var z = Zdo;
            // A rod with a live line is refused, since a slot keeps no session.
            if (FishingController.HandSession != null && player.GetCurrentWeapon() == rod) { player.Message(MessageHud.MessageType.Center, "Reel in first - or set the rod in a rod holder to leave its line out."); return false; }
            int k = Aimed(z, false);
            if (k < 0) { player.Message(MessageHud.MessageType.Center, "The rack is full."); return false; }
            _nview.ClaimOwnership();
            RodHolders.TakeRodFrom(player, rod);
            RodHolders.SaveRod(z, k, rod);
            z.Set($"vdw_rodq_{k}", rod.m_quality);
            return true; // the slot's display picks it up on the next frame
        }
    }
}
