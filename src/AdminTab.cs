/*
 * Draws a two-column admin panel inside one scroll view. Left covers server, player, unban and
 * difficulty controls, and Right covers world rules, map, deletion, fuel, repair, snow and terrain
 * controls. Each column lays out rows top to bottom by advancing a running y and returns the
 * height it reached. Draw uses the taller column as the next frame's content height. Most buttons
 * pass a console command string to Widgets.Command; building repair runs in this class. Slider and
 * text values live in static fields so they persist between frames.
 */
using UnityEngine;

namespace OdinsEye
{
internal static class AdminTab
{
    private const float Gap = 24f;
    private const float RowH = 26f;
    private const string ControlName = "OdinsEye_Unban";
    private const string NameControl = "OdinsEye_DeleteName";

    internal static void Draw(Rect r)
    {
        // The content height comes from the previous frame, because the column heights are only
        // known after drawing. Taking 20 off the width leaves room for the vertical scrollbar.
        Rect content = new Rect(0f, 0f, r.width - 20f, _contentH);
        _scroll = GUI.BeginScrollView(r, _scroll, content);

        // For example, r.width 620 gives content width 600, colW (600 - 24) / 2 = 288, and the
        // right column starts at x 312.
        float colW = (content.width - Gap) / 2f;
        float left = Left(0f, colW);
        float right = Right(colW + Gap, colW);
        // The 8-pixel pad keeps the last row clear of the scroll view's bottom edge.
        _contentH = Mathf.Max(left, right) + 8f;

        GUI.EndScrollView();
    }

    private static float Left(float x, float w)
    {
        float y = 0f;

        ZNet net = ZNet.instance;
        Widgets.Header(x, ref y, w, "Server");
        if (net != null)
        {
            // Hosting is checked before the admin flag, so a host is never labelled as a plain
            // admin.
            string role = net.IsServer() ? "you are the host"
                        : Commands.IsAdmin ? "you are an admin" : "you are not an admin";
            Widgets.Note(x, ref y, w, "World: " + net.GetWorldName() + "   " + role);
        }

        // Two buttons share a row with a 6-pixel gap; w 288 gives each one 141.
        float half = (w - 6f) / 2f;
        Widgets.Command(new Rect(x, y, half, RowH), "Save world now", "save", null, true);
        Widgets.Command(new Rect(x + half + 6f, y, half, RowH), "List banned", "banned", null, true);
        y += 30f;

        // The name lets code that knows this string refer to the unban text field.
        GUI.SetNextControlName(ControlName);
        _unban = GUI.TextField(new Rect(x, y, w - 110f, RowH), _unban ?? "", 64);
        // The previous GUI.enabled value is saved so an outer disabled state still applies. The
        // button is also greyed while the box is blank. Restoring the value afterwards keeps the
        // rest of the panel from being greyed out.
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !string.IsNullOrWhiteSpace(_unban);
        // The typed text is trimmed first, so "  123 " becomes "unban 123".
        Widgets.Command(new Rect(x + w - 104f, y, 104f, RowH), "Unban", "unban " + (_unban ?? "").Trim(), null, true);
        GUI.enabled = enabled;
        y += 30f;

        Widgets.Note(x, ref y, w, "Unban takes a player ID or IP from the banned list");
        y += 6f;

        Widgets.Header(x, ref y, w, "Players");
        int count = 0;
        // Kick and ban send the numeric user ID rather than the display name, so names with spaces
        // don't matter.
        foreach (ZNet.PlayerInfo info in Widgets.OtherPlayers())
        {
            count++;
            string id = info.m_userInfo.m_id.ToString();
            Ui.Label(new Rect(x, y, w - 170f, 24f), info.m_name, Ui.Small);

            Widgets.Command(new Rect(x + w - 164f, y, 80f, 23f), "Kick", "kick " + id, "Kick " + info.m_name + "?", true);
            Widgets.Command(new Rect(x + w - 80f, y, 80f, 23f), "Ban", "ban " + id,
                "Ban " + info.m_name + " from this server?", true);
            y += RowH;
        }
        if (count == 0)
            Widgets.Note(x, ref y, w, "No other players here.");

        y += 6f;
        Widgets.Header(x, ref y, w, "Difficulty");
        Widgets.Note(x, ref y, w, "Enemies scale as if this many players were near");
        // The slider runs from 0 to 10 and is rounded for the command. For example, 3.6 becomes
        // "players 4", and 0 shows as "Real".
        _players = GUI.HorizontalSlider(new Rect(x, y + 8f, w - 100f, 16f), _players, 0f, 10f);
        int shown = Mathf.RoundToInt(_players);
        Widgets.Command(new Rect(x + w - 90f, y, 90f, RowH), shown == 0 ? "Real" : shown + " players", "players " + shown, null, false);
        y += 30f;

        return y;
    }

    private static float Right(float x, float w)
    {
        float y = 0f;
        ZoneSystem zone = ZoneSystem.instance;
        float half = (w - 6f) / 2f;

        Widgets.Header(x, ref y, w, "World rules");
        // With no ZoneSystem the switch reads as off. The same command string is passed for both
        // switch states.
        bool portalsOff = zone != null && zone.GetGlobalKey(GlobalKeys.NoPortals);
        Widgets.Switch(new Rect(x, y + 4f, half, Gap), "Portals off", portalsOff, "noportals", "noportals");
        bool mapOff = zone != null && zone.GetGlobalKey(GlobalKeys.NoMap);
        Widgets.Switch(new Rect(x + half + 6f, y + 4f, half, Gap), "Map off", mapOff, "nomap", "nomap");
        y += 34f;

        Widgets.Header(x, ref y, w, "Map");
        Widgets.Command(new Rect(x, y, half, RowH), "Reveal whole map", "exploremap", null, false);
        Widgets.Command(new Rect(x + half + 6f, y, half, RowH), "Forget explored map", "resetmap", "Forget everything you've explored on the map?", false);
        y += 30f;
        Widgets.Command(new Rect(x, y, w, RowH), "Clear cartography table data", "resetsharedmap", "Remove all shared map data from the cartography tables?", false);
        y += 34f;

        Widgets.Header(x, ref y, w, "Delete around you");
        Widgets.Note(x, ref y, w, "Removes everything nearby. No undo, back up first!");
        // The delete radius ranges from 1 to 50 m and is rounded to whole metres before it goes
        // into the command.
        _deleteRadius = GUI.HorizontalSlider(new Rect(x + 90f, y + 6f, w - 90f, 16f), _deleteRadius, 1f, 50f);
        Ui.Label(new Rect(x, y, 90f, 22f), "Radius " + Mathf.RoundToInt(_deleteRadius) + " m", Ui.Small);
        y += RowH;

        GUI.SetNextControlName(NameControl);
        _deleteName = GUI.TextField(new Rect(x, y, w - 130f, RowH), _deleteName ?? "", 40);
        string name = (_deleteName ?? "").Trim();
        // While the box is empty, grey placeholder text is drawn over it.
        if (name.Length == 0)
            Ui.Label(new Rect(x + 8f, y, w - 140f, RowH), "<color=#b9ad98>only names containing... (optional)</color>", Ui.Small);

        // Prefab names have no spaces.
        int radius = Mathf.RoundToInt(_deleteRadius);
        string typed = name.Replace(' ', '_');
        // For example, radius 5 and "wood wall" give "forcedelete 5 wood_wall"; an empty box gives
        // "forcedelete 5".
        string command = typed.Length > 0
            ? "forcedelete " + radius + " " + typed
            : "forcedelete " + radius;
        // The confirmation wording changes with the filter, and the no-filter case warns that
        // everything in range goes.
        Widgets.Command(new Rect(x + w - 124f, y, 124f, RowH), "Delete", command,
            typed.Length > 0
                ? "Delete every object whose name contains \"" + typed + "\" within " + radius + " m? There's no undo."
                : "Delete EVERYTHING within " + radius + " m? There's no undo.", false);
        y += 34f;

        Widgets.Header(x, ref y, w, "Fires and lights");
        _fuel = GUI.HorizontalSlider(new Rect(x + 90f, y + 6f, w - 200f, 16f), _fuel, 0f, 10f);
        Ui.Label(new Rect(x, y, 90f, 22f), "Fuel " + Mathf.RoundToInt(_fuel), Ui.Small);
        // InvariantCulture keeps the fuel number in plain digits for the command.
        Widgets.Command(new Rect(x + w - 104f, y, 104f, RowH), "Set all", "setfuel " + Mathf.RoundToInt(_fuel).ToString(System.Globalization.CultureInfo.InvariantCulture), null, false);
        y += 30f;
        Widgets.CommandRow(x, ref y, w, new[] { "Put out fires", "Clear smoke" }, new[] { "stopfire", "stopsmoke" });

        Widgets.Header(x, ref y, w, "Repair");
        Widgets.Command(new Rect(x, y, half, RowH), "Your gear", "repairall", null, false);
        // Building repair runs locally through RepairBuildings rather than as a console command.
        // RepairRange formatted with "0" shows as "30".
        if (Widgets.CheatButton(new Rect(x + half + 6f, y, half, RowH), "Buildings within " + RepairRange.ToString("0") + " m"))
            RepairBuildings();
        y += 30f;
        Widgets.Note(x, ref y, w, "Buildings include ships and carts.");

        if (Widgets.CheatButton(new Rect(x, y, half, RowH), "Clear snow within " + RepairRange.ToString("0") + " m"))
            Nearby.ClearSnow();
        y += 34f;

        Widgets.Header(x, ref y, w, "Undo terrain changes");
        Widgets.Note(x, ref y, w, "Digging, raising, paths and cultivation go back to how the world made them. No undo.");
        // The terrain radius ranges from 2 to 40 m and is rounded before it is handed to
        // Nearby.UndoTerrain.
        _terrainRadius = GUI.HorizontalSlider(new Rect(x + 90f, y + 6f, w - 220f, 16f), _terrainRadius, 2f, 40f);
        Ui.Label(new Rect(x, y, 90f, 22f), "Radius " + Mathf.RoundToInt(_terrainRadius) + " m", Ui.Small);
        if (Widgets.CheatButton(new Rect(x + w - 124f, y, 124f, RowH), "Restore ground"))
            Nearby.UndoTerrain(Mathf.Round(_terrainRadius));
        y += 30f;

        return y;
    }

    /// <summary>
    /// Repairs every WearNTear piece within RepairRange of the local player and counts those whose
    /// Repair returns true. The count is reported through Commands.LastCommand/LastOutput and a
    /// top-left message.
    /// </summary>
    private static void RepairBuildings()
    {
        // Keyboard focus is taken off any text field, such as the unban or delete-name box.
        GUIUtility.keyboardControl = 0;
        Player me = Player.m_localPlayer;
        if (me == null) return;

        Vector3 here = me.transform.position;
        int repaired = 0;
        foreach (WearNTear piece in WearNTear.GetAllInstances())
        {
            // Null entries are skipped. Distance is measured in 3D from the player's position.
            if (piece == null || Vector3.Distance(piece.transform.position, here) > RepairRange) continue;
            if (piece.Repair()) repaired++;
        }

        Commands.LastCommand = "Repair buildings";
        Commands.LastOutput = repaired == 0 ? "nothing needed repairing" : "repaired " + repaired + " pieces";
        me.Message(MessageHud.MessageType.TopLeft,
            "Repaired " + repaired + " pieces", 0, null);
    }

    private const float RepairRange = 30f;
    /// <summary>
    /// This is a first-frame guess for the scroll content height; Draw replaces it after one pass.
    /// </summary>
    private static float _contentH = 600f;
    private static float _deleteRadius = 5f;
    private static float _fuel = 10f;
    private static float _terrainRadius = 10f;
    private static string _deleteName = "";
    private static string _unban = "";
    private static Vector2 _scroll;
    /// <summary>
    /// The default 0 means the real player count, shown as "Real".
    /// </summary>
    private static float _players;
}
}
