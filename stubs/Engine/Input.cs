// Stand-in for UnityEngine's input, time and platform statics: KeyCode, Input, Time, Screen, Cursor, Application, PlayerPrefs, SystemInfo, Debug.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Keys with the engine's numeric values; callers test ranges of them.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333,
        JoystickButton4 = 334,
        JoystickButton5 = 335,
        JoystickButton6 = 336,
        JoystickButton7 = 337,
        JoystickButton8 = 338,
        JoystickButton9 = 339,
        JoystickButton10 = 340,
        JoystickButton11 = 341,
        JoystickButton12 = 342,
        JoystickButton13 = 343,
        JoystickButton14 = 344,
        JoystickButton15 = 345,
        JoystickButton16 = 346,
        JoystickButton17 = 347,
        JoystickButton18 = 348,
        JoystickButton19 = 349,
    }

    /// <summary>
    /// The keyboard, mouse and axes as the engine reports them for the current frame. The host
    /// feeds the next frame through EngineHost; edges (GetKeyDown/GetKeyUp) last exactly one frame.
    /// </summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>(), nextAxes = new Dictionary<string, float>();
        internal static string typed = "", nextTyped = "";
        internal static Vector2 scroll, nextScroll;

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);

        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && previous.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static bool anyKeyDown => held.Any(k => !previous.Contains(k));

        /// <summary>The characters typed this frame; '\b' is a backspace and '\n' a return.</summary>
        public static string inputString => typed;

        public static Vector3 mousePosition { get; internal set; }

        public static Vector2 mouseScrollDelta => scroll;

        /// <summary>The axis value this frame: "Mouse X", "Mouse Y", "Mouse ScrollWheel", or a stick axis the host set.</summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;

        /// <summary>Makes what the host fed the current frame's input.</summary>
        internal static void Latch()
        {
            previous.Clear();
            previous.UnionWith(held);
            held.Clear();
            held.UnionWith(next);
            foreach (var c in nextTyped) held.Add(KeyOf(c));
            held.Remove(KeyCode.None);
            typed = nextTyped;
            nextTyped = "";
            scroll = nextScroll;
            nextScroll = Vector2.zero;
            axes.Clear();
            foreach (var pair in nextAxes) axes[pair.Key] = pair.Value;
            axes["Mouse ScrollWheel"] = scroll.y / 10f;
            nextAxes.Remove("Mouse X");
            nextAxes.Remove("Mouse Y");
        }

        /// <summary>The key that types the character, pressed for the frame it is typed in.</summary>
        private static KeyCode KeyOf(char c)
        {
            if (c == '\n' || c == '\r') return KeyCode.Return;
            int code = char.ToLowerInvariant(c);
            return code < 128 && Enum.IsDefined(typeof(KeyCode), code) ? (KeyCode)code : KeyCode.None;
        }

        internal static void Reset()
        {
            held.Clear(); previous.Clear(); next.Clear();
            axes.Clear(); nextAxes.Clear();
            typed = nextTyped = "";
            scroll = nextScroll = Vector2.zero;
            mousePosition = Vector3.zero;
        }
    }

    /// <summary>Frame time. The engine loop runs a fixed 50 frames a second.</summary>
    public static class Time
    {
        internal const float Step = 0.02f;

        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Unity measures deltaTime from the real frame and scales it by Time.timeScale, which this
        /// stub lacks; here it never changes.
        /// </summary>
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static float fixedDeltaTime { get; set; } = Step;
        public static int frameCount { get; internal set; }

        internal static void Advance()
        {
            frameCount++;
            time += deltaTime;
            unscaledTime += Step;
        }

        internal static void Reset()
        {
            time = unscaledTime = 0f;
            frameCount = 0;
            fixedDeltaTime = Step;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    /// <summary>
    /// Unity reports the platform the player actually runs on; this stub always says Linux.
    /// </summary>
    public static class Application
    {
        /// <summary>Linux, so Windows-only calls stay off.</summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    /// <summary>Preferences kept in memory for the session.</summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Nothing is written out here; Unity stores preferences so they outlast the process.
        /// </summary>
        internal static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => values[key] = value;
    }

    public static class SystemInfo
    {
        /// <summary>Set by the host (EngineHost.Headless); Null means a headless server.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; internal set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    /// <summary>The engine log; the host reads it through EngineHost.Log or logMessageReceived.</summary>
    public static class Debug
    {
        public static event Action<string, string, LogType> logMessageReceived;

        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) => Write(exception, LogType.Exception);

        private static void Write(object message, LogType type)
        {
            var e = message as Exception;
            var text = e != null ? $"{e.GetType().Name}: {e.Message}" : message?.ToString() ?? "Null";
            var trace = e?.StackTrace ?? "";
            var listeners = logMessageReceived;
            // Unity writes every message to its own log whether or not anything listens; here the
            // console gets it only when no handler is attached.
            if (listeners != null) listeners(text, trace, type);
            else Console.Error.WriteLine($"[{type}] {text}" + (trace.Length > 0 ? "\n" + trace : ""));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
        Metal = 16,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}
