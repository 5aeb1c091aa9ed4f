using System.Collections.Generic;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// The pieces every tab is built from: buttons that know whether the server lets
    /// this player run them, toggles that read back what the game is actually doing,
    /// rows of small help, and the name box with its autocomplete.
    ///
    /// Colours, fonts and the shared plain frame live in <see cref="Ui"/>; this class
    /// does what sits on them.
    /// </summary>
    internal static class Widgets
    {
        internal const float RowH = 30f;
        internal const float HeaderH = 26f;

        // --- search boxes -------------------------------------------------

        /// <summary>
        /// The single-line box every search on this menu uses, with its named control set up
        /// and the hint showing while it is empty and unfocused. Menu.SearchFocused is set to
        /// whether this box has the focus.
        /// </summary>
        internal static string SearchField(Rect r, string text, string control, string placeholder)
        {
            // The name attaches to the next control drawn, so it has to come right before the
            // TextField.
            GUI.SetNextControlName(control);
            // Search text is capped at 40 characters.
            text = GUI.TextField(r, text ?? "", 40);
            // Each call overwrites this, so with several boxes in a frame the last one drawn
            // decides.
            Menu.SearchFocused = GUI.GetNameOfFocusedControl() == control;
            // Drawn after the box so the hint sits on top of it, and only while there is nothing
            // typed for it to hide.
            if (string.IsNullOrEmpty(text) && !Menu.SearchFocused)
            {
                Ui.Label(new Rect(r.x + 8f, r.y, r.width, r.height),
                    $"<color={Ui.Muted}>{placeholder}</color>", Ui.Small);
            }
            return text;
        }

        // --- player picker ------------------------------------------------

        /// <summary>Every player on the server except yourself: the picker's raw list.</summary>
        internal static List<ZNet.PlayerInfo> OtherPlayers()
        {
            var all = new List<ZNet.PlayerInfo>();
            var net = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
            // You are recognised by name, so a player with the same name as you is left out too.
            var me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            if (net != null)
            {
                foreach (var info in net)
                    if (info.m_name != me) all.Add(info);
            }
            // Empty rather than null when there is no network, so callers can loop at once.
            return all;
        }

        /// <summary>
        /// Names that fit what has been typed: an exact one first (only with keepExact), then names
        /// starting with it (shorter first), then names containing it, up to max in all.
        /// </summary>
        internal static List<string> Matches(IEnumerable<string> names, string typed, int max, bool keepExact)
        {
            string key = (typed ?? "").ToLowerInvariant();
            var starts = new List<string>();
            var contains = new List<string>();
            string exact = null;
            // Nothing typed gives no suggestions at all.
            if (key.Length == 0) return starts;
            foreach (string name in names)
            {
                if (name == null) continue;
                string low = name.ToLowerInvariant();
                // An exact match never goes into starts or contains, so without keepExact it is
                // left out entirely.
                if (low == key) exact = name;
                else if (low.StartsWith(key)) starts.Add(name);
                else if (low.Contains(key)) contains.Add(name);
            }
            // Typing "bo" against Bob, Bonemass and Abo gives Bob, Bonemass, then Abo. Ties in
            // length go in ordinal order.
            System.Comparison<string> byShortest = (a, b) =>
                a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length);
            starts.Sort(byShortest);
            contains.Sort(byShortest);
            var result = new List<string>();
            if (keepExact && exact != null) result.Add(exact);
            foreach (string s in starts) { if (result.Count < max) result.Add(s); }
            foreach (string s in contains) { if (result.Count < max) result.Add(s); }
            return result;
        }

        // --- help text ----------------------------------------------------

        private static GUIStyle _wrap;

        internal static GUIStyle Wrap
        {
            get
            {
                // Built on first use, because GUI styles can only be made while the GUI is
                // drawing.
                if (_wrap == null) _wrap = new GUIStyle(Ui.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
                return _wrap;
            }
        }

        // --- compact buttons for dense rows -------------------------------

        private static GUIStyle _smallButton;
        private static GUISkin _smallButtonFor;

        /// <summary>A smaller button style for rows with several actions.</summary>
        internal static GUIStyle SmallButton
        {
            get
            {
                // Rebuilt whenever the skin changes, so it follows the current skin's button.
                if (_smallButton == null || _smallButtonFor != GUI.skin)
                {
                    _smallButtonFor = GUI.skin;
                    _smallButton = new GUIStyle(GUI.skin.button) { fontSize = 12, padding = new RectOffset(2, 2, 2, 2) };
                }
                return _smallButton;
            }
        }

        // --- autocomplete -------------------------------------------------

        private static GUIStyle _suggestion;

        internal static GUIStyle SuggestionStyle
        {
            get
            {
                if (_suggestion == null)
                {
                    _suggestion = new GUIStyle(Ui.Small)
                    {
                        wordWrap = false,
                        clipping = TextClipping.Clip,
                        padding = new RectOffset(6, 4, 1, 1)
                    };
                    _suggestion.hover.textColor = Ui.GoldColor;
                }
                return _suggestion;
            }
        }

        // --- labels -------------------------------------------------------

        internal static void Header(float x, ref float y, float w, string text)
        {
            Ui.Label(new Rect(x, y, w, HeaderH), $"<color={Ui.Gold}>{text}</color>", Ui.Text);
            y += HeaderH;
        }

        internal static void Note(float x, ref float y, float w, string text)
        {
            // Measured, so wrapped text pushes what follows down instead of running under it.
            var message = new GUIContent($"<color={Ui.Muted}>{text}</color>");
            // At least 20 high, so even a short note keeps its line.
            float h = Mathf.Max(20f, Wrap.CalcHeight(message, w));
            GUI.Label(new Rect(x, y, w, h), message, Wrap);
            // 2 of spacing below each note.
            y += h + 2f;
        }

        // --- commands -----------------------------------------------------

        /// <summary>
        /// A button that runs a console command. Not drawn at all if the command doesn't exist,
        /// dimmed if this player may not run it (or, with adminOnly, isn't an admin). With confirm
        /// set, the menu asks first.
        ///
        /// The full line sits in the hint, so what a button does can be checked before it runs.
        /// </summary>
        internal static bool Command(Rect r, string label, string line, string confirm = null, bool adminOnly = false, GUIStyle style = null)
        {
            // The first word of the line is the command checked for. A line with no spaces is
            // checked as a whole.
            string name = line.Split(' ')[0];
            if (!Commands.Exists(name)) return false;

            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Commands.CanRun(name) && (!adminOnly || Commands.IsAdmin);
            // A dimmed IMGUI button reports no click, so a command the player may not run never
            // fires.
            bool clicked = GUI.Button(r, new GUIContent(label, line), style ?? GUI.skin.button);
            GUI.enabled = enabled;
            if (!clicked) return false;

            // Off the button first, or Enter and Space keep firing it on every frame
            // after and carry on into whatever the menu has moved underneath to.
            GUIUtility.keyboardControl = 0;
            // With confirm set nothing runs now; the line goes to the menu's question and runs
            // only if it is accepted.
            if (confirm != null) Menu.Ask(confirm, line);
            else Commands.Run(line);
            return true;
        }

        /// <summary>
        /// A checkbox wired between two commands: it shows the state it is given, and
        /// clicking it sends the line that flips that state.
        /// </summary>
        internal static void Switch(Rect r, string label, bool on, string onLine, string offLine)
        {
            // Picked before drawing: a switch that is on sends offLine, and one that is off sends
            // onLine.
            string line = on ? offLine : onLine;
            string name = line.Split(' ')[0];
            if (!Commands.Exists(name)) return;

            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Commands.CanRun(name);
            bool clicked = GUI.Toggle(r, on, new GUIContent(label, line));
            GUI.enabled = enabled;
            // The toggle returns its new state, which differs from on only on the frame it was
            // clicked.
            if (clicked != on)
            {
                // Focus off the toggle, or Enter and Space keep flipping it.
                GUIUtility.keyboardControl = 0;
                Commands.Run(line);
            }
        }

        /// <summary>Row of commands, dividing the width between them.</summary>
        internal static void CommandRow(float x, ref float y, float w, string[] labels, string[] lines)
        {
            // Width split into equal cells with 6 between them; 300 wide with three labels gives
            // (300 - 12) / 3 = 96 each. lines is read at the same index, so it needs at least as
            // many entries as labels.
            float cell = (w - (labels.Length - 1) * 6f) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
                Command(new Rect(x + i * (cell + 6f), y, cell, HeaderH), labels[i], lines[i]);
            // Buttons are HeaderH high in a RowH row, leaving 4 of space below them.
            y += RowH;
        }

        internal static bool Choice(Rect r, string label, bool selected, string tooltip = null)
        {
            // The selected one is marked by colour and bold text only.
            return GUI.Button(r, new GUIContent(selected ? $"<color={Ui.Gold}><b>{label}</b></color>" : label, tooltip));
        }

        // --- cheats ---------------------------------------------------------

        internal const string OwnCheat = "~Odin's Eye's own cheat: there's no console command for this.";

        internal static bool CheatButton(Rect r, string label)
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Cheats.Allowed;
            bool clicked = GUI.Button(r, new GUIContent(label, OwnCheat));
            GUI.enabled = enabled;
            return clicked;
        }

        internal static void CheatPair(float x, ref float y, float w, string left, System.Action onLeft, string right, System.Action onRight)
        {
            const float g = 6f;
            float half = (w - g) * 0.5f;
            if (CheatButton(new Rect(x, y, half, HeaderH), left)) onLeft();
            // With right null only the left half gets a button.
            if (right != null && CheatButton(new Rect(x + half + g, y, half, HeaderH), right)) onRight();
            y += RowH;
        }

        internal static bool CheatSwitch(Rect r, string label, bool on)
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Cheats.Allowed;
            bool clicked = GUI.Toggle(r, on, new GUIContent(label, OwnCheat));
            GUI.enabled = enabled;
            if (clicked != on) GUIUtility.keyboardControl = 0;
            // Only returns the new state; the caller has to apply it.
            return clicked;
        }
    }
}
