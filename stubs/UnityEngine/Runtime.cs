// Stand-in for Unity's Time, Application, Debug, Screen, Input, SystemInfo and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static float _last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        /// <summary>
        /// Stored but read nowhere in this stub, so time and deltaTime follow the real clock; in
        /// Unity, timeScale scales both.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => time;
        public static int frameCount { get; private set; }
        public static float maximumDeltaTime { get; set; } = 0.3333f;

        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = Math.Min(now - _last, maximumDeltaTime);
            _last = now;
            time = now;
            frameCount++;
        }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, WindowsServer, LinuxServer }
    public enum SystemLanguage { English }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string version => "0.0.0";
        public static string productName => "Game";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath => AppContext.BaseDirectory;
        /// <summary>
        /// A fixed value in this stub, whatever the machine; Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static int targetFrameRate { get; set; } = 50;
        public static bool runInBackground { get; set; } = true;
        public static event Action quitting;
        /// <summary>Asks the host program to stop after this frame.</summary>
        public static bool QuitRequested { get; private set; }
        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        public static event LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>
        /// The stack trace handed on is always empty here, where Unity fills it in.
        /// </summary>
        internal static void RaiseLog(string msg, LogType type) => logMessageReceived?.Invoke(msg, "", type);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where log lines go; the console by default.</summary>
        public static Action<string> Sink = Console.WriteLine;
        private static void Write(LogType t, object m)
        {
            string s = m?.ToString() ?? "Null";
            lock (typeof(Debug)) Sink?.Invoke(t == LogType.Log ? s : $"[{t}] {s}");
            Application.RaiseLog(s, t);
        }
        public static void Log(object m) => Write(LogType.Log, m);
        public static void Log(object m, Object context) => Write(LogType.Log, m);
        public static void LogWarning(object m) => Write(LogType.Warning, m);
        public static void LogWarning(object m, Object context) => Write(LogType.Warning, m);
        public static void LogError(object m) => Write(LogType.Error, m);
        public static void LogError(object m, Object context) => Write(LogType.Error, m);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogFormat(string f, params object[] a) => Write(LogType.Log, string.Format(f, a));
        public static void LogWarningFormat(string f, params object[] a) => Write(LogType.Warning, string.Format(f, a));
        public static void LogErrorFormat(string f, params object[] a) => Write(LogType.Error, string.Format(f, a));
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void Assert(bool condition, object m = null) { if (!condition) Write(LogType.Assert, m ?? "Assertion failed"); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keyboard and mouse state, set by the host program's `key` command.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static int _downFrame = -1;
        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Always empty in this stub; Unity gives the characters typed this frame.
        /// </summary>
        public static string inputString => "";
        public static bool anyKey => _held.Count > 0;
        public static bool anyKeyDown => GetDownSet().Count > 0;

        private static HashSet<KeyCode> GetDownSet()
        {
            // A press counts as "down" for the frame after it was made.
            if (_downFrame >= 0 && Time.frameCount > _downFrame + 1) { _down.Clear(); _downFrame = -1; }
            return _down;
        }
        /// <summary>Host: a key pressed (down for the next frame) and optionally held.</summary>
        public static void Press(KeyCode key) { GetDownSet().Add(key); _downFrame = Time.frameCount; }
        public static void SetHeld(KeyCode key, bool held) { if (held) _held.Add(key); else _held.Remove(key); }
        public static void ReleaseAll() { _held.Clear(); _down.Clear(); }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => GetDownSet().Contains(key);
        /// <summary>
        /// Always false in this stub, where Unity reports true in the frame a key is released;
        /// GetMouseButtonUp below does the same.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetMouseButton(int b) => _held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetDownSet().Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => false;
        /// <summary>
        /// Always 0 here; Unity reads the axis set up in its input settings.
        /// </summary>
        public static float GetAxis(string axis) => 0f;
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static int systemMemorySize => 24000;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory and Save does nothing, so nothing outlasts the process,
        /// unlike Unity, which stores them on disk.
        /// </summary>
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public static int GetInt(string k, int d = 0) => _values.TryGetValue(k, out var v) ? (int)v : d;
        public static void SetInt(string k, int v) => _values[k] = v;
        public static float GetFloat(string k, float d = 0f) => _values.TryGetValue(k, out var v) ? (float)v : d;
        public static void SetFloat(string k, float v) => _values[k] = v;
        public static string GetString(string k, string d = "") => _values.TryGetValue(k, out var v) ? (string)v : d;
        public static void SetString(string k, string v) => _values[k] = v;
        public static bool HasKey(string k) => _values.ContainsKey(k);
        public static void Save() { }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int o) { } }
}
