// Stand-in for UnityEngine's Time, Input, KeyCode, Debug, Screen, Resources, Camera, LayerMask (the engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    /// <summary>
    /// Holds per-frame state: Time moves by the step given to Advance, and BeginFrame turns keys
    /// pressed or released since the last frame into this frame's down and up sets.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            // This stub has no timeScale, so time always moves with unscaledTime.
            unscaledTime += dt; deltaTime = dt; time += dt; frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Print = 316,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_pressed = new HashSet<KeyCode>(), s_released = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static float s_pendingScroll;
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key)) s_pressed.Add(key);
            else if (!down && s_held.Remove(key)) s_released.Add(key);
        }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetScroll(float delta) => s_pendingScroll += delta;
        public static void SetMousePosition(Vector3 p) => mousePosition = p;

        internal static void BeginFrame()
        {
            s_down = new HashSet<KeyCode>(s_pressed); s_up = new HashSet<KeyCode>(s_released);
            s_pressed.Clear(); s_released.Clear();
            mouseScrollDelta = new Vector2(0, s_pendingScroll); s_pendingScroll = 0;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
    }

    public static class Debug
    {
        static void Write(string kind, object m) => System.Console.Error.WriteLine($"[Unity {kind}] {m}");
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        /// <summary>
        /// Falls back to any enabled camera when none is tagged MainCamera; Unity gives null in
        /// that case.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().OrderBy(c => c.CompareTag("MainCamera") ? 0 : 1).FirstOrDefault(c => c.enabled);
    }

    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName)
        {
            int i = s_names.IndexOf(layerName);
            // Unknown names are added as new layers in this stub; Unity returns -1 for them.
            if (i >= 0 || string.IsNullOrEmpty(layerName)) return i;
            while (s_names.Count < 8) s_names.Add("");
            if (s_names.Count >= 32) return -1;
            s_names.Add(layerName); return s_names.Count - 1;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Count ? s_names[layer] : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}
