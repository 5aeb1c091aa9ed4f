// Stand-in for the engine's IMGUI styles (UnityEngine.dll): GUIStyle with its states, offsets and
// text settings, GUIContent, GUISkin with the built-in skin, Font. There is no font rendering:
// CalcSize and CalcHeight estimate text from its length and the font size.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public class Font : Object
    {
        public Font() { }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        const int DefaultFontSize = 13;

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        int Size => fontSize > 0 ? fontSize : DefaultFontSize;
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        public float lineHeight => Mathf.Round(Size * 1.2f);

        string[] Lines(GUIContent content) => (richText ? IMGUI.StripTags(content?.text) : content?.text ?? "").Split('\n');

        /// <summary>
        /// In this stub the width is only an estimate: the longest line's character count times a
        /// fixed share of the font size. Unity measures the font's glyphs. For example, "Hello"
        /// with size 13 and normal style gives 5 × 7.15 = 35.75 plus the padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            float w = lines.Max(l => l.Length) * CharWidth, h = lines.Length * lineHeight;
            var image = content?.image;
            if (image != null) { w += image.width; h = Mathf.Max(h, image.height); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w + padding.horizontal, fixedHeight > 0f ? fixedHeight : h + padding.vertical);
        }

        /// <summary>
        /// This stub estimates the height from characters per line, using the same fixed character
        /// width as CalcSize and greedy wrapping by spaces. Unity wraps using the font's real glyph
        /// widths.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var image = content?.image;
            float avail = width - padding.horizontal - (image != null ? image.width : 0);
            int perLine = Mathf.Max(1, (int)(avail / CharWidth));
            float h = Lines(content).Sum(l => wordWrap ? Wrapped(l, perLine) : 1) * lineHeight;
            if (image != null) h = Mathf.Max(h, image.height);
            return h + padding.vertical;
        }

        // Greedy word wrap; a word longer than a line is broken.
        static int Wrapped(string line, int perLine)
        {
            int lines = 1, used = 0;
            foreach (var word in line.Split(' '))
            {
                if (used > 0 && used + 1 + word.Length > perLine) { lines++; used = 0; }
                used += (used > 0 ? 1 : 0) + word.Length;
                for (; used > perLine; used -= perLine) lines++;
            }
            return lines;
        }
    }

    public class GUISkin : ScriptableObject
    {
        static GUISkin s_builtIn;

        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();

        /// <summary>The engine's own skin, what GUI.skin is at the start of each OnGUI.</summary>
        internal static GUISkin BuiltIn
        {
            get
            {
                if (s_builtIn != null) return s_builtIn;
                s_builtIn = CreateInstance<GUISkin>();
                s_builtIn.name = "GameSkin";
                s_builtIn.hideFlags = HideFlags.HideAndDontSave;
                // Unlike Unity's built-in skin, these styles have no background textures. Each has
                // only the padding, margins and fixed sizes set here, and every state shares one
                // light grey text colour.
                s_builtIn.label = Style("label", 2, 2, 1, 2, wordWrap: true);
                s_builtIn.button = Style("button", 6, 6, 3, 3, TextAnchor.MiddleCenter);
                s_builtIn.toggle = Style("toggle", 15, 0, 3, 0);
                s_builtIn.textField = Style("textfield", 3, 3, 3, 3, clip: true);
                s_builtIn.box = Style("box", 4, 4, 4, 4, TextAnchor.UpperCenter);
                s_builtIn.window = Style("window", 8, 8, 18, 8, TextAnchor.UpperCenter);
                s_builtIn.horizontalSlider = Style("horizontalslider", 0, 0, 0, 0, height: 12f);
                s_builtIn.horizontalSliderThumb = Style("horizontalsliderthumb", 0, 0, 0, 0, width: 10f, height: 12f);
                s_builtIn.horizontalScrollbar = Style("horizontalscrollbar", 0, 0, 0, 0, height: 15f);
                s_builtIn.horizontalScrollbarThumb = Style("horizontalscrollbarthumb", 0, 0, 0, 0, height: 13f);
                s_builtIn.verticalScrollbar = Style("verticalscrollbar", 0, 0, 0, 0, width: 15f);
                s_builtIn.verticalScrollbarThumb = Style("verticalscrollbarthumb", 0, 0, 0, 0, width: 13f);
                s_builtIn.scrollView = Style("scrollview", 0, 0, 0, 0);
                return s_builtIn;
            }
        }

        static GUIStyle Style(string name, int left, int right, int top, int bottom, TextAnchor alignment = TextAnchor.UpperLeft,
            bool clip = false, bool wordWrap = false, float width = 0f, float height = 0f)
        {
            var s = new GUIStyle
            {
                name = name, padding = new RectOffset(left, right, top, bottom), margin = new RectOffset(4, 4, 2, 2),
                alignment = alignment, clipping = clip ? TextClipping.Clip : TextClipping.Overflow, wordWrap = wordWrap,
                fixedWidth = width, fixedHeight = height
            };
            foreach (var state in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive })
                state.textColor = new Color(0.9f, 0.9f, 0.9f);
            return s;
        }
    }
}
