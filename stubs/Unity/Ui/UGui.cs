// Stand-in for Unity's uGUI (RectTransform, Canvas, UnityEngine.UI, EventSystems, TMPro): working rect geometry and widgets that keep their state; the host clicks buttons and reads texts.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        // Listeners added at run time aren't copied by Instantiate, as in Unity.
        [NonSerialized] readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    // Local rect from size and pivot; the anchor point in the parent's rect places it (anchoredPosition).
    public class RectTransform : Transform
    {
        [SerializeField] Vector2 _aMin = new Vector2(0.5f, 0.5f), _aMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _size = new Vector2(100f, 100f);

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        // A root canvas covers the screen, centred on it (world space is screen pixels), as an overlay canvas does.
        void Drive()
        {
            if (parent != null || GetComponent<Canvas>() == null) return;
            _size = new Vector2(Screen.width, Screen.height);
            localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
        Vector2 AnchorRef
        {
            get { var p = ParentRect; var a = _aMin + Vector2.Scale(_aMax - _aMin, _pivot); return new Vector2(p.x + p.width * a.x, p.y + p.height * a.y); }
        }
        // Changing anchors, pivot or size keeps anchoredPosition, as Unity does.
        void Keep(Action change) { var ap = anchoredPosition; change(); anchoredPosition = ap; }

        public Vector2 anchorMin { get => _aMin; set => Keep(() => _aMin = value); }
        public Vector2 anchorMax { get => _aMax; set => Keep(() => _aMax = value); }
        public Vector2 pivot { get => _pivot; set => Keep(() => _pivot = value); }
        public Vector2 sizeDelta { get => _size; set => Keep(() => _size = value); }
        public Vector2 anchoredPosition
        {
            get { var lp = localPosition; var r = AnchorRef; return new Vector2(lp.x - r.x, lp.y - r.y); }
            set { var r = AnchorRef; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                Drive();
                var p = ParentRect;
                var s = _size + Vector2.Scale(_aMax - _aMin, new Vector2(p.width, p.height));
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_size, _pivot);
            set { var d = value - offsetMin; sizeDelta = _size - d; anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_size, Vector2.one - _pivot);
            set { var d = value - offsetMax; sizeDelta = _size + d; anchoredPosition += Vector2.Scale(d, _pivot); }
        }
        // bottom-left, top-left, top-right, bottom-right
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases: world space is screen pixels.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            _ = rect.rect;
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            // Always true, and cam is ignored, so the screen point is taken as world coordinates.
            // Unity, given a camera, casts a ray through it and gives false when the ray misses
            // the rect's plane.
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public struct RaycastResult { public GameObject gameObject; }

    public class PointerEventData
    {
        public Vector2 position;
        public int clickCount = 1;
        public RaycastResult pointerPressRaycast, pointerCurrentRaycast;
        public Camera pressEventCamera;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        // Host-facing: the texts of every live, shown uGUI/TMP label, top of the hierarchy first.
        public static List<string> VisibleTexts()
        {
            var r = new List<string>();
            foreach (var g in FindObjectsOfType<Graphic>())
            {
                string t = g is Text x ? x.text : g is TMPro.TMP_Text m ? m.text : null;
                if (g.enabled && !string.IsNullOrEmpty(t) && (g.GetComponentInParent<CanvasGroup>() is not CanvasGroup cg || cg.alpha > 0f)) r.Add(t);
            }
            return r;
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class TextGenerationSettings { public float fontSize; public Vector2 generationExtents; public bool wrap; }

    public class TextGenerator
    {
        // Lines the text wraps to at ~0.55 em a character, 1.15 em a line.
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            int perLine = settings.wrap && settings.generationExtents.x > 0 ? Mathf.Max(1, (int)(settings.generationExtents.x / (settings.fontSize * 0.55f))) : int.MaxValue;
            int lines = 0;
            // Markup tags are always stripped before counting, whatever supportRichText says.
            // Unity leaves them in the text as literal characters when rich text is off.
            foreach (var l in System.Text.RegularExpressions.Regex.Replace(str ?? "", "<[^>]*>", "").Split('\n'))
                lines += Mathf.Max(1, (int)Math.Ceiling(l.Length / (double)perLine));
            return lines * settings.fontSize * 1.15f;
        }
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;
        /// <summary>
        /// Fixed at 1 here. Unity derives it from the canvas's scale factor and the font.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGeneratorForLayout { get; } = new TextGenerator();
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) =>
            new TextGenerationSettings { fontSize = fontSize, generationExtents = extents, wrap = horizontalOverflow == HorizontalWrapMode.Wrap };
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        /// <summary>
        /// highlightedColor starts white here, while Unity's default colour block uses a light
        /// grey.
        /// </summary>
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white };
        public bool IsInteractable()
        {
            foreach (var g in GetComponentsInParent<CanvasGroup>()) if (!g.interactable) return false;
            return interactable;
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // The button's label: its own or its children's Text/TMP text.
        public string Label()
        {
            foreach (var t in GetComponentsInChildren<Text>()) if (!string.IsNullOrEmpty(t.text)) return t.text;
            foreach (var t in GetComponentsInChildren<TMPro.TMP_Text>()) if (!string.IsNullOrEmpty(t.text)) return t.text;
            return gameObject.name;
        }
        // Host-facing: presses the shown, interactable button labelled label (else the first whose label contains it); false if none.
        public static bool Click(string label)
        {
            var shown = new List<Button>();
            foreach (var b in FindObjectsOfType<Button>()) if (b.enabled && b.IsInteractable()) shown.Add(b);
            var hit = shown.Find(b => string.Equals(b.Label(), label, StringComparison.OrdinalIgnoreCase))
                ?? shown.Find(b => b.Label().IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            hit?.onClick.Invoke();
            return hit != null;
        }
    }

    public class Scrollbar : Selectable { }
    /// <summary>
    /// Neither mask clips anything here, so masked-out texts still count in VisibleTexts. In Unity
    /// both clip their children.
    /// </summary>
    public class Mask : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
}

namespace TMPro
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax = 72f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableAutoSizing;
        public TextOverflowModes overflowMode;
        // Measured like uGUI's Text: ~0.55 em a character, 1.15 em a line, wrapped at width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var s = new TextGenerationSettings { fontSize = fontSize, generationExtents = new Vector2(width, height), wrap = textWrappingMode != TextWrappingModes.NoWrap };
            int longest = 0;
            foreach (var l in (text ?? "").Split('\n')) longest = Math.Max(longest, l.Length);
            return new Vector2(Math.Min(width > 0 ? width : float.MaxValue, longest * fontSize * 0.55f), new TextGenerator().GetPreferredHeight(text, s));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
