// Stand-in for the engine's IMGUI input event (UnityEngine.dll): what OnGUI sees for each mouse
// button, key or typed character, and for the repaint pass. The mouse position reads in the
// coordinates of the GUI code running (after GUI.matrix and open groups and scroll views).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12
    }

    public class Event
    {
        EventType _type;
        bool _rawSet;

        public static Event current { get; set; }

        public EventType type
        {
            get => _type;
            set { _type = value; if (!_rawSet) { rawType = value; _rawSet = true; } }
        }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        /// <summary>The pointer on the screen: pixels from the top-left corner.</summary>
        internal Vector2 screenMouse;
        public Vector2 mousePosition { get => IMGUI.ToLocal(screenMouse); set => screenMouse = IMGUI.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool isMouse => rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseDrag || rawType == EventType.MouseMove;

        public void Use()
        {
            if (_type != EventType.Repaint && _type != EventType.Layout) _type = EventType.Used;
        }

        public override string ToString() => $"Event:{rawType} {keyCode} '{character}' {mousePosition}";
    }
}
