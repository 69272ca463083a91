// Stand-in for Unity's immediate-mode GUI. Nothing is drawn: each call is handed to PlayerLoop,
// which records the text of every window and answers the clicks, slider values and mouse
// presses that the host queued.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 0, Passive = 2 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public EventType GetTypeForControl(int controlID) => type;
        public void Use() => type = EventType.Used;
    }

    public class GUISkin : Object { }

    public sealed class GUILayoutOption
    {
        internal float width = -1f, height = -1f;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; }
        /// <summary>
        /// Both are empty here. In Unity, DrawTexture draws the image, and DragWindow lets the
        /// player move the window by dragging it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static int GetControlID(FocusType focus) => ++PlayerLoop.controlIds;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text) =>
            PlayerLoop.Window(id, screenRect, func, text);

        /// <summary>
        /// The layout options are ignored here, whereas Unity sizes the control by them; every item
        /// counts as 22 pixels high.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => PlayerLoop.Item(text, 22f);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            PlayerLoop.Item("[" + text + "]", 22f);
            return PlayerLoop.Clicked(text);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) =>
            SelectionGrid(selected, texts, texts.Length);

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            int picked = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                PlayerLoop.Item(i == selected ? "[*" + texts[i] + "*]" : "[" + texts[i] + "]", 22f, i % xCount > 0);
                if (PlayerLoop.Clicked(texts[i])) picked = i;
            }
            return picked;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            value = PlayerLoop.Slider(value);
            return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        public static void Space(float pixels) => PlayerLoop.Grow(pixels);
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => PlayerLoop.rowDepth++;
        public static void EndHorizontal() => PlayerLoop.EndRow();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            PlayerLoop.Grow(options.Length > 0 ? options[0].height : 100f);
            PlayerLoop.scrollDepth++;
            return scrollPosition;
        }
        public static void EndScrollView() => PlayerLoop.scrollDepth--;
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            PlayerLoop.GetRect(width, height);
    }
}
