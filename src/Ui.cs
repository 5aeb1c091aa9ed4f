using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// The window's look: the skin it draws with, built from the game's own UI sprites where they
    /// are loaded, its text styles and colours, and the plain frames and bars the tabs draw.
    /// </summary>
    internal static class Ui
    {
        // Colours as they go into <color=...> tags, and as colours.
        internal const string Gold = "#e8c77e";
        internal const string Muted = "#b9ad98";
        internal const string Danger = "#ff6f55";
        internal static readonly Color GoldColor = new Color(0.910f, 0.780f, 0.494f);
        internal static readonly Color GoodColor = new Color(0.608f, 0.878f, 0.478f);

        private static readonly Color WindowColor = new Color(0.16f, 0.14f, 0.11f, 0.97f);
        private static readonly Color InsetColor = new Color(0.09f, 0.08f, 0.06f, 0.9f);
        private static readonly Color ButtonColor = new Color(0.29f, 0.25f, 0.19f);
        private static readonly Color TextColor = new Color(0.91f, 0.87f, 0.8f);

        private static bool _prepared;
        private static Texture2D _window, _inset, _button, _buttonHover, _buttonDown, _toggle, _toggleOn, _field, _white;
        private static RectOffset _windowBorder, _insetBorder, _buttonBorder, _fieldBorder;
        private static GUISkin _skin;
        private static GUIStyle _title, _text, _small, _smallRight, _smallCenter, _textCenter;

        /// <summary>
        /// Builds the textures once. Each is a copy of a game sprite with its nine-slice border,
        /// or, where the sprite is not loaded, a plain one in the window's colours.
        /// </summary>
        internal static void PrepareArt()
        {
            if (_prepared) return;
            _prepared = true;
            _window = Art("woodpanel_settings", WindowColor, out _windowBorder);
            _inset = Art("panel_interior_bkg_128", InsetColor, out _insetBorder);
            _button = Art("button", ButtonColor, out _buttonBorder);
            _buttonHover = Art("button_highlight", ButtonColor * 1.25f, out _);
            _buttonDown = Art("button_pressed", ButtonColor * 0.8f, out _);
            _field = Art("text_field", InsetColor, out _fieldBorder);
            _toggle = Art("checkbox", InsetColor, out _);
            // The ticked box is the box with its marker drawn over it.
            _toggleOn = GameArt.Composite(_toggle, GameArt.Copy("checkbox_marker", out _)) ?? Plain(GoldColor);
            _white = Plain(Color.white);
        }

        private static Texture2D Art(string sprite, Color fallback, out RectOffset border)
        {
            var copy = GameArt.Copy(sprite, out border);
            if (copy != null) return copy;
            border = new RectOffset(2, 2, 2, 2);
            return Plain(fallback);
        }

        private static Texture2D Plain(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private static GUIStyle Styled(GUIStyle from, Texture2D normal, Texture2D hover, Texture2D down, RectOffset border)
        {
            var style = new GUIStyle(from) { border = border, richText = true };
            style.normal.background = normal;
            style.hover.background = hover ?? normal;
            style.active.background = down ?? normal;
            style.focused.background = hover ?? normal;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = TextColor;
            return style;
        }

        /// <summary>
        /// Built on first use inside OnGUI, because styles copy the engine's own skin.
        /// </summary>
        internal static GUISkin Skin
        {
            get
            {
                if (_skin != null) return _skin;
                var skin = ScriptableObject.CreateInstance<GUISkin>();
                var builtIn = GUI.skin;
                skin.label = new GUIStyle(builtIn.label) { richText = true, fontSize = 14 };
                skin.label.normal.textColor = TextColor;
                skin.box = Styled(builtIn.box, _inset, null, null, _insetBorder);
                skin.window = Styled(builtIn.window, _window, null, null, _windowBorder);
                skin.button = Styled(builtIn.button, _button, _buttonHover, _buttonDown, _buttonBorder);
                skin.button.fontSize = 13;
                skin.toggle = Styled(builtIn.toggle, _toggle, null, null, new RectOffset(2, 2, 2, 2));
                skin.toggle.onNormal.background = skin.toggle.onHover.background = skin.toggle.onActive.background = _toggleOn;
                skin.toggle.onNormal.textColor = skin.toggle.onHover.textColor = TextColor;
                skin.toggle.padding = new RectOffset(24, 4, 2, 2);
                skin.textField = Styled(builtIn.textField, _field, null, null, _fieldBorder);
                skin.textField.fontSize = 13;
                skin.horizontalSlider = Styled(builtIn.horizontalSlider, _inset, null, null, _insetBorder);
                skin.horizontalSliderThumb = Styled(builtIn.horizontalSliderThumb, _button, _buttonHover, _buttonDown, _buttonBorder);
                skin.verticalScrollbar = Styled(builtIn.verticalScrollbar, _inset, null, null, _insetBorder);
                skin.verticalScrollbarThumb = Styled(builtIn.verticalScrollbarThumb, _button, _buttonHover, _buttonDown, _buttonBorder);
                skin.horizontalScrollbar = builtIn.horizontalScrollbar;
                skin.horizontalScrollbarThumb = builtIn.horizontalScrollbarThumb;
                skin.scrollView = builtIn.scrollView;
                _skin = skin;
                return _skin;
            }
        }

        private static GUIStyle Label(int size, TextAnchor anchor, FontStyle font = FontStyle.Normal)
        {
            var style = new GUIStyle(Skin.label) { fontSize = size, alignment = anchor, fontStyle = font, richText = true, wordWrap = false };
            style.normal.textColor = TextColor;
            return style;
        }

        internal static GUIStyle Title => _title ?? (_title = Label(20, TextAnchor.MiddleLeft, FontStyle.Bold));
        internal static GUIStyle Text => _text ?? (_text = Label(14, TextAnchor.MiddleLeft));
        internal static GUIStyle Small => _small ?? (_small = Label(12, TextAnchor.MiddleLeft));
        internal static GUIStyle SmallRight => _smallRight ?? (_smallRight = Label(12, TextAnchor.MiddleRight));
        internal static GUIStyle SmallCenter => _smallCenter ?? (_smallCenter = Label(12, TextAnchor.MiddleCenter));
        internal static GUIStyle TextCenter => _textCenter ?? (_textCenter = Label(14, TextAnchor.MiddleCenter));

        /// <summary>
        /// Scales the GUI by the game's UI scale, which follows the screen's size, times the "UI
        /// scale" setting, and gives the screen's size in those units. Returns the matrix it
        /// replaced, for the caller to put back.
        /// </summary>
        internal static Matrix4x4 BeginScaled(out float w, out float h)
        {
            Matrix4x4 old = GUI.matrix;
            float game = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * PlayerPrefs.GetFloat("GuiScale", 1f);
            float scale = game * Plugin.UiScale.Value;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            w = Screen.width / scale;
            h = Screen.height / scale;
            return old;
        }

        internal static void Label(Rect r, string text, GUIStyle style) => GUI.Label(r, text, style);

        internal static void Window(Rect r) => GUI.Box(r, GUIContent.none, Skin.window);

        internal static void Panel(Rect r) => GUI.Box(r, GUIContent.none, Skin.window);

        internal static void Inset(Rect r) => GUI.Box(r, GUIContent.none, Skin.box);

        /// <summary>
        /// A thin bar in a colour.
        /// </summary>
        internal static void Accent(Rect r, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        /// <summary>
        /// A sprite's own region of its atlas. A null sprite, or one whose region can't be found,
        /// draws nothing.
        /// </summary>
        internal static void Icon(Rect r, Sprite sprite)
        {
            if (!GameArt.UvRect(sprite, out Rect uv)) return;
            GUI.DrawTextureWithTexCoords(r, sprite.texture, uv);
        }

        /// <summary>
        /// A dark track filled to the fraction, which is kept between 0 and 1.
        /// </summary>
        internal static void Bar(Rect r, float fraction, Color color)
        {
            Accent(r, InsetColor);
            Accent(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), r.height), color);
        }

        /// <summary>
        /// A shortcut as a person reads it: "Home", "Ctrl + H".
        /// </summary>
        internal static string KeyName(KeyboardShortcut key) =>
            key.MainKey == KeyCode.None ? "Not set" : string.Join(" + ", key.Modifiers.Select(KeyName).Concat(new[] { KeyName(key.MainKey) }).ToArray());

        private static string KeyName(KeyCode key)
        {
            string name = key.ToString();
            if (name.StartsWith("Alpha")) return name.Substring(5);
            if (name.EndsWith("Control")) return "Ctrl";
            if (name.EndsWith("Shift")) return "Shift";
            if (name.EndsWith("Alt")) return "Alt";
            // "PageUp" reads "Page Up".
            return Regex.Replace(name, "(?<=[a-z])(?=[A-Z0-9])", " ");
        }

        /// <summary>
        /// The text without its rich-text tags, as the game's own text may carry them.
        /// </summary>
        internal static string StripColor(string text) =>
            Regex.Replace(text, @"</?(color|b|i|size|material)(=[^>]*)?>", "");
    }
}
