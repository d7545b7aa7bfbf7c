/*
 * Builds a Tackle panel once, by copying the game's container panel under the player panel and
 * turning the copied InventoryGrid into a grid for the Tackle inventory. It then adds loadout
 * buttons, fold-out read-out sections, a leader-length control, a rod picture and a rig summary. A
 * Harmony postfix on InventoryGui.UpdateInventory drives all of it on each update: build on the
 * first call, then position, refresh the grid, lay out cells and captions, and fill the text.
 * Build must succeed before the rest runs, because it sets the shared sizes (_space, _rowH, _rodW)
 * and assigns Grid last. Three prefixes on drop, right-click and move-click restrict which item
 * goes in which slot and send equip and unequip through Tackle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimDeepWaters
{
    /// <summary>
    /// The Tackle panel: a panel beside the player's Inventory holding the rod, reel, line,
    /// float, bait, hook, weight and leader, with a read-out of each piece and the loadout
    /// buttons.
    /// </summary>
    internal static class TackleUi
    {
        /// <summary>
        /// Assigned at the very end of Build, so it stays null if building threw. Every patch
        /// treats null as "no tackle screen" and lets the game run unchanged.
        /// </summary>
        public static InventoryGrid Grid;
        /// <summary>
        /// Set when Build throws, so the postfix stops trying to build again on every update.
        /// </summary>
        private static bool _failed;
        private static RectTransform _panel;
        private static TextMeshProUGUI _rigLabel;
        private static TextMeshProUGUI _leaderLen;
        private static Image _rodPic;
        private static RectTransform _leaderCtl;
        private static RectTransform _rodRt;

        // ---------------- layout ----------------

        private const float PadX = 14f;
        // Clears the panel's drag bar, which would otherwise cover the heading.
        private const float Top = 44f;
        /// <summary>
        /// Left edge of the rod picture. The slot grid starts right after it, at RodX + _rodW.
        /// </summary>
        private const float RodX = 176f;

        /// <summary>
        /// Used only when working out the panel's height.
        /// </summary>
        private const float BarH = 34f;                       // heading, loadouts
        private const float InfoW = 162f;
        private const float Footer = 24f;
        private const float PadBottom = 10f;
        /// <summary>
        /// Layout folds the tackle cells into this many columns. With eight cells that gives the
        /// four Rows.
        /// </summary>
        private const int Cols = 2;
        private const int Rows = 4;

        /// <summary>
        /// Build replaces this with a quarter of the rod picture's full height.
        /// </summary>
        private static float _rodW = 80f;        // the rod picture, beside the slots

        /// <summary>
        /// Copied from the player grid's element spacing in Build.
        /// </summary>
        private static float _space;             // x pitch of one grid column, and the shared icon size
        /// <summary>
        /// Icon pitch plus 22 units for the caption under each icon.
        /// </summary>
        private static float _rowH;              // y pitch of one slot pair (one grid row)
        /// <summary>
        /// Height of a column of `rows` cells: every row but the last takes a full pitch, and the
        /// last takes only the icon. If _space were 64, _rowH would be 86, RodH(4) = 3*86 + 64 =
        /// 322, and _rodW = 80.5.
        /// </summary>
        private static float RodH(int rows) { return (rows - 1) * _rowH + _space; }

        /// <summary>
        /// The panel is made this much taller than its content. Position adds it back to the y
        /// offset, and the drag backdrop stops this far short of the top.
        /// </summary>
        private const float Tuck = 14f;       // how far the panel sits under the inventory

        /// <summary>
        /// The slots begin where the rod picture ends.
        /// </summary>
        private static float SlotsX { get { return RodX + _rodW; } }
        /// <summary>
        /// Distance from the panel's top down to the first row of slots and to the first section
        /// heading.
        /// </summary>
        private static float SlotsY { get { return 92f; } }

        /// <summary>
        /// Rich-text colours used inside section headings.
        /// </summary>
        private const string Dim = "#9a8d78";
        private const string Gold = "#c9a85c";
        private const string Green = "#8fd18f";

        // What to call a slot. A lure REPLACES the hook, so the same two slots are a trailer
        // and a lure rather than bait and a hook.
        private static string Caption(int slot, bool lure)
        {
            // `slot` is a tackle grid column. Any column not listed, which is the float's, falls
            // through to "Float".
            switch (slot)
            {
                case Tackle.RodSlot: return "Rod";
                case Tackle.BaitSlot: return lure ? "Trailer" : "Bait";
                case Tackle.HookSlot: return lure ? "Lure" : "Hook";
                case Tackle.WeightSlot: return "Weight";
                case Tackle.LeaderSlot: return "Leader";
                case Tackle.ReelSlot: return "Reel";
                case Tackle.LineSlot: return "Line";
                default: return "Float";
            }
        }

        // The sections of the read-out, in the order they are listed.
        private const int SecRod = 0;
        /// <summary>
        /// Indexes into _sec, and the order UpdateSections stacks the headings in. Sections also
        /// sizes _sec and _captions.
        /// </summary>
        private const int SecReel = 1;
        private const int SecLine = 2;
        private const int SecFloat = 3;
        private const int SecHook = 4;
        private const int SecBait = 5;
        private const int SecWeight = 6;
        private const int SecLeader = 7;
        private const int Sections = 8;

        // Which grid cell is drawn at each place, two to a row. With the feature OFF only
        // five cells are shown.
        private static int[] Order
        {
            // Each array index is a display place: place p goes in column p % Cols and row p /
            // Cols. A cell missing from the array is hidden. A new array is made on each read.
            get
            {
                // With the feature off: bait and hook on the first row, leader and weight on the
                // second, rod alone at the start of the third.
                if (!Tackle.Separate) return new[] { Tackle.BaitSlot, Tackle.HookSlot, Tackle.LeaderSlot, Tackle.WeightSlot, Tackle.RodSlot };
                return new[] { Tackle.FloatSlot, Tackle.BaitSlot, Tackle.HookSlot, Tackle.LeaderSlot, Tackle.WeightSlot, Tackle.LineSlot, Tackle.ReelSlot, Tackle.RodSlot };
            }
        }
        /// <summary>
        /// Compared by reference in Layout. When the grid's first element is a different object,
        /// _cell0 is read again.
        /// </summary>
        private static UnityEngine.Object _firstElement;        // the grid's first element when _cell0 was taken
        /// <summary>
        /// Read only from a newly seen first element, because Layout moves that element right
        /// afterwards and a later read would return the moved position.
        /// </summary>
        private static Vector2 _cell0;          // where the grid put its first element, which the others stack from
        /// <summary>
        /// The postfix compares this with Tackle.Separate and calls Tackle.TidyNow before the next
        /// Layout when the setting has changed.
        /// </summary>
        private static bool _laidOutSeparate;   // the setting the slots were last laid out for

        /// <summary>
        /// Runs once, from the first postfix call. Any exception is caught below and disables the
        /// panel for good.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            try
            {
                // Every later size derives from the game grid's spacing, so the panel scales with
                // the stock inventory.
                _space = gui.m_playerGrid.m_elementSpace;
                _rowH = _space + 22f;                // the icon row plus the name under it
                // The rod picture is a quarter as wide as the four-row column is tall.
                _rodW = RodH(Rows) / 4f;
                // Width: rod column, two slot columns and the right-hand padding.
                float w = SlotsX + 2 * _space + PadX;

                // Height: heading offset, loadout bar, four slot rows, rig-summary footer and
                // bottom padding.
                float h = Top + BarH + Rows * _rowH + Footer + PadBottom;

                // ---------------- the panel ----------------
                // A full copy of the container panel, resized.
                GameObject root = UnityEngine.Object.Instantiate(gui.m_container.gameObject, gui.m_player);
                root.name = "VDW_Tackle";

                RectTransform rt = (RectTransform)root.transform;
                // The copy's children keep the originals' names, so these names are used to find
                // the matching title and weight label inside the copy.
                string titleName = gui.m_containerName.gameObject.name;
                string weightName = gui.m_containerWeight != null ? gui.m_containerWeight.gameObject.name : "";

                // Removes the copy's UIGroupHandlers and leaves every CanvasGroup in it fully
                // visible and clickable.
                foreach (var ug in root.GetComponentsInChildren<UIGroupHandler>(true)) UnityEngine.Object.DestroyImmediate(ug);
                foreach (CanvasGroup cg in root.GetComponentsInChildren<CanvasGroup>(true))
                {
                    cg.alpha = 1f;
                    cg.interactable = true;
                    cg.blocksRaycasts = true;
                }
                // Removes each button the container had, along with the GameObject it sits on.
                foreach (Button b in root.GetComponentsInChildren<Button>(true))
                    UnityEngine.Object.DestroyImmediate(b.gameObject);

                // The container's weight label goes.
                foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
                    if (t.gameObject.name == weightName)
                    {
                        // Removes the label's holder when the label is nested in one, otherwise
                        // the label alone.
                        UnityEngine.Object.DestroyImmediate(t.transform.parent != rt ? t.transform.parent.gameObject : t.transform.gameObject);
                        break;
                    }

                // The copied grid becomes THIS panel's grid.
                InventoryGrid g = root.GetComponentInChildren<InventoryGrid>(true);
                // Matched by name, because the copy holds more than one TMP_Text.
                TMP_Text titleText = root.GetComponentsInChildren<TMP_Text>(true)
                    .FirstOrDefault(t => t.gameObject.name == titleName);

                // Anchoring at the player panel's pivot puts anchoredPosition in the same
                // coordinates as player.rect, which Position relies on. A zero pivot makes the
                // position the panel's bottom-left corner.
                rt.anchorMin = rt.anchorMax = gui.m_player.pivot;
                rt.pivot = Vector2.zero;
                rt.sizeDelta = new Vector2(w, h + Tuck);
                // First among the player panel's children, so it draws behind it.
                rt.SetAsFirstSibling();
                // The copy may have come from an inactive container panel, so it is switched on
                // explicitly.
                root.SetActive(true);

                // ---------------- the slots ----------------
                foreach (Transform child in g.m_gridRoot) UnityEngine.Object.Destroy(child.gameObject);
                foreach (Scrollbar s in g.GetComponentsInChildren<Scrollbar>(true)) s.gameObject.SetActive(false);
                // The copied grid comes out clipped to the container's box. No mask, no clipping.
                foreach (var m in g.GetComponentsInChildren<RectMask2D>(true)) UnityEngine.Object.DestroyImmediate(m);
                foreach (var m in g.GetComponentsInChildren<Mask>(true)) UnityEngine.Object.DestroyImmediate(m);
                // Top-left anchored so SlotsX/SlotsY measure from the panel's top-left corner,
                // like the rod picture's position.
                RectTransform gt = (RectTransform)g.transform;
                gt.anchorMin = gt.anchorMax = new Vector2(0f, 1f);
                gt.pivot = new Vector2(0f, 1f);
                gt.anchoredPosition = new Vector2(SlotsX, -SlotsY);
                // The tackle inventory's cells lie in one row, column = slot. The grid is sized
                // for that row, and Layout folds it into two columns.
                gt.sizeDelta = new Vector2(_space * Tackle.Slots, Rows * _rowH);

                if (titleText != null)
                {
                    RectTransform rtT = titleText.rectTransform;
                    rtT.anchorMin = new Vector2(0f, 1f);
                    rtT.anchorMax = new Vector2(1f, 1f);
                    rtT.pivot = new Vector2(0.5f, 1f);
                    // The title is centred across the full width, 24 units below the panel's top.
                    rtT.anchoredPosition = new Vector2(0f, -24f);
                    rtT.sizeDelta = new Vector2(0f, 32f);
                    titleText.alignment = TextAlignmentOptions.Center;
                    titleText.text = "Tackle";
                }

                // ---------------- the slot callbacks ----------------
                // The inventory screen's own handlers, so drag, drop, right-click and tooltips
                // work on this grid too.
                Type igui = typeof(InventoryGui);
                // Binds the game's private handlers on this InventoryGui instance. CreateDelegate
                // throws if a method is missing or its signature differs, which ends in the catch
                // below.
                g.m_onSelected = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>)Delegate.CreateDelegate(
                    typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>), gui,
                    AccessTools.Method(igui, "OnSelectedItem"));
                g.m_onReleased = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)Delegate.CreateDelegate(
                    typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui,
                    AccessTools.Method(igui, "OnReleasedItem"));
                g.m_onRightClick = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)Delegate.CreateDelegate(
                    typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui,
                    AccessTools.Method(igui, "OnRightClickItem"));
                g.m_onEnter = (Action<InventoryGrid, Vector2i>)Delegate.CreateDelegate(
                    typeof(Action<InventoryGrid, Vector2i>), gui,
                    AccessTools.Method(igui, "OnEnterElement"));
                g.CanDropDragOntoItem = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                    typeof(Func<ItemDrop.ItemData, bool>), gui,
                    AccessTools.Method(igui, "CanDropDragOntoItem"));
                // Shares the player grid's UI group instead of the container's.
                g.m_uiGroup = gui.m_playerGrid.m_uiGroup;
                // Clears the copy's links to neighbouring grids and its touch-selection hook.
                g.OnMoveToLowerInventoryGrid = null;
                g.OnMoveToUpperInventoryGrid = null;
                g.OnSetTouchSelection = null;

                // A clear, hit-testable backdrop behind everything else on the panel, and the
                // drag handler for moving the panel.
                GameObject dragArea = new GameObject("VDW_DragArea", typeof(RectTransform));
                RectTransform dragRt = (RectTransform)dragArea.transform;
                dragRt.SetParent(rt, false);
                // First child of the panel, so it lies behind every other piece and only catches
                // clicks nothing else takes.
                dragRt.SetAsFirstSibling();
                dragRt.anchorMin = Vector2.zero;
                dragRt.anchorMax = Vector2.one;
                dragRt.offsetMin = Vector2.zero;
                // Covers the panel except the top Tuck strip.
                dragRt.offsetMax = new Vector2(0f, -Tuck);
                Image dragImage = dragArea.AddComponent<Image>();
                // Alpha 0 draws nothing, but with raycastTarget on the image still receives
                // pointer events.
                dragImage.color = new Color(0f, 0f, 0f, 0f);     // fully clear but still hit-testable
                dragImage.raycastTarget = true;
                root.AddComponent<TacklePanelDrag>().Init(rt, g.transform);

                // ---------------- loadouts ----------------
                // Shift+click saves, a plain click applies.
                TMP_FontAsset font = titleText != null ? titleText.font : gui.m_containerName.font;
                Color textColor = new Color(0.93f, 0.82f, 0.62f);
                float rowY = -58f;
                float rowW = 166f;
                // Centres the 166-wide loadout row. With w = 300 it starts at x = 67.
                float rowX = (w - rowW) / 2f;

                AddLabel(rt, "Loadouts", font, 14f, textColor, new Vector2(rowX, rowY - 2f), new Vector2(68f, 22f))
                    .alignment = TextAlignmentOptions.MidlineLeft;
                // Buttons are stored at their own number, so index 0 of _loadoutBtn stays unused.
                for (int slot = 1; slot <= Tackle.Loadouts; slot++)
                {
                    // A for-loop variable is one variable shared by every iteration. Without this
                    // copy, every lambda would see the value left after the loop.
                    int k = slot;
                    // Buttons sit 32 units apart after the 70-unit label: button 2 starts at rowX
                    // + 102.
                    _loadoutBtn[slot] = AddButton(rt, slot.ToString(), font,
                        new Vector2(rowX + 70f + (slot - 1) * 32f, rowY - 1f), new Vector2(26f, Footer),
                        () =>
                        {
                            Player p = Player.m_localPlayer;
                            if (p == null) return;
                            // Either Shift key turns the click into a save. Nothing changes on
                            // screen except the button colour the postfix sets.
                            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                            {
                                Tackle.SaveLoadout(p, k);
                                return;
                            }
                            Tackle.ApplyLoadout(p, k);
                        });
                }
                // Spans the full panel width, one footer height below the loadout row.
                AddLabel(rt, "Shift+click to save", font, 11f, new Color(0.62f, 0.56f, 0.46f),
                    new Vector2(0f, rowY - Footer), new Vector2(w, 12f)).alignment = TextAlignmentOptions.Center;

                // ---------------- the sections ----------------
                BuildSections(rt, font);

                // ---------------- the rod picture ----------------
                GameObject rodGo = new GameObject("VDW_RodPicture", typeof(RectTransform));
                _rodRt = (RectTransform)rodGo.transform;
                _rodRt.SetParent(rt, false);
                _rodRt.anchorMin = _rodRt.anchorMax = new Vector2(0f, 1f);
                _rodRt.pivot = new Vector2(0f, 1f);
                _rodRt.anchoredPosition = new Vector2(RodX, -SlotsY);
                // Full four-row height to start with. Layout shrinks it when fewer rows are in
                // use.
                _rodRt.sizeDelta = new Vector2(_rodW, RodH(Rows));
                _rodPic = rodGo.AddComponent<Image>();
                _rodPic.preserveAspect = true;
                // Not a raycast target, so it never blocks clicks on the backdrop behind it.
                _rodPic.raycastTarget = false;

                // ---------------- captions and rig summary ----------------
                for (int i = 0; i < Sections; i++)
                    _captions[i] = AddLabel(rt, "", font, 14f, textColor, Vector2.zero, new Vector2(_space + PadBottom, 20f));

                // The y offset puts the label's top Footer + PadBottom above the panel's bottom
                // edge, so the 24-unit label leaves PadBottom below it.
                _rigLabel = AddLabel(rt, "", font, 13f, new Color(0.62f, 0.86f, 0.93f),
                    new Vector2(PadX, -(h + Tuck - PadBottom - Footer)), new Vector2(w - 28f, Footer));
                _rigLabel.alignment = TextAlignmentOptions.MidlineLeft;

                // Assigned only after everything above has succeeded.
                _panel = rt;
                Grid = g;
            }
            catch (Exception e)
            {
                // From here on the postfix returns at once, and the stock inventory works as
                // without the panel.
                _failed = true;
                Plugin.Log.LogError($"Tackle: could not build the tackle screen ({e}). Bait and hooks still work from the B and H keys.");
            }
        }

        /// <summary>
        /// Read by reflection so the item being dragged can be passed on to the tackle grid's
        /// update.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private static readonly TextMeshProUGUI[] _captions = new TextMeshProUGUI[Sections];
        private static readonly Image[] _loadoutBtn = new Image[4];
        /// <summary>
        /// The grid's private list of cell objects, in the same order as the tackle columns.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused across every cell in Layout.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly Section[] _sec = new Section[Sections];
        /// <summary>
        /// One entry per rod id, including null when no PNG was found, so the file lookup happens
        /// only once per rod.
        /// </summary>
        private static readonly Dictionary<string, Sprite> RodPictures = new Dictionary<string, Sprite>();

        /// <summary>
        /// Places each grid cell two to a row, puts its caption under it and lines the cell up
        /// with the caption. Cells are found through the grid's own element list.
        /// </summary>
        private static void Layout(Player player)
        {
            // Needs at least Tackle.Slots cells in the grid. Otherwise it leaves the layout
            // unchanged until they exist.
            if (Grid == null) return;
            var slots = ElementsField?.GetValue(Grid) as System.Collections.IList;
            if (slots == null || slots.Count < Tackle.Slots) return;

            var t0 = slots[0] as Component;
            // The cast to object tests the reference only, skipping Unity's destroyed-object
            // equality.
            if ((object)t0 == null) return;
            if (!ReferenceEquals(t0, _firstElement))
            {
                _firstElement = t0;
                _cell0 = ((RectTransform)t0.transform).anchoredPosition;
            }
            // With a lure on, the bait and hook cells are captioned as trailer and lure.
            bool lure = Tackle.LureOn(player) != null;

            var order = Order;
            for (int cell = 0; cell < Tackle.Slots; cell++)
            {
                // The cell's display place, or -1 when it is not shown under the current setting.
                int slot = Array.IndexOf(order, cell);
                var g = slots[cell] as Component;
                if ((object)g == null) continue;

                // Hidden cells and their captions are switched off, not just left out of the
                // layout.
                g.gameObject.SetActive(slot >= 0);
                var cap = _captions[cell];
                if (cap != null) cap.gameObject.SetActive(slot >= 0);
                if (slot < 0) continue;

                // Place 5, for example, gives column 1, row 2.
                int col = slot % Cols, row = slot / Cols;

                var rtT = (RectTransform)g.transform;
                // A first placement relative to the first cell. The world-space shift below then
                // moves the cell to its caption.
                rtT.anchoredPosition = _cell0 + new Vector2(col * _space, -row * _rowH);

                // The caption goes UNDER the cell.
                if (cap != null)
                {
                    // The caption's top-left sits 5 units left of the column and _space + 1 below
                    // the row's top, right under the icon.
                    cap.rectTransform.anchoredPosition = new Vector2(SlotsX + col * _space - 5f,
                        -(SlotsY + row * _rowH + _space + 1f));
                    cap.text = Caption(cell, lure);
                    {
                        // Moves the cell in world space so its top-left is 5 units right of, and
                        // _space + 1 above, its caption's top-left. The panel's y scale converts
                        // those units, whatever offset the grid root adds.
                        cap.rectTransform.GetWorldCorners(Corners);
                        Vector3 want = Corners[1];          // the text box's top-left, where its name starts
                        rtT.GetWorldCorners(Corners);
                        Vector3 have = Corners[1];
                        float s = _panel != null ? _panel.lossyScale.y : 1f;
                        rtT.position += new Vector3(want.x + 5f * s - have.x,
                                                    want.y + (_space + 1f) * s - have.y, 0f);
                    }
                }
            }

            // Rounds up: eight cells need 4 rows, five need 3. The rod picture then spans only the
            // rows in use.
            int rowsNeeded = (order.Length + Cols - 1) / Cols;
            if (_rodRt != null) _rodRt.sizeDelta = new Vector2(_rodW, RodH(rowsNeeded));
            _laidOutSeparate = Tackle.Separate;
        }

        /// <summary>
        /// Puts the panel just right of the player panel and its armour and weight labels, unless
        /// the player has dragged it somewhere. Runs every frame.
        /// </summary>
        private static void Position(InventoryGui gui)
        {
            // While a drag is in progress, the drag handler owns the panel's position.
            if (_panel == null || TacklePanelDrag.Dragging) return;
            RectTransform player = gui.m_player;

            // A position saved by dragging wins.
            Vector2? c = CustomPosition;
            if (c != null) { _panel.anchoredPosition = c.Value; return; }

            // Put its left edge along the player column's RIGHT edge.
            float x = player.rect.xMax;
            var shown = new TMP_Text[] { gui.m_armor, gui.m_weight };
            var corners = new Vector3[4];
            foreach (var label in shown)
            {
                if (label == null) continue;
                var parent = label.transform.parent as RectTransform;
                // A label whose parent is the player panel itself is measured on its own, so the
                // panel's full width is not counted twice.
                var holder = (object)parent != null && parent != player ? parent : label.rectTransform;
                holder.GetWorldCorners(corners);
                foreach (var p in corners) x = Mathf.Max(x, player.InverseTransformPoint(p).x);
            }

            // An 8-unit gap to the right. The bottom goes at yMax - sizeDelta.y + Tuck, which puts
            // the panel's top Tuck above the player panel's top.
            _panel.anchoredPosition = new Vector2(x + 8f, player.rect.yMax - _panel.sizeDelta.y + Tuck);
        }

        /// <summary>Where the player left the panel dragging it, remembered, or none.</summary>
        internal static Vector2? CustomPosition
        {
            get
            {
                // Expects exactly "x,y". An empty setting, a missing part or an unparsable number
                // gives null, and Position falls back to automatic placement.
                string[] p = (VdwConfig.TacklePanelPosition.Value ?? "").Split(',');
                var inv = CultureInfo.InvariantCulture;
                var styles = NumberStyles.Float;
                if (p.Length != 2
                    || !float.TryParse(p[0], styles, inv, out float x)
                    || !float.TryParse(p[1], styles, inv, out float y)) return null;
                return new Vector2(x, y);
            }
            set
            {
                // Invariant culture, so the value reads back the same under a decimal-comma locale.
                VdwConfig.TacklePanelPosition.Value = value == null ? ""
                    : string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0}", value.Value.x, value.Value.y);
            }
        }

        // ---------------- the sections ----------------

        /// <summary>Whether a section is open, in its own bit of the player's data.</summary>
        private static bool IsOpen(Player p, int i)
        {
            // One character per section, '1' for open. Without saved data the rod and reel
            // sections start open, and an index past the string's end counts as shut.
            string s = p.m_customData.TryGetValue(OpenKey, out string v) ? v : "11000000";
            return i < s.Length && s[i] == '1';
        }
        private const string OpenKey = "vdw_tackle_open";

        /// <summary>Flips one section between open and shut.</summary>
        private static void ToggleOpen(int i)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Pads a missing or short string with '0' up to Sections, so any section index can be
            // flipped. The result is stored back on the player.
            char[] s = (p.m_customData.TryGetValue(OpenKey, out string v) ? v : "11000000").PadRight(Sections, '0').ToCharArray();
            s[i] = s[i] == '1' ? '0' : '1';
            p.m_customData[OpenKey] = new string(s);
        }

        /// <summary>
        /// The controls for one read-out section, filled by BuildSections and updated by
        /// UpdateSections.
        /// </summary>
        private sealed class Section
        {
            public RectTransform Head;
            public TextMeshProUGUI HeadText;
            public TextMeshProUGUI Body;
        }

        /// <summary>
        /// One clickable heading and one detail text per section, plus the leader length control.
        /// </summary>
        private static void BuildSections(RectTransform prt, TMP_FontAsset font)
        {
            for (int i = 0; i < Sections; i++)
            {
                int k = i;
                GameObject go = new GameObject("VDW_Section_" + i, typeof(RectTransform));
                RectTransform head = (RectTransform)go.transform;
                head.SetParent(prt, false);
                head.anchorMin = head.anchorMax = new Vector2(0f, 1f);
                head.pivot = new Vector2(0f, 1f);
                head.sizeDelta = new Vector2(InfoW, 18f);
                Image img = go.AddComponent<Image>();
                // Near-zero alpha still makes the heading's image a click target for its button.
                img.color = new Color(0f, 0f, 0f, 0.001f);
                Button button = go.AddComponent<Button>();
                button.targetGraphic = img;
                // Per-iteration copy, so each heading toggles its own section.
                button.onClick.AddListener(() => ToggleOpen(k));

                TextMeshProUGUI headText = AddLabel(head, "", font, 13f, new Color(0.93f, 0.86f, 0.72f),
                    Vector2.zero, new Vector2(InfoW, 18f));
                headText.alignment = TextAlignmentOptions.MidlineLeft;
                headText.overflowMode = TextOverflowModes.Ellipsis;

                // Parented to the panel, not the heading, so UpdateSections can place it freely
                // below the heading.
                TextMeshProUGUI body = AddLabel(prt, "", font, 12f, new Color(0.7f, 0.65f, 0.56f),
                    Vector2.zero, new Vector2(152f, 20f));
                body.alignment = TextAlignmentOptions.TopLeft;
                body.textWrappingMode = TextWrappingModes.Normal;

                _sec[i] = new Section { Head = head, HeadText = headText, Body = body };
            }

            // The leader's length, with a button either side.
            GameObject ctl = new GameObject("VDW_LeaderLength", typeof(RectTransform));
            _leaderCtl = (RectTransform)ctl.transform;
            _leaderCtl.SetParent(prt, false);
            _leaderCtl.anchorMin = _leaderCtl.anchorMax = new Vector2(0f, 1f);
            // Top-right pivot: UpdateSections sets its position to RodX, so the control's right
            // edge meets the rod picture's left edge.
            _leaderCtl.pivot = new Vector2(1f, 1f);
            _leaderCtl.sizeDelta = new Vector2(74f, 18f);

            AddButton(_leaderCtl, "-", font, new Vector2(0f, 0f), new Vector2(18f, 18f),
                () =>
                {
                    if (Player.m_localPlayer != null) Tackle.StepLeader(Player.m_localPlayer, -1);
                });
            // The "-" button covers 0–18, this label 18–56 and the "+" button 56–74, filling the
            // 74-unit control.
            _leaderLen = AddLabel(_leaderCtl, "", font, 12f, Color.white, new Vector2(18f, 0f), new Vector2(38f, 18f));
            AddButton(_leaderCtl, "+", font, new Vector2(56f, 0f), new Vector2(18f, 18f),
                () =>
                {
                    if (Player.m_localPlayer != null) Tackle.StepLeader(Player.m_localPlayer, 1);
                });
        }

        /// <summary>
        /// One section's heading and its detail, or none when the section is not shown.
        /// </summary>
        private static (string head, string stats)? SectionText(Player player, int i)
        {
            // Null is returned only for the reel, line and float sections with the feature off,
            // which hides them.
            bool lure = Tackle.LureOn(player) != null;
            switch (i)
            {
                case SecRod:
                    {
                        ItemDrop.ItemData rodItem = Tackle.RodIn(player);
                        RodDefinition rod = ContentRegistry.GetRod(rodItem);
                        // Both the item and a rod definition for it are needed. Otherwise a dim
                        // "No rod" heading with usage help is shown.
                        if (rodItem == null || rod == null)
                            return ($"<color={Dim}>No rod</color>",
                                $"Put one in the rod slot. Right-click it or press {VdwConfig.RodKey.Value} to use it.");

                        // The figures shown come from the effective rod for this player and the
                        // item's quality, not from the bare definition.
                        RodDefinition e = Tackle.EffectiveRod(player, rod, rodItem.m_quality);
                        // The quality number is shown only for items that can be upgraded past
                        // level 1.
                        string brag = rodItem.m_shared.m_maxQuality > 1 ? $" <color={Gold}>{rodItem.m_quality}</color>" : "";
                        string held = player.IsItemEquiped(rodItem) ? $" <color={Green}>in hand</color>" : "";
                        // Reel-speed buffs scale the base rate: 2.0 m/s with a 0.25 total gives
                        // 2.5 m/s.
                        float reel = e.ReelSpeed * (1f + FishingBuffs.Total(player, "ReelSpeed"));

                        // Durability only on a rod that wears, and in whole points.
                        string wear = rodItem.m_shared.m_useDurability
                            ? $"\nWear: {Mathf.CeilToInt(rodItem.m_durability)}/{Mathf.CeilToInt(rodItem.GetMaxDurability())}" : "";

                        return (head: $"<b>{Loc.Text(rodItem.m_shared.m_name)}</b>{brag}{held}",
                                stats: $"Line: {e.LineCapacity:0} m\n"
                                     + $"Strength: {e.BreakTension:0.#}\n"
                                     + $"Cast: {e.CastDistance:0} m\n"
                                     + $"Reel: {reel:0.#} m/s\n"
                                     + $"Power: {e.Power:0.##}{wear}");
                    }

                case SecReel:
                    if (Tackle.Separate)
                    {
                        var reelDef = Tackle.ReelOn(player);
                        // A reel definition lists each effect on its own line. Without one the
                        // detail is empty, and the heading gets no fold arrow.
                        return Piece(Tackle.ItemIn(player, Tackle.ReelSlot), "No reel: the rod's own",
                            reelDef != null ? string.Join("\n", from kv in reelDef.Effects select BuffStat.Describe(kv.Key, kv.Value)) : "");
                    }
                    break;
                case SecLine:
                    if (Tackle.Separate)
                    {
                        var lineDef = Tackle.LineOn(player);
                        return Piece(Tackle.ItemIn(player, Tackle.LineSlot), "No line: the rod's own",
                            lineDef != null
                                ? $"Line +{lineDef.LineCapacity:0} m" + (lineDef.LineStrength > 0f ? $"\nStrength +{lineDef.LineStrength:0.#}" : "")
                                : "");
                    }
                    break;
                case SecFloat:
                    if (Tackle.Separate)
                    {
                        var floatDef = Tackle.FloatOn(player);
                        return Piece(Tackle.ItemIn(player, Tackle.FloatSlot), "Plain float",
                            floatDef != null
                                ? string.Join("\n", from kv in floatDef.Effects select BuffStat.Describe(kv.Key, kv.Value))
                                  + (floatDef.FloatLight ? "\nLit after dark" : "")
                                : "");
                    }
                    break;
                case SecHook:
                    // Hook, bait and weight pass count, so their stack size shows in the heading.
                    return Piece(Tackle.ItemIn(player, Tackle.HookSlot), lure ? "No lure" : "No hook", "", count: true);
                case SecBait:
                    return Piece(Tackle.ItemIn(player, Tackle.BaitSlot), lure ? "No trailer" : "No bait", "", count: true);
                case SecWeight:
                    return Piece(Tackle.ItemIn(player, Tackle.WeightSlot), "No weight", "", count: true);
                case SecLeader:
                    return Piece(Tackle.ItemIn(player, Tackle.LeaderSlot), "No leader", "");
            }
            return null;
        }

        /// The item's name and the given detail, or a line saying there is none.
        private static (string head, string stats) Piece(ItemDrop.ItemData item, string none, string stats, bool count = false)
        {
            // An empty slot gets empty detail, which UpdateSections shows as a heading that cannot
            // open.
            if (item == null) return ($"<color={Dim}>{none}</color>", "");
            string head = $"<b>{Loc.Text(item.m_shared.m_name)}</b>";
            // The amount of a stackable piece such as hooks or bait.
            if (count && item.m_stack > 1) head += $" <color={Dim}>x{item.m_stack}</color>";
            return (head, stats);
        }

        /// Stacks the section headings down the left of the panel, with each open section's
        /// detail under its heading, as far as the room beside the slots allows.
        private static void UpdateSections(Player player)
        {
            // Headings start level with the first slot row and may not pass the bottom of the
            // fourth row.
            float top = -SlotsY;
            float bottom = -(SlotsY + Rows * _rowH);
            for (int i = 0; i < Sections; i++)
            {
                Section sec = _sec[i];
                if (sec == null) continue;

                var text = SectionText(player, i);
                // A heading is shown only while more than 18 units remain above the slots' bottom.
                // Later sections drop out when an open section has used up the room.
                bool shown = text.HasValue && top > bottom + 18f;
                sec.Head.gameObject.SetActive(shown);
                // Every body is hidden first, then shown again only for open sections that have
                // detail.
                sec.Body.gameObject.SetActive(false);
                if (!shown) continue;

                string head = text.Value.head;
                string stats = text.Value.stats;
                bool open = IsOpen(player, i) && stats.Length > 0;
                // Three spaces stand in for the arrow on headings without detail, keeping all the
                // names aligned.
                string arrow = stats.Length == 0 ? "   " : open ? "- " : "+ ";
                sec.HeadText.text = $"<color={Dim}>{arrow}</color>{head}";
                sec.Head.anchoredPosition = new Vector2(PadX, top);
                top -= 19f;

                if (i == SecLeader && _leaderCtl != null)
                {
                    bool hasLeader = Tackle.LeaderOn(player) != null;
                    _leaderCtl.gameObject.SetActive(hasLeader);
                    // top + 19 undoes the step just taken, so the control sits on the leader
                    // heading's own row.
                    _leaderCtl.anchoredPosition = new Vector2(RodX, top + 19f);
                    // Narrowed beside the length control, full width again without it.
                    sec.HeadText.rectTransform.sizeDelta = new Vector2(hasLeader ? 84f : InfoW, 18f);
                }

                if (open)
                {
                    sec.Body.text = stats;
                    // Measures the wrapped height at the body's 152-unit width. The next heading
                    // then starts 4 units below the body.
                    float bodyH = sec.Body.GetPreferredValues(stats, 152f, 0f).y;
                    sec.Body.rectTransform.sizeDelta = new Vector2(152f, bodyH);
                    sec.Body.rectTransform.anchoredPosition = new Vector2(26f, top);
                    sec.Body.gameObject.SetActive(true);
                    top -= bodyH + 4f;
                }
            }
        }

        /// <summary>
        /// The full-length picture of the rod, loaded once from its PNG, or the item's icon when
        /// there is none.
        /// </summary>
        private static UnityEngine.Sprite RodPicture(ItemDrop.ItemData item)
        {
            RodDefinition rod = ContentRegistry.GetRod(item);
            // A non-rod item or an empty slot gives null, which the postfix uses to hide the
            // picture.
            if (item == null || rod == null) return null;

            if (!RodPictures.TryGetValue(rod.Id, out Sprite s))
            {
                s = null;
                string png = CustomModels.FindFile("rod_" + rod.Id + "_full.png");
                if (png != null)
                {
                    // LoadImage resizes this 2×2 placeholder to the PNG's own size.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "rod_" + rod.Id + "_full" };
                    if (ImageConversion.LoadImage(tex, File.ReadAllBytes(png)))
                        s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                // Cached even when null, so a rod without a PNG is not searched for again.
                RodPictures[rod.Id] = s;
            }
            // Falls back to the item's icon when no full picture was loaded.
            return s ?? item.GetIcon();
        }

        /// <summary>
        /// The lowest point the player panel's own graphics reach between xMin and xMax.
        /// </summary>
        private static float DrawnBottom(RectTransform player, float xMin, float xMax)
        {
            // Walking every graphic on the player panel is not free, so it is asked for at most
            // twice a second.
            if (Time.unscaledTime < _nextMeasure) return _bottom;
            // Between measurements the last result in _bottom is returned, even if different x
            // limits were passed.
            _nextMeasure = Time.unscaledTime + 0.5f;

            float bottom = player.rect.yMin;    // the panel's own bottom edge
            var corners = new Vector3[4];
            // Only active graphics are walked. Disabled or nearly transparent ones (alpha under
            // 0.05) do not count.
            foreach (Graphic g in player.GetComponentsInChildren<Graphic>(false))
            {
                if (g == null || !g.enabled || g.color.a < 0.05f) continue;
                // Our own panel is left out.
                if (_panel != null && g.transform.IsChildOf(_panel)) continue;
                g.rectTransform.GetWorldCorners(corners);
                Vector3 lowerLeft = player.InverseTransformPoint(corners[0]);
                // Skips graphics that lie entirely left of xMin or right of xMax.
                if (player.InverseTransformPoint(corners[2]).x < xMin || lowerLeft.x > xMax) continue;
                // Anything more than 400 units below the panel's bottom is ignored.
                if (lowerLeft.y < bottom - 400f) continue;          // far off-screen decals
                bottom = Mathf.Min(bottom, lowerLeft.y);
            }
            return _bottom = bottom;
        }

        private static float _bottom;
        private static float _nextMeasure;

        /// <summary>
        /// Returns the button's image so the caller can recolour it, as the postfix does for saved
        /// loadouts.
        /// </summary>
        private static Image AddButton(RectTransform parent, string text, TMP_FontAsset font,
            Vector2 topLeft, Vector2 size, Action onClick)
        {
            var go = new GameObject("VDW_Button_" + text, typeof(RectTransform));
            var b = (RectTransform)go.transform;
            b.SetParent(parent, false);
            b.anchorMin = b.anchorMax = new Vector2(0f, 1f);
            b.pivot = new Vector2(0f, 1f);
            b.anchoredPosition = topLeft;
            b.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.color = new Color(0.25f, 0.17f, 0.1f, 0.95f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = img;
            var colors = button.colors;
            colors.highlightedColor = new Color(1f, 0.85f, 0.6f);
            button.colors = colors;
            // Wrapped in a lambda because Button.onClick takes a UnityAction, not an Action.
            button.onClick.AddListener(() => onClick());

            AddLabel(b, text, font, 18f, new Color(0.95f, 0.85f, 0.6f),
                Vector2.zero, size).alignment = TextAlignmentOptions.Center;
            return img;
        }

        private static TextMeshProUGUI AddLabel(RectTransform parent, string text, TMP_FontAsset font,
            float size, Color color, Vector2 topLeft, Vector2 box)
        {
            var go = new GameObject("VDW_Label_" + text, typeof(RectTransform));
            // Kept inactive while it is set up and switched on last.
            go.SetActive(false);
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = topLeft;
            rt.sizeDelta = box;

            var label = go.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = TextAlignmentOptions.Center;
            // Labels never take clicks, so clicks on a section heading's text reach the heading's
            // button underneath.
            label.raycastTarget = false;
            go.SetActive(true);
            return label;
        }

        // ---------------- patches ----------------

        [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        private static class UpdatePatch
        {
            /// <summary>
            /// Runs after each stock inventory update, in this order: build once, position, refresh
            /// the grid, tidy if the setting changed, lay out, then fill the text.
            /// </summary>
            private static void Postfix(InventoryGui __instance, Player player)
            {
                if (_failed || !VdwConfig.Enabled.Value || player == null) return;
                if (Grid == null) Build(__instance);
                if (Grid == null) return;

                Position(__instance);
                var dragItem = DragItemField?.GetValue(__instance) as ItemDrop.ItemData;
                // The tackle inventory is drawn into the copied grid, with the item being dragged
                // passed along.
                Grid.UpdateInventory(Tackle.Get(player), null, dragItem);
                // Must run before Layout, which records the setting the slots were laid out for.
                if (_laidOutSeparate != Tackle.Separate) Tackle.TidyNow(player);
                Layout(player);
                UpdateSections(player);

                if (_leaderLen != null) _leaderLen.text = $"{Tackle.LeaderLength(player):0.#} m";
                if (_rigLabel != null) _rigLabel.text = FishingController.RigSummary(player);
                if (_rodPic != null)
                {
                    Sprite pic = RodPicture(Tackle.RodIn(player));
                    _rodPic.sprite = pic;
                    // The image is switched off when there is no rod or picture, so it never shows
                    // a blank sprite.
                    _rodPic.enabled = pic != null;
                }
                for (int i = 1; i <= Tackle.Loadouts; i++)
                {
                    // Brighter when a loadout is saved under that number, darker when it is empty.
                    if (_loadoutBtn[i] != null)
                        _loadoutBtn[i].color = Tackle.HasLoadout(player, i)
                            ? new Color(0.42f, 0.29f, 0.14f, 0.95f)
                            : new Color(0.18f, 0.13f, 0.09f, 0.9f);
                }
                Tackle.CheckHeldRod(player);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class DropPatch
        {
            /// <summary>
            /// Returning false skips the game's DropItem and reports failure through __result.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (Grid == null || Player.m_localPlayer == null) return true;
                Inventory tackle = Tackle.Get(Player.m_localPlayer);

                // Only the right kind of piece goes in each tackle slot.
                if (__instance == Grid && Tackle.SlotFor(item) != pos.x)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        pos.x == Tackle.RodSlot ? "Only a fishing rod goes in that slot."
                        : pos.x == Tackle.ReelSlot ? "Only a reel goes in that slot."
                        : pos.x == Tackle.LineSlot ? "Only a fishing line goes in that slot."
                        : pos.x == Tackle.FloatSlot ? "Only a float goes in that slot."
                        : pos.x == Tackle.WeightSlot ? "Only a weight (sinker) goes in that slot."
                        : pos.x == Tackle.LeaderSlot ? "Only a leader goes in that slot."
                        : pos.x == Tackle.BaitSlot ? "Only bait (or a trailer) goes in that slot."
                        : "Only hooks and lures go in that slot.");
                    __result = false;
                    return false;
                }

                // Taking a piece out onto another item would swap that item into the wrong slot.
                if (ReferenceEquals(fromInventory, tackle) && __instance != Grid)
                {
                    ItemDrop.ItemData there = __instance.GetInventory().GetItemAt(pos.x, pos.y);
                    // Refused only when the target cell holds a different item that does not
                    // belong in the slot the piece came from. Empty cells and items with the same
                    // name are let through.
                    if (there != null && there.m_shared.m_name != item.m_shared.m_name && Tackle.SlotFor(there) != item.m_gridPos.x)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Drop it on an empty slot.");
                        __result = false;
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class RightClickPatch
        {
            /// <summary>
            /// Right-click on the tackle grid: a rod is toggled in and out of hand, and any other
            /// piece is moved back to the inventory. Elsewhere, a tackle piece in the player's own
            /// inventory is equipped.
            /// </summary>
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                Player p = Player.m_localPlayer;
                if (p == null || item == null || Grid == null) return true;

                if (grid == Grid)
                {
                    if (Tackle.SlotFor(item) == Tackle.RodSlot)
                    {
                        Tackle.ToggleRod(p);
                        return false;
                    }
                    if (!Tackle.Unequip(p, item))
                        p.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                    return false;
                }

                // Items with no tackle slot, and items in other inventories such as an open
                // container, keep the game's normal right-click.
                if (Tackle.SlotFor(item) < 0 || !ReferenceEquals(grid.GetInventory(), p.GetInventory())) return true;
                Tackle.Equip(p, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class CtrlClickPatch
        {
            /// <summary>
            /// Only the Move modifier is handled. Every other click goes to the game's own handler.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                Player p = Player.m_localPlayer;
                if (mod != InventoryGrid.Modifier.Move || p == null || item == null || Grid == null) return true;

                if (grid == Grid)
                {
                    if (!Tackle.Unequip(p, item))
                        p.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                    return false;
                }

                // With a container open, the game's own move runs, so a move-click goes to the
                // container instead of equipping.
                if (__instance.IsContainerOpen() || Tackle.SlotFor(item) < 0
                    || !ReferenceEquals(grid.GetInventory(), p.GetInventory())) return true;
                Tackle.Equip(p, item);
                return false;
            }
        }
    }
}
