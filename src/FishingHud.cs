/*
 * Draws the fishing HUD, the catch log and a mode for moving and resizing the HUD, all with
 * Unity's immediate-mode GUI. Draw picks which of these to show each time it runs, builds the
 * styles on first use, and sets a GUI matrix so that layout happens in units of a 1080-high
 * screen, scaled by screen height and the HUD scale setting. HUD parts are placed from fixed
 * anchors plus offsets stored in config as "x,y" strings, and each part is scaled around its
 * anchor by its own size entry. Move mode edits those same config entries with the mouse and saves
 * the file when a drag ends. Static fields hold the styles, the current frame's layout size and
 * the drag state between GUI events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimDeepWaters
{
    // All of the fishing feedback, drawn with IMGUI: the bait panel, the tension gauge,
    // line out, the boss bar, the drag and reel dials, the key hints, the move mode and
    // the catch log.
    internal static class FishingHud
    {
        // Everything below is laid out against a 1080p window and then scaled as a whole
        // by the GUI matrix, together with the HUD scale setting.
        private const float RefHeight = 1080f;

        // Height of the rig detail row under the bait panel, and of most small rows.
        private const float BaitRigRow = 22f;

        /// <summary>
        /// These textures are built once in EnsureStyles and then shared by every panel, chip, dial
        /// and pip drawn afterwards.
        /// </summary>
        private static Texture2D _white;
        private static Texture2D _panelTex;
        private static Texture2D _chipTex;
        private static Texture2D _discTex;
        private static Texture2D _pipTex;
        /// <summary>
        /// _stylesReady guards the one-time creation of styles and textures. _fontApplied is kept
        /// separately because the font can become available later than the styles.
        /// </summary>
        private static bool _stylesReady;
        private static bool _fontApplied;
        private static GUIStyle _panel;
        private static GUIStyle _chip;
        private static GUIStyle _big;
        private static GUIStyle _text;
        private static GUIStyle _small;
        private static GUIStyle _smallBold;
        private static GUIStyle _hint;
        private static GUIStyle _smallWrap;
        private static GUIStyle _smallClip;
        private static GUIStyle _textClip;
        /// <summary>
        /// Draw rewrites these at the start of each pass. _scale is pixels per layout unit, and
        /// _width and _height are the screen size in layout units. For example, a 2560x1440 screen
        /// at HUD scale 1.5 gives scale 2, so the layout is 1280 by 720.
        /// </summary>
        private static float _scale = 1f;
        private static float _width;
        private static float _height;

        // Undoes the HUD scale for distances measured from the screen's edges.
        private static float _vu;
        /// <summary>
        /// Palette shared by the HUD, move mode and catch log. Fill and Label apply these colors by
        /// tinting.
        /// </summary>
        private static readonly Color Cream = new Color(1f, 0.93f, 0.8f);
        private static readonly Color Gold = new Color(1f, 0.76f, 0.35f);
        private static readonly Color Dim = new Color(0.74f, 0.68f, 0.58f);

        // Tier colors for fish mastery.
        private static readonly Color[] TierColors =
        {
            Color.clear,                         // Unseen
            new Color(0.8f, 0.5f, 0.25f),        // Bronze
            new Color(0.78f, 0.8f, 0.84f),       // Silver
            new Color(1f, 0.8f, 0.25f),          // Gold
        };
        /// <summary>
        /// Amber, Ember and Moss form the warning ramps used by the gauges: Moss for calm, Amber
        /// for caution and Ember for danger. Wood and Trim are the panel body and rim.
        /// </summary>
        private static readonly Color Amber = new Color(0.98f, 0.66f, 0.16f);
        private static readonly Color Ember = new Color(0.9f, 0.26f, 0.12f);
        private static readonly Color Moss = new Color(0.5f, 0.7f, 0.28f);
        private static readonly Color Wood = new Color(0.1f, 0.08f, 0.055f, 0.88f);
        private static readonly Color WoodLight = new Color(0.24f, 0.18f, 0.11f, 0.95f);
        private static readonly Color Trim = new Color(0.74f, 0.56f, 0.28f, 1f);
        private static readonly Color Well = new Color(0f, 0f, 0f, 0.55f);

        // --- Moving the HUD ------------------------------------------------------

        // Each movable part keeps its offset and its size in config entries of its own.
        internal static bool MoveMode;
        /// <summary>
        /// The config entry currently being moved (_dragging) or resized (_sizing), or null when
        /// there is no gesture. _dragStart is the mouse position at the press, in layout units.
        /// _dragFrom and _sizeFrom are the offset and size at that press.
        /// </summary>
        private static ConfigEntry<string> _dragging;
        private static ConfigEntry<float> _sizing;
        private static Vector2 _dragStart;
        private static Vector2 _dragFrom;
        private static float _sizeFrom;

        /// <summary>
        /// The hint bar is always drawn at 0.65 of its layout size before its own size setting is
        /// applied. HintBottomGap is its distance above the bottom edge, before _vu undoes the HUD
        /// scale.
        /// </summary>
        private const float HintScale = 0.65f;
        private const float HintBottomGap = 30f;

        // --- Catch log ------------------------------------------------------------

        private const float LogW = 1120f;
        /// <summary>
        /// The log panel is LogW by LogH and centred on screen. SideW doubles as the HUD column
        /// width, and it is half the 640 width of the boss bar, which is what keeps that bar
        /// centred.
        /// </summary>
        private const float LogH = 650f;
        private const float SideW = 320f;
        private const float CardH = 62f;
        private const float CardGap = 8f;
        private const int CardCols = 3;
        private const float ChipGap = 18f;
        /// <summary>
        /// _logOrder is built the first time the log is drawn and reused after that. Ordering on
        /// the Legendary flag puts false first, so ordinary fish come before legendary ones; the
        /// list is then ordered by water and by name. _logFilter indexes the filter strip and
        /// _logPage is the page within it.
        /// </summary>
        private static List<FishDefinition> _logOrder;
        private static int _logFilter;
        private static int _logPage;

        public static void Draw()
        {
            // Nothing is drawn when the mod is disabled or there is no local player.
            if (!VdwConfig.Enabled.Value) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // The fishing HUD needs the rod equipped, the HUD enabled in config, and no inventory,
            // menu or user-hidden HUD.
            bool showHud = VdwConfig.ShowHud.Value && FishingController.RodEquippedNow
                && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Hud.IsUserHidden();
            bool showLog = FishingController.LogOpen;
            // Move mode takes precedence: while it shows, neither the normal HUD nor the catch log
            // is drawn.
            bool showMove = MoveMode && !InventoryGui.IsVisible() && !Menu.IsVisible();
            if (!showHud && !showLog && !showMove) return;

            EnsureStyles();
            // The HUD scale is clamped to 0.4–2. The layout scale is screen height over 1080 times
            // that value, so a 1080-high screen at HUD scale 1 maps one layout unit to one pixel.
            float hud = Mathf.Clamp(VdwConfig.HudScale.Value, 0.4f, 2f);
            float scale = (Screen.height / RefHeight) * hud;
            _scale = scale;
            _width = Screen.width / scale;
            _height = Screen.height / scale;
            // Multiplying a 1080p distance by _vu cancels the HUD scale, so an edge gap follows
            // only the screen height. For example, at HUD scale 2 on a 1080 screen, 268 * 0.5 =
            // 134 units, which the matrix turns back into 268 pixels.
            _vu = 1f / hud;

            // The previous matrix and color are restored in finally, so an exception while drawing
            // cannot leave the global GUI state scaled or tinted for other GUI code.
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                if (showMove) DrawMoveMode();
                else if (showHud) DrawHud(player);
                if (showLog && !showMove) DrawLog(player);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
            }
        }

        // --- Fishing HUD ------------------------------------------------------------

        private static void DrawHud(Player player)
        {
            // Each part scales about its own anchor by its own size.
            Vector2 colOff = Offset(VdwConfig.HudPosColumn);
            // The column's anchor is its top-right corner: 24 units in from the right edge and 268
            // * _vu down, plus the saved offset.
            float right = _width - 24f + colOff.x;
            var s = FishingController.Session;
            float top = 268f * _vu + colOff.y;

            // oldMatrix holds the base scaled matrix. It is restored between parts because
            // ScaleAroundPivot multiplies into the current matrix, so without the resets each
            // part's size would compound onto the next.
            var oldMatrix = GUI.matrix;
            try
            {
                Sized(VdwConfig.HudSizeColumn, new Vector2(right, top));
                DrawBaitPanel(player, right, top);
                // Rows stack below the bait panel: 92 + 22 = 114 units down. The panel itself is
                // 102 tall, which leaves a 12-unit gap.
                float y = top + 92f + BaitRigRow;
                // The tension gauge only appears while fighting. When it does, line out moves down
                // by the gauge's 334 height plus a 12 gap.
                if (s != null && s.Phase == FishingPhase.Fighting)
                {
                    DrawTension(s, right, y);
                    y += 334f + 12f;
                }
                if (s != null) DrawLineOut(s, right, y);
                GUI.matrix = oldMatrix;

                // The dials scale around their own centre, so resizing them does not shift where
                // they sit.
                Vector2 dialsAt = DialsCentre();
                Sized(VdwConfig.HudSizeDials, dialsAt);
                DrawDials(dialsAt.x, dialsAt.y, FishingController.DragLevel,
                    FishingController.ReelSpeedLevel);
                GUI.matrix = oldMatrix;

                // DrawHint applies and undoes its own scaling, so it is drawn on the base matrix
                // here.
                DrawHint(s);

                // The boss bar scales around its top centre. DrawBossBar recomputes the same
                // offset to place its rect.
                if (s != null && FishingController.BossFightNow)
                {
                    Vector2 bossOff = Offset(VdwConfig.HudPosBoss);
                    Sized(VdwConfig.HudSizeBoss, new Vector2(_width / 2f + bossOff.x, 70f * _vu + bossOff.y));
                    DrawBossBar(s);
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// Every part size is kept within 0.5–2. This is the same range that SetSizeLive and
        /// scrolling write, so a hand-edited config value cannot shrink a part away entirely.
        /// </summary>
        private static float Size(ConfigEntry<float> entry) { return Mathf.Clamp(entry.Value, 0.5f, 2f); }

        // Scale everything drawn from here on about its anchor by the part's own size.
        private static void Sized(ConfigEntry<float> entry, Vector2 pivot)
        {
            // A size within 0.001 of 1 leaves the matrix untouched. Any other size changes
            // GUI.matrix, so callers must restore it afterwards.
            float k = Size(entry);
            if (Mathf.Abs(k - 1f) > 0.001f)
                GUIUtility.ScaleAroundPivot(new Vector2(k, k), pivot);
        }

        // The boss bar, centred near the top of the screen.
        private static void DrawBossBar(FishingSession s)
        {
            // The bar starts SideW (320) left of the centre anchor and is 640 wide, so it stays
            // centred on that anchor.
            Vector2 bossOff = Offset(VdwConfig.HudPosBoss);
            var bar = new Rect(_width / 2f - SideW + bossOff.x, 70f * _vu + bossOff.y, 640f, 80f);
            Panel(bar);
            // With a non-positive stamina maximum the fraction is 0. That shows an empty bar and
            // the "Exhausted" line instead of the boss title.
            float frac = s.FishStaminaMax > 0f ? Mathf.Clamp01(s.FishStamina / s.FishStaminaMax) : 0f;
            Label(new Rect(bar.x, bar.y + 6f, 640f, 30f), s.Fish.Name.ToUpperInvariant(), _big, Gold, TextAnchor.MiddleCenter);
            Label(new Rect(bar.x, bar.y + 34f, 640f, 18f), frac <= 0f ? "Exhausted - reel it in!" : s.Boss.Title,
                _small, frac <= 0f ? Moss : Dim, TextAnchor.MiddleCenter);
            var well = new Rect(bar.x + 24f, bar.y + 58f, 592f, 12f);
            Fill(well, Well);
            // Fight phase 1 turns the fill to Ember, and phase 2 pulses it between Ember and Amber
            // at sin(7t). Any other phase value keeps the deep red.
            Color fill = new Color(0.72f, 0.14f, 0.09f);
            if (s.FightPhase == 1) fill = Ember;
            if (s.FightPhase == 2) fill = Color.Lerp(Ember, Amber, 0.5f + 0.5f * Mathf.Sin(Time.time * 7f));
            Fill(new Rect(well.x, well.y, well.width * frac, well.height), fill);
            // The phase thresholds
            foreach (float mark in new[] { 0.66f, 0.33f })
                Fill(new Rect(well.x + well.width * mark - 1f, well.y - 3f, 2f, well.height + 6f), Trim);
        }

        /// <summary>
        /// Shows either what a prepaid cast actually carries or the player's current bait, hook and
        /// rig picks. The two layouts share the same three rows.
        /// </summary>
        private static void DrawBaitPanel(Player player, float right, float top)
        {
            var panel = new Rect(right - SideW, top, SideW, 102f);
            Panel(panel);
            // This panel reads HandSession, while the rest of the HUD uses Session.
            var s = FishingController.HandSession;
            if (s != null && s.Prepaid)
            {
                // Prepaid casts show what is actually on the line. The player's picks no
                // longer apply without a fresh cast.
                var name = new Rect(panel.x + 14, panel.y + 8f, 292, 30f);
                // With a lure on, the first row reports the trailer slot; otherwise it reports the
                // bait. An empty or used slot shows dimmed "No trailer" or "Bait taken".
                BaitDefinition fromSession = s.Lure != null ? s.Trailer : s.Bait;
                bool consumed = s.Lure != null ? s.TrailerUsed : s.BaitUsed;
                Label(name, fromSession != null && !consumed ? Loc.Text(fromSession.Name)
                    : (s.Lure != null ? "No trailer" : "Bait taken"),
                    _big, fromSession == null || consumed ? Dim : Gold, TextAnchor.MiddleLeft);
                // The same rect is drawn again right-aligned, so the name and "on the line" share
                // one row.
                Label(name, "on the line", _small, Dim, TextAnchor.MiddleRight);
                var hook = new Rect(panel.x + 14, panel.y + 44f, 292, 24f);
                // A lure with a positive LureMaxKg shows its weight range; any other lure just
                // says "lure". Without a lure, the hook's display name and range are shown, or "No
                // hook" in Ember.
                string rigName = s.Lure != null
                    ? (s.Lure.LureMaxKg > 0f
                        ? Loc.Text(s.Lure.Name) + "  ·  " + Units.Range(s.Lure.LureMinKg, s.Lure.LureMaxKg, "0.#")
                        : Loc.Text(s.Lure.Name) + "  ·  lure")
                    : (s.Hook != null ? Loc.Text(ContentRegistry.HookDisplayName(s.Hook)) + "  ·  " + Units.Range(s.Hook.MinKg, s.Hook.MaxKg, "0.#") : "No hook");
                Label(hook, rigName, _text, s.Hook == null && s.Lure == null ? Ember : Cream, TextAnchor.MiddleLeft);
                // An empty RigName falls back to "Lure" or "Float", depending on whether a lure is
                // on the session.
                Label(new Rect(panel.x + 14, panel.y + 70f, 292, BaitRigRow), s.RigName.Length > 0 ? s.RigName : (s.Lure != null ? "Lure" : "Float"), _small, Dim, TextAnchor.MiddleLeft);
                // The early return keeps the player's live picks from overwriting a prepaid cast's
                // contents.
                return;
            }
            var lure = Tackle.LureOn(player);
            var bait = FishingController.ActiveBait(player);
            var r = new Rect(panel.x + 14, panel.y + 8f, 292, 30f);
            // Live picks: the bait row depends on whether a lure is on, and whether that lure
            // takes a trailer.
            if (lure != null)
            {
                // A lure needs no bait. A lure that takes a trailer shows "No trailer"
                // while it has none.
                Label(r, bait != null ? Loc.Text(bait.Name)
                    : (lure.AcceptsTrailer ? "No trailer" : "No bait needed"),
                    _big, bait == null ? Dim : Gold, TextAnchor.MiddleLeft);
            }
            else Label(r, bait != null ? Loc.Text(bait.Name) : "No bait", _big, bait == null ? Dim : Gold, TextAnchor.MiddleLeft);
            // The cycle key chip and stock count are right-aligned to the end of the name row. The
            // count shows "-" when no bait is active.
            KeyPrompts(new[] { (VdwConfig.CycleBaitKey.Value.ToString(), bait != null ? "x" + bait.Count : "-") }, r.xMax, r.y + 3f, true);
            var hook2 = FishingController.GetActiveHook(player);
            var r2 = new Rect(panel.x + 14, panel.y + 44f, 292, 24f);
            string hookLabel = "No hook";
            // With a lure on, the hook row shows the lure's weight range, not a hook's.
            if (lure != null)
            {
                hookLabel = lure.LureMaxKg > 0f
                    ? Loc.Text(hook2.Name) + "  ·  " + Units.Range(lure.LureMinKg, lure.LureMaxKg, "0.#")
                    : Loc.Text(hook2.Name) + "  ·  lure";
            }
            else if (hook2 != null && ContentRegistry.HookByItemName.TryGetValue(hook2.Name, out var hd))
                hookLabel = Loc.Text(hook2.Name) + "  ·  " + Units.Range(hd.MinKg, hd.MaxKg, "0.#");
            // Without a lure, the row only gets a range when the hook's item name is in
            // HookByItemName; otherwise the text stays "No hook". The color still depends only on
            // whether any hook item is active.
            Label(r2, hookLabel, _text, hook2 == null ? Ember : Cream, TextAnchor.MiddleLeft);
            KeyPrompts(new[] { (VdwConfig.CycleHookKey.Value.ToString(), hook2 != null ? "x" + hook2.Count : "-") }, r2.xMax, r2.y, true);

            // One line of rig detail.
            string rigLine = FishingController.RigSummary(player);
            // An empty summary shows "Lure". Any summary containing "dragging" is drawn in Ember.
            Label(new Rect(panel.x + 14, panel.y + 70f, 292, BaitRigRow), rigLine.Length > 0 ? rigLine : "Lure",
                _small, rigLine.Contains("dragging") ? Ember : Dim, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// The gauge height is tension against the fixed MaxTension, while the color is tension
        /// against the rod's own BreakTension. Two rods at the same tension therefore fill the same
        /// height but can show different colors.
        /// </summary>
        private static void DrawTension(FishingSession s, float right, float top)
        {
            const float W = 100f;
            const float H = 334f;
            var outer = new Rect(right - W, top, W, H);
            Panel(outer);
            Label(new Rect(outer.x, outer.y + 8f, W, BaitRigRow), "TENSION", _smallBold, Gold, TextAnchor.MiddleCenter);
            const float breakT = FishingController.MaxTension;
            // Mathf.Max(1, ...) keeps the danger division finite for a rod with no break tension.
            float max = Mathf.Max(1f, s.Rod.BreakTension);
            float shown = Mathf.Clamp01(s.Tension / breakT);            // always against 100
            float danger = Mathf.Clamp01(s.Tension / max);              // against this rig's limit
            var gauge = new Rect(outer.center.x - 16f, outer.y + 38f, 32f, 250f);
            Fill(gauge, Well);
            // Color follows danger: Moss to Amber up to 0.6, then Amber to Ember up to 1. For
            // example, tension 60 against MaxTension 100 and a break of 80 gives a height of 0.6
            // and danger 0.75, which is 0.375 of the way from Amber to Ember.
            Color g = danger < 0.6f ? Color.Lerp(Moss, Amber, danger / 0.6f)
                : Color.Lerp(Amber, Ember, (danger - 0.6f) / 0.4f);
            // Above 0.85 danger the fill's alpha pulses between 0.65 and 1 at nine radians a
            // second.
            if (danger > 0.85f) g.a = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 9f));
            float hgt = gauge.height * shown;
            Fill(new Rect(gauge.x, gauge.yMax - hgt, gauge.width, hgt), g);
            // Where this rod's line parts.
            float breakY = gauge.yMax - gauge.height * Mathf.Clamp01(max / breakT);
            // The red tick is drawn at the rod's break point on the shared scale. A rod whose
            // limit is at or above MaxTension puts the tick at the top.
            Fill(new Rect(gauge.x - 6, breakY - 1f, gauge.width + 12, 2f), Ember);
            Label(new Rect(outer.x, gauge.yMax + 6f, W, 30f), string.Format("{0:0}", s.Tension),
                _big, danger > 0.85f ? Ember : Cream, TextAnchor.MiddleCenter);
        }

        // Line out, and the rod's own wear below it as a bar.
        private static void DrawLineOut(FishingSession s, float right, float top)
        {
            // The panel is 112 tall when the rod item uses durability and 74 without, because the
            // durability row is only drawn in the first case.
            const float W = 230f;
            var item = s.RodItem;
            bool hasDura = item != null && item.m_shared.m_useDurability;
            float H = hasDura ? 112f : 74f;
            var panel = new Rect(right - W, top, W, H);
            Panel(panel);

            if (hasDura)
            {
                // Max(1, ...) avoids dividing by a zero maximum. The bar is Ember below 20%, Moss
                // above 70%, and blends between the two.
                float frac = Mathf.Clamp01(item.m_durability / Mathf.Max(1f, item.GetMaxDurability()));
                var rodRow = new Rect(panel.x + 14f, panel.y + 66f, W - 28f, BaitRigRow);
                Label(rodRow, "ROD", _smallBold, Gold, TextAnchor.MiddleLeft);
                Label(rodRow, string.Format("{0:0}%", frac * 100f), _text, frac < 0.2f ? Ember : Cream, TextAnchor.MiddleRight);
                var bar = new Rect(panel.x + 14f, panel.y + 92f, W - 28f, 8f);
                Fill(bar, Well);
                Fill(new Rect(bar.x, bar.y, bar.width * frac, bar.height),
                    Color.Lerp(Ember, Moss, Mathf.InverseLerp(0.2f, 0.7f, frac)));
            }

            var value = new Rect(panel.x + 14, panel.y + 8f, W - 28, 28);
            Label(value, "LINE OUT", _smallBold, Gold, TextAnchor.MiddleLeft);
            Label(value, string.Format("{0:0} / {1:0} m", s.LineDistance, s.MaxLine), _big, Cream, TextAnchor.MiddleRight);
            // The line fraction is 0 when MaxLine is not positive. The bar stays Amber up to 60%
            // out and reaches Ember when the line is fully out.
            float frac2 = s.MaxLine > 0f ? Mathf.Clamp01(s.LineDistance / s.MaxLine) : 0f;
            var bar2 = new Rect(panel.x + 14, panel.y + 46f, W - 28f, 10f);
            Fill(bar2, Well);
            Fill(new Rect(bar2.x, bar2.y, bar2.width * frac2, bar2.height), Color.Lerp(Amber, Ember, Mathf.InverseLerp(0.6f, 1f, frac2)));
        }

        // Two tiny dials like a compass's, with marks rather than a circular bar.
        private static void DrawDials(float cx, float cy, float drag01, float reel01)
        {
            // Both dials share one centre: the larger disc carries the reel pips and the smaller
            // disc sits inside it with the drag marks.
            GUI.color = Color.white;
            // Reel: ten pips along an arc around the outer face.
            GUI.DrawTexture(new Rect(cx - 92, cy - 92, 184, 184), _discTex);
            // The lit pip count is rounded. For example, reel01 = 0.47 gives 4.7, which rounds to
            // 5 lit pips.
            int reelLit = Mathf.RoundToInt(Mathf.Clamp01(reel01) * 10f);
            for (int i = 0; i < 10; i++)
            {
                // The ten pips are spread over 270° with i/9, so the first sits at -135° and the
                // last at +135°. This leaves the gap at the bottom where the REEL label goes.
                float ang = Mathf.Lerp(-135f, 135f, i / 9f) * Mathf.Deg2Rad;
                // Using sin for x and minus cos for y puts angle 0 straight up, because GUI y
                // grows downward.
                var pos = new Vector2(cx + Mathf.Sin(ang) * 79f, cy - Mathf.Cos(ang) * 79f);
                GUI.color = i < reelLit ? Moss : new Color(0.35f, 0.3f, 0.24f, 0.9f);
                GUI.DrawTexture(new Rect(pos.x - 5, pos.y - 5, 10, 10), _pipTex);
            }
            GUI.color = Color.white;
            Label(new Rect(cx - 92, cy + 79 - 12, 184, BaitRigRow), "REEL", _smallBold, Gold, TextAnchor.MiddleCenter);

            // Drag: twelve clock marks around its smaller face.
            GUI.DrawTexture(new Rect(cx - 60f, cy - 60f, 120f, 120f), _discTex);
            // Drag marks light clockwise from the top. For example, drag01 = 0.5 lights 6 marks,
            // from 12 o'clock through the 5 o'clock position.
            int dragLit = Mathf.RoundToInt(Mathf.Clamp01(drag01) * 12f);
            for (int i = 0; i < 12; i++)
            {
                float ang = (i / 12f) * Mathf.PI * 2f;           // 12 at the top, clockwise
                var pos = new Vector2(cx + Mathf.Sin(ang) * 46f, cy - Mathf.Cos(ang) * 46f);
                GUI.color = i < dragLit ? Amber : new Color(0.35f, 0.3f, 0.24f, 0.9f);
                GUI.DrawTexture(new Rect(pos.x - 5.5f, pos.y - 5.5f, 11f, 11f), _pipTex);
            }
            GUI.color = Color.white;
            Label(new Rect(cx - 60f, cy - 11, 120f, BaitRigRow), "DRAG", _smallBold, Gold, TextAnchor.MiddleCenter);
        }

        // --- Key hints ----------------------------------------------------------------

        private static void DrawHint(FishingSession s)
        {
            // Picks a prompt line and a set of key chips from the session phase, then draws them
            // in a panel whose width fits the wider of the two.
            string baitKey = VdwConfig.CycleBaitKey.Value.ToString();
            string drag = FishingController.ControlLabel(VdwConfig.DragControl.Value);
            string reel = FishingController.ControlLabel(VdwConfig.ReelSpeedControl.Value);
            string line;
            Color lineColor = Cream;
            (string key, string action)[] keys;
            // With no session, the prompts are for charging a cast and cycling bait, hook and
            // drag.
            if (s == null)
            {
                line = "Hold to charge, release to cast";
                keys = new[] { ("LMB", "Cast"), (baitKey, "Bait"), (VdwConfig.CycleHookKey.Value.ToString(), "Hook"), (drag, "Drag") };
            }
            else switch (s.Phase)
            {
                case FishingPhase.Bite:
                    line = "FISH ON!";
                    lineColor = Color.Lerp(Amber, Ember, Mathf.PingPong(Time.time * 4f, 1f));
                    // Everything else waits until the hook is set.
                    keys = new[] { ("RMB", "Set the hook") };
                    break;
                // The default branch covers fighting and every other non-bite phase. Lure fishing
                // and bait fishing get different prompts.
                default:
                    if (s.Phase == FishingPhase.Fighting)
                    {
                        line = s.Running ? "The fish is running!" : "Reel it in";
                        if (s.Running) lineColor = Amber;
                        keys = new[] { ("Hold RMB", "Reel"), ("Shift", "Full speed"), (reel, "Reel speed"), (drag, "Drag") };
                        break;
                    }
                    if (s.Lure != null)
                    {
                        line = s.Style == RetrieveStyle.None ? "Work the lure: reel, pause, twitch"
                            : Retrieves.Name(s.Style) + " retrieve";
                        // No retrieve yet is shown dimmed. A retrieve that Retrieves.IsNatural
                        // accepts for this lure is shown in Moss; anything else stays Cream.
                        if (s.Style == RetrieveStyle.None) lineColor = Dim;
                        else if (Retrieves.IsNatural(s.Lure, s.Style)) lineColor = Moss;
                        keys = new[] { ("Hold RMB", "Retrieve"), ("LMB", "Twitch"), (reel, "Speed"), (drag, "Drag") };
                    }
                    else
                    {
                        line = "Ignore the nibbles. Wait for the real bite";
                        keys = new[] { ("RMB", "Reel in"), (drag, "Drag") };
                    }
                    break;
            }

            // The box width is the wider of the text line and the key row, plus 48 units of
            // padding.
            float textW = _hint.CalcSize(new GUIContent(line)).x;
            float keysW = KeyPromptsWidth(keys);
            float w = Mathf.Max(textW, keysW) + 48f;
            // Hugs the bottom edge of the screen.
            var at = new Vector2(_width / 2f, _height - HintBottomGap * _vu) + Offset(VdwConfig.HudPosHints);
            // The box's bottom edge sits on the anchor and rises 74 units from it.
            var box = new Rect(at.x - w / 2f, at.y - 74f, w, 74f);
            var oldMatrix = GUI.matrix;
            // Scaling about the bottom-centre anchor keeps that point fixed. At size 1 the box
            // renders 74 * 0.65 = 48.1 tall, which is the height MovableParts uses for the hint
            // outline.
            float k = HintScale * Size(VdwConfig.HudSizeHints);
            GUIUtility.ScaleAroundPivot(new Vector2(k, k), at);
            try
            {
                Panel(box);
                Label(new Rect(box.x, box.y + 8f, w, 30f), line, _hint, lineColor, TextAnchor.MiddleCenter);
                KeyPrompts(keys, box.center.x - keysW / 2f, box.y + 42f, false);
            }
            finally
            {
                GUI.matrix = oldMatrix;
            }
        }

        // --- Moving the HUD -------------------------------------------------------

        // A saved offset like "120,-40" moves its element from where it would otherwise
        // sit; an empty one leaves it in its usual place:
        //     column   right edge at (_width - 24), top 268
        //     dials    centre 118 from the right edge and 160 from the bottom
        //     hints    the screen's horizontal centre, 30 above the bottom edge
        //     boss     the screen's horizontal centre, top 70

        private static Vector2 Offset(ConfigEntry<string> entry)
        {
            // "120,-40" parses to (120, -40). A null value, anything without exactly two
            // comma-separated parts, or an unparsable number gives zero. Invariant culture keeps a
            // locale's decimal comma from clashing with the separator.
            string[] p = (entry.Value ?? "").Split(',');
            var culture = CultureInfo.InvariantCulture;
            const NumberStyles style = NumberStyles.Float;
            return p.Length == 2 && float.TryParse(p[0], style, culture, out float dx) && float.TryParse(p[1], style, culture, out float dy)
                ? new Vector2(dx, dy) : Vector2.zero;
        }

        private static void SetOffset(ConfigEntry<string> entry, Vector2 v)
        {
            // Zero is stored as an empty string. Other offsets are rounded to whole units, so 12.6
            // is written as 13.
            entry.Value = v == Vector2.zero ? "" : string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0}", v.x, v.y);
        }

        // Sets the offset without writing the config file on every drag step; the file
        // is saved once when the drag ends.
        private static void SetOffsetLive(ConfigEntry<string> entry, Vector2 v)
        {
            // SaveOnConfigSet is restored in finally even if setting the value throws. The value
            // is still set; only the file write is deferred.
            var file = entry.ConfigFile;
            var old = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { SetOffset(entry, v); }
            finally { file.SaveOnConfigSet = old; }
        }

        // The centre of the drag and reel dials.
        private static Vector2 DialsCentre()
        {
            // The dials' centre is 24 + 94 = 118 units from the right edge and 160 up from the
            // bottom. Unlike the column's top, these distances are not multiplied by _vu.
            return new Vector2(_width - 24f - 94f, _height - 160f) + Offset(VdwConfig.HudPosDials);
        }

        /// <summary>
        /// A snapshot of one movable part: its two config entries, the label shown in move mode,
        /// its rect after size scaling, and the point that stays fixed when it is resized.
        /// </summary>
        private struct Part
        {
            public ConfigEntry<string> Pos;
            public ConfigEntry<float> Size;
            public string Name;
            public Rect Rect;

            // Every resize keeps this point still.
            public Vector2 Pivot;
        }

        // Anchored, so they rebuild from the same place every time they are asked for.
        private static Part[] MovableParts()
        {
            // Scales the unscaled rect about the pivot. For example, the column at size 1.5 has
            // its pivot at the top-right, so its left edge moves from 320 to 480 units left of the
            // pivot while its top stays put.
            Part P(ConfigEntry<string> pos, ConfigEntry<float> size, string name, Rect r, Vector2 pivot)
            {
                float k = Size(size);
                return new Part
                {
                    Pos = pos,
                    Size = size,
                    Name = name,
                    Pivot = pivot,
                    Rect = new Rect(pivot + (r.position - pivot) * k, r.size * k),
                };
            }

            Vector2 colOff = Offset(VdwConfig.HudPosColumn);
            // The column outline uses its tallest layout: 114 for the bait block, 346 for tension
            // with its gap, and 112 for line out with the rod durability row.
            float columnH = 92f + BaitRigRow + 346f + 112f;
            var colAt = new Vector2(_width - 24f + colOff.x, 268f * _vu + colOff.y);
            Vector2 dialsAt = DialsCentre();
            Vector2 hintsAt = new Vector2(_width / 2f, _height - HintBottomGap * _vu) + Offset(VdwConfig.HudPosHints);
            // Unlike the drawn hint box, whose width follows the current text, the outline uses
            // this fixed width.
            const float hintsW = 364f, hintsH = 48.1f;   // the 74 x 0.65 hint bar
            Vector2 bossOff = Offset(VdwConfig.HudPosBoss);
            var bossAt = new Vector2(_width / 2f + bossOff.x, 70f * _vu + bossOff.y);

            return new[]
            {
                P(VdwConfig.HudPosColumn, VdwConfig.HudSizeColumn, "Bait, tension and line",
                    new Rect(colAt.x - SideW, colAt.y, SideW, columnH), colAt),
                P(VdwConfig.HudPosDials, VdwConfig.HudSizeDials, "Drag and reel",
                    new Rect(dialsAt.x - 92f, dialsAt.y - 92f, 184f, 184f), dialsAt),
                P(VdwConfig.HudPosHints, VdwConfig.HudSizeHints, "Key hints",
                    new Rect(hintsAt.x - hintsW / 2f, hintsAt.y - hintsH, hintsW, hintsH), hintsAt),
                P(VdwConfig.HudPosBoss, VdwConfig.HudSizeBoss, "Boss bar",
                    new Rect(bossAt.x - SideW, bossAt.y, 640f, 80f), bossAt),
            };
        }

        // The resize handle sits at the corner furthest from the part's own anchor,
        // kept inside the part.
        private static Rect Handle(Part p)
        {
            // Picks the corner farthest from the pivot by squared distance. A strict comparison
            // means ties keep the earlier corner in the list.
            var corners = new[] { p.Rect.min, p.Rect.max, new Vector2(p.Rect.xMin, p.Rect.yMax), new Vector2(p.Rect.xMax, p.Rect.yMin) };
            Vector2 far = p.Rect.min;
            float best = -1f;
            for (int i = 0; i < corners.Length; i++)
            {
                float d = (corners[i] - p.Pivot).sqrMagnitude;
                if (d > best) { best = d; far = corners[i]; }
            }
            // A 22x22 square is centred on that corner and clamped inside the rect. For the
            // column, pivoted at its top-right, the handle ends up in the bottom-left corner.
            return new Rect(
                Mathf.Clamp(far.x - 11f, p.Rect.xMin, p.Rect.xMax - 22f),
                Mathf.Clamp(far.y - 11f, p.Rect.yMin, p.Rect.yMax - 22f),
                22f, 22f);
        }

        /// <summary>
        /// Like SetOffsetLive, this defers the file save. The size is clamped to 0.5–2 and rounded
        /// to hundredths, so 1.234 becomes 1.23.
        /// </summary>
        private static void SetSizeLive(ConfigEntry<float> entry, float k)
        {
            var file = entry.ConfigFile;
            var old = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { entry.Value = Mathf.Round(Mathf.Clamp(k, 0.5f, 2f) * 100f) / 100f; }
            finally { file.SaveOnConfigSet = old; }
        }

        /// <summary>
        /// Processes one GUI event for move mode: a press starts a move or resize, a drag updates
        /// the config live, and a release saves the file. It then redraws the outlines from the
        /// updated config.
        /// </summary>
        private static void DrawMoveMode()
        {
            Event e = Event.current;
            // The mouse is read from Input and brought into the scaled GUI's coordinates.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / _scale;
            // Parts are rebuilt from the current config so that hit tests use where they are drawn
            // now.
            Part[] parts = MovableParts();

            // On a left press, the first part in array order whose rect or handle contains the
            // mouse takes the event. Where parts overlap, the column wins over the dials, the
            // dials over the hints, and the hints over the boss bar.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                foreach (var part in parts)
                {
                    bool handle = Handle(part).Contains(mouse);
                    if (!handle && !part.Rect.Contains(mouse)) continue;
                    // A double-click restores the usual place and 100% size, and cancels any
                    // gesture in progress.
                    if (e.clickCount >= 2)
                    {
                        SetOffset(part.Pos, Vector2.zero);
                        part.Size.Value = 1f;
                        _dragging = null;
                        _sizing = null;
                    }
                    else if (handle)
                    {
                        // Pressing the handle starts a resize; pressing the body starts a move.
                        _sizing = part.Size;
                        _dragStart = mouse;
                        _sizeFrom = Size(part.Size);
                    }
                    else
                    {
                        _dragging = part.Pos;
                        _dragStart = mouse;
                        _dragFrom = Offset(part.Pos);
                    }
                    // Consuming the event and breaking stops a second overlapping part from taking
                    // the same click.
                    e.Use();
                    break;
                }
            }
            else if (e.type == EventType.MouseDrag && _sizing != null)
            {
                var entry = _sizing;
                var p = Array.Find(parts, q => q.Size == entry);
                // Out from its own anchor makes the element bigger, in towards it smaller.
                float dist = Mathf.Max(8f, (_dragStart - p.Pivot).magnitude);
                // The new size is the size at the press times the current distance from the pivot
                // over the press distance. For example, pressing 200 units out at size 1 and
                // dragging to 300 gives 1.5. The 8-unit floor avoids huge jumps when the press is
                // next to the pivot.
                SetSizeLive(entry, _sizeFrom * (mouse - p.Pivot).magnitude / dist);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragging != null)
            {
                var entry = _dragging;
                Rect r = Array.Find(parts, q => q.Pos == entry).Rect;
                // The wanted offset is the offset at the press plus how far the mouse has moved
                // since.
                var want = _dragFrom + (mouse - _dragStart);
                // Keep the part inside the screen.
                var shown = new Rect(r.position + (want - Offset(entry)), r.size);
                // The rect is shifted to where the wanted offset would put it, then the offset is
                // corrected by however far clamping moves it. For example, a rect landing at x =
                // -10 adds 10 to want.x. A part wider than the screen is pinned to the left edge.
                want.x += Mathf.Clamp(shown.x, 0f, Mathf.Max(0f, _width - shown.width)) - shown.x;
                want.y += Mathf.Clamp(shown.y, 0f, Mathf.Max(0f, _height - shown.height)) - shown.y;
                SetOffsetLive(entry, want);
                e.Use();
            }
            else if ((e.type == EventType.MouseUp || e.type == EventType.Ignore) && (_dragging != null || _sizing != null))
            {
                (_dragging?.ConfigFile ?? _sizing.ConfigFile).Save();
                // Ending a gesture on MouseUp or Ignore saves the file once and clears both
                // gesture fields.
                _dragging = null;
                _sizing = null;
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel)
            {
                // Each wheel step over a part changes its size by 0.05. Positive delta.y shrinks
                // and negative grows, and the result is clamped and rounded to hundredths.
                foreach (var part in parts)
                {
                    if (!part.Rect.Contains(mouse)) continue;
                    part.Size.Value = Mathf.Round(Mathf.Clamp(Size(part.Size) - Mathf.Sign(e.delta.y) * 0.05f, 0.5f, 2f) * 100f) / 100f;
                    e.Use();
                    break;
                }
            }

            // Outlines and handles are drawn after the drag has changed the parts, so the
            // marks follow the part without lagging.
            parts = MovableParts();
            // The part being moved or resized gets an Amber top strip and label. "moved" appears
            // whenever its saved offset is non-zero.
            foreach (var part in parts)
            {
                bool grab = part.Pos == _dragging || part.Size == _sizing;
                Panel(part.Rect);
                Fill(new Rect(part.Rect.x, part.Rect.y, part.Rect.width, 2f), grab ? Amber : Trim);
                Label(new Rect(part.Rect.x, part.Rect.center.y - 22f, part.Rect.width, 26f), part.Name,
                    _smallBold, grab ? Amber : Gold, TextAnchor.MiddleCenter);
                bool moved = Offset(part.Pos) != Vector2.zero;
                Label(new Rect(part.Rect.x, part.Rect.center.y + 2f, part.Rect.width, 22f),
                    string.Format("{0}, {1:0}%", moved ? "moved" : "usual place", Size(part.Size) * 100f),
                    _small, Dim, TextAnchor.MiddleCenter);
                Rect h = Handle(part);
                Fill(h, part.Size == _sizing ? Amber : Trim);
                Fill(new Rect(h.x + 4f, h.y + 4f, h.width - 8f, h.height - 8f), Wood);
            }

            // The instruction banner is centred on screen, 680 by 112 units.
            string key = VdwConfig.MoveHudKey.Value.ToString();
            var banner = new Rect(_width / 2f - 340f, _height / 2f - 56f, 680f, 112f);
            Panel(banner);
            Label(new Rect(banner.x, banner.y + 10f, banner.width, 30f), "Moving the fishing HUD", _big, Gold, TextAnchor.MiddleCenter);
            Label(new Rect(banner.x, banner.y + 48f, banner.width, 24f), "Drag a part to move it. Drag its corner handle, or scroll over it, to resize it.", _small, Cream, TextAnchor.MiddleCenter);
            Label(new Rect(banner.x, banner.y + 74f, banner.width, 24f), "Double-click a part to put it back. " + key + " or Escape when done.", _small, Cream, TextAnchor.MiddleCenter);
        }

        // --- Catch log ------------------------------------------------------------

        private static void DrawLog(Player player)
        {
            // Entries are keyed by fish Id. They are loaded here each time the log is drawn.
            var entries = CatchLog.Load(player);
            _logOrder ??= Enumerable.ThenBy(Enumerable.ThenBy(Enumerable.OrderBy(ContentRegistry.Fish.Values, f => f.Legendary), f => f.Water), f => f.Name).ToList();
            var all = _logOrder;
            var sets = Rewards.Sets();

            // Filter strip: all, legendary, then each biome set.
            var filters = new System.Collections.Generic.List<(string name, string biome, List<FishDefinition> fish)>
            {
                ("All", null, all),
                ("Legendary", null, all.Where(f => f.Legendary).OrderBy(f => f.Name).ToList()),
            };
            // After "All" and "Legendary", each biome set gets a filter with its fish sorted by
            // name, carrying the set's key so cards can check that biome.
            foreach (var s in sets)
                filters.Add((s.Name, s.Key, s.Fish.OrderBy(f => f.Name).ToList()));
            // The filter index is clamped in case the set list is shorter than when it was chosen.
            _logFilter = Mathf.Clamp(_logFilter, 0, filters.Count - 1);

            var panel = new Rect(_width / 2f - LogW / 2f, _height / 2f - LogH / 2f, LogW, LogH);
            Panel(panel);

            // The left 320 units hold the sidebar, with a one-unit Trim divider. Both content
            // areas are inset from the panel edges.
            var side = new Rect(panel.x, panel.y, SideW, panel.height);
            Fill(new Rect(side.xMax, panel.y + 12f, 1f, panel.height - 24f), Trim);
            DrawLogSidebar(player, entries, all, sets, new Rect(side.x + 20f, side.y + 16f, side.width - 36f, side.height - 32f));
            DrawLogCards(player, entries, filters, new Rect(side.xMax + 20f, panel.y + 16f, panel.xMax - side.xMax - 40f, panel.height - 32f));
        }

        /// <summary>
        /// Lays out the sidebar top to bottom by advancing y. Wrapped text measures its own height
        /// first so the rows below move down by the right amount.
        /// </summary>
        private static void DrawLogSidebar(Player player, Dictionary<string, CatchEntry> entries, List<FishDefinition> all, List<Rewards.BiomeSet> sets, Rect r)
        {
            float y = r.y;
            Label(new Rect(r.x, y, r.width, 32f), "Catch Log", _big, Gold, TextAnchor.MiddleLeft);
            y += 32f;
            // Only species in the log order with an entry under their Id count as logged.
            int logged = all.Count(f => entries.ContainsKey(f.Id));
            Label(new Rect(r.x, y, r.width, 22f), $"{logged} of {all.Count} species logged", _small, Dim, TextAnchor.MiddleLeft);
            y += 20f;
            int rareVariants = RareFish.Caught(player).Values.Sum(v => v.Count);
            // The total is twice the eligible count, matching the two rare dots each eligible card
            // shows.
            Label(new Rect(r.x, y, r.width, 22f), $"Rare variants: {rareVariants} of {RareFish.EligibleCount() * 2}", _small, Dim, TextAnchor.MiddleLeft);
            y += 20f;
            Label(new Rect(r.x, y, r.width, BaitRigRow), $"Boss fish landed: {Endgame.BossesAtLeast(player, 1)} of {Endgame.BossCount}", _small, Dim, TextAnchor.MiddleLeft);
            y += 20f;
            // The one concrete pointer toward what to do next.
            string next = Endgame.NextStep(player);
            // An empty next step adds no rows.
            if (next.Length > 0)
            {
                float h = _smallWrap.CalcHeight(new GUIContent(next), r.width);
                Label(new Rect(r.x, y, r.width, h), next, _smallWrap, new Color(0.85f, 0.7f, 0.45f), TextAnchor.UpperLeft);
                y += h;
            }
            y += 10f;
            int points = AnglerRanks.Points(player);
            // maxed is true at the last rank, and nextRank is null there. Every later use of
            // nextRank is behind a check of maxed.
            int ri = AnglerRanks.RankIndex(points);
            var rank = AnglerRanks.Ranks[ri];
            bool maxed = ri >= AnglerRanks.Ranks.Length - 1;
            var nextRank = maxed ? null : AnglerRanks.Ranks[ri + 1];
            Label(new Rect(r.x, y, r.width, 20f), $"Angler rank {ri + 1} of {AnglerRanks.Ranks.Length}", _small, Dim, TextAnchor.MiddleLeft);
            y += 20f;
            Label(new Rect(r.x, y, r.width, 26f), rank.Name, _text, Gold, TextAnchor.MiddleLeft);
            y += 28f;
            // The bar measures within the current rank, so a fresh start is visibly empty.
            float progress = maxed ? 1f : Mathf.Clamp01((float)(points - rank.Points) / (nextRank.Points - rank.Points));
            // For example, with the current rank at 100 points, the next at 250 and the player at
            // 175, progress is 75 / 150 = 0.5.
            var bar = new Rect(r.x, y, r.width, 12f);
            Fill(bar, new Color(0f, 0f, 0f, 0.55f));
            Fill(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * progress, bar.height - 2), new Color(0.86f, 0.62f, 0.2f, 0.95f));
            y += 16f;
            Label(new Rect(r.x, y, r.width, 20f), maxed ? "Highest rank reached"
                : $"{points - rank.Points:N0} / {nextRank.Points - rank.Points:N0} ({Mathf.FloorToInt(progress * 100f)}%) to {nextRank.Name}",
                _small, Cream, TextAnchor.MiddleLeft);
            y += 20f;
            if (!maxed)
            {
                // An empty unlock list reads "nothing new". Otherwise the item names are joined
                // with commas and the line wraps to the sidebar width.
                string unlocks = nextRank.Unlocks.Length == 0 ? "nothing new"
                    : string.Join(", ", nextRank.Unlocks.Select(AnglerRanks.ItemName));
                string unlocksLine = "Next rank unlocks: " + unlocks;
                float h = _smallWrap.CalcHeight(new GUIContent(unlocksLine), r.width);
                Label(new Rect(r.x, y, r.width, h), unlocksLine, _smallWrap, Dim, TextAnchor.UpperLeft);
                y += h + 12f;
            }
            else y += 12f;
            // The fish count ladder: every reward reached, then the next one.
            Label(new Rect(r.x, y, r.width, 20f), "Catch log rewards", _small, Dim, TextAnchor.MiddleLeft);
            // Every reached reward is listed dimmed with a filled marker. The first unreached one
            // is listed in Gold, and all later unreached rewards are skipped.
            y += BaitRigRow;
            bool nextMarked = false;
            foreach (var (count, reward, got) in CatchLog.Ladder(player))
            {
                bool isNext = !got && !nextMarked;
                if (!got && !isNext) continue;
                if (isNext) nextMarked = true;
                Color c = got ? new Color(0.49f, 0.45f, 0.38f) : isNext ? Gold : Cream;
                Label(new Rect(r.x, y, 32f, ChipGap), count, _small, c, TextAnchor.MiddleRight);
                // The marker square sits 40 units in, between the right-aligned count and the
                // reward text.
                Fill(new Rect(r.x + 8f * 5f, y + 5f, 8f, 8f), got ? new Color(0.85f, 0.62f, 0.2f) : new Color(0f, 0f, 0f, 0.5f));
                Label(new Rect(r.x + 56f, y, r.width - 56f, ChipGap), reward, _smallClip, c, TextAnchor.MiddleLeft);
                y += 19f;
            }
            y += 10f;
            Label(new Rect(r.x, y, r.width, 20f), "Biome sets", _small, Dim, TextAnchor.MiddleLeft);
            y += BaitRigRow;
            foreach (var set in sets)
            {
                // Sets are listed until fewer than 22 units of sidebar remain.
                if (y > r.yMax - BaitRigRow) break;          // out of room in the sidebar
                int have = set.Fish.Count(f => Rewards.LoggedIn(player, f, set.Key, entries));
                bool done = Rewards.SetDone(player, set);
                Label(new Rect(r.x, y, r.width, 16f), set.Name, _small, done ? Gold : Cream, TextAnchor.MiddleLeft);
                Label(new Rect(r.x, y, r.width, 16f), $"{have} / {set.Fish.Count}", _small, Dim, TextAnchor.MiddleRight);
                var setBar = new Rect(r.x, y + 18f, r.width, 4f);
                Fill(setBar, new Color(0f, 0f, 0f, 0.5f));
                // The bar fills to have over the set's size, with Max(1, ...) guarding an empty
                // set. A finished set is drawn in Gold.
                Fill(new Rect(setBar.x, setBar.y, setBar.width * have / Mathf.Max(1, set.Fish.Count), setBar.height), done ? Gold : new Color(0.54f, 0.63f, 0.44f));
                y += 26f;
            }
        }

        /// <summary>
        /// Draws the filter chips, pages the selected filter's fish into a three-column grid that
        /// fits the space left, and adds page and close buttons along the bottom.
        /// </summary>
        private static void DrawLogCards(Player player, Dictionary<string, CatchEntry> entries,
            List<(string name, string biome, List<FishDefinition> fish)> filters, Rect r)
        {
            // The filter strip wraps onto a second line if it has to.
            float x = r.x;
            // Each chip is its text width plus 18. A chip that would pass the right edge starts a
            // new row 28 units lower.
            float y = r.y;
            for (int i = 0; i < filters.Count; i++)
            {
                string name = filters[i].name;
                float w = _small.CalcSize(new GUIContent(name)).x + ChipGap;
                if (x + w > r.xMax) { x = r.x; y += 28f; }
                var pill = new Rect(x, y, w, 24f);
                // An invisible button over the chip selects its filter and returns to the first
                // page. The chip background only appears when it is selected or hovered.
                if (GUI.Button(pill, GUIContent.none, GUIStyle.none)) { _logFilter = i; _logPage = 0; }
                bool hot = pill.Contains(Event.current.mousePosition);
                if (i == _logFilter || hot) GUI.Box(pill, GUIContent.none, _chip);
                Label(pill, name, _small, i == _logFilter ? Gold : Dim, TextAnchor.MiddleCenter);
                x += w + 4f;
            }

            var fish = filters[_logFilter].fish;
            float gridX = r.x;
            // Three cards share the width, minus two 8-unit gaps between them.
            float cardW = (r.width - 2 * CardGap) / CardCols;
            // The grid starts 36 units below the last chip row and stops 34 above the bottom,
            // leaving room for the navigation row.
            float gridY = y + 36f;
            float gridH = r.yMax - 34f - gridY;
            // For example, a 500-high grid fits (500 + 8) / 70 = 7.25, so 7 rows and 21 cards per
            // page. There is always at least one row and one page, so an empty filter still clamps
            // cleanly.
            int rows = Mathf.Max(1, Mathf.FloorToInt((gridH + CardGap) / (CardH + CardGap)));
            int perPage = rows * CardCols;
            int pages = Mathf.Max(1, Mathf.CeilToInt((float)fish.Count / perPage));

            // The wheel pages; the arrows below do the same thing button by button.
            Event e = Event.current;
            // Scrolling down over the grid moves to the next page and scrolling up to the previous
            // one. The clamp below then holds the page in range.
            if (e.type == EventType.ScrollWheel && new Rect(r.x, gridY, r.width, gridH - 0f).Contains(e.mousePosition))
            {
                _logPage += e.delta.y > 0f ? 1 : -1;
                e.Use();
            }
            _logPage = Mathf.Clamp(_logPage, 0, pages - 1);

            for (int i = 0; i < perPage; i++)
            {
                int idx = _logPage * perPage + i;
                // The last page stops at the end of the list, leaving its remaining slots empty.
                if (idx >= fish.Count) break;
                var f = fish[idx];
                var card = new Rect(gridX + (i % CardCols) * (cardW + CardGap), gridY + (i / CardCols) * (CardH + CardGap), cardW, CardH);
                DrawFishCard(player, f, entries, filters[_logFilter].biome, card);
            }

            float navY = r.yMax - 26f;
            // The page arrows and label only appear when there is more than one page. The Close
            // button always shows.
            if (pages > 1)
            {
                if (LogButton(new Rect(r.x, navY, 34f, 26f), "<", _logPage > 0)) _logPage--;
                Label(new Rect(r.x + 40f, navY, 110f, 26f), $"Page {_logPage + 1} of {pages}", _small, Dim, TextAnchor.MiddleCenter);
                if (LogButton(new Rect(r.x + 40f + 110f + 6f, navY, 34f, 26f), ">", _logPage < pages - 1)) _logPage++;
            }
            if (LogButton(new Rect(r.xMax - 90f, navY, 90f, 26f), "Close", true)) FishingController.CloseLog();
        }

        /// <summary>
        /// Draws a chip-styled button, tinted on hover and faded when disabled. A disabled button
        /// never calls GUI.Button, so it cannot report a click.
        /// </summary>
        private static bool LogButton(Rect b, string text, bool enabled)
        {
            bool hot = enabled && b.Contains(Event.current.mousePosition);
            GUI.color = enabled ? (hot ? new Color(1f, 0.9f, 0.7f) : Color.white) : new Color(1f, 1f, 1f, 0.35f);
            GUI.Box(b, GUIContent.none, _chip);
            GUI.color = Color.white;
            Label(b, text, _smallBold, enabled ? (hot ? Gold : Cream) : Dim, TextAnchor.MiddleCenter);
            return enabled && GUI.Button(b, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// A card takes one of three layouts: caught elsewhere but not in the filtered biome, never
        /// caught, or logged with mastery, rare dots, baits and best weight.
        /// </summary>
        private static void DrawFishCard(Player player, FishDefinition f, Dictionary<string, CatchEntry> entries, string biome, Rect c)
        {
            // Biome filter: a fish logged elsewhere but not in this biome shows as not
            // caught here yet.
            if (biome != null && entries.ContainsKey(f.Id) && !Rewards.LoggedIn(player, f, biome, entries))
            {
                // This card shows only the dimmed name and the biome that is still missing. The
                // biome's display name falls back to its key.
                Fill(c, new Color(0.14f, 0.105f, 0.07f, 0.9f));
                var ib = new Rect(c.x + 10f, c.y + 6f, c.width - 20f, c.height - 12f);
                Label(new Rect(ib.x, ib.y, ib.width, BaitRigRow), f.Name, _textClip, new Color(0.6f, 0.55f, 0.46f), TextAnchor.MiddleLeft);
                string bname = Rewards.Sets().FirstOrDefault(s => s.Key == biome)?.Name ?? biome;
                Label(new Rect(ib.x, ib.y + 26f, ib.width, ChipGap), "Not caught in the " + bname + " yet", _smallClip, Dim, TextAnchor.MiddleLeft);
                return;
            }

            Fill(c, new Color(0.14f, 0.105f, 0.07f, 0.9f));
            Fill(new Rect(c.x, c.y, c.width, 1f), f.Legendary ? Trim : new Color(0.29f, 0.23f, 0.16f));
            var b = new Rect(c.x + 10f, c.y + 6f, c.width - 20f, c.height - 12f);
            if (!entries.TryGetValue(f.Id, out var entry))
            {
                // An unknown fish shows "???" and, when it has any, the names of the biomes it
                // lives in.
                Label(new Rect(b.x, b.y, b.width, BaitRigRow), "???", _text, new Color(0.49f, 0.45f, 0.38f), TextAnchor.MiddleLeft);
                string where = string.Join(", ", Rewards.BiomesOf(f).Select(bk => Rewards.Sets().FirstOrDefault(s => s.Key == bk)?.Name ?? bk));
                Label(new Rect(b.x, b.y + 26f, b.width, ChipGap), "Not caught yet" + (where.Length > 0 ? " · " + where : ""), _smallClip, Dim, TextAnchor.MiddleLeft);
                return;
            }

            // The tier indexes TierColors. Tier 0 draws an empty swatch: a dark square with a Wood
            // inset.
            int tier = Mastery.TierFor(f, entry.Count);
            int[] thresholds = Mastery.Thresholds(f);
            var swatch = new Rect(b.x, b.y + 5f, 12f, 12f);
            Fill(swatch, tier == 0 ? new Color(0f, 0f, 0f, 0.4f) : TierColors[tier]);
            if (tier == 0) Fill(new Rect(swatch.x + 2f, swatch.y + 2f, 8f, 8f), Wood);
            Label(new Rect(b.x + ChipGap, b.y, b.width - 44f, BaitRigRow), f.Name, _textClip, f.Legendary ? Gold : Cream, TextAnchor.MiddleLeft);
            // Rare dots: gold for the first variant, pale for the second.
            if (RareFish.Eligible(f))
            {
                // mine holds the rare variant numbers caught for this fish. The first dot lights
                // for variant 1 and the second for variant 2.
                RareFish.Caught(player).TryGetValue(f.Id, out var mine);
                var dotR = new Rect(b.xMax - 22f, b.y + 6f, 9f, 9f);
                var dotR2 = new Rect(b.xMax - 9f, b.y + 6f, 9f, 9f);
                Fill(dotR, mine != null && mine.Contains(1) ? new Color(1f, 0.82f, 0.3f) : new Color(0f, 0f, 0f, 0.45f));
                Fill(dotR2, mine != null && mine.Contains(2) ? new Color(0.96f, 0.90f, 0.90f) : new Color(0f, 0f, 0f, 0.45f));
            }
            string baits = BaitTargets.BaitsFor(f);
            // Fish that serve as bait themselves say so at the end of the line.
            if (Mastery.IsBaitfish(f)) baits = (baits.Length > 0 ? baits + " · " : "") + "baitfish";
            // Fish that Mastery.IsBaitfish accepts get "baitfish" appended to their bait list, or
            // shown alone when the list is empty.
            Label(new Rect(b.x, b.y + BaitRigRow, b.width, 16f), baits, _smallClip, Dim, TextAnchor.MiddleLeft);
            // Boss fish read "Landed xN" plus the next threshold or the top tier's name. Other
            // fish read, for example, "7 / 20 to" and the next tier's name when at tier 1 with a
            // tier-2 threshold of 20; at the top tier they read "N caught" with that tier's name.
            string progress = BossFish.IsBoss(f.Id)
                ? $"Landed x{entry.Count}" + (tier < thresholds.Length - 1 ? $" · {thresholds[tier + 1]} for {Mastery.TierNames[tier + 1]}" : " · " + Mastery.TierNames[tier])
                : tier < thresholds.Length - 1
                    ? $"{entry.Count} / {thresholds[tier + 1]} to {Mastery.TierNames[tier + 1]}"
                    : $"{entry.Count} caught · {Mastery.TierNames[tier]} ({(Mastery.IsBaitfish(f) ? "top for baitfish" : "top")})";
            Label(new Rect(b.x, b.y + 38f, b.width, 16f), progress, _smallClip, Dim, TextAnchor.MiddleLeft);
            // The best weight is drawn right-aligned on the same row as the progress text.
            Label(new Rect(b.x, b.y + 38f, b.width, 16f), "best " + Units.Kg(entry.BestKg, "0.0"), _small, Dim, TextAnchor.MiddleRight);
        }

        // --- drawing helpers ---------------------------------------------------------

        private static void Panel(Rect r)
        {
            // The color is reset first, so a tint left by an earlier draw does not recolor the
            // panel texture.
            GUI.color = Color.white;
            GUI.Box(r, GUIContent.none, _panel);
        }

        private static void Fill(Rect r, Color c)
        {
            // Colors a rect by tinting the white texture, then resets the tint for whatever is
            // drawn next.
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
        }

        private static void Label(Rect r, string text, GUIStyle style, Color color, TextAnchor anchor)
        {
            // Label changes the shared style's alignment and text color on every call. Each call
            // therefore sets both before drawing and never relies on what an earlier call left.
            style.alignment = anchor;
            // Offset shadow, so the cream and gold text doesn't wash out on bright water.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * color.a);
            // The shadow is offset by 1.5 units, and its alpha follows the text's, so faded text
            // gets a faded shadow.
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }

        private static float ChipWidth(string key)
        {
            // The chip is the key text width plus 8 units of padding on each side.
            return _smallBold.CalcSize(new GUIContent(key)).x + 16f;   // padding 8
        }

        private static float KeyPromptsWidth((string key, string action)[] keys)
        {
            // Each key adds its chip, a 6-unit gap, the action text and an 18-unit gap, with the
            // trailing gap removed. For example, a 30-wide chip and a 40-wide action make 76. This
            // must step exactly as KeyPrompts does.
            float w = 0f;
            foreach (var (key, action) in keys)
                w += ChipWidth(key) + 6f + _small.CalcSize(new GUIContent(action)).x + ChipGap;
            return Mathf.Max(0f, w - ChipGap);
        }

        private static void KeyPrompts((string key, string action)[] keys, float x, float y, bool alignRight)
        {
            // With alignRight, x is treated as the right edge and the row starts its full width to
            // the left.
            if (alignRight) x -= KeyPromptsWidth(keys);
            foreach (var (key, action) in keys)
            {
                float kw = ChipWidth(key);
                var chip = new Rect(x, y, kw, 24f);
                GUI.color = Color.white;
                GUI.Box(chip, GUIContent.none, _chip);
                Label(chip, key, _smallBold, Cream, TextAnchor.MiddleCenter);
                x += kw + 6f;
                float aw = _small.CalcSize(new GUIContent(action)).x;
                Label(new Rect(x, y, aw, 24f), action, _small, Dim, TextAnchor.MiddleLeft);
                x += aw + ChipGap;
            }
        }

        // --- style and texture setup ----------------------------------------------

        private static void EnsureStyles()
        {
            // Styles and textures are built on the first call only. TextStyle copies
            // GUI.skin.label, which is why the styles are built here, when GUI drawing runs,
            // rather than at class load.
            if (!_stylesReady)
            {
                _white = Texture2D.whiteTexture;
                // A 10-unit border covers the 8-unit corner radius plus the 2-unit rim, so
                // stretching the panel keeps its rounded corners intact.
                _panelTex = MakeRounded(32, 8f, 2f, Wood, Trim);
                _chipTex = MakeRounded(24, 5f, 1.5f, WoodLight, Trim);
                _discTex = MakeRounded(128, 64f, 3f, Wood, Trim);
                // With zero border and a radius of half its size, the pip texture is a plain white
                // disc that Fill-style tinting colors. The 128 disc with radius 64 is likewise a
                // full circle.
                _pipTex = MakeRounded(16, 8f, 0f, Color.white, Color.white);

                _panel = new GUIStyle { normal = { background = _panelTex }, border = new RectOffset(10, 10, 10, 10) };
                _chip = new GUIStyle { normal = { background = _chipTex }, border = new RectOffset(6, 6, 6, 6) };
                _big = TextStyle(22, FontStyle.Bold);
                _text = TextStyle(18, FontStyle.Normal);
                _small = TextStyle(15, FontStyle.Normal);
                _smallBold = TextStyle(15, FontStyle.Bold);
                _hint = TextStyle(24, FontStyle.Bold);
                _smallWrap = TextStyle(15, FontStyle.Normal);
                _smallWrap.wordWrap = true;
                _smallClip = TextStyle(15, FontStyle.Normal);
                _smallClip.clipping = TextClipping.Clip;
                _textClip = TextStyle(18, FontStyle.Normal);
                _textClip.clipping = TextClipping.Clip;
                _stylesReady = true;
            }

            // The mod's own font, retried each frame until it is available.
            if (!_fontApplied)
            {
                // Once the font has been applied to all eight text styles, the lookup is not
                // repeated.
                var f = VdwFont.Get();
                if (f != null)
                {
                    foreach (var s in new[] { _big, _text, _small, _smallBold, _hint, _smallWrap, _smallClip, _textClip })
                        s.font = f;
                    _fontApplied = true;
                }
            }
        }

        private static GUIStyle TextStyle(int size, FontStyle fontStyle)
        {
            // Padding and margin are zeroed so that text lands exactly in the rects given to
            // Label. Wrapping is off and overflow is allowed unless a style overrides them.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
        }

        // Rounded-rect sprite: filled interior, edge-coloured rim, transparent corners.
        private static Texture2D MakeRounded(int size, float radius, float border, Color fill, Color edge)
        {
            // The texture is flagged HideAndDontSave, which keeps it out of the scene and out of
            // unused-asset unloading, so it lasts for the whole session.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            float center = size / 2f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are how far the pixel centre lies beyond the inner square, inset
                    // by the radius. dist is the signed distance to the rounded edge: negative
                    // inside, positive outside.
                    float dx = Mathf.Abs(x + 0.5f - center) - (center - radius);
                    float dy = Mathf.Abs(y + 0.5f - center) - (center - radius);
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Coverage falls from 1 to 0 across the pixel straddling the edge, which
                    // antialiases the outline.
                    float outside = Mathf.Clamp01(0.5f - dist);
                    // The rim weight is 1 within the border width of the edge and blends to the
                    // fill over one pixel. For example, in the 32/8/2 panel the pixel centred at
                    // (0.5, 16.5) has dist -0.5, so it is fully opaque rim color.
                    float rim = border > 0f ? Mathf.Clamp01(dist + border + 0.5f) : 0f;
                    var color = Color.Lerp(fill, edge, rim);
                    color.a *= outside;
                    pixels[y * size + x] = color;
                }
            // Apply uploads the pixel array to the GPU. Without it the texture would not show
            // these pixels.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
    }
}
