// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, Event...): records what each OnGUI pass draws, feeds it the host's events.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12, Ignore = 11 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public GUIStyle() { }
        /// <summary>
        /// The copy shares other's border, padding and margin objects, so changing padding.left on
        /// it also changes the original; Unity's copy has offsets of its own.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = other.border; padding = other.padding; margin = other.margin; font = other.font;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping;
        }
        // Text measure without a font engine: ~0.55 em per character, 1.2 em a line.
        float Size => fontSize > 0 ? fontSize : 13;
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int w = 0;
            foreach (var l in lines) if (l.Length > w) w = l.Length;
            return new Vector2(w * Size * 0.55f + padding.left + padding.right, lines.Length * Size * 1.2f + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            // For example, size 13, no padding and width 100 give 13 characters a line, so a
            // 30-character line with wordWrap counts 3 lines and the height is 3 × 15.6 = 46.8.
            int perLine = Mathf.Max(1, (int)((width - padding.left - padding.right) / (Size * 0.55f)));
            int lines = 0;
            foreach (var l in (content?.text ?? "").Split('\n')) lines += wordWrap ? Mathf.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            return lines * Size * 1.2f + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13, wordWrap = true }, box = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public class Event
    {
        public static Event current;
        public EventType type = EventType.Repaint;
        public int button, clickCount = 1;
        public Vector2 delta;
        public bool alt;
        Vector2 _mouse;
        bool _hasMouse;
        // Screen position (top-left origin, y down) as the host gives it; when none, the Input mouse.
        public Vector2 screenMousePosition
        {
            get => _hasMouse ? _mouse : new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            set { _mouse = value; _hasMouse = true; }
        }
        // In the current GUI.matrix's space, as Unity gives it.
        public Vector2 mousePosition
        {
            get => GUI.matrix.inverse.MultiplyPoint3x4(screenMousePosition);
            set => screenMousePosition = GUI.matrix.MultiplyPoint3x4(value);
        }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-pivotPoint) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public struct Item { public string kind, text; public Rect rect; }

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        // Host-facing: texts of labels/boxes/buttons drawn in the last frame, in order (a label's shadow copy once).
        public static List<string> Drawn = new List<string>();
        // Host-facing: everything drawn in the last frame, with its screen rectangle (textures as kind "texture").
        public static List<Item> DrawnItems = new List<Item>();
        static List<Item> _now = new List<Item>(), _last = new List<Item>();
        static readonly Queue<Event> _queue = new Queue<Event>();
        static readonly List<(string label, int frames)> _clicks = new List<(string, int)>();
        // Host-facing: how many ClickNext requests found their button so far.
        public static int Hits;

        // Host-facing: the next button whose text contains label (or, for a textless button, on which a label
        // containing it is drawn) returns true once; the request lapses after two frames without one.
        public static void ClickNext(string label) => _clicks.Add((label, 0));
        // Host-facing: delivered as Event.current in the next OnGUI pass (one event a pass).
        public static void QueueEvent(Event e) => _queue.Enqueue(e);

        public static void BeginFrame()
        {
            _now = new List<Item>();
            matrix = Matrix4x4.identity;
            color = Color.white;
            // Each BeginFrame/EndFrame pair is one pass with one event, whereas Unity sends a
            // Layout event ahead of every other event and may run several OnGUI passes in a frame.
            Event.current = _queue.Count > 0 ? _queue.Dequeue() : new Event { type = EventType.Repaint };
        }

        public static void EndFrame()
        {
            _last = _now;
            for (int i = _clicks.Count - 1; i >= 0; i--) if (_clicks[i].frames >= 1) _clicks.RemoveAt(i); else _clicks[i] = (_clicks[i].label, 1);
            DrawnItems = _now;
            var texts = new List<string>();
            foreach (var i in _now)
                if (!string.IsNullOrEmpty(i.text) && (texts.Count == 0 || texts[texts.Count - 1] != i.text)) texts.Add(i.text);
            Drawn = texts;
            Event.current = null;
        }

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static Rect Record(string kind, Rect position, string text)
        {
            var s = ToScreen(position);
            _now.Add(new Item { kind = kind, text = text ?? "", rect = s });
            return s;
        }

        /// <summary>
        /// The style is ignored and nothing is rendered; only the text and screen rectangle are
        /// recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content?.text);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string text = content?.text ?? "";
            var s = Record("button", position, text);
            for (int i = 0; i < _clicks.Count; i++)
                if (text.Length > 0 ? text.Contains(_clicks[i].label) : LabelOn(s, _clicks[i].label))
                {
                    _clicks.RemoveAt(i);
                    Hits++;
                    return true;
                }
            var e = Event.current;
            // A MouseUp inside the rectangle is enough for a click here, whereas Unity's button
            // also needs the MouseDown to have started on it.
            if (e != null && e.type == EventType.MouseUp && e.button == 0 && s.Contains(e.screenMousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        static bool LabelOn(Rect button, string label)
        {
            // The last frame's labels are searched too, because a label drawn after its button in
            // this pass is not recorded yet.
            foreach (var list in new[] { _now, _last })
                foreach (var i in list)
                    if (i.kind == "label" && i.text.Contains(label) && button.Contains(i.rect.center)) return true;
            return false;
        }
    }
}
