// Stand-in for the engine's player loop and its input, time, screen and log (UnityEngine.dll).
// Engine is the host's handle: it runs frames (Start, Update, LateUpdate, OnGUI once per input
// event and once for repaint, then the end-of-frame destroys) and takes the player's keys, mouse
// and typing, which Input and the IMGUI events then report.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly HashSet<Component> s_awake = new HashSet<Component>();
        static readonly HashSet<Component> s_started = new HashSet<Component>();
        static readonly HashSet<Behaviour> s_enabled = new HashSet<Behaviour>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by scripts, logged and kept as the engine's console does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // ---------------------------------------------------------------- life cycle

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);
        internal static bool IsAwake(Component c) => s_awake.Contains(c);

        static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_messages[(type, name)] = m;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var m = Message(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        public static void LogException(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogError(e.ToString());
        }

        internal static void Awaken(Component c)
        {
            if (c.m_destroyed || s_awake.Contains(c)) return;
            s_awake.Add(c);
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.m_destroyed) EnabledChanged(b, true);
        }

        internal static void EnabledChanged(Behaviour b, bool on)
        {
            if (on ? !s_enabled.Add(b) : !s_enabled.Remove(b)) return;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (active && !s_awake.Contains(c)) Awaken(c);
                else if (c is Behaviour b && b.enabled && s_awake.Contains(c)) EnabledChanged(b, active);
            }
            foreach (var child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        internal static void Teardown(Component c)
        {
            if (c is Behaviour b) EnabledChanged(b, false);
            if (s_awake.Remove(c)) Send(c, "OnDestroy");
            s_started.Remove(c);
            if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
        }

        internal static void QueueDestroy(Object o)
        {
            if (!s_destroyQueue.Contains(o)) s_destroyQueue.Add(o);
        }

        /// <summary>Destroys every object of the scene, as loading another scene does; objects
        /// kept with DontDestroyOnLoad stay.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Object.Live.OfType<GameObject>().ToArray())
                if (!go.m_destroyed && go.transform.parent == null && !go.m_dontDestroyOnLoad) go.DestroyNow();
            s_destroyQueue.Clear();
        }

        // ---------------------------------------------------------------- frames

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameTime;
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            var live = s_behaviours.ToArray();
            foreach (var b in live)
                if (b.isActiveAndEnabled && s_awake.Contains(b) && s_started.Add(b)) Send(b, "Start");
            foreach (var b in live)
                if (b.isActiveAndEnabled && s_started.Contains(b)) Send(b, "Update");
            foreach (var b in live)
                if (b.isActiveAndEnabled && s_started.Contains(b)) Send(b, "LateUpdate");

            var events = Input.TakeEvents();
            IMGUI.Frame(events, () =>
            {
                foreach (var b in s_behaviours.ToArray())
                    if (b.isActiveAndEnabled && s_awake.Contains(b)) Send(b, "OnGUI");
            });

            while (s_destroyQueue.Count > 0)
            {
                var batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (var o in batch) if (!o.m_destroyed) o.DestroyNow();
            }
            Input.EndFrame();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Each Frame advances time by exactly FrameTime (one sixtieth of a second) times
        /// timeScale, so deltaTime here never varies with load. Unity instead measures the real
        /// time between frames.
        /// </summary>
        public static float deltaTime { get; internal set; } = Engine.FrameTime;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920 by 1080 unless the host assigns them. In Unity they are
        /// read-only and follow the actual window, and are changed only through
        /// Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Keys, mouse and typing: the host queues them, each frame applies what is due.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        // Each queued step runs at the start of a later frame, one step a frame.
        static readonly List<List<Action>> s_steps = new List<List<Action>>();
        static readonly List<Event> s_events = new List<Event>();
        static float s_mouseX, s_mouseY, s_wheel;

        /// <summary>The pointer in GUI coordinates: pixels from the top-left corner.</summary>
        public static Vector2 pointer = new Vector2(Screen.width / 2f, Screen.height / 2f);

        /// <summary>The characters typed this frame.</summary>
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition => new Vector3(pointer.x, Screen.height - pointer.y, 0f);

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static float GetAxis(string axis)
        {
            switch (axis)
            {
                case "Mouse X": return s_mouseX;
                case "Mouse Y": return s_mouseY;
                case "Mouse ScrollWheel": return s_wheel;
                // An axis name not listed here reads as 0. Unity instead throws an
                // ArgumentException for an axis that is not set up in its input settings.
                default: return 0f;
            }
        }

        static void Later(int frame, Action a)
        {
            while (s_steps.Count <= frame) s_steps.Add(new List<Action>());
            s_steps[frame].Add(a);
        }

        /// <summary>Key down at the next frame, up at the one after.</summary>
        public static void Press(KeyCode key) { Later(0, () => Down(key)); Later(1, () => Up(key)); }
        public static void Hold(KeyCode key) => Later(0, () => Down(key));
        public static void Release(KeyCode key) => Later(0, () => Up(key));

        /// <summary>Typed characters, as the key events IMGUI gets for text.</summary>
        public static void Type(string text) => Later(0, () =>
        {
            inputString += text;
            foreach (char c in text) s_events.Add(new Event { type = EventType.KeyDown, character = c, mousePosition = pointer });
        });

        /// <summary>Moves the pointer to (x, y) and clicks the left button there.</summary>
        public static void Click(float x, float y) => Later(0, () =>
        {
            pointer = new Vector2(x, y);
            s_down.Add(KeyCode.Mouse0);
            s_events.Add(new Event { type = EventType.MouseDown, button = 0, mousePosition = pointer });
            s_events.Add(new Event { type = EventType.MouseUp, button = 0, mousePosition = pointer });
        });

        /// <summary>Moves the mouse: the pointer moves unless the cursor is locked, and the axes
        /// read the movement ("Mouse Y" up is positive).</summary>
        public static void Move(float dx, float dy) => Later(0, () =>
        {
            s_mouseX = dx;
            s_mouseY = -dy;
            if (Cursor.lockState == CursorLockMode.Locked) return;
            pointer += new Vector2(dx, dy);
            bool dragging = s_held.Contains(KeyCode.Mouse0);
            s_events.Add(new Event { type = dragging ? EventType.MouseDrag : EventType.MouseMove, button = 0, delta = new Vector2(dx, dy), mousePosition = pointer });
        });

        /// <summary>Turns the wheel by notches, positive away from the player.</summary>
        public static void Scroll(float notches) => Later(0, () =>
        {
            s_wheel = notches * 0.1f;
            s_events.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -notches * 3f), mousePosition = pointer });
        });

        static void Down(KeyCode key)
        {
            if (!s_held.Add(key)) return;
            s_down.Add(key);
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
                s_events.Add(new Event { type = EventType.MouseDown, button = key - KeyCode.Mouse0, mousePosition = pointer });
            else
                s_events.Add(new Event { type = EventType.KeyDown, keyCode = key, character = CharOf(key), mousePosition = pointer });
        }

        static void Up(KeyCode key)
        {
            if (!s_held.Remove(key)) return;
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
                s_events.Add(new Event { type = EventType.MouseUp, button = key - KeyCode.Mouse0, mousePosition = pointer });
            else
                s_events.Add(new Event { type = EventType.KeyUp, keyCode = key, mousePosition = pointer });
        }

        static char CharOf(KeyCode key)
        {
            if (key == KeyCode.Tab) return '\t';
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) return '\n';
            return '\0';
        }

        internal static void BeginFrame()
        {
            if (s_steps.Count == 0) return;
            var step = s_steps[0];
            s_steps.RemoveAt(0);
            foreach (var a in step) a();
        }

        internal static List<Event> TakeEvents()
        {
            var e = new List<Event>(s_events);
            s_events.Clear();
            return e;
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_mouseX = s_mouseY = s_wheel = 0f;
            inputString = "";
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where the engine's log goes: the host prints it.</summary>
        public static Action<LogType, string> Sink = (type, text) => System.Console.Error.WriteLine("[Unity " + type + "] " + text);
        public static void LogWarning(object message) => Sink(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Sink(LogType.Error, message?.ToString());
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, prefabs and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net",
            "character_noenv", "vehicle", "", "", "smoke" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }

    /// <summary>
    /// GetFloat ignores the key and returns defaultValue. In Unity, a key saved earlier with
    /// SetFloat reads back its stored value, and only an unknown key gives the default.
    /// </summary>
    public static class PlayerPrefs
    {
        /// <summary>Nothing stores a preference here, so each one reads as its default.</summary>
        public static float GetFloat(string key, float defaultValue = 0f) => defaultValue;
    }
}
