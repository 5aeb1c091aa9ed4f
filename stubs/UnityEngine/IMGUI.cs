// Stand-in for the engine's IMGUI system (UnityEngine.dll): each frame runs OnGUI once for each
// input event and once for repaint, and keeps the GUI coordinate space (GUI.matrix, and groups and
// scroll views that offset and clip), control ids, names and state objects. GUIRecord is the host's
// handle: what the last repaint pass drew, which the example prints as the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    internal static class IMGUI
    {
        struct Clip
        {
            public Rect rect;     // visible area, before GUI.matrix
            public Vector2 origin; // where local (0, 0) is, before GUI.matrix
            public object owner;
        }

        static readonly List<Clip> s_clips = new List<Clip>();
        static readonly Dictionary<int, object> s_states = new Dictionary<int, object>();
        static Matrix4x4 s_matrix = Matrix4x4.identity, s_inverse = Matrix4x4.identity;
        static Dictionary<int, string> s_names = new Dictionary<int, string>(), s_lastNames = new Dictionary<int, string>();
        static int s_lastId;
        static List<GUIRecord.Control> s_record;
        static bool s_inPass;
        internal static string NextName, FocusName;

        internal static void Frame(List<Event> events, Action onGUI)
        {
            foreach (var e in events) Pass(e, onGUI);
            s_record = new List<GUIRecord.Control>();
            Pass(new Event { type = EventType.Repaint, mousePosition = Input.pointer }, onGUI);
            GUIRecord.LastFrame = s_record.AsReadOnly();
            s_record = null;
            FocusName = null;
        }

        static void Pass(Event e, Action onGUI)
        {
            GUI.BeginPass();
            s_clips.Clear();
            s_lastId = 0;
            NextName = null;
            s_names = new Dictionary<int, string>();
            Event.current = e;
            s_inPass = true;
            try { onGUI(); }
            finally
            {
                s_inPass = false;
                Event.current = null;
                s_clips.Clear();
                Matrix = Matrix4x4.identity;
                s_lastNames = s_names;
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
        }

        // ---------------------------------------------------------------- coordinates

        internal static Matrix4x4 Matrix
        {
            get => s_matrix;
            set { s_matrix = value; s_inverse = value.inverse; }
        }

        static Vector2 Origin => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].origin : Vector2.zero;

        internal static Vector2 ToLocal(Vector2 screen) => s_inPass ? (Vector2)s_inverse.MultiplyPoint3x4(screen) - Origin : screen;
        internal static Vector2 ToScreen(Vector2 local) => s_inPass ? (Vector2)s_matrix.MultiplyPoint3x4(local + Origin) : local;

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));

        /// <summary>Whether the current event's mouse is on the rect and inside the open clips.</summary>
        internal static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e == null) return false;
            Vector2 p = s_inverse.MultiplyPoint3x4(e.screenMouse);
            if (s_clips.Count > 0 && !s_clips[s_clips.Count - 1].rect.Contains(p)) return false;
            return r.Contains(p - Origin);
        }

        internal static void PushClip(Rect r, Vector2 contentOffset, object owner)
        {
            var o = Origin;
            var rect = new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
            var visible = s_clips.Count > 0 ? Intersect(rect, s_clips[s_clips.Count - 1].rect) : rect;
            s_clips.Add(new Clip { rect = visible, origin = rect.position + contentOffset, owner = owner });
        }

        internal static object PopClip()
        {
            if (s_clips.Count == 0) { Debug.LogError("GUI: EndGroup or EndScrollView without a Begin"); return null; }
            var c = s_clips[s_clips.Count - 1];
            s_clips.RemoveAt(s_clips.Count - 1);
            return c.owner;
        }

        // ---------------------------------------------------------------- ids, names, state

        internal static int NewId()
        {
            int id = ++s_lastId;
            if (NextName != null)
            {
                s_names[id] = NextName;
                if (NextName == FocusName) { GUIUtility.keyboardControl = id; FocusName = null; }
                NextName = null;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            // An id already handed out in this pass is named by this pass, a later one by the last pass.
            var names = id <= s_lastId ? s_names : s_lastNames;
            return id != 0 && names.TryGetValue(id, out var n) ? n : "";
        }

        internal static int IdOf(string name)
        {
            foreach (var names in new[] { s_names, s_lastNames })
                foreach (var pair in names)
                    if (pair.Value == name) return pair.Key;
            return 0;
        }

        internal static object State(Type t, int id)
        {
            if (!s_states.TryGetValue(id, out var o) || o.GetType() != t) s_states[id] = o = Activator.CreateInstance(t, true);
            return o;
        }

        // ---------------------------------------------------------------- record

        static readonly Regex s_tags = new Regex(@"</?(b|i|size|color|material|quad)\b[^>]*>");

        internal static string StripTags(string text) => s_tags.Replace(text ?? "", "");

        internal static void Record(string kind, Rect r, string text, string tooltip, Texture image, bool on = false, float value = 0f, bool focused = false)
        {
            if (s_record == null) return;
            var o = Origin;
            var m = new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
            if (s_clips.Count > 0)
            {
                m = Intersect(m, s_clips[s_clips.Count - 1].rect);
                if (m.width <= 0f || m.height <= 0f) return;
            }
            Vector3 a = s_matrix.MultiplyPoint3x4(new Vector3(m.xMin, m.yMin)), b = s_matrix.MultiplyPoint3x4(new Vector3(m.xMax, m.yMax));
            s_record.Add(new GUIRecord.Control
            {
                Kind = kind,
                Rect = Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)),
                Text = text ?? "",
                Tooltip = tooltip ?? "",
                Image = image != null ? image.name : "",
                Enabled = GUI.enabled,
                On = on,
                Value = value,
                Focused = focused
            });
        }
    }

    /// <summary>What the last frame's repaint pass drew, in draw order: the screen as the host sees it.</summary>
    public static class GUIRecord
    {
        public sealed class Control
        {
            /// <summary>label, box, button, toggle, textfield, slider or texture.</summary>
            public string Kind { get; internal set; }
            /// <summary>On the screen (after GUI.matrix and scroll offsets), cut to the visible part.</summary>
            public Rect Rect { get; internal set; }
            /// <summary>The content's text as given, rich-text tags kept; a text field's text.</summary>
            public string Text { get; internal set; }
            public string Tooltip { get; internal set; }
            /// <summary>The name of the drawn texture or the content's image, or "".</summary>
            public string Image { get; internal set; }
            public bool Enabled { get; internal set; }
            /// <summary>A toggle's state.</summary>
            public bool On { get; internal set; }
            /// <summary>A slider's value.</summary>
            public float Value { get; internal set; }
            /// <summary>Whether a text field has the keyboard focus.</summary>
            public bool Focused { get; internal set; }
            public string PlainText => IMGUI.StripTags(Text);

            static string F(float v, string format = "0.#") => v.ToString(format, CultureInfo.InvariantCulture);

            public override string ToString()
            {
                var s = new StringBuilder(Kind).Append(" (").Append(F(Rect.x)).Append(',').Append(F(Rect.y)).Append(' ')
                    .Append(F(Rect.width)).Append('x').Append(F(Rect.height)).Append(") \"").Append(Text.Replace("\n", "\\n")).Append('"');
                if (Image.Length > 0) s.Append(" image \"").Append(Image).Append('"');
                if (Kind == "toggle") s.Append(On ? " on" : " off");
                if (Kind == "slider") s.Append(" value ").Append(F(Value, "0.###"));
                if (Focused) s.Append(" focused");
                s.Append(Enabled ? " enabled" : " disabled");
                if (Tooltip.Length > 0) s.Append(" tooltip \"").Append(Tooltip.Replace("\n", "\\n")).Append('"');
                return s.ToString();
            }
        }

        public static IReadOnlyList<Control> LastFrame { get; internal set; } = new Control[0];

        /// <summary>The first control drawn (of the kind, if given) whose text is the given one, with or
        /// without its rich-text tags; null if none.</summary>
        public static Control Find(string text, string kind = null)
        {
            var ofKind = LastFrame.Where(c => kind == null || c.Kind == kind).ToList();
            return ofKind.FirstOrDefault(c => c.Text == text) ?? ofKind.FirstOrDefault(c => c.PlainText == text);
        }

        /// <summary>One line per control, as the example prints the screen.</summary>
        public static string Dump() => string.Join("\n", LastFrame.Select(c => c.ToString()).ToArray());
    }
}
