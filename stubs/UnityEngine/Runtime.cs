// Stand-in for UnityEngine.Time, Input, Screen, Cursor, Application, Debug, PlayerPrefs and KeyCode (Unity engine): simulated clock, host-fed input, prefs kept in a file the host names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        private static double realtime;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtime;
        public static double realtimeSinceStartupAsDouble => realtime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            // realtime moves only by the simulated seconds passed to Advance, unlike Unity, where
            // realtimeSinceStartup follows the wall clock.
            realtime += seconds;
        }

        // The clocks and the frame count keep running across a reset, as they do in one game
        // process: a scene started later never sees time or frames go backwards.
        internal static void ResetClock()
        {
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }
    }

    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pendingPress = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pendingHold = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pendingRelease = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        internal static Vector3 mousePosition;
        internal static Vector3 lastMousePosition;
        internal static float scroll;
        internal static float pendingScroll;

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            scroll = pendingScroll;
            pendingScroll = 0f;
            foreach (KeyCode k in releaseNext)
            {
                if (held.Remove(k)) up.Add(k);
            }
            releaseNext.Clear();
            foreach (KeyCode k in pendingRelease)
            {
                if (held.Remove(k)) up.Add(k);
            }
            foreach (KeyCode k in pendingHold)
            {
                if (held.Add(k)) down.Add(k);
            }
            foreach (KeyCode k in pendingPress)
            {
                if (held.Add(k)) { down.Add(k); releaseNext.Add(k); }
            }
            pendingRelease.Clear();
            pendingHold.Clear();
            pendingPress.Clear();
        }

        internal static void Reset()
        {
            held.Clear(); down.Clear(); up.Clear();
            pendingPress.Clear(); pendingHold.Clear(); pendingRelease.Clear(); releaseNext.Clear();
            mousePosition = lastMousePosition = Vector3.zero;
            scroll = pendingScroll = 0f;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputState.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputState.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => InputState.up.Contains(key);
        public static bool anyKeyDown => InputState.down.Count > 0;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => InputState.mousePosition;
        public static Vector2 mouseScrollDelta => new Vector2(0f, InputState.scroll);
        /// <summary>
        /// GetAxis returns the same raw -1, 0 or 1 as GetAxisRaw here, unlike Unity, which smooths
        /// the value toward its target by the axis sensitivity and gravity. An axis name other than
        /// Horizontal or Vertical gives 0 in this stub, unlike Unity, which throws an
        /// ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        // Unity's default axes: Horizontal is A/D and the arrows, Vertical is S/W and the arrows.
        public static float GetAxisRaw(string axisName) => axisName == "Horizontal" ? Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow)
            : axisName == "Vertical" ? Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow) : 0f;
        private static float Axis(KeyCode plus, KeyCode plusArrow, KeyCode minus, KeyCode minusArrow) =>
            (GetKey(plus) || GetKey(plusArrow) ? 1f : 0f) - (GetKey(minus) || GetKey(minusArrow) ? 1f : 0f);
    }

    public static class Screen
    {
        /// <summary>
        /// width and height can be set here. In Unity they are read-only and follow the real
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// dpi is fixed at 96 here, while Unity reports the display's value, or 0 when it is
        /// unknown.
        /// </summary>
        public static float dpi => 96f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }

        /// <summary>
        /// OpenURL only prints the address to the host output here, while Unity hands it to the
        /// system to open.
        /// </summary>
        public static void OpenURL(string url) => EngineHost.Output.WriteLine("[Application.OpenURL] " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => EngineHost.Output.WriteLine(message);
        public static void LogError(object message) => EngineHost.Output.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => EngineHost.Output.WriteLine("[Exception] " + exception);
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteAll() => values.Clear();

        /// <summary>Writes the prefs to their file, as Unity does on Save and at quit.</summary>
        public static void Save()
        {
            // The prefs are written as a JSON file here, while Unity keeps them in a platform
            // store such as the registry or a plist.
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }

        // The file that keeps the prefs between runs (null: in memory only); its values are read at once.
        private static string file;

        internal static void Load(string path)
        {
            values.Clear();
            file = path;
            if (path == null || !File.Exists(path)) return;
            foreach (KeyValuePair<string, JsonElement> pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)))
                values[pair.Key] = pair.Value.ValueKind == JsonValueKind.Number ? pair.Value.GetInt32() : (object)pair.Value.GetString();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
