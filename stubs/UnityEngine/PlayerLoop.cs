// Not a Unity class: the stand-in's player loop, which the host drives. Frame(seconds) advances
// Time, starts new MonoBehaviours, calls Update and then OnGUI once per event (Layout, a queued
// mouse event, Repaint), and carries out the pending Destroys. It records what each window showed
// on the last frame and hands the host's queued clicks, slider values and presses to IMGUI.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public sealed class WindowShot
        {
            public string Title;
            public Rect Rect;
            public readonly List<string> Lines = new List<string>();
        }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary>The windows drawn by the last frame's Repaint.</summary>
        public static readonly List<WindowShot> Windows = new List<WindowShot>();
        /// <summary>Whether the click queued for the last frame found its control.</summary>
        public static bool LastClickHit { get; private set; }

        static string click;
        static Vector2? press;
        static readonly Dictionary<string, float> slides = new Dictionary<string, float>();

        /// <summary>Clicks, on the next frame, the button, toolbar cell or grid cell with this text.</summary>
        public static void Click(string text) => click = text;
        /// <summary>Presses and releases the mouse, on the next frame, this far from the centre of the last GetRect.</summary>
        public static void Press(Vector2 offsetFromCentre) => press = offsetFromCentre;
        /// <summary>Has the index-th HorizontalSlider (from 1) of the window with this title return value.</summary>
        public static void Slide(string windowTitle, int index, float value) => slides[windowTitle + "#" + index] = value;

        internal static void Register(MonoBehaviour behaviour) => behaviours.Add(behaviour);

        public static void Frame(float seconds = 0.02f)
        {
            Time.realtimeSinceStartup += seconds;
            Time.frameCount++;
            Windows.Clear();
            foreach (MonoBehaviour b in Live())
                if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Live()) Send(b, "Update");

            bool clicking = click != null;
            Gui(EventType.Layout, Vector2.zero);
            if (clicking) Gui(EventType.MouseUp, new Vector2(-1e4f, -1e4f));
            if (press.HasValue)
            {
                Vector2 at = lastRect.center + press.Value;
                Gui(EventType.MouseDown, at);
                Gui(EventType.MouseUp, at);
            }
            Gui(EventType.Repaint, Vector2.zero);
            LastClickHit = clicking && click == null;
            click = null;
            press = null;

            List<Object> destroy = new List<Object>(pendingDestroy);
            pendingDestroy.Clear();
            foreach (Object o in destroy) if (o != null) o.DoDestroy();
        }

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.FindAll(b => b.enabled && b.gameObject.activeInHierarchy);
        }

        static void Gui(EventType type, Vector2 mouse)
        {
            foreach (MonoBehaviour b in Live())
            {
                Event.current = new Event { type = type, mousePosition = mouse };
                Send(b, "OnGUI");
            }
        }

        // Calls a message method such as Update, where the behaviour has one; an exception is
        // logged and the loop goes on, as in Unity.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }

        // ----- IMGUI -----

        static WindowShot window;
        static List<string> row;
        static float content, rowHeight;
        static int sliders;
        static Rect lastRect;
        internal static int controlIds, rowDepth, scrollDepth;

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            window = new WindowShot { Title = title };
            content = 0f;
            controlIds = sliders = rowDepth = scrollDepth = 0;
            func(id);
            // The height follows the content: title bar, rows, bottom margin.
            rect.height = 24f + content + 8f;
            window.Rect = rect;
            if (Event.current.type == EventType.Repaint) Windows.Add(window);
            window = null;
            return rect;
        }

        internal static void Item(string text, float height, bool sameLine = false)
        {
            if (window == null) return;
            if (rowDepth > 0)
            {
                if (row == null) row = new List<string>();
                row.Add(text);
            }
            else if (sameLine) window.Lines[window.Lines.Count - 1] += "  " + text;
            else window.Lines.Add(text);
            if (!sameLine) Grow(height);
        }

        internal static void Grow(float height)
        {
            if (scrollDepth > 0) return;
            if (rowDepth > 0) rowHeight = Mathf.Max(rowHeight, height);
            else content += height;
        }

        internal static void EndRow()
        {
            if (--rowDepth > 0) return;
            if (row != null && window != null) window.Lines.Add(string.Join("  ", row));
            row = null;
            Grow(rowHeight);
            rowHeight = 0f;
        }

        internal static bool Clicked(string text)
        {
            if (click == null || click != text || Event.current.type != EventType.MouseUp) return false;
            click = null;
            Event.current.Use();
            return true;
        }

        internal static float Slider(float value)
        {
            int index = ++sliders;
            if (window != null) Item("<slider " + index + ": " + value.ToString("0.##") + ">", 16f);
            string key = (window != null ? window.Title : "") + "#" + index;
            if (!slides.TryGetValue(key, out float queued)) return value;
            slides.Remove(key);
            return queued;
        }

        internal static Rect GetRect(float width, float height)
        {
            lastRect = new Rect(0f, 24f + content, width, height);
            Item("<" + width + "x" + height + " area>", height);
            return lastRect;
        }
    }
}
