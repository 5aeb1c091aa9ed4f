using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinsEye;

/// <summary>
/// The overlay drawn from OnGUI. Its state is static, so the Harmony patches can read IsOpen and
/// the tabs can call Ask and Show.
/// </summary>
internal class Menu : MonoBehaviour
{
    internal static bool IsOpen { get; private set; }

    private const float W = 840f, H = 560f;
    private const float Pad = 18f;
    private const float TitleH = 34f, TabsH = 32f, BannerH = 34f, FooterH = 26f;

    internal static bool SearchFocused;

    private static readonly Tab[] Tabs = new[]
    {
        Tab.Player, Tab.Skills, Tab.Buffs, Tab.Spawn, Tab.World, Tab.Teleport, Tab.Creatures, Tab.Admin,
        Tab.Inspect, Tab.Custom
    };

    private static Tab _tab;
    /// <summary>
    /// A question is pending while _askText is not null. _askLine is the command that Yes runs, and
    /// the two are always set and cleared together.
    /// </summary>
    private static string _askText, _askLine;
    private static bool _dragging;
    private static Vector2 _dragFrom;
    private static Vector2 _offset;

    internal static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    internal static void Open()
    {
        IsOpen = true;
        // Drop keyboard focus, so a field a game dialog left focused can't take the
        // typed numbers away from the sliders and text boxes here.
        GUIUtility.keyboardControl = 0;
        _tab = Plugin.LastTab.Value;
        _offset = Plugin.WindowOffset.Value;
    }

    internal static void Close()
    {
        IsOpen = false;
        // Clearing the search and any pending question here means a reopened menu starts with
        // neither.
        Search.Text = "";
        SearchFocused = false;
        _askLine = null;
        _askText = null;
    }

    /// <summary>
    /// With AskFirst off, the command runs at once. Otherwise it waits for the dialog, and a second
    /// Ask before an answer replaces the first.
    /// </summary>
    internal static void Ask(string question, string line)
    {
        if (!Plugin.AskFirst.Value)
        {
            Commands.Run(line);
            return;
        }

        _askText = question;
        _askLine = line;
    }

    private void OnGUI()
    {
        if (!IsOpen) return;

        var old = GUI.skin;
        GUI.skin = Ui.Skin;

        // Scaled by the game's UI scale, like the game's own windows, so it is the
        // same size on a 4K screen as at 1080p. Mouse positions are divided to match.
        var save = Ui.BeginScaled(out float sw, out float sh);
        // The finally puts back the game's matrix and skin even if a tab throws. Without it, the
        // game's own IMGUI would be drawn scaled and in this skin.
        try
        { DrawAll(sw, sh, save, old); }
        finally
        {
            GUI.matrix = save;
            GUI.skin = old;
        }
    }

    private void DrawAll(float sw, float sh, Matrix4x4 save, GUISkin old)
    {
        // Escape is handled before anything is drawn and is used up. It dismisses the question
        // first, then clears the search, and only then closes.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            Event.current.Use();
            if (_askText != null) { _askText = null; _askLine = null; }
            else if (Search.Showing) { Search.Text = ""; GUIUtility.keyboardControl = 0; }
            else Close();
            return;
        }

        // Centred in the scaled screen, then shifted by the drag offset. With sw = 1920, x = (1920
        // - 840) / 2 = 540 plus offset.x.
        var r = new Rect((sw - W) * 0.5f + _offset.x, (sh - H) * 0.5f + _offset.y, W, H);
        var search = Search.Box(new Rect(r.x + Pad, r.y + Pad, r.width - 36f - 40f, 34f));
        bool asking = _askText != null;
        bool open = !asking && Search.Showing;

        // The drag handle is the title bar left of the search box. There is no dragging while a
        // question is open.
        if (!asking) Drag(new Rect(r.x, r.y, search.x - 10f - r.x, 34f + Pad), sw, sh);

        var ev = Event.current;
        bool overList = open && (ev.isMouse || ev.type == EventType.ScrollWheel) && Search.ResultsRect(search).Contains(ev.mousePosition);
        var realType = ev.type;
        // While the results list is open, the game takes its window scroll and zoom
        // off this OnGUI event, even when the mouse is over the list, so the list had
        // to close before it could scroll. Hidden from the game for that event only.
        if (overList) ev.type = EventType.Ignore;

        SearchFocused = false;
        // Disabled while asking, so the window behind the dialog takes no clicks.
        GUI.enabled = !asking;
        DrawWindow(r, search);
        GUI.enabled = true;

        // The real type is put back so DrawResults below still gets the event.
        if (overList) ev.type = realType;

        if (Search.Focused) SearchFocused = true;

        // Clicks land on the game's own focus model, not the search box's.
        if (GUIUtility.keyboardControl != 0 && string.IsNullOrEmpty(GUI.GetNameOfFocusedControl()))
            GUIUtility.keyboardControl = 0;

        // Drawn after the window, so the list sits above the tab under it.
        if (open) Search.DrawResults(search);

        if (asking) DrawAsk(r);

        GUI.matrix = save;
        GUI.skin = old;
    }

    internal static void Show(Tab tab)
    {
        _tab = tab;
        SearchFocused = false;
        Plugin.LastTab.Value = tab;
    }

    // Which tabs are currently shown, so the search can leave the hidden ones out.
    // The config is read when the list is built and re-read when it changes.
    private static readonly List<Tab> Visible = new();
    private static string _hiddenFor;

    internal static bool IsShown(Tab tab) => VisibleTabs().Contains(tab);

    private static List<Tab> VisibleTabs()
    {
        var hidden = Plugin.HiddenTabs.Value ?? "";
        // Cached against the config string and rebuilt only when it changes. A built list is never
        // empty.
        if (hidden == _hiddenFor && Visible.Count > 0) return Visible;
        _hiddenFor = hidden;

        // Names are trimmed and compared without case, so " spawn, ADMIN" hides Spawn and Admin.
        // Unknown names are ignored.
        var off = new HashSet<string>(hidden.Split(',').Select(s => s.Trim().ToLowerInvariant()));
        Visible.Clear();
        foreach (var t in Tabs)
            if (!off.Contains(t.ToString().ToLowerInvariant())) Visible.Add(t);
        // Never let a bad config hide every tab.
        if (Visible.Count == 0) Visible.AddRange(Tabs);
        return Visible;
    }

    private void DrawWindow(Rect r, Rect searchBox)
    {
        Ui.Window(r);

        float left = r.x + Pad, top = r.y + Pad, w = r.width - 36f;

        Ui.Label(new Rect(left, top, w, TitleH), "Odin's Eye", Ui.Title);
        Search.DrawBox(searchBox);

        // Close, at the popup's own top-right, out of the way of the search box.
        if (GUI.Button(new Rect(r.xMax - Pad - 30f, top + 2f, 30f, FooterH), "X")) Close();
        top += TitleH;

        DrawTabs(new Rect(left, top, w, TabsH));
        top += TabsH + 6f;

        DrawBanner(new Rect(left, top, w, BannerH));
        top += BannerH + 8f;

        var body = new Rect(left, top, w, r.yMax - Pad - FooterH - 8f - top);
        Ui.Inset(body);
        DrawTab(new Rect(body.x + 12f, body.y + 10f, body.width - 24f, body.height - 20f));

        DrawFooter(new Rect(left, r.yMax - Pad - FooterH, w, FooterH));
    }

    // Dragging the empty title bar moves the window by an offset from the centre of
    // the screen. The offset is saved when the drag ends.
    private static void Drag(Rect handle, float sw, float sh)
    {
        var ev = Event.current;
        if (ev.type == EventType.MouseDown && ev.button == 0 && handle.Contains(ev.mousePosition))
        {
            _dragging = true;
            // Kept relative to the offset, so the window stays under the point where it was
            // grabbed.
            _dragFrom = ev.mousePosition - _offset;
            ev.Use();
            return;
        }

        if (_dragging && ev.type == EventType.MouseDrag)
        {
            var o = ev.mousePosition - _dragFrom;
            // Keep it on the screen: the window is centred, so the offset can only push
            // it half a screen each way.
            float mx = (sw - W) * 0.5f, my = (sh - H) * 0.5f;
            o.x = Mathf.Clamp(o.x, -mx, mx);
            o.y = Mathf.Clamp(o.y, -my, my);
            _offset = o;
            ev.Use();
            return;
        }

        // The release is checked on rawType too, in case the event was already used.
        if (_dragging && (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp))
        {
            _dragging = false;
            Plugin.WindowOffset.Value = _offset;
            ev.Use();
        }
    }

    private static void DrawAsk(Rect window)
    {
        Ui.Panel(new Rect(window.center.x - 210f, window.center.y - 65f, 420f, 130f));
        GUI.Label(new Rect(window.center.x - 194f, window.center.y - 51f, 388f, 54f), _askText, Widgets.Wrap);
        Ui.Label(new Rect(window.center.x - 194f, window.center.y - 3f, 388f, 20f),
            $"<color=#b9ad98>> {_askLine}</color>", Ui.Small);

        if (GUI.Button(new Rect(window.center.x - 194f, window.center.y + 25f, 180f, 28f), "Yes, do it"))
        {
            // Copied first, because the fields are cleared before the command runs.
            var line = _askLine;
            _askLine = null;
            _askText = null;
            Commands.Run(line);
        }

        if (GUI.Button(new Rect(window.center.x + 14f, window.center.y + 25f, 180f, 28f), "Cancel"))
        {
            _askLine = null;
            _askText = null;
        }
    }

    private static void DrawTabs(Rect r)
    {
        var shown = VisibleTabs();
        // A hidden current tab falls back to the first shown one.
        if (!shown.Contains(_tab)) _tab = shown[0];

        float total = 0f;
        foreach (var t in shown) total += TabWidth(t);

        // Spread across the whole width. A GUILayout row would naturally leave them
        // packed to the left edge and ragged to the right; this stretches the same
        // proportional widths so the row ends level.
        float extra = Mathf.Max(0f, (r.width - (shown.Count - 1) * 4f - total) / shown.Count);
        float f = Mathf.Min(1f, (r.width - (shown.Count - 1) * 4f) / total);

        float x = r.x;
        for (var i = 0; i < shown.Count; i++)
        {
            var t = shown[i];
            float w = TabWidth(t) * f + extra;
            // TabWidth measures the bold text, so a tab keeps its width when selected.
            string label = t == _tab ? $"<color=#e8c77e><b>{t}</b></color>" : t.ToString();
            var slot = new Rect(x, r.y, w, r.height);
            x += w + 4f;

            // Clicking the current tab does nothing. A new tab is saved to the config.
            if (GUI.Button(slot, label) && t != _tab) { _tab = t; SearchFocused = false; Plugin.LastTab.Value = t; }
        }
    }

    // A tab's width follows its name with the same margin the text used to get, so
    // spreading them out keeps roughly the proportions they had.
    private static float TabWidth(Tab tab) =>
        GUI.skin.button.CalcSize(new GUIContent($"<b>{tab}</b>")).x + 6f;

    private static void DrawBanner(Rect r)
    {
        var button = new Rect(r.xMax - 250f, r.y + 3f, 250f, r.height - 6f);
        var text = new Rect(r.x, r.y, r.width - 250f - 12f, r.height);

        switch (Commands.Access)
        {
            case Access.NoWorld:
                Ui.Label(text, $"<color=#b9ad98>Load into a world to use Odin's Eye.</color>", Ui.Text);
                break;
            case Access.NotHost:
                string role = Commands.IsAdmin ? "Admin tools work here." : "You're not an admin here.";
                Ui.Label(text, $"<color=#f0b04a>Cheats only work in single player or a world you host.</color> {role}", Ui.Text);
                break;
            case Access.DevCommandsOff:
                Ui.Label(text, "Dev commands are off.", Ui.Text);
                // The same command turns dev commands on and off.
                if (GUI.Button(button, "Turn on dev commands")) Commands.Run("devcommands");
                break;
            case Access.NeedsConfirm:
                Ui.Label(text, "<color=#ff6f55>Using a cheat marks this character as cheated: no more achievements.</color>", Ui.Small);
                if (GUI.Button(button, "I understand, allow cheats")) Commands.Run("confirmcheats");
                break;
            case Access.Ready:
                Ui.Label(text, $"<color=#9be07a>Cheats on.</color> <color=#b9ad98>Every button runs the game's own console command.</color>", Ui.Text);
                if (GUI.Button(button, "Turn off dev commands")) Commands.Run("devcommands");
                break;
        }
    }

    private static void DrawTab(Rect r)
    {
        switch (_tab)
        {
            case Tab.Player: PlayerTab.Draw(r); break;
            case Tab.Skills: SkillsTab.Draw(r); break;
            case Tab.Buffs: BuffsTab.Draw(r); break;
            case Tab.Spawn: SpawnTab.Draw(r); break;
            case Tab.World: WorldTab.Draw(r); break;
            case Tab.Teleport: TeleportTab.Draw(r); break;
            case Tab.Admin: AdminTab.Draw(r); break;
            case Tab.Inspect: InspectTab.Draw(r); break;
            case Tab.Custom: CustomTab.Draw(r); break;
            case Tab.Creatures: CreaturesTab.Draw(r); break;
        }
    }

    private static void DrawFooter(Rect r)
    {
        // Hovering a control shows what it runs instead of the last result, so the
        // panel can be looked through without anything being sent.
        if (!string.IsNullOrEmpty(GUI.tooltip) && GUI.tooltip[0] == '~')
            Ui.Label(r, $"<color=#b9ad98>{GUI.tooltip.Substring(1)}</color>", Ui.Small);
        else if (!string.IsNullOrEmpty(GUI.tooltip))
            Ui.Label(r, $"<color=#b9ad98>Runs:</color> <color=#e8c77e>{GUI.tooltip}</color>", Ui.Small);
        else if (Commands.LastCommand == null)
            Ui.Label(r, $"<color=#b9ad98>{Ui.KeyName(Plugin.MenuKey.Value)} or Esc to close</color>", Ui.Small);
        else
        {
            var output = Commands.LastOutput ?? "";
            // A case-sensitive match on any of these phrases shows the output in red.
            bool bad = output.Contains("not valid") || output.Contains("Error") || output.Contains("not a recognized") || output.Contains("Missing object");
            Ui.Label(r, $"<color=#e8c77e>> {Commands.LastCommand}</color>   <color={(bad ? "#ff6f55" : "#b9ad98")}>{Ui.StripColor(output)}</color>", Ui.Small);
        }
    }
}
