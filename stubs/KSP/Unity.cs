// Plain stand-in for the part of Unity's API (UnityEngine, IMGUI) that the add-on uses. Unity is
// the host engine and is not rebuilt: GUILayout only records what a frame draws, and a button
// reports a press when the host has pressed that exact caption.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        static readonly List<Object> live = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        public Object() { live.Add(this); }
        public int GetInstanceID() { return id; }
        public static Object[] FindObjectsOfType(Type type) { return live.FindAll(type.IsInstanceOfType).ToArray(); }
        public static void Destroy(Object obj) { live.Remove(obj); }
    }

    public class MonoBehaviour : Object {
        /// <summary>
        /// Calls the named Unity message, private or not, as the engine does; a missing one is skipped.
        /// </summary>
        public void SendMessage(string methodName) {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }

    public struct Vector2 { public float x, y; }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class GUIStyle {
        public bool wordWrap;
        public GUIStyle() {}
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(); }

    public sealed class GUILayoutOption {}

    public static class GUI {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static void DragWindow(Rect position) {}
    }

    public static class GUILayout {
        /// <summary>
        /// What the frame drew, one entry a control: labels as text, buttons as [caption]. The host
        /// clears it before OnGUI.
        /// </summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>
        /// The caption the host pressed; the first button with it returns true and clears it.
        /// </summary>
        public static string Pressed;
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
            Drawn.Add(text);
            func(id);
            return clientRect;
        }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Drawn.Add(text); }
        public static void Box(string text, params GUILayoutOption[] options) { Drawn.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) {
            Drawn.Add("[" + text + "]");
            if (text != Pressed) return false;
            Pressed = null;
            return true;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) {}
        public static void EndHorizontal() {}
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() {}
    }

    public enum KeyCode { F8 }

    public static class Input {
        /// <summary>
        /// The key the host pressed in this frame, if any.
        /// </summary>
        public static KeyCode? Down;
        public static bool GetKeyDown(KeyCode key) { return Down == key; }
    }

    public static class Mathf {
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public static class Screen {
        public static int width = 1920, height = 1080;
    }

    public static class Time {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }
}
