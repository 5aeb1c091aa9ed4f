// Stand-in for the engine's immediate-mode GUI controls (UnityEngine.dll): GUI, GUIUtility and
// TextEditor. Controls hit-test the current event's mouse in their own coordinates, the first
// control that uses an event takes it, and the repaint pass records what is drawn (see GUIRecord).
using System;

namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin s_skin;

        public static GUISkin skin
        {
            get => s_skin == null ? GUISkin.BuiltIn : s_skin;
            set => s_skin = value;
        }
        public static Matrix4x4 matrix { get => IMGUI.Matrix; set => IMGUI.Matrix = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static string tooltip { get; set; } = "";

        /// <summary>What each OnGUI pass starts with.</summary>
        internal static void BeginPass()
        {
            s_skin = null;
            matrix = Matrix4x4.identity;
            enabled = true;
            color = Color.white;
            changed = false;
            tooltip = "";
        }

        static void Tip(Rect position, GUIContent content)
        {
            if (!string.IsNullOrEmpty(content?.tooltip) && IMGUI.Hit(position)) tooltip = content.tooltip;
        }

        static void Draw(string kind, Rect position, GUIContent content, bool on = false)
        {
            Tip(position, content);
            IMGUI.Record(kind, position, content?.text, content?.tooltip, content?.image, on);
        }

        /// <summary>Press and release on the rect with the left button: true on the release inside.</summary>
        static bool Click(int id, Rect position)
        {
            var e = Event.current;
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && IMGUI.Hit(position))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return IMGUI.Hit(position);
            }
            return false;
        }

        // ---------------------------------------------------------------- labels and boxes

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style argument is ignored in this stub, which only records the content. Unity draws
        /// the label with that style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Draw("label", position, content);

        /// <summary>
        /// The style argument is ignored in this stub. Unity draws the box with it.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            Draw("box", position, content);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) { Debug.LogError("null texture passed to GUI.DrawTexture"); return; }
            if (Event.current?.type == EventType.Repaint) IMGUI.Record("texture", position, "", "", image);
        }

        // ---------------------------------------------------------------- buttons and toggles

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// The style argument is ignored in this stub. Unity draws the button with it.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            bool clicked = Click(id, position);
            Draw("button", position, content);
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        /// <summary>
        /// The style argument is ignored in this stub. Unity draws the toggle with it.
        /// </summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (Click(id, position)) { value = !value; changed = true; }
            Draw("toggle", position, content, value);
            return value;
        }

        // ---------------------------------------------------------------- text field and slider

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        /// <summary>
        /// The style argument is ignored in this stub. Unity draws the field's text and background
        /// with it.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            // While focused, the editor holds the text; what the caller passes in wins, as a new text.
            if (GUIUtility.keyboardControl == id && (!editor.m_focused || editor.text != text)) Focus(editor, text, !editor.m_focused);

            var e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && IMGUI.Hit(position))
                {
                    // In this stub, a click focuses the field with the caret at the end of the
                    // text, and a click in an already focused field leaves the caret where it is.
                    // Unity places the caret where the click lands.
                    if (GUIUtility.keyboardControl != id) Focus(editor, text, true);
                    GUIUtility.keyboardControl = GUIUtility.hotControl = id;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
                {
                    GUIUtility.hotControl = 0;
                    e.Use();
                }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && Edit(editor, e, maxLength)) e.Use();
            }

            bool focused = editor.m_focused = GUIUtility.keyboardControl == id;
            string result = focused ? editor.text : text;
            if (result != text) changed = true;
            IMGUI.Record("textfield", position, result, "", null, focused: focused);
            return result;
        }

        static void Focus(TextEditor editor, string text, bool caretToEnd)
        {
            editor.text = text;
            if (caretToEnd) editor.MoveTextEnd();
            editor.m_focused = true;
        }

        static bool Edit(TextEditor editor, Event e, int maxLength)
        {
            // This stub handles only these keys and printable characters. Unity's text field also
            // has Shift-selection and clipboard shortcuts.
            switch (e.keyCode)
            {
                case KeyCode.Backspace: editor.Backspace(); return true;
                case KeyCode.Delete: editor.Delete(); return true;
                case KeyCode.LeftArrow: editor.MoveLeft(); return true;
                case KeyCode.RightArrow: editor.MoveRight(); return true;
                case KeyCode.Home: editor.MoveTextStart(); return true;
                case KeyCode.End: editor.MoveTextEnd(); return true;
            }
            if (e.character < ' ' || e.character == '\x7f') return false;
            if (maxLength < 0 || editor.text.Length < maxLength || editor.hasSelection) editor.Insert(e.character);
            return true;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// The slider and thumb styles are ignored in this stub, which only records the value.
        /// Unity draws the track and thumb with them.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            if (e != null && enabled)
            {
                bool set = false;
                if (e.type == EventType.MouseDown && e.button == 0 && IMGUI.Hit(position)) { GUIUtility.hotControl = id; set = true; }
                else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id) set = true;
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                if (set)
                {
                    float f = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
                    value = leftValue + f * (rightValue - leftValue);
                    changed = true;
                    e.Use();
                }
            }
            value = Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
            IMGUI.Record("slider", position, "", "", null, value: value);
            return value;
        }

        // ---------------------------------------------------------------- scroll views

        sealed class ScrollViewState
        {
            public Vector2 scroll, max;
            public Rect position;
            public bool apply;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// This stub draws no scrollbars, so only the wheel, handled in EndScrollView, moves the
        /// view. Unity's scroll view also has scrollbars that can be dragged.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var state = (ScrollViewState)GUIUtility.GetStateObject(typeof(ScrollViewState), id);
            // A wheel turn in the last pass moves the view even though the caller passes the old scroll.
            if (state.apply) { scrollPosition = state.scroll; state.apply = false; }
            GUIStyle hs = skin.horizontalScrollbar, vs = skin.verticalScrollbar;
            float vbar = (vs.fixedWidth > 0f ? vs.fixedWidth : 15f) + vs.margin.left;
            float hbar = (hs.fixedHeight > 0f ? hs.fixedHeight : 15f) + hs.margin.top;
            bool v = alwaysShowVertical || viewRect.height > position.height;
            bool h = alwaysShowHorizontal || viewRect.width > position.width - (v ? vbar : 0f);
            v = v || h && viewRect.height > position.height - hbar;
            var clip = new Rect(position.x, position.y, position.width - (v ? vbar : 0f), position.height - (h ? hbar : 0f));
            state.max = new Vector2(Mathf.Max(0f, viewRect.width - clip.width), Mathf.Max(0f, viewRect.height - clip.height));
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, state.max.x), Mathf.Clamp(scrollPosition.y, 0f, state.max.y));
            state.scroll = scrollPosition;
            state.position = position;
            IMGUI.PushClip(clip, -scrollPosition - viewRect.position, state);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);
        public static void EndScrollView(bool handleScrollWheel)
        {
            var state = IMGUI.PopClip() as ScrollViewState;
            var e = Event.current;
            if (state == null || e == null || !handleScrollWheel || !enabled || e.type != EventType.ScrollWheel || !IMGUI.Hit(state.position)) return;
            var s = state.scroll + e.delta * 10f;
            state.scroll = new Vector2(Mathf.Clamp(s.x, 0f, state.max.x), Mathf.Clamp(s.y, 0f, state.max.y));
            state.apply = true;
            e.Use();
        }

        // ---------------------------------------------------------------- names and focus

        public static void SetNextControlName(string name) => IMGUI.NextName = name;
        public static string GetNameOfFocusedControl() => IMGUI.NameOf(GUIUtility.keyboardControl);

        /// <summary>Focuses the named control, or, if it has not been drawn yet, the next one drawn with that name.</summary>
        public static void FocusControl(string name)
        {
            int id = string.IsNullOrEmpty(name) ? 0 : IMGUI.IdOf(name);
            GUIUtility.keyboardControl = id;
            IMGUI.FocusName = id == 0 && !string.IsNullOrEmpty(name) ? name : null;
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        /// <summary>
        /// In this stub this is a plain string that starts empty. In Unity it reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>
        /// Both overloads ignore the focus type and the rect in this stub. In Unity, the focus type
        /// decides whether the control can take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => IMGUI.NewId();
        public static int GetControlID(FocusType focus, Rect position) => IMGUI.NewId();
        public static object GetStateObject(Type t, int controlID) => IMGUI.State(t, controlID);
    }

    /// <summary>A text field's editing state: its text, the caret and the selection.</summary>
    public class TextEditor
    {
        string _text = "";
        internal bool m_focused;

        public string text
        {
            get => _text;
            set { _text = value ?? ""; cursorIndex = Mathf.Min(cursorIndex, _text.Length); selectIndex = Mathf.Min(selectIndex, _text.Length); }
        }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool hasSelection => cursorIndex != selectIndex;

        int Caret => Mathf.Clamp(cursorIndex, 0, _text.Length);

        public void MoveTextStart() => cursorIndex = selectIndex = 0;
        public void MoveTextEnd() => cursorIndex = selectIndex = _text.Length;
        public void MoveLeft() => cursorIndex = selectIndex = hasSelection ? Mathf.Min(Caret, selectIndex) : Mathf.Max(0, Caret - 1);
        public void MoveRight() => cursorIndex = selectIndex = hasSelection ? Mathf.Max(Caret, selectIndex) : Mathf.Min(_text.Length, Caret + 1);

        public bool DeleteSelection()
        {
            if (!hasSelection) return false;
            int from = Mathf.Clamp(Mathf.Min(cursorIndex, selectIndex), 0, _text.Length);
            int to = Mathf.Clamp(Mathf.Max(cursorIndex, selectIndex), 0, _text.Length);
            _text = _text.Remove(from, to - from);
            cursorIndex = selectIndex = from;
            return true;
        }

        public void Insert(char c)
        {
            DeleteSelection();
            int at = Caret;
            _text = _text.Insert(at, c.ToString());
            cursorIndex = selectIndex = at + 1;
        }

        public bool Backspace()
        {
            if (DeleteSelection()) return true;
            int at = Caret;
            if (at == 0) return false;
            _text = _text.Remove(at - 1, 1);
            cursorIndex = selectIndex = at - 1;
            return true;
        }

        public bool Delete()
        {
            if (DeleteSelection()) return true;
            int at = Caret;
            if (at >= _text.Length) return false;
            _text = _text.Remove(at, 1);
            cursorIndex = selectIndex = at;
            return true;
        }
    }
}
