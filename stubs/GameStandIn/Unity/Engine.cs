// Stands in for UnityEngine's static services: Time, Input (KeyCode), Debug, Application, Screen,
// Cursor, Camera, LayerMask, Physics (no physics engine: nothing is ever hit), QualitySettings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Every clock here reads the same StandInRuntime.Now, so time does not slow with timeScale
        /// and fixedTime does not step as they do in Unity; only deltaTime is scaled.
        /// </summary>
        public static float time => StandInRuntime.Now;
        public static float unscaledTime => StandInRuntime.Now;
        public static float realtimeSinceStartup => StandInRuntime.Now;
        public static double timeAsDouble => StandInRuntime.Now;
        public static float timeSinceLevelLoad => StandInRuntime.Now;
        public static float fixedTime => StandInRuntime.Now;
        public static float deltaTime => StandInRuntime.DeltaTime * timeScale;
        public static float unscaledDeltaTime => StandInRuntime.DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => StandInRuntime.FrameCount;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return StandInRuntime.KeyDown(key); }
        public static bool GetKey(KeyCode key) { return StandInRuntime.KeyDown(key); }
        public static bool GetKeyUp(KeyCode key) { return StandInRuntime.KeyUp(key); }
        public static bool anyKey => StandInRuntime.AnyKeyDown;
        public static bool anyKeyDown => StandInRuntime.AnyKeyDown;
        /// <summary>
        /// Mouse buttons never report a press, and pointer, scroll, typed text and axes stay at
        /// zero or empty in this stub; Unity reports the real devices.
        /// </summary>
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButtonUp(int button) { return false; }
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static string inputString => "";
        public static float GetAxis(string axisName) { return 0f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Write("Info", message); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }
        public static void LogException(Exception exception) { Write("Error", exception); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message, Object context) { LogError(message); }

        private static void Write(string level, object message)
        {
            string line = "[" + level + ":Unity] " + message;
            System.Console.WriteLine(line);
            BepInEx.Logging.Logger.Add(line);
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        /// <summary>The URLs asked to be opened, newest last (no browser here).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            System.Console.WriteLine("[Browser] opens " + url);
        }
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        /// <summary>
        /// version and productName are fixed strings here; Unity reads them from the build
        /// settings.
        /// </summary>
        public static string version => "0.221.4";
        public static string productName => "Valheim";
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Quit does nothing in this stub; Unity closes the player.
        /// </summary>
        public static void Quit() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>The camera tagged MainCamera; the host sets it (none by default).</summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 65f;
        /// <summary>
        /// Every point maps to the screen centre here, with the camera distance as z; Unity
        /// projects it through the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) { return new Vector3(Screen.width / 2f, Screen.height / 2f, Vector3.Distance(transform.position, position)); }
    }

    public struct LayerMask
    {
        // Valheim's layers, the ones a mod names.
        private static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "static_solid", "character_net", "character_ghost", "hitbox", "character_noenv",
            "vehicle", "piece_nonsolid", "Default_small", "blocker", "WaterVolume", "weapon", "ui", "smoke",
            "character_trigger", "viewblock", "pathblocker", "", "", "", "skybox"
        };

        private int _mask;

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask mask) { return mask._mask; }
        public static implicit operator LayerMask(int mask) { return new LayerMask { _mask = mask }; }

        public static int NameToLayer(string layerName) { return layerName == "" ? -1 : Array.IndexOf(_names, layerName); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < _names.Length ? _names[layer] : ""; }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>No physics engine: rays hit nothing and spheres overlap nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return false; }
        public static Collider[] OverlapSphere(Vector3 position, float radius) { return new Collider[0]; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return new Collider[0]; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) { return new Collider[0]; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return false; }
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear in this stub; Unity reports the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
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
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
