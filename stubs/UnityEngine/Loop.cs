/*
 * Stand-in for Unity's game loop, clock and keyboard (UnityEngine.Time, Input, KeyCode).
 * PlayerLoop.Step runs one frame as the engine would: it advances Time by 1/60 s, makes the keys
 * pressed and the mouse moved for this frame visible to Input, then calls Start (once), FixedUpdate,
 * Update, LateUpdate and OnGUI on every enabled behaviour of an active object, and due Invoke calls.
 * The host program and the tests drive frames through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key);
        internal static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float v) ? v : 0f;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>The stand-in's frame driver (the engine's part of the game loop).</summary>
    public static class PlayerLoop
    {
        private static readonly List<KeyCode> Queued = new List<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Presses a key for the next frame (GetKeyDown and GetKey answer true during it).</summary>
        public static void Press(KeyCode key) => Queued.Add(key);

        private static float _mouseX, _mouseY;

        /// <summary>Moves the mouse in the next frame (GetAxis "Mouse X" and "Mouse Y" answer x and y during it).</summary>
        public static void MoveMouse(float x, float y) { _mouseX += x; _mouseY += y; }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        private static void Frame()
        {
            float dt = 1f / 60f;
            Time.unscaledDeltaTime = Time.deltaTime = dt;
            Time.unscaledTime += dt; Time.time += dt;
            Input.Down.Clear(); Input.Down.UnionWith(Queued); Queued.Clear();
            Input.Axes["Mouse X"] = _mouseX; Input.Axes["Mouse Y"] = _mouseY; _mouseX = _mouseY = 0f;
            foreach (var mb in Running()) if (!mb.Started) { mb.Started = true; Call(mb, "Start"); }
            foreach (var name in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var mb in Running()) Call(mb, name);
            foreach (var mb in Running())
                foreach (var p in mb.Pending.Where(p => p.at <= Time.time).ToList()) { mb.Pending.Remove(p); Call(mb, p.method); }
            GUI.BeginFrame();
            foreach (var mb in Running()) Call(mb, "OnGUI");
            GUI.EndFrame();
        }

        private static List<MonoBehaviour> Running() =>
            Object.Live.OfType<MonoBehaviour>().Where(m => m.Awoken && m.enabled && m.gameObject.activeInHierarchy).ToList();

        /// <summary>Calls a message method (Awake, Update, …) declared on the behaviour's type or a base type.</summary>
        internal static void Call(MonoBehaviour mb, string name)
        {
            if (!Object.Alive(mb) && name != "OnDestroy") return;
            var key = (mb.GetType(), name);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {mb.GetType().Name}.{name}: {e.InnerException}"); }
        }
    }
}
