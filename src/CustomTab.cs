using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye;

// The custom tab. Buttons are things the player makes that run console lines, saved
// between runs of the game.
internal static class CustomTab
{
    static string _name = "";
    static string _line = "";

    const float FormW = 280, Gap = 14, Cols = 3, RowH = 34;

    // Control names, so focus can be checked and moved between the two text boxes.
    const string NameControl = "OdinsEye_ButtonName", LineControl = "OdinsEye_ButtonLine";
    static bool _editing;

    internal static void Draw(Rect r)
    {
        DrawButtons(new(r.x, r.y, r.width - FormW - Gap, r.height));
        DrawForm(new(r.xMax - FormW, r.y, FormW, r.height));

        // The console's shortcuts are unbound while one of these boxes is being typed in.
        string focused = GUI.GetNameOfFocusedControl();
        // Set every draw, so it clears as soon as neither box has focus.
        Menu.SearchFocused = focused == NameControl || focused == LineControl;
    }

    static void DrawButtons(Rect r)
    {
        List<CustomButtons.Button> buttons = CustomButtons.All;
        Ui.Label(new(r.x, r.y, 200, 26), $"<color={Ui.Gold}>Your buttons</color>", Ui.Text);

        if (buttons.Count > 0)
        {
            if (Widgets.Choice(new(r.xMax - 110, r.y, 110, 24), _editing ? "Done" : "Remove...", _editing)) _editing = !_editing;
        }

        float by = r.y + 26 + 4;
        Rect panel = new(r.x, by, r.width, r.yMax - by);
        Ui.Inset(panel);
        Rect content = new(panel.x + 6, panel.y + 6, panel.width - 12, panel.height - 12);

        if (buttons.Count == 0)
        {
            GUI.Label(new(content.x + 4, content.y, content.width - 8, 60), $"<color={Ui.Muted}>No buttons yet. Make one on the right: give it a name and the console line it runs.</color>", Widgets.Wrap);
            return;
        }

        float bw = (content.width - SuggestRowH - 12) / Cols;
        // Cols is a float, so the division isn't truncated: 7 buttons give 3 rows.
        int rows = Mathf.CeilToInt(buttons.Count / Cols);
        Rect view = new(0, 0, content.width - SuggestRowH, rows * RowH);
        _scroll = GUI.BeginScrollView(content, _scroll, view);
        for (int i = 0; i < buttons.Count; i++)
        {
            CustomButtons.Button b = buttons[i];
            // Three per row: button 4 sits in column 1 of row 1.
            Rect cell = new(i % 3 * (bw + 6), i / 3 * RowH, bw, RowH - 6);
            if (_editing)
            {
                if (GUI.Button(cell, new GUIContent($"<color={Ui.Danger}>Remove</color> {b.Name}", "~" + b.Line)))
                {
                    CustomButtons.Remove(b);
                    break; // the list changed under this loop
                }
                continue;
            }

            Run(cell, b.Name, b.Line);
        }
        GUI.EndScrollView();
    }

    // A line may hold several commands separated by ;. The button is only on when the game
    // would run all of them, and it runs exactly what the line says.
    static void Run(Rect r, string label, string line)
    {
        List<string> lines = Split(line);
        // Only the first word of each command is checked. An empty line is never enabled.
        bool allGood = lines.Count > 0 && lines.All(l => Commands.CanRun(l.Split(' ')[0]));

        // Why not, without sending a command to find out.
        string unknown = lines.Select(l => l.Split(' ')[0]).FirstOrDefault(c => !Commands.Exists(c));
        // An unknown name is reported ahead of a command that exists but can't run now.
        string problem = unknown != null ? $"~\"{unknown}\" isn't a console command" : allGood ? line : $"~The game won't run this right now: {line}";

        bool enabled = GUI.enabled;
        GUI.enabled = enabled && allGood;
        bool run = GUI.Button(r, new GUIContent(label, problem));
        GUI.enabled = enabled;
        if (!run) return;

        GUIUtility.keyboardControl = 0;
        // Each command runs separately, so after "a; b" LastCommand holds only "b".
        foreach (string l in lines) Commands.Run(l);
    }

    // What can be completed for the line being typed. Cached per line, so a command's tab
    // completion isn't asked again while the line stays the same.
    static List<Suggestion> _suggested = new();
    static string _suggestedFor;

    static List<Suggestion> Suggestions(string line)
    {
        // Same text as last time returns the cached list without asking any command again.
        if (line == _suggestedFor) return _suggested;
        _suggestedFor = line;
        return _suggested = FindSuggestions(line);
    }

    static List<Suggestion> FindSuggestions(string line)
    {
        List<Suggestion> found = new();
        // Only the text after the last ; is completed.
        string lastPart = line.Substring(line.LastIndexOf(';') + 1).TrimStart();
        int space = lastPart.IndexOf(' ');
        // No space yet means the command name itself is being typed.
        if (space < 0)
        {
            var commands = new Dictionary<string, Terminal.ConsoleCommand>(); // only the first command of each name is reachable
            foreach (Terminal.ConsoleCommand c in Commands.Visible()) commands[c.Command] = c;
            foreach (string name in Widgets.Matches(commands.Keys, lastPart, MaxSuggestions, true))
            {
                Terminal.ConsoleCommand command = commands[name];
                string note = command.Description;
                if (!Commands.CanRun(command.Command)) note = (command.IsCheat ? "(needs dev commands) " : "(can't run here) ") + note;
                found.Add(new() { Text = command.Command, Note = note });
            }
            return found;
        }

        string word = lastPart.Substring(0, space);
        string rest = lastPart.Substring(space + 1);
        // Only the first argument is suggested: "spawn Bo" gets options, "spawn Boar 3" gets none.
        if (rest.Contains(" ") || Commands.Find(word) == null) return found;

        // The command's own tab options for its first argument.
        foreach (string option in Widgets.Matches(Commands.Options(word), rest, MaxSuggestions, false))
        {
            found.Add(new() { Text = option });
        }
        return found;
    }

    // The first name before the command being typed that isn't a real command. The last
    // command only counts once it's closed with ;.
    static string UnknownEarlier(string line)
    {
        List<string> lines = Split(line);
        bool thisOneDone = line.TrimEnd().EndsWith(";");
        // "tame; fo" checks only "tame"; "tame; fo;" checks both.
        for (int i = 0; i < lines.Count - (thisOneDone ? 0 : 1); i++)
        {
            string name = lines[i].Split(' ')[0];
            if (!Commands.Exists(name)) return name;
        }
        return null;
    }

    static void Accept(string text)
    {
        string line = _line ?? "";
        // Replaces the word being typed: "spawn Bo" plus "Boar" gives "spawn Boar ", with a
        // trailing space ready for the next word.
        int at = Mathf.Max(line.LastIndexOf(' '), line.LastIndexOf(';')) + 1;
        _line = line.Substring(0, at) + text + " ";
        GUI.FocusControl(LineControl); // the line is what needs the caret at its end
        _moveToEnd = true;
        // The frame is kept so the caret move can give up if focus never arrives.
        _moveToEndFrame = Time.frameCount;
    }

    const float SuggestH = 124;
    const float SuggestRowH = 20;
    const int MaxSuggestions = 5; // enough to see where the list stops, without covering the buttons above
    static bool _moveToEnd;

    class Suggestion
    {
        internal string Text;
        internal string Note;
    }

    static int _moveToEndFrame;

    static void DrawSuggestions(Rect r)
    {
        string line = _line ?? "";

        List<Suggestion> suggestions = Suggestions(line);

        string unknown = UnknownEarlier(line);
        if (suggestions.Count > 0 && unknown != null)
        {
            GUI.Label(new(r.x, r.y, r.width, SuggestRowH - 2), $"<color={Ui.Danger}>\"{unknown}\" isn't a console command.</color>", Widgets.Wrap);
            // The warning takes one row and pushes the list down.
            r = new(r.x, r.y + SuggestRowH, r.width, r.height - SuggestRowH);
        }

        if (suggestions.Count == 0)
        {
            // What's under the box when there's nothing to complete it with: the command
            // being typed, the bad name when something in it isn't a command, or how to use
            // this at all.
            Terminal.ConsoleCommand command = Commands.Find(line.Substring(line.LastIndexOf(';') + 1).Trim().Split(' ')[0]);
            // Unlike UnknownEarlier, this also checks the command still being typed.
            string unknown2 = Split(line).Select(l => l.Split(' ')[0]).FirstOrDefault(c => !Commands.Exists(c));
            string note = unknown2 != null ? $"<color={Ui.Danger}>\"{unknown2}\" isn't a console command.</color>" :
                          command != null ? $"<color={Ui.Gold}>{command.Command}</color> <color={Ui.Muted}>{command.Description}</color>" :
                          $"<color={Ui.Muted}>Start typing a console command: suggestions show up here. Tab takes the first one. Several at once: separate them with ;</color>";
            GUI.Label(r, note, Widgets.Wrap);
            return;
        }

        Ui.Inset(r);
        for (int i = 0; i < suggestions.Count; i++)
        {
            Suggestion suggestion = suggestions[i];
            // Rows are 23 apart: the row height plus a 3-pixel gap.
            Rect row = new(r.x + 4, r.y + 4 + i * (SuggestRowH + 3), r.width - 8, SuggestRowH);
            string label = suggestion.Note != null ? $"{suggestion.Text}  <color={Ui.Muted}>{suggestion.Note}</color>" : suggestion.Text;
            if (GUI.Button(row, new GUIContent(label, "~Tab or click to use it"), Widgets.SuggestionStyle)) Accept(suggestion.Text);
        }
    }

    /// <summary>
    /// Empty pieces are dropped: " a ;; b " gives "a" and "b".
    /// </summary>
    static List<string> Split(string line) => line.Split(';').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    static Vector2 _scroll;

    static void DrawForm(Rect r)
    {
        Ui.Inset(r);
        float x = r.x + 10, w = r.width - (x - r.x) - 10;
        float y = r.y + 8;

        Widgets.Header(x, ref y, w, "New button");
        Ui.Label(new(x, y, w, 20), "Name", Ui.Small); y += 20;
        GUI.SetNextControlName(NameControl);
        _name = GUI.TextField(new(x, y, w, 26), _name ?? "", 30);
        y += 32;

        Ui.Label(new(x, y, w, 20), "Console line", Ui.Small); y += 20;

        // Tab takes the first suggestion, but only while this box has focus.
        Event ev = Event.current;
        // A Tab key event and a '\t' character event are both used up. Only the key event takes a
        // suggestion, so one press accepts once.
        if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Tab || ev.character == '\t') && GUI.GetNameOfFocusedControl() == LineControl)
        {
            if (ev.keyCode == KeyCode.Tab)
            {
                List<Suggestion> suggestions = Suggestions(_line ?? "");
                if (suggestions.Count > 0) Accept(suggestions[0].Text);
            }
            ev.Use(); // Unity's focus navigation would take this otherwise
        }

        GUI.SetNextControlName(LineControl);
        _line = GUI.TextField(new(x, y, w, 26), _line ?? "", 200);
        // Five frames without focus drop the pending move.
        if (_moveToEnd && Time.frameCount > _moveToEndFrame + 5) _moveToEnd = false; // the box never got focus, so don't move the caret later
        if (_moveToEnd && GUI.GetNameOfFocusedControl() == LineControl)
        {
            _moveToEnd = false;
            TextEditor edit = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            edit.text = _line; // Unity caches this line and doesn't see the change otherwise
            edit.MoveTextEnd();
        }
        y += 30;

        DrawSuggestions(new(x, y, w, SuggestH));
        y += SuggestH + 4;

        bool enabled = GUI.enabled;
        GUI.enabled = enabled && Commands.LastCommand != null;
        if (GUI.Button(new(x, y, w, 26), new GUIContent("Use the last command", $"~{Commands.LastCommand}")))
        {
            _line = Commands.LastCommand;
            GUIUtility.keyboardControl = 0;
        }

        List<string> lines = Split(_line);
        // Names only need to exist, not be runnable now, so a button can be saved for later.
        GUI.enabled = enabled && _name.Trim().Length > 0 && lines.Count > 0 && lines.All(p => Commands.Exists(p.Split(' ')[0]));
        if (GUI.Button(new(x, y + 32, w, 30), "Add button"))
        {
            // Rejoined as "; ", so "a;b" is stored as "a; b".
            CustomButtons.Add(_name.Trim(), string.Join("; ", Split(_line).ToArray())); // the game separates commands with ;
            _name = _line = "";
            GUIUtility.keyboardControl = 0;
        }
        GUI.enabled = enabled;
    }
}

// Buttons the player has made, as "name<TAB>console line" lines in a file of their own in
// BepInEx's config folder.
internal static class CustomButtons
{
    internal class Button
    {
        internal string Name;
        internal string Line; // a full console line, may hold several (kept joined by ";")
    }

    static readonly string FilePath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "OdinsEye.buttons.txt");

    static List<Button> _all;
    internal static List<Button> All
    {
        get
        {
            // Read from disk once per run; after that the list in memory is the source and every
            // change rewrites the file.
            if (_all != null) return _all;
            _all = new();
            if (!System.IO.File.Exists(FilePath)) return _all;
            foreach (string l in System.IO.File.ReadAllLines(FilePath))
            {
                string[] cells = l.Split('\t');
                // A line that doesn't split into exactly two non-empty cells is skipped.
                if (cells.Length == 2 && cells[0].Length > 0 && cells[1].Length > 0) _all.Add(new() { Name = cells[0], Line = cells[1] });
            }
            return _all;
        }
    }

    internal static void Add(string name, string line)
    {
        // Tabs become spaces, or the saved line would split into three cells and be dropped on the
        // next load.
        All.Add(new() { Name = name.Replace('\t', ' '), Line = line.Replace('\t', ' ') });
        Save();
    }

    internal static void Remove(Button button)
    {
        All.Remove(button);
        Save();
    }

    static void Save()
    {
        try
        {
            System.IO.File.WriteAllLines(FilePath, All.Select(b => $"{b.Name}\t{b.Line}"));
        }
        catch (System.IO.IOException e)
        {
            Plugin.Log.LogWarning($"Couldn't save your buttons: {e.Message}");
        }
    }
}
