/*
 * Browses status effects as an icon grid filtered by a search box, beside a panel for the selected
 * effect, guardian powers and food. Build caches entries once per ObjectDB instance and splits
 * names starting with "GP_" into Powers. Filter rebuilds Shown only when the search text changes.
 * DrawGrid sets _selected, and DrawSide reads it. Actions are sent as command strings through
 * Widgets.Command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OdinsEye
{
internal static class BuffsTab
{
    private const float DetailW = 300f;
    private const float Cell = 46f;
    private const float Gap = 14f;
    private const float SearchH = 28f;
    private const string SearchControl = "OdinsEye_BuffSearch";

    internal static void Draw(Rect r)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        Build();

        DrawGrid(new Rect(r.x, r.y, r.width - DetailW - Gap, r.height), player);
        DrawSide(new Rect(r.xMax - DetailW, r.y, DetailW, r.height), player);
    }

    private static void Build()
    {
        ObjectDB db = ObjectDB.instance;
        // The cache is rebuilt only for a new ObjectDB. Setting _shownSearch to null makes the
        // next Filter call refill Shown from the new entries.
        if (db == null || db == _builtFor) return;
        _builtFor = db;
        Entries.Clear();
        Powers.Clear();
        _selected = null;
        _shownSearch = null;

        foreach (StatusEffect effect in db.m_StatusEffects)
        {
            // Effects without an icon, or whose internal name contains a space, are left out.
            if (effect == null || effect.m_icon == null) continue;
            if (effect.name.Contains(" ")) continue;

            string name = Localization.instance.Localize(effect.m_name);
            if (string.IsNullOrEmpty(name) || name.StartsWith("$"))
                name = effect.name;   // some effects' names are tokens that never resolve

            // The search key joins the display and internal names in lower case, so either one
            // matches.
            Entry entry = new Entry { Effect = effect, Name = name,
                Search = (name + " " + effect.name).ToLowerInvariant() };
            (effect.name.StartsWith("GP_") ? Powers : Entries).Add(entry);
        }
        // Only Entries is sorted, ordinally by display name, so uppercase sorts before lowercase.
        // Powers keep ObjectDB order.
        Entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
    }

    private static void Filter()
    {
        // C# string == compares values, so retyping the same text does no work.
        if (_shownSearch == _search) return;
        _shownSearch = _search;
        Shown.Clear();
        // Blank search terms show every entry; otherwise a plain substring match on the search key
        // decides.
        string terms = _search.Trim().ToLowerInvariant();
        foreach (Entry entry in Entries)
            if (terms.Length == 0 || entry.Search.Contains(terms))
                Shown.Add(entry);
        // New results scroll back to the top.
        _scroll = Vector2.zero;
    }

    private static void DrawGrid(Rect r, Player player)
    {
        _search = Widgets.SearchField(new Rect(r.x, r.y, r.width, SearchH),
            _search, SearchControl, "Search status effects...");
        Filter();

        Rect inset = new Rect(r.x, r.y + SearchH + 6f, r.width, r.height - SearchH - 6f);
        Ui.Inset(inset);

        Rect viewport = new Rect(inset.x + 4f, inset.y + 4f, inset.width - 8f, inset.height - 8f);
        // The grid reserves 18 pixels for the scrollbar and always has at least one column. For
        // example, a viewport 400 wide gives floor(382 / 46) = 8 per row, and 17 entries need (17
        // + 7) / 8 = 3 rows.
        int perRow = Mathf.Max(1, Mathf.FloorToInt((viewport.width - 18f) / Cell));
        int rows = (Shown.Count + perRow - 1) / perRow;
        Rect content = new Rect(0f, 0f, perRow * Cell, rows * Cell);

        SEMan effects = player.GetSEMan();
        _scroll = GUI.BeginScrollView(viewport, _scroll, content);
        for (int i = 0; i < Shown.Count; i++)
        {
            Entry entry = Shown[i];
            // Cells are 42 pixels on a 46-pixel pitch, leaving a 4-pixel gap.
            Rect cell = new Rect((i % perRow) * Cell, (i / perRow) * Cell, 42f, 42f);

            if (GUI.Button(cell, new GUIContent("", "~" + entry.Name)))
                _selected = entry;
            Ui.Icon(new Rect(cell.x + 6f, cell.y + 6f, cell.width - 12f, cell.height - 12f), entry.Effect.m_icon);

            // The gold underline for the selected effect takes precedence over the green one for
            // an effect the player has.
            if (entry == _selected)
                Ui.Accent(new Rect(cell.x + 3f, cell.yMax - 5f, cell.width - 6f, 2f), Ui.GoldColor);
            else if (effects.HaveStatusEffect(entry.Effect.NameHash()))
                Ui.Accent(new Rect(cell.x + 3f, cell.yMax - 5f, cell.width - 6f, 2f), Ui.GoodColor);
        }
        GUI.EndScrollView();

        if (Shown.Count == 0)
            Ui.Label(new Rect(viewport.x + 8f, viewport.y + 4f, viewport.width, 24f), "<color=#b9ad98>Nothing matches.</color>", Ui.Small);
    }

    private static void DrawSide(Rect r, Player player)
    {
        float x = r.x, w = r.width;
        float y = r.y;

        if (_selected == null)
        {
            GUI.Label(new Rect(x, y, w, 40f), "<color=#b9ad98>Pick a status effect to add it. Green ones are on you now.</color>", Widgets.Wrap);
            y += 44f;
        }
        else
        {
            StatusEffect effect = _selected.Effect;
            Ui.Icon(new Rect(x, y, 36f, 36f), effect.m_icon);
            Ui.Label(new Rect(x + 44f, y - 2f, w - 44f, 22f), "<b>" + _selected.Name + "</b>", Ui.Text);

            // Durations are in seconds and rounded up to minutes, so 90 s shows "2 min". Zero or
            // less shows "until removed".
            string duration = effect.m_ttl > 0f ? Mathf.CeilToInt(effect.m_ttl / 60f) + " min" : "until removed";
            Ui.Label(new Rect(x + 44f, y + 18f, w - 44f, 20f), "<color=#b9ad98>" + effect.name + ", " + duration + "</color>", Ui.Small);
            y += 40f;

            // The tooltip is localized, colour tags are stripped and newlines become spaces so it
            // fits the 52-pixel wrapped label.
            string tip = Ui.StripColor(Localization.instance.Localize(effect.m_tooltip)).Replace("\n", " ");
            if (!string.IsNullOrEmpty(tip))
            {
                GUI.Label(new Rect(x, y, w, 52f), "<color=#b9ad98>" + tip + "</color>", Widgets.Wrap);
                y += 54f;
            }
            Widgets.Command(new Rect(x, y, w * 0.5f - 3f, 26f), "Add to me", "addstatus " + effect.name, null, false);
        }
        // This button is drawn whether or not an effect is selected; it always takes the right
        // half of the row.
        Widgets.Command(new Rect(x + w * 0.5f + 3f, y, w * 0.5f - 3f, 26f), "Clear all effects", "clearstatus", null, false);
        y += 34f;

        DrawPowers(x, ref y, w, player);
        DrawFood(x, ref y, w, player);
    }

    private static void DrawPowers(float x, ref float y, float w, Player player)
    {
        if (Powers.Count == 0) return;

        // The current power name is compared with each entry's internal name to underline the
        // active one.
        string current = player.GetGuardianPowerName();
        string state;
        if (string.IsNullOrEmpty(current))
            state = "none";
        else if (player.m_guardianPowerCooldown > 0f)
            state = "cooldown " + Mathf.CeilToInt(player.m_guardianPowerCooldown / 60f) + " min";
        else
            state = "ready";

        Ui.Label(new Rect(x, y, w, 26f), "<color=#e8c77e>Guardian power</color> <color=#b9ad98>(" + state + ")</color>", Ui.Text);
        y += 26f;

        // Cells shrink so every power fits on one row, up to 40 pixels each. For example, w 300
        // and 9 powers give (300 - 32) / 9, about 29.8.
        float cell = Mathf.Min(40f, (w - (Powers.Count - 1) * 4f) / Powers.Count);
        for (int i = 0; i < Powers.Count; i++)
        {
            Entry entry = Powers[i];
            Rect box = new Rect(x + i * (cell + 4f), y, cell, cell);
            Widgets.Command(box, "", "setpower " + entry.Effect.name, null, false);
            Ui.Icon(new Rect(box.x + 5f, box.y + 5f, box.width - 10f, box.height - 10f), entry.Effect.m_icon);
            if (entry.Effect.name == current)
                Ui.Accent(new Rect(box.x + 3f, box.yMax - 4f, box.width - 6f, 2f), Ui.GoldColor);
        }
        y += cell + 4f;
        Widgets.Note(x, ref y, w, "Picking one also resets its cooldown.");
    }

    private static void DrawFood(float x, ref float y, float w, Player player)
    {
        Ui.Label(new Rect(x, y, w, 26f), "<color=#e8c77e>Food</color>", Ui.Text);
        y += 26f;

        // Each food takes 60 pixels of width, with its remaining time rounded up to whole minutes.
        // A missing item gives a null icon.
        List<Player.Food> foods = player.GetFoods();
        float fx = x;
        if (foods.Count == 0)
            Ui.Label(new Rect(x, y, 140f, 32f), "<color=#b9ad98>Nothing eaten.</color>", Ui.Small);
        foreach (Player.Food food in foods)
        {
            Ui.Icon(new Rect(fx, y + 2f, SearchH, SearchH), food.m_item?.GetIcon());
            Ui.Label(new Rect(fx + 30f, y, 30f, 32f),
                "<color=" + Ui.Muted + ">" + Mathf.CeilToInt(food.m_time / 60f) + "m</color>", Ui.Small);
            fx += 60f;
        }
        Widgets.Command(new Rect(x + w - 120f, y + 2f, 120f, SearchH), "Empty stomach", "puke", null, false);
        y += 36f;
    }

    private class Entry
    {
        internal StatusEffect Effect;
        internal string Name;
        internal string Search;
    }

    private static readonly List<Entry> Entries = new List<Entry>();
    private static readonly List<Entry> Powers = new List<Entry>();
    private static readonly List<Entry> Shown = new List<Entry>();
    /// <summary>
    /// This is the ObjectDB the cache was built from; a different instance triggers a rebuild.
    /// </summary>
    private static ObjectDB _builtFor;
    private static string _search = "";
    private static string _shownSearch;
    private static Entry _selected;
    private static Vector2 _scroll;
}
}
