using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    // World state -> locals: every client builds the same display from the holder's record each frame. The line itself (bobber, fish) is re-created locally from the stored session for whoever is near.
    // Ownership: only the owner drives a parked session; everyone else watches. A player who takes ownership takes the rod over with its live line.
    internal sealed class RodHolder : MonoBehaviour, Hoverable, Interactable
    {
        internal ZNetView NView;

        // The rod stands in the holder, leaning 35 degrees up from the horizontal.
        private const float Rest = 0.665f;     // the rod's rest height
        /// <summary>
        /// Degrees up from the horizontal; the sine and cosine of it set both the rod's direction
        /// and where its butt sits.
        /// </summary>
        private const float Lean = 35f;
        /// <summary>
        /// A key always contains "#", so this empty start never matches and the first update always
        /// builds the display.
        /// </summary>
        private string _shownKey = "";
        private GameObject _shown;
        private RodRig _rig;

        // The visible line's gear - re-created from the stored session on whoever is looking. Created on demand, kept while the look holds, dropped with the holder.
        private BobberVisual _bobber;
        private HookedFishVisual _fish;
        private string _fishKey = "";
        private int _phaseSeen;
        /// <summary>
        /// -1 means nothing seen yet: the first frame adopts the world's counter instead of
        /// replaying an old event.
        /// </summary>
        private int _fxSeen = -1;
        private int _saidSeen = -1;
        private float _nibble;
        private float _spin;

        public ZDO Zdo => NView != null && NView.IsValid() ? NView.GetZDO() : null;
        public bool HasRod { get { var z = Zdo; return z != null && z.GetString("vdw_rodname_0", "").Length > 0; } }
        // The line's state is in the world: "line" is out, "ph" the phase (1 out / 2 bite / 3 fish on), "end" the end of it, "run" a fish running.
        public bool LineOut { get { var z = Zdo; return z != null && z.GetBool("vdw_line", false); } }
        public int Phase { get { var z = Zdo; return z?.GetInt("vdw_ph", 0) ?? 0; } }

        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            if (NView == null || NView.GetZDO() == null) return;
            All.Add(this);
        }
        private void OnDestroy()
        {
            All.Remove(this);
            ClearRemote();
            ParkedLines.HolderGone(this);
        }
        internal static readonly List<RodHolder> All = new List<RodHolder>();

        public Vector3 RodDir => transform.TransformDirection(new Vector3(0f, Mathf.Sin(Mathf.Deg2Rad * Lean), Mathf.Cos(Mathf.Deg2Rad * Lean)));
        public Vector3 Tip => _rig != null && _rig.Tip != null ? _rig.Tip.position : transform.position + RodDir * 2.5f;

        // Keep the shown rod in step with the world's record (any client) - build it the first time there is one to show, drop it when it is gone.
        private void UpdateShownRod()
        {
            var z = Zdo; if (z == null) return;
            // Name and quality together, so putting a rod of another quality in the holder still
            // rebuilds the display.
            string key = z.GetString("vdw_rodname_0", "") + "#" + z.GetInt("vdw_rodq", 0);
            if (key == _shownKey) return;
            _shownKey = key;
            if (_shown != null) Destroy(_shown);
            _shown = null; _rig = null;
            var rod = RodHolders.LoadRod(z, 0);
            if (rod == null) return;
            var dir = new Vector3(0f, Mathf.Sin(Mathf.Deg2Rad * Lean), Mathf.Cos(Mathf.Deg2Rad * Lean));
            var end = new Vector3(0f, -Mathf.Cos(Mathf.Deg2Rad * Lean), Mathf.Sin(Mathf.Deg2Rad * Lean));
            // Walking back along the rod by 0.649/sin(35°) ≈ 1.13 drops exactly 0.649 in height,
            // so the butt sits at 0.665 - 0.649 = 0.016 above the base.
            var hand = new Vector3(0f, Rest, 0f) - dir * (0.64900005f / Mathf.Sin(Mathf.Deg2Rad * Lean));
            _shown = RodDisplay.Build(rod, transform, hand, dir, end, out _rig);
        }

        private void LateUpdate()
        {
            if (Zdo == null) return;
            UpdateShownRod();
            var z = Zdo;
            bool line = z.GetBool("vdw_line", false);
            // A line out with no phase written yet counts as phase 1; no line is always phase 0.
            int phase = line ? z.GetInt("vdw_ph", 1) : 0;
            Vector3 end = z.GetVec3("vdw_end", transform.position);
            bool running = z.GetBool("vdw_run", false);
            var player = Player.m_localPlayer;

            // Talk - every nearby client hears the rod.
            int said = z.GetInt("vdw_saidn", 0);
            if (_saidSeen < 0) _saidSeen = said; // first look at this spot: do not replay what was already there
            if (said != _saidSeen) { _saidSeen = said;
                string text = z.GetString("vdw_said", "");
                if (player != null && text.Length > 0 && Vector3.Distance(player.transform.position, transform.position) < 60f) {
                    bool urgent = text.StartsWith("FISH ON") || text.Contains("hooked") || text.Contains("set itself") || text.Contains("Hook set");
                    player.Message(urgent ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, "Rod holder (" + RodHolders.RodName(RodHolders.LoadRod(z, 0)) + "): " + text, 0, null); }}

            // Fishing FX - the owner driving the parked line already played its own; everyone else plays them from the world's counter.
            int fx = z.GetInt("vdw_fxn", 0);
            if (_fxSeen < 0) _fxSeen = fx;
            // True only where this client drives the parked session itself; that client has
            // already played its own effects.
            bool mine = NView.IsOwner() && ParkedLines.Has(this);
            if (fx != _fxSeen) { _fxSeen = fx;
                var kind = (FishFx)z.GetInt("vdw_fxk", 0);
                float arg = z.GetFloat("vdw_fxa", 0f);
                // The twitch is armed on every client, the owner included, so the rod moves the
                // same everywhere.
                if (kind == FishFx.Nibble || kind == FishFx.Bite) _nibble = kind == FishFx.Bite ? 1.4f : 1.0f;
                if (!mine && line) {
                    if (kind == FishFx.Nibble) { FishingFx.Nibble(end, false); _bobber?.Nibble(0.08f); }
                    else if (kind == FishFx.Bite) FishingFx.Bite(end, false);
                    else if (kind == FishFx.HookSet) FishingFx.HookSet(end, false);
                    else if (kind == FishFx.Splash) FishingFx.FishSplash(end, arg, false);
                    else if (kind == FishFx.Leap) { _fish?.Leap(arg, 1f); FishingFx.FishSplash(end, 0.5f + arg * 0.4f, false); }
                    else if (kind == FishFx.Snap) FishingFx.LineSnap(end, false);
                    else if (kind == FishFx.Landing) FishingFx.Landing(end, false);
                }
            }

            // The rod itself - the shared arc: nibble/bite twitch while waiting, a sharp jerk under a bite, heavy weighted nods while a fish fights, and for a fish that ran, the whole rod walking round in a circle behind it.
            if (_rig != null) {
                // Decays at 2.2 per second: a bite's 1.4 fades in about 0.64 s, a nibble's 1.0 in
                // about 0.45 s.
                _nibble = Mathf.Max(0f, _nibble - Time.deltaTime * 2.2f);
                float t = Time.time;
                float angle;
                // Under a running fish the bend swings between about 18 and 34 degrees; a fish
                // holding still stays between about 10 and 20.
                if (phase == 3)
                    angle = (running ? 26f : 15f) + (running ? 5f : 2f) * Mathf.Sin(t * 23f) + 3f * Mathf.Sin(t * 7.3f);
                else if (phase == 2)
                    angle = 9f + 7f * Mathf.Abs(Mathf.Sin(t * 9f));
                else
                    angle = _nibble * 7f * Mathf.Sin(t * 38f);
                // A slight constant bend while a line is out and waiting.
                angle += line && phase == 1 ? 1.5f : 0f;
                // For a run the whole rod swings in a circle about the holder, twice a second.
                _spin = phase == 3 && running ? 720f * Time.deltaTime : 0f;
                _rig.Pose(angle, line ? end : (Vector3?)null, _spin);
            }

            if (phase != _phaseSeen) {
                _phaseSeen = phase;
            }
            // No line, the owner's own line, or nobody near: nothing is shown remotely.
            if (!line || mine || player == null || Vector3.Distance(player.transform.position, transform.position) > 90f) { ClearRemote(); return; }

            // The line these people see - wherever the session has taken it: out, up on the bite, the hook fastened to the fish.
            if (_bobber == null) { _bobber = BobberVisual.Create(end, z.GetBool("vdw_lure", false), true); _bobber.Position = end; }
            // Exponential smoothing that does not depend on frame rate: at 60 fps each frame
            // closes about 12% of the gap.
            _bobber.Position = Vector3.Lerp(_bobber.Position, end, 1f - Mathf.Exp(-Time.deltaTime * 8f));
            _bobber.Slack = phase == 3 ? 0f : 0.12f;
            _bobber.Dipped = phase == 2;
            _bobber.Thrashing = phase == 3 && running;
            _bobber.Refresh(player, Tip);
            // Only phase 3 carries a fish, so leaving it clears the key and destroys the shown
            // fish.
            string fishKey = phase == 3 ? z.GetString("vdw_fish", "") : "";
            if (fishKey != _fishKey) {
                if (_fish != null) Destroy(_fish.gameObject);
                _fish = null; _fishKey = fishKey;
                // The carrier is {id} for ordinary, {id}#{variant} for a rare.
                var parts = fishKey.Split('#'); string fishId = parts[0];
                if (fishId.Length > 0 && ContentRegistry.Fish.TryGetValue(fishId, out var fd) && ContentRegistry.FishItems.TryGetValue(fishId, out var carrier)) {
                    _fish = HookedFishVisual.Create(carrier, ContentRegistry.ModelKeyFor(fd), z.GetFloat("vdw_fsc", 1f));
                    if (_fish != null) _fish.StayUnder = 0.05f;
                    // The variant is applied only when it parses as an integer; Create may return
                    // null, hence the guarded access.
                    if (parts.Length > 1 && int.TryParse(parts[1], out int carried)) RareFish.TintModel(_fish?.gameObject, carried);
                }
            }
            if (_fish != null) {
                _fish.Position = end + Vector3.down * 0.15f;
                _fish.Intensity = running ? 1f : 0.25f;
            }
        }
        private void ClearRemote()
        {
            if (_bobber != null) Destroy(_bobber.gameObject);
            if (_fish != null) Destroy(_fish.gameObject);
            _bobber = null; _fish = null; _fishKey = "";
        }

        public string GetHoverName() => Loc.Text(Loc.Token("vdw_piece_rod_holder", "Rod Holder"));
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            var z = Zdo; if (z == null) return "";
            string head = GetHoverName();
            if (!HasRod) return head + "\n[<color=yellow><b>" + Loc.Text("$KEY_Use") + "</b></color>] " + (FishingController.HandSession != null ? "Set your rod in it - its line stays out" : "Set your rod in it");
            string rodName = RodHolders.RodName(RodHolders.LoadRod(z, 0));
            string line = LineOut ? (Phase == 2 ? "  <color=#ffcc40>a bite!</color>" : Phase == 3 ? "  <color=#ff6040>FISH ON!</color>" : "  <color=#9fd4ff>line out</color>") : "";
            return head + ": " + rodName + line + "\n[<color=yellow><b>" + Loc.Text("$KEY_Use") + "</b></color>] " + (LineOut ? "Take up the rod" : "Take the rod");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press acts; held presses are ignored.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || Zdo == null) return false;
            if (HasRod) return TakeRod(player);
            var held = player.GetCurrentWeapon();
            if (held == null || !ContentRegistry.IsRod(held)) { player.Message(MessageHud.MessageType.Center, "Take a rod in hand to set it in the holder."); return false; }
            return SetRod(player, held);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player player) || player != Player.m_localPlayer || item == null || !ContentRegistry.IsRod(item) || HasRod) return false;
            return SetRod(player, item);
        }

        // Set -> either a plain rod in the holder (nothing out, nothing at stake), or - while a session is running in the player's hand - the session PARKED in it: planted where the rod's tip was, the rod taken away with the line still out, and from there the world's record of the session is carried by whoever is looking.
        private bool SetRod(Player player, ItemDrop.ItemData rod)
        {
            FishingSession parked = null;
            // The session is parked only when the rod being set is the one in hand with the live
            // line.
            if (FishingController.HandSession != null && player.GetCurrentWeapon() == rod) {
                // Parking comes first, so a refusal leaves the rod in hand and the holder
                // untouched.
                parked = FishingController.Park(player, Tip, out string why);
                if (parked == null) { player.Message(MessageHud.MessageType.Center, why); return false; }
            }
            // Ownership is taken before the record is written, and this client becomes the one
            // that drives the parked line.
            NView.ClaimOwnership();
            var z = Zdo;
            RodHolders.TakeRodFrom(player, rod);
            RodHolders.SaveRod(z, 0, rod);
            z.Set("vdw_rodq", rod.m_quality);
            // The rig has to exist before Tip is read below; without it Tip is only the fallback
            // point along RodDir.
            UpdateShownRod(); // the display follows at once - no waiting for the next update
            if (parked != null) {
                // The anchor is the tip of the rod just built, not the player's hand.
                parked.Anchor = Tip;
                ParkedLines.Start(this, parked);
                player.Message(MessageHud.MessageType.Center, "You set the rod in the holder. Its line stays out.");
            } else player.Message(MessageHud.MessageType.TopLeft, "You set the rod in the holder.");
            return true;
        }

        private bool TakeRod(Player player)
        {
            var z = Zdo;
            // Only one live line at a time: taking up a rod with a line out would give the player
            // a second session.
            if (LineOut && FishingController.HandSession != null) { player.Message(MessageHud.MessageType.Center, "You've already a line out in your hands - reel it in first."); return false; }
            var rod = RodHolders.LoadRod(z, 0);
            // A record that no longer loads as a rod is cleared instead of blocking the holder.
            if (rod == null) { RodHolders.SaveRod(z, 0, null); return false; }
            FishingSession parked = null;
            // Taking ownership first makes the line go to this client, whether it was live here or
            // read back from the stored blob.
            if (LineOut) { NView.ClaimOwnership(); parked = ParkedLines.Take(this, player); }
            // If the rod cannot be handed over, the line goes back into the holder and is written
            // out again.
            if (!RodHolders.GiveRodInHand(player, rod)) { if (parked != null) ParkedLines.Start(this, parked); return false; }
            // Claimed again for the plain-rod case, which skipped the claim above.
            NView.ClaimOwnership();
            RodHolders.SaveRod(z, 0, null);
            z.Set("vdw_line", false); z.Set("vdw_ph", 0);
            // "#" can never equal a real key, so this forces the now empty display to rebuild.
            _shownKey = "#"; UpdateShownRod(); // the rod is taken at once - do not wait for the next tick
            string spare = z.GetString("vdw_spare", "");
            // The catch kept on the holder goes to the player who takes the rod, and is cleared so
            // it is only given once.
            if (spare.Length > 0) { FishingController.GiveBack(player, ParkedLines.ParseSpare(spare)); z.Set("vdw_spare", ""); }
            // Handed over last, once the rod is in hand, so the line continues on that player.
            if (parked != null) FishingController.TakeOver(player, parked, rod);
            return true;
        }
    }

    // The single Update/LateUpdate path for parked lines: whoever OWNS a holder right now does the work - on them the session is driven by the very same controller as a hand line (no second fishing code path), written to the world each second; everyone else's visuals are built from there in RodHolder.LateUpdate.
    internal static class ParkedLines
    {
        private sealed class Line { public RodHolder Holder; public FishingSession S; public float NextSave; public int Phase; }
        private static readonly Dictionary<RodHolder, Line> Lines = new Dictionary<RodHolder, Line>();
        public static bool Has(RodHolder h) => Lines.ContainsKey(h);
        private static Line _current;

        /// <summary>
        /// The end-of-line hook is set on first use of this class; it then writes a finished line's
        /// remaining claims to the holder.
        /// </summary>
        static ParkedLines() { FishingController.PrepaidEnded = OnEnded; }

        public static void Start(RodHolder h, FishingSession s)
        {
            Lines[h] = new Line { Holder = h, S = s };
            var z = h.Zdo; if (z == null) return;
            z.Set("vdw_line", true);
            Write(Lines[h], true);
        }

        // Give the line back: the one still running here, or the one stored on the holder.
        public static FishingSession Take(RodHolder h, Player player)
        {
            // A session live on this client wins over the stored blob, which can be up to a second
            // old.
            if (Lines.TryGetValue(h, out var line)) { Lines.Remove(h); return line.S; }
            var blob = h.Zdo?.GetByteArray("vdw_sess");
            return blob == null || blob.Length == 0 ? null : FishingController.Load(blob, player, RodHolders.LoadRod(h.Zdo, 0), h.Tip);
        }

        public static void HolderGone(RodHolder h)
        {
            if (Lines.TryGetValue(h, out var line)) { FishingController.DropVisuals(line.S); Lines.Remove(h); }
        }

        public static void Shutdown() { foreach (var l in Lines.Values) FishingController.DropVisuals(l.S); Lines.Clear(); }

        // ---- the per-frame pass (the local player only) ----
        public static void Update(Player player)
        {
            // The loop runs over a copy, so holders created or destroyed during the pass do not
            // break it.
            foreach (var holder in RodHolder.All.ToList()) {
                // Destroyed holders compare equal to null and are skipped.
                if (holder == null || holder.NView == null || !holder.NView.IsValid()) continue;
                bool mine = holder.NView.IsOwner();
                bool wants = holder.LineOut && holder.HasRod; // the world's record wins: no rod or no line out, no session here

                // Losing ownership, or the record saying no line, drops the local session; the new
                // owner rebuilds it from the blob.
                if (!mine || !wants) {
                    if (Lines.TryGetValue(holder, out var line)) { FishingController.DropVisuals(line.S); Lines.Remove(holder); }
                    continue;
                }
                if (!Lines.TryGetValue(holder, out var ours)) {
                    var blob = holder.Zdo.GetByteArray("vdw_sess");
                    var session = blob != null && blob.Length > 0 ? FishingController.Load(blob, player, RodHolders.LoadRod(holder.Zdo, 0), holder.Tip) : null;
                    if (session == null) { holder.Zdo.Set("vdw_line", false); continue; } // nothing recoverable in it - the line is gone
                    Lines[holder] = ours = new Line { Holder = holder, S = session };
                }
                // While set, Fx, Said and the end hook write to this holder; outside the tick it
                // is null and those events are dropped.
                _current = ours; // the EXACT Line this pass carries on with drives the session, whatever else the dictionary holds by now
                bool alive;
                try { alive = FishingController.TickParked(player, ours.S, holder.Tip); }
                finally { _current = null; }
                // Clearing the line here stops every client's visuals and stops the next pass from
                // loading the session again.
                if (!alive) { Lines.Remove(holder); holder.Zdo.Set("vdw_line", false); holder.Zdo.Set("vdw_ph", 0); } // the line finished itself; the rod stays in the holder
                else Write(ours, false);
            }
        }
        public static void LateUpdate(Player player) // after every rig has been posed - the line follows the tip of the rod as posed
        {
            foreach (var line in Lines.Values) if (line.Holder != null) line.S.Bobber?.Refresh(player, line.Holder.Tip);
        }

        private static void Write(Line line, bool force)
        {
            var z = line.Holder.Zdo; if (z == null) return;
            var s = line.S;
            // Every phase other than Waiting and Bite is written as 3.
            int ph = s.Phase == FishingPhase.Waiting ? 1 : s.Phase == FishingPhase.Bite ? 2 : 3;
            var player = Player.m_localPlayer;
            // The whole line END - float, body end or fish - as the controller keeps it; the rod (tip) end is derived from the holder at build time.
            z.Set("vdw_end", player != null ? FishingController.LineEnd(player, s) : s.FloatPos);
            z.Set("vdw_run", s.Running);
            // The fish and lure fields are written only when the phase changes or when forced, so
            // a change reaches clients once.
            if (ph != line.Phase | force) {
                line.Phase = ph;
                z.Set("vdw_ph", ph); z.Set("vdw_lure", s.Lure != null || s.Weight != null);
                z.Set("vdw_fish", ph == 3 ? s.Fish.Id + (s.Variant != 0 ? "#" + s.Variant : "") : ""); // the rare carries {variant} after the id
                z.Set("vdw_fsc", BossFish.ScaleFor(s.Fish.Id) * FishSize.ModelScale(s.Fish, s.FishWeight));
                // Resetting the timer makes the blob below be saved in this same call.
                line.NextSave = 0f; // the session is written out with the new phase
            }
            // The full session is saved at most once a second; end and run are written every
            // frame.
            if (Time.time >= line.NextSave) { line.NextSave = Time.time + 1f; z.Set("vdw_sess", FishingController.Save(s)); }
        }

        // ---- FX / speech events (the owner's controller, via the FishingFx / FishingController hooks) ----
        public static void Fx(FishFx kind, float arg)
        {
            var z = _current?.Holder?.Zdo; if (z == null) return;
            // The counter is bumped after kind and argument, so two events of the same kind in a
            // row are still seen as new.
            z.Set("vdw_fxk", (int)kind); z.Set("vdw_fxa", arg); z.Set("vdw_fxn", z.GetInt("vdw_fxn", 0) + 1);
        }
        public static void Said(string text)
        {
            var z = _current?.Holder?.Zdo; if (z == null) return;
            z.Set("vdw_said", text); z.Set("vdw_saidn", z.GetInt("vdw_saidn", 0) + 1);
        }

        // ---- line gone with results in hand: the holder's take is kept on the holder until the rod is taken ----
        private static void OnEnded(FishingSession s)
        {
            var z = _current?.Holder?.Zdo; if (z == null) return;
            var claims = FishingController.PrepaidLeft(s);
            claims.AddRange(ParseSpare(z.GetString("vdw_spare", "")));
            // Claims are merged by id with counts summed: "a:2;b:1" plus a new ("a", 1) gives
            // "a:3;b:1".
            z.Set("vdw_spare", string.Join(";", claims.GroupBy(x => x.Item1).Select(g => g.Key + ":" + g.Sum(x => x.Item2))));
        }
        // id:count pairs, ';' separated - one parser everywhere the spare is read.
        public static List<(string, int)> ParseSpare(string spare)
            => spare.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':')).Where(p => p.Length == 2 && int.TryParse(p[1], out _)).Select(p => (p[0], int.Parse(p[1]))).ToList();
    }
}
