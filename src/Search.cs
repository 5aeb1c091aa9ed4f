/*
 * Holds a fixed index of the menu's sections, each with a tab, a display name and lowercase
 * keywords, and filters it by the text typed in the title-bar box. DrawBox draws the field with a
 * placeholder. DrawResults rebuilds the matches only when the trimmed query changes, leaves out
 * entries whose tab the menu doesn't show, and lists up to nine of them as buttons that switch tab
 * and clear the query. Text, the cached query and the Found list are static state shared by these
 * calls, and ResultsRect sizes the panel from Found as DrawResults last filled it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OdinsEye
{
    // "Search features..." in the title bar: finds Odin's Eye's own sections, nothing else.
    internal static class Search
    {
        /// <summary>
        /// Box width, result row height, and the most rows drawn in the results panel.
        /// </summary>
        const float BoxW = 220f;
        const float ResultH = 26f;
        const int MaxResults = 9;
        /// <summary>
        /// Name given to the text field so that focus can be checked by name.
        /// </summary>
        internal const string Control = "OdinsEye_Search";

        /// <summary>
        /// The query as typed; DrawBox reassigns it each frame, and choosing a result empties it.
        /// </summary>
        internal static string Text = "";

        /// <summary>
        /// _foundFor is the normalized query that Found was built for; it starts null, so the first
        /// call always builds the list, even for an empty query.
        /// </summary>
        static string _foundFor;
        static readonly List<Entry> Found = new List<Entry>();

        /// <summary>
        /// Words joins the name, the keywords and the tab name in lowercase, so typing a tab name
        /// matches all its entries; E(Tab.Player, "Fly", "flying debugfly") gives "fly flying
        /// debugfly player".
        /// </summary>
        static Entry E(Tab tab, string name, string words) =>
            new Entry { Tab = tab, Name = name, Words = (name + " " + words + " " + tab).ToLowerInvariant() };

        // Keywords are what people type, console command names included.
        static readonly Entry[] All =
        {
            E(Tab.Player, "God mode", "invincible damage"),
            E(Tab.Player, "Ghost mode", "invisible creatures ignore"),
            E(Tab.Player, "Fly", "flying debugfly"),
            E(Tab.Player, "No build cost", "nocost free materials workbench"),
            E(Tab.Player, "Heal to full", "health"),
            E(Tab.Player, "Achievements even with cheats", "achievement"),
            E(Tab.Player, "Size: giant or tiny", "scale big small"),
            E(Tab.Player, "Super jump", "jump height"),
            E(Tab.Player, "Speed", "run walk swim fast"),
            E(Tab.Player, "Ship speed", "sailing boat rowing"),
            E(Tab.Player, "Infinite stamina", "stamina"),
            E(Tab.Player, "No weight limit", "carry encumbered overweight"),
            E(Tab.Player, "No wear", "durability repair break"),
            E(Tab.Player, "No fall damage", "falling"),
            E(Tab.Player, "Night vision", "dark light cave"),
            E(Tab.Player, "One-hit kills", "kill damage"),
            E(Tab.Player, "Super knockback", "push stagger"),
            E(Tab.Player, "Instant crafting", "craft fast upgrade"),
            E(Tab.Player, "Fun cheats back to normal", "reset default"),

            E(Tab.Skills, "Skill levels", "raiseskill set level"),
            E(Tab.Skills, "Reset skills", "resetskill"),
            E(Tab.Skills, "Learn faster", "xp experience multiplier skill speed"),
            E(Tab.Skills, "Learning speed per skill", "xp experience"),
            E(Tab.Skills, "Keep skills when you die", "death penalty skill loss"),

            E(Tab.Buffs, "Status effects", "buffs addstatus rested wet burning mead"),
            E(Tab.Buffs, "Clear all effects", "clearstatus debuff"),
            E(Tab.Buffs, "Guardian power", "setpower boss power forsaken cooldown"),
            E(Tab.Buffs, "Empty stomach", "puke food"),

            E(Tab.Spawn, "Spawn items", "give item"),
            E(Tab.Spawn, "Spawn creatures", "monster animal"),
            E(Tab.Spawn, "Spawn tamed", "tame pet"),
            E(Tab.Spawn, "Spawn bosses", "boss"),
            E(Tab.Spawn, "Item sets", "itemset gear"),
            E(Tab.Spawn, "Favourites and recent spawns", "favorite"),

            E(Tab.World, "Time of day", "tod morning night clock"),
            E(Tab.World, "Skip time", "skiptime sleep"),
            E(Tab.World, "Weather", "env rain storm"),
            E(Tab.World, "Wind", "direction"),
            E(Tab.World, "Game speed", "timescale slow"),
            E(Tab.World, "Raids", "event randomevent stopevent"),
            E(Tab.World, "Kill enemies", "killall clean up"),
            E(Tab.World, "Remove drops", "removedrops items fish birds"),
            E(Tab.World, "No monster spawns", "nospawn"),
            E(Tab.World, "Grow plants", "crops farm seeds saplings grow instant"),
            E(Tab.World, "Finish production", "smelter kiln furnace refinery spinning windmill fermenter mead instant"),
            E(Tab.World, "Cook food", "cooking station oven burn"),
            E(Tab.World, "Fill beehives and sap", "honey sap collector"),
            E(Tab.World, "Regrow berries", "pickable respawn mushroom thistle flax"),

            E(Tab.Creatures, "Grow up young", "offspring baby breed adult"),
            E(Tab.Creatures, "Heal tames", "health tamed"),

            E(Tab.Inspect, "Creature stars", "level star"),
            E(Tab.Inspect, "Measure distance", "ruler coordinates position"),
            E(Tab.Inspect, "Objects around you", "count lag pieces items"),

            E(Tab.Admin, "Clear snow", "deep north roof"),
            E(Tab.Admin, "Undo terrain changes", "restore ground reset terrain hoe"),

            E(Tab.World, "Boss progress", "keys defeated"),
            E(Tab.World, "World modifiers", "difficulty combat resources raids portals death penalty"),
            E(Tab.World, "World presets", "casual hardcore immersive hammer reset default"),
            E(Tab.World, "World keys", "setkey removekey global key"),
            E(Tab.World, "Unlock all recipes and building pieces", "unlock recipes pieces buildings crafting known"),

            E(Tab.Teleport, "Pick a spot on the map", "goto map teleport"),
            E(Tab.Teleport, "Back", "return previous teleport"),
            E(Tab.Teleport, "Saved spots", "waypoint home"),
            E(Tab.Teleport, "Traders", "haldor hildir bog witch vendor"),
            E(Tab.Teleport, "Boss altars", "findtp boss location"),
            E(Tab.Teleport, "Locations", "findtp dungeon"),
            E(Tab.Teleport, "Nearest biome", "findbiometp"),
            E(Tab.Teleport, "Go to or bring players", "recall"),

            E(Tab.Creatures, "Tame creatures", "tame"),
            E(Tab.Creatures, "Make neutrals angry", "aggravate"),
            E(Tab.Creatures, "Kill tamed creatures", "killtame"),
            E(Tab.Creatures, "Passive monsters", "passivemobs calm peaceful"),
            E(Tab.Creatures, "Freeze creatures", "freeze ai stop"),
            E(Tab.Creatures, "Creatures nearby", "list untame kill"),

            E(Tab.Admin, "Save the world", "save"),
            E(Tab.Admin, "Kick and ban players", "kick ban"),
            E(Tab.Admin, "Banned list and unban", "unban"),
            E(Tab.Admin, "Difficulty scale", "players difficulty"),
            E(Tab.Admin, "Portals and map rules", "noportals nomap"),
            E(Tab.Admin, "Reveal or forget the map", "explore resetmap"),
            E(Tab.Admin, "Delete around you", "forcedelete remove"),
            E(Tab.Admin, "Fuel", "setfuel fires"),
            E(Tab.Admin, "Put out fires", "stopfire smoke"),
            E(Tab.Admin, "Repair your gear", "repairall"),
            E(Tab.Admin, "Repair buildings", "wear damage"),

            E(Tab.Inspect, "Inspect what you look at", "prefab owner health"),

            E(Tab.Custom, "Your own buttons", "custom command bind"),
        };

        /// <summary>
        /// Right-aligns the box in the title rect, 2 pixels lower and 6 shorter; a title ending at
        /// x 800 gets a box from 580 to 800.
        /// </summary>
        internal static Rect Box(Rect title) =>
            new Rect(title.xMax - BoxW, title.y + 2f, BoxW, title.height - 6f);

        internal static void DrawBox(Rect r)
        {
            // The name is set just before the field so that the focus checks find this control.
            GUI.SetNextControlName(Control);
            // The null fallback keeps the field working if Text was nulled, and input is capped at
            // 30 characters.
            Text = GUI.TextField(r, Text ?? "", 30);
            // The placeholder shows only while the box is empty and unfocused, so it disappears as
            // soon as the box is clicked.
            if (string.IsNullOrEmpty(Text) && GUI.GetNameOfFocusedControl() != Control)
                Ui.Label(new Rect(r.x + 8f, r.y, r.width - 8f, r.height),
                    $"<color={Ui.Muted}>Search features...</color>", Ui.Small);
        }

        internal static bool Focused => GUI.GetNameOfFocusedControl() == Control;
        /// <summary>
        /// Text made only of spaces counts as empty.
        /// </summary>
        internal static bool Showing => !string.IsNullOrEmpty(Text?.Trim());

        internal static void DrawResults(Rect box)
        {
            string query = Text.Trim().ToLowerInvariant();
            // The entries are rescanned only when the normalized query changes; tab visibility is
            // checked at that moment, so a tab hidden later stays in the list until the query
            // changes.
            if (query != _foundFor)
            {
                _foundFor = query;
                Found.Clear();
                foreach (Entry e in All)
                    if (Matches(e.Words, query) && Menu.IsShown(e.Tab)) Found.Add(e);
            }

            // Found keeps every match, but only the first nine are drawn, in the order of All.
            int shown = Mathf.Min(Found.Count, MaxResults);
            Rect panel = ResultsRect(box);
            Ui.Panel(panel);
            // With no match the panel still has room for one row, because ResultsRect counts at
            // least one.
            if (Found.Count == 0)
            {
                Ui.Label(new Rect(panel.x + 10f, panel.y + 6f, panel.width - 20f, ResultH),
                    $"<color={Ui.Muted}>Nothing found.</color>", Ui.Small);
                return;
            }
            for (int i = 0; i < shown; i++)
            {
                Entry e = Found[i];
                Rect row = new Rect(panel.x + 6f, panel.y + 6f + i * ResultH, panel.width - 12f, ResultH - 2f);
                // An empty button covers the whole row to catch the click, and the labels are
                // drawn over it.
                if (GUI.Button(row, GUIContent.none))
                {
                    // Choosing a result switches tab, empties the query so Showing turns false,
                    // and takes keyboard focus off the box.
                    Menu.Show(e.Tab);
                    Text = "";
                    GUIUtility.keyboardControl = 0;
                }
                Ui.Label(new Rect(row.x + 8f, row.y, row.width - 100f, row.height), e.Name, Ui.Small);
                Ui.Label(new Rect(row.xMax - 96f, row.y, 90f, row.height),
                    $"<color={Ui.Gold}>{e.Tab}</color>", Ui.SmallRight);
            }
        }

        internal static Rect ResultsRect(Rect box)
        {
            // The panel reaches 120 pixels left of the box; 3 matches give 3 * 26 + 12 = 90 pixels
            // of height, and none gives 38.
            int shown = Mathf.Clamp(Found.Count, 1, MaxResults);
            return new Rect(box.x - 120f, box.yMax + 4f, box.width + 120f,
                shown * ResultH + 12f);
        }

        // Every word of the query has to appear somewhere, so "time day" finds Time of day too.
        static bool Matches(string words, string query)
        {
            // Splitting on single spaces leaves empty parts for double spaces, and those are
            // skipped; an empty query has only empty parts and matches every entry. Contains
            // checks substrings, so "fl" finds Fly.
            foreach (string w in query.Split(new[] { ' ' }))
                if (w.Length > 0 && !words.Contains(w)) return false;
            return true;
        }

        /// <summary>
        /// One searchable section: the tab it opens, the name shown in the results, and the
        /// lowercase text that queries are matched against.
        /// </summary>
        class Entry
        {
            internal Tab Tab;
            internal string Name, Words;
        }
    }
}
