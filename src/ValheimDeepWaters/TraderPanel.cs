using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimDeepWaters;

/// A panel of our own that stands by the store and trader windows. It's a sibling
/// widget, not a child of any of theirs. It follows whichever trader is open and
/// puts itself wherever its last measured size finds free screen, so it doesn't
/// cover the windows it's next to.
internal sealed class TraderPanel : MonoBehaviour
{
	static TraderPanel _instance;

	/// Other features add a section to this panel. Given the player and the trader
	/// behind the counter, return what to show and what its button does.
	public static Func<Player, Trader, PanelSection> ExtraSection;

	const float W = 400f;
	const float Pad = 16f;
	const float RowH = 40f;
	const int Rows = 5;
	static readonly Color RowBg = new(0f, 0f, 0f, 0.35f);
	static readonly Color RowPicked = new(1f, 0.6f, 0.1f, 0.4f);
	static readonly Color Gold = new(1f, 0.85f, 0.4f);
	static readonly Color Muted = new(0.82f, 0.78f, 0.7f);

	public static readonly Color Good = new(0.55f, 1f, 0.45f);
	public static readonly Color Bad = new(1f, 0.6f, 0.45f);
	public static readonly Color Plain = new(0.82f, 0.78f, 0.7f);

	GameObject _panel;
	Text _title, _subtitle, _empty, _pageText;
	/// The extra section below the sale list.
	Text _secTitle, _secBody, _secStatus;
	Image _divider;
	Image _secIcon;
	readonly Row[] _rows = new Row[Rows];
	Button _prevPage, _nextPage, _sell, _sellAll, _secButton;
	int _pick;
	int _page;
	Trader _trader;
	Action _pressSection;

	public static void Ensure()
	{
		// The Unity null check also catches a destroyed instance, so a fresh one is made.
		if (_instance) return;
		var go = new GameObject("VDW_TraderPanel");
		DontDestroyOnLoad(go);
		_instance = go.AddComponent<TraderPanel>();
	}


	static float _nextScan;
	static Trader _scanned;

	/// The trader we're dealing with: the one the store list belongs to, or the
	/// nearest one within reach while the inventory is open.
	static Trader OpenTrader()
	{
		var me = Player.m_localPlayer;
		if (!me) return null;
		if (StoreGui.IsVisible() && StoreGui.instance != null)
		{
			// The store names the trader it was opened for, and that's the one we
			// want - even if another shop has strayed into the next clearing.
			if (TraderSales.TraderField?.GetValue(StoreGui.instance) is Trader store && store) return store;
		}
		if (!StoreGui.IsVisible() && !InventoryGui.IsVisible()) return null;
		// A sweep over every trader in the world is too costly to do each frame.
		if (Time.time < _nextScan) return _scanned && _scanned ? _scanned : null;
		// A trader walking into range can take up to half a second to be picked up.
		_nextScan = Time.time + 0.5f;
		Trader nearest = null;
		// Only traders within 4 units count. With none in reach, the panel hides.
		var best = 4f;
		foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
		{
			var d = Vector3.Distance(t.transform.position, me.transform.position);
			if (d < best) { nearest = t; best = d; }
		}
		return _scanned = nearest;
	}

	void Update()
	{
		var me = Player.m_localPlayer;
		_trader = me ? OpenTrader() : null;
		if (!_trader || !me)
		{
			if (_panel) _panel.SetActive(false);
			return;
		}
		// Build is retried every frame until Jotunn's GUI layer exists.
		if (!_panel && !Build()) return;
		_panel.SetActive(true);
		// Refresh has to run before Place, because Place sizes its search from the height Refresh
		// has just written into the panel's sizeDelta.
		Refresh(me);
		Place();
	}

	// ---------- construction ----------

	static void SetRect(Component c, float x, float y, float w, float h)
	{
		var r = (RectTransform)c.transform;
		r.anchorMin = r.anchorMax = new(0, 1);
		r.pivot = new(0, 1);
		r.anchoredPosition = new(x, y);
		r.sizeDelta = new(w, h);
	}

	static Text MakeText(Transform parent, int size, Color c, TextAnchor align)
	{
		var gm = GUIManager.Instance;
		var t = gm.CreateText("", parent, new(0, 1), new(0, 1), Vector2.zero, gm.AveriaSerifBold, size, c, true,
			Color.black, 100, 20, false).GetComponent<Text>();
		t.alignment = align;
		t.horizontalOverflow = HorizontalWrapMode.Wrap;
		// Fitted by hand: Jotunn's text settles a line or two short of what it
		// draws.
		t.verticalOverflow = VerticalWrapMode.Overflow;
		t.supportRichText = true;
		t.raycastTarget = false;
		return t;
	}

	Button MakeButton(string label, Action onClick)
	{
		var b = GUIManager.Instance.CreateButton(label, _panel.transform, new(0, 1), new(0, 1), Vector2.zero, 100, 30).GetComponent<Button>();
		b.onClick.AddListener(() => onClick());
		return b;
	}

	static Image MakeImage(Transform parent, string name, Color c)
	{
		var go = new GameObject(name, typeof(RectTransform), typeof(Image));
		go.transform.SetParent(parent, false);
		var img = go.GetComponent<Image>();
		img.color = c;
		return img;
	}

	bool Build()
	{
		// Nothing to build on until Jotunn's GUI layer is up.
		if (GUIManager.CustomGUIFront == null || GUIManager.Instance == null) return false;
		var gm = GUIManager.Instance;
		// The top-left pivot lets Refresh lay children downward with negative y, and lets Place
		// put the panel's top-left corner on a screen point.
		_panel = gm.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new(0.5f, 0.5f), new(0.5f, 0.5f), Vector2.zero, W, 200);
		((RectTransform)_panel.transform).pivot = new(0, 1);
		var p = _panel.transform;

		_title = MakeText(p, 20, gm.ValheimOrange, TextAnchor.UpperLeft);
		_subtitle = MakeText(p, 13, Muted, TextAnchor.UpperLeft);
		_empty = MakeText(p, 14, Muted, TextAnchor.MiddleCenter);

		for (var i = 0; i < Rows; i++)
		{
			var n = i;
			var bg = MakeImage(p, $"row{i}", RowBg);
			var btn = bg.gameObject.AddComponent<Button>();
			btn.targetGraphic = bg;
			// n is copied per row, so each button keeps its own slot. The page is read when the
			// row is clicked, not when it is built.
			btn.onClick.AddListener(() => _pick = _page * Rows + n);

			var icon = MakeImage(bg.transform, "icon", Color.white);
			icon.preserveAspect = true;
			icon.raycastTarget = false;
			SetRect(icon, 4, -4, 32, 32);
			var name = MakeText(bg.transform, 15, Color.white, TextAnchor.MiddleLeft);
			SetRect(name, 44, 0, 212, RowH);
			var price = MakeText(bg.transform, 15, Gold, TextAnchor.MiddleRight);
			SetRect(price, 256, 0, 104, RowH);
			_rows[i] = new Row { Go = bg.gameObject, Bg = bg, Icon = icon, Name = name, Price = price };
		}

		// The page buttons only move the pick to the first row of the neighbouring page, and
		// Refresh turns that into the page shown.
		_prevPage = MakeButton("<", () => _pick = Mathf.Max(0, (_page - 1) * Rows));
		// This can point past the last item. Refresh then clamps the pick to the last entry, which
		// lands on the last page.
		_nextPage = MakeButton(">", () => _pick = (_page + 1) * Rows);
		_pageText = MakeText(p, 14, Muted, TextAnchor.MiddleCenter);

		_sell = MakeButton("Sell", SellPicked);
		_sellAll = MakeButton("Sell all", SellAll);

		_divider = MakeImage(p, "divider", new(1f, 0.75f, 0.4f, 0.35f));
		_secTitle = MakeText(p, 18, gm.ValheimOrange, TextAnchor.UpperLeft);
		_secIcon = MakeImage(p, "secIcon", Color.white);
		_secIcon.preserveAspect = true;
		_secIcon.raycastTarget = false;
		_secBody = MakeText(p, 14, Color.white, TextAnchor.UpperLeft);
		_secStatus = MakeText(p, 14, Color.white, TextAnchor.UpperLeft);
		_secButton = MakeButton("", () => _pressSection?.Invoke());
		return true;
	}

	// ---------- content ----------

	List<ItemDrop.ItemData> List(Player player) => TraderSales.Sellable(player, TraderSales.KeyOf(_trader));

	void SellPicked()
	{
		var me = Player.m_localPlayer;
		if (!me) return;
		var src = List(me);
		// The index is checked again because the list is rebuilt here and may be shorter than when
		// it was drawn.
		if (_pick >= 0 && _pick < src.Count) TraderSales.Sell(me, _trader, src[_pick]);
	}

	void SellAll()
	{
		// One at a time through the same path as a single sale.
		var me = Player.m_localPlayer;
		if (!me) return;
		foreach (var it in List(me))
			TraderSales.Sell(me, _trader, it);
	}

	/// How far a run of text comes down by once it's wrapped - the height Jotunn
	/// reserves is a line or two short, so we measure it.
	static float TextHeight(Text t, float width)
	{
		((RectTransform)t.transform).sizeDelta = new(width, 20);
		// A zero height leaves the vertical extent open, so only the width wraps the text.
		var gs = t.GetGenerationSettings(new(width, 0));
		// The generator works in pixels, so dividing by pixelsPerUnit brings the height back to
		// layout units. It is rounded up, plus 2 for slack.
		return Mathf.Ceil(t.cachedTextGeneratorForLayout.GetPreferredHeight(t.text, gs) / t.pixelsPerUnit) + 2;
	}

	void Refresh(Player player)
	{
		var key = TraderSales.KeyOf(_trader);
		var textW = W - Pad * 2;
		var y = -Pad;

		// Any key other than the two named falls back to Haldor.
		_title.text = $"Sell your catch to {key switch { "Hildir" => "Hildir", "BogWitch" => "the Bog Witch", _ => "Haldor" }}";
		SetRect(_title, Pad, y, textW, 26);
		y -= 26;
		_subtitle.text = key switch
		{
			"Hildir" => "She collects Trophy-size and legendary fish, and spare relics. She'll take old reels and lines too.",
			"BogWitch" => "She pays for roe, oil, ink, leeches and murky-water fish.",
			_ => "He buys raw and cooked fish, and old reels and lines, at their value.",
		};
		var sh = TextHeight(_subtitle, textW);
		SetRect(_subtitle, Pad, y, textW, sh);
		y -= sh + 6;

		var src = List(player);
		// Ceiling division, so 11 items make 3 pages. An empty list still counts as one page.
		var pages = Mathf.Max(1, (src.Count + Rows - 1) / Rows);
		// The pick is held inside the current list, which can shrink between frames after a sale.
		_pick = src.Count == 0 ? 0 : Mathf.Clamp(_pick, 0, src.Count - 1);
		// The page is always derived from the pick, never stored on its own. With 12 items,
		// picking index 11 gives page 11 / 5 = 2, the third of three.
		_page = Mathf.Clamp(_pick / Rows, 0, pages - 1);

		_empty.gameObject.SetActive(src.Count == 0);
		if (src.Count == 0)
		{
			_empty.text = "Nothing in your bags this trader wants.";
			SetRect(_empty, Pad, y, textW, 44);
			y -= 48;
		}
		for (var i = 0; i < Rows; i++)
		{
			var idx = _page * Rows + i;
			var row = _rows[i];
			var has = idx < src.Count;
			row.Go.SetActive(has);
			if (!has) continue;
			var it = src[idx];
			SetRect(row.Bg, Pad, y, textW, RowH);
			y -= RowH + 3;
			row.Bg.color = idx == _pick ? RowPicked : RowBg;
			row.Icon.sprite = it.GetIcon();
			// A trophy is top size class and also one of this mod's own fish prefabs.
			var trophy = it.m_quality >= FishSize.MaxClass && it.m_dropPrefab && it.m_dropPrefab.name.StartsWith("VDW_Fish_", StringComparison.Ordinal);
			row.Name.text = (it.m_stack > 1 ? $"{it.m_stack}x " : "") + Localization.instance.Localize(it.m_shared.m_name) + (trophy ? " <color=#ffcc55>(Trophy)</color>" : "");
			// The price shown covers the whole stack, not one item.
			row.Price.text = $"{TraderSales.PriceEach(key, it) * it.m_stack:N0} coins";
		}

		var paging = pages > 1;
		_prevPage.gameObject.SetActive(paging);
		_nextPage.gameObject.SetActive(paging);
		_pageText.gameObject.SetActive(paging);
		if (paging)
		{
			y -= 2;
			SetRect(_prevPage, Pad, y, 34, 28);
			SetRect(_pageText, Pad + 40, y, textW - 80, 28);
			_pageText.text = $"Page {_page + 1} of {pages}";
			SetRect(_nextPage, Pad + textW - 34, y, 34, 28);
			_prevPage.interactable = _page > 0;
			_nextPage.interactable = _page < pages - 1;
			y -= 32;
		}

		y -= 4;
		var total = src.Sum(i => TraderSales.PriceEach(key, i) * i.m_stack);
		SetRect(_sell, Pad, y, textW * 0.42f, 32);
		SetRect(_sellAll, Pad + textW * 0.46f, y, textW * 0.54f, 32);
		_sell.interactable = src.Count > 0;
		// With a single entry, "Sell" already covers everything, so "Sell all" stays off.
		_sellAll.interactable = src.Count > 1;
		_sellAll.GetComponentInChildren<Text>().text = src.Count > 1 ? $"Sell all ({total:N0})" : "Sell all";
		y -= RowH;

		var add = ExtraSection != null && _trader ? ExtraSection(player, _trader) : null;
		foreach (var c in new Component[] { _divider, _secTitle, _secIcon, _secBody, _secStatus, _secButton })
			c.gameObject.SetActive(add != null);
		// The press action is replaced on every refresh and becomes null with no section, so a
		// stale action can't fire from the hidden button.
		_pressSection = add?.Press;
		if (add != null)
		{
			SetRect(_divider, Pad, y, textW, 2);
			y -= 10;
			_secTitle.text = add.Title;
			SetRect(_secTitle, Pad, y, textW, 24);
			y -= 28;
			// A portrait, where the section has one, with the words beside it.
			var bodyX = Pad;
			var bodyW = textW;
			_secIcon.gameObject.SetActive(add.Icon);
			if (add.Icon)
			{
				_secIcon.sprite = add.Icon;
				SetRect(_secIcon, Pad, y, 56, 56);
				bodyX += 66;
				bodyW -= 66;
			}
			_secBody.text = add.Body;
			var bh = TextHeight(_secBody, bodyW);
			SetRect(_secBody, bodyX, y, bodyW, bh);
			// The body block takes the taller of the 56-pixel portrait (with 2 to spare) and the
			// wrapped text.
			y -= Mathf.Max(add.Icon ? 58f : 0, bh) + 8;
			_secStatus.gameObject.SetActive(!string.IsNullOrEmpty(add.Status));
			if (!string.IsNullOrEmpty(add.Status))
			{
				_secStatus.text = add.Status;
				_secStatus.color = add.StatusColor;
				var sth = TextHeight(_secStatus, textW);
				SetRect(_secStatus, Pad, y, textW, sth);
				y -= sth + 6;
			}
			_secButton.gameObject.SetActive(!string.IsNullOrEmpty(add.Button));
			if (!string.IsNullOrEmpty(add.Button))
			{
				y -= 2;
				SetRect(_secButton, Pad + textW * 0.2f, y, textW * 0.6f, 32);
				y -= 36;
				_secButton.GetComponentInChildren<Text>().text = add.Button;
				_secButton.interactable = add.CanPress;
			}
		}
		((RectTransform)_panel.transform).sizeDelta = new(W, -y + 8);
	}

	// ---------- placement ----------

	/// Stand it beside the store's counter, or in the first free column across the
	/// screen, working down from the top until it clears every open window. If
	/// nothing is free, it goes beside the store's counter.
	void Place()
	{
		var panel = (RectTransform)_panel.transform;
		var canvas = (RectTransform)panel.parent;
		// lossyScale turns panel units into screen pixels, falling back to 1 if the scale reads as
		// zero.
		var scale = panel.lossyScale.x > 0 ? panel.lossyScale.x : 1;
		var w = W * scale;
		var h = panel.sizeDelta.y * scale;

		// Every stretch of screen something else has taken: the store's own counter,
		// and the inventory panels when they're open. A candidate is good if it
		// touches none of them and stays on screen.
		var store = (StoreGui.instance != null && StoreGui.IsVisible() && StoreGui.instance.m_rootPanel != null)
			? StoreGui.instance.m_rootPanel.transform as RectTransform : null;
		var blocked = new List<Rect>();
		// Each taken area is padded by 12 pixels on every side, so the panel never sits flush
		// against another window.
		void Block(RectTransform b) { if (b && b.gameObject.activeInHierarchy && Bounds(b, out var a, out var c)) blocked.Add(Rect.MinMaxRect(a.x - 12, a.y - 12, c.x + 12, c.y + 12)); }
		Block(store);
		var inv = InventoryGui.instance;
		if (inv != null && InventoryGui.IsVisible()) { Block(inv.m_player); Block(inv.m_container); Block(inv.m_crafting); }

		var roof = Screen.height - 8f;
		var anchors = new List<float>();
		Rect? storeRect = null;
		if (store != null && store.gameObject.activeInHierarchy && Bounds(store, out var sa, out var sc))
		{
			// Either side of the store's counter, and no higher than its top.
			storeRect = Rect.MinMaxRect(sa.x, sa.y, sc.x, sc.y);
			// The right side of the counter is tried before the left.
			anchors.Add(sc.x + 12);
			anchors.Add(sa.x - 12 - w);
			// The search starts no higher than the counter's top edge.
			roof = Mathf.Min(roof, sc.y);
		}
		// Then every column across the screen.
		for (var x = 8f; x + w < Screen.width; x += RowH) anchors.Add(x);

		Vector2? at = null;
		foreach (var x in anchors)
		{
			// Candidates that would run off either screen edge are skipped, such as a
			// left-of-counter spot when the store sits near the left edge.
			if (x < 0 || x + w > Screen.width) continue;
			var ybot = roof;
			// At most 20 drops per column, and the loop stops once the bottom edge would come
			// within 4 pixels of the screen bottom.
			for (var i = 0; i < 20 && ybot - h >= 4; i++)
			{
				var me = Rect.MinMaxRect(x, ybot - h, x + w, ybot);
				var hit = blocked.Where(b => b.Overlaps(me)).Select(b => (Rect?)b).FirstOrDefault();
				if (hit == null) { at = new(x, ybot); break; }
				ybot = hit.Value.yMin; // drop to just below whatever's there and look again
			}
			if (at != null) break;
		}

		var where = at ?? (storeRect == null
			? new Vector2(Screen.width * 0.04f, Screen.height * 0.85f)
			: new Vector2(Mathf.Min(storeRect.Value.xMax + 12, Screen.width - w), storeRect.Value.yMax));
		where.y = Mathf.Clamp(where.y, h + 4, Screen.height - 4);
		// A null camera treats the canvas as screen-space overlay. Centre anchors make
		// anchoredPosition measure from the canvas middle, where the local point is measured from.
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, where, null, out var local))
		{
			panel.anchorMin = panel.anchorMax = new(0.5f, 0.5f);
			panel.anchoredPosition = local;
		}
	}

	/// Both corners of a window and its visible pieces, in screen pixels.
	static bool Bounds(RectTransform root, out Vector2 min, out Vector2 max)
	{
		var lo = new Vector2(float.MaxValue, float.MaxValue);
		var hi = new Vector2(float.MinValue, float.MinValue);
		var corners = new Vector3[4];
		void Accept(RectTransform r)
		{
			r.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
			foreach (var c in corners)
			{
				lo = Vector2.Min(lo, c);
				hi = Vector2.Max(hi, c);
			}
		}
		void Walk(Transform t, int depth)
		{
			foreach (Transform c in t)
			{
				if (!c.gameObject.activeSelf) continue;
				if (c is not RectTransform r) continue;
				// Only pieces that draw something count.
				if (c.GetComponent<Graphic>()) Accept(r);
				if (depth > 1) Walk(c, depth - 1);
			}
		}
		Accept(root);
		// The root always counts. Below it, children and grandchildren count only when they draw,
		// and inactive ones are skipped along with everything under them.
		Walk(root, 2);
		min = lo;
		max = hi;
		// This returns false when the box has no width, so such a window blocks nothing.
		return hi.x > lo.x;
	}

	sealed class Row
	{
		public GameObject Go;
		public Image Bg, Icon;
		public Text Name, Price;
	}
}
