/*
 * Draws the teleport tab as two columns in one scroll view and keeps the state behind it. The left
 * column offers map picking, a Back button, saved spots and other players. The right column lists
 * location and biome teleports read from the current zone system. The location list is rebuilt
 * only when the zone system instance changes, and the search filter reruns only when the text
 * changes. The static Picking flag is shared by four pieces: StartPicking sets it, the Harmony
 * prefix on the map's left click hands the click to Pick, MapPickHint clears it if the map closes,
 * and Pick clears it before running goto. Spots are kept per world in a tab-separated file under
 * the BepInEx config folder; the file is read lazily once and rewritten in full on each add or
 * remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// The Teleport tab: pick a spot on the minimap, remember spots and get back to them, reach
    /// a boss or the main traders by a name, and see where the other players are.
    /// </summary>
    internal static class TeleportTab
    {
        /// <summary>
        /// Space between the two columns; inner lists also subtract it from their content width to
        /// leave room for a scrollbar.
        /// </summary>
        private const float Gap = 24f;
        private const float ListH = 150f;
        private const float RowH = 26f;
        private const string SearchControl = "OdinsEye_LocationSearch";

        /// <summary>True while the next map click should be a teleport and not an ordinary one.</summary>
        internal static bool Picking;

        /// <summary>
        /// Height measured by the previous frame's layout, so the scroll view is always one frame
        /// behind; 600 is only the first frame's guess.
        /// </summary>
        private static float _contentH = 600f;
        private static Vector2 _scroll;
        private static Vector2 _locScroll;
        private static Vector2 _spotScroll;

        // Search.
        private static string _search = "";
        /// <summary>
        /// Distinct, sorted prefab names of the enabled locations; _shown is either this same list
        /// or a filtered copy, and _shownFor is the search text that copy was made for.
        /// </summary>
        private static List<string> _locations;
        private static List<string> _shown;
        private static string _shownFor;
        // The zone system the list was read from, so a new world reads its own list.
        private static ZoneSystem _locationsFor;
        /// <summary>
        /// The entries of Shortcuts whose prefab text occurs in at least one of this world's
        /// locations.
        /// </summary>
        private static readonly List<string[]> _shortcuts = new List<string[]>();

        // Remembered spots.
        private static string _spotName = "";

        internal static void Draw(Rect r)
        {
            // Twenty pixels narrower than the view, leaving room for the vertical scrollbar.
            var content = new Rect(0f, 0f, r.width - 20f, _contentH);
            _scroll = GUI.BeginScrollView(r, _scroll, content);

            // For example, content 600 wide gives (600 - 24) / 2 = 288 per column, with the right
            // column starting at 312.
            float half = (content.width - Gap) * 0.5f;
            float leftH = Left(0f, half);
            float rightH = Right(half + Gap, half);
            // Takes the taller column plus an 8 px margin; it is used as the content height on the
            // next frame.
            _contentH = Mathf.Max(leftH, rightH) + 8f;

            GUI.EndScrollView();
        }

        // ------------------------------------------------------------------ left

        private static float Left(float x, float w)
        {
            float y = 0f;
            var player = Player.m_localPlayer;

            Widgets.Header(x, ref y, w, "Map");
            // No map buttons at all if the game has no goto command.
            if (Commands.Exists("goto"))
            {
                // The outer enabled state is saved so each button is disabled on top of it, and it
                // is restored before anything else draws.
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && Commands.CanRun("goto");
                if (GUI.Button(new Rect(x, y, w - 130f, RowH), "Pick a spot on the map")) StartPicking();
                // Back needs both a runnable goto and somewhere recorded to go back to.
                GUI.enabled = enabled && Commands.CanRun("goto") && Back.Any;
                const float backW = 124f;
                if (GUI.Button(new Rect(x + w - backW, y, backW, RowH), new GUIContent("Back", Back.Line ?? "~Where you were before your last teleport")))
                {
                    // Same reason as in Command(): Enter or Space fires the focused button, not the one under the cursor.
                    GUIUtility.keyboardControl = 0;
                    Back.Go();
                }
                GUI.enabled = enabled;
                y += 30f;
            }
            if (player != null)
            {
                Vector3 pos = player.transform.position;
                // x and z are the ground-plane coordinates that goto takes; y is shown separately
                // as height.
                Widgets.Note(x, ref y, w, $"You are at {pos.x:0}, {pos.z:0}  (height {pos.y:0})");
            }

            y += 6f;
            Widgets.Header(x, ref y, w, "Saved spots");
            GUI.SetNextControlName("OdinsEye_SpotName");
            // Input is capped at 30 characters.
            _spotName = GUI.TextField(new Rect(x, y, w - 130f, RowH), _spotName ?? "", 30);
            if (GUI.Button(new Rect(x + w - 124f, y, 124f, RowH), "Save this spot") && player != null)
            {
                var spot = player.transform.position;
                // A blank box names the spot after this world's count, so with 2 spots already
                // saved the new one is "Spot 3".
                string name = string.IsNullOrWhiteSpace(_spotName) ? $"Spot {Spots.Current.Count + 1}" : _spotName.Trim();
                Spots.Add(name, spot);
            }
            y += 30f;
            y = SpotList(x, y, w);

            y += 6f;
            Widgets.Header(x, ref y, w, "Players");
            y = PlayerList(x, y, w);

            return y;
        }

        private static float SpotList(float x, float y, float w)
        {
            var list = Spots.Current;
            if (list.Count == 0) { Widgets.Note(x, ref y, w, "No saved spots in this world yet."); return y; }

            // The frame shrinks to fit short lists: 3 spots give 3 * 26 + 6 = 84, while 10 spots
            // would give 266 and are capped at 150, with the rest scrolling.
            var frame = new Rect(x, y, w, Mathf.Min(ListH, list.Count * RowH + 6f));
            Ui.Inset(frame);
            var content = new Rect(0f, 0f, w - Gap, list.Count * RowH);
            _spotScroll = GUI.BeginScrollView(new Rect(frame.x + 2f, frame.y + 3f, frame.width - 4f, frame.height - 6f), _spotScroll, content);
            for (int i = 0; i < list.Count; i++)
            {
                var spot = list[i];
                float ry = i * RowH;
                // The label leaves ListH on the right for the Go and Delete buttons.
                Ui.Label(new Rect(4f, ry, content.width - ListH, 24f),
                    $"{spot.Name} <color={Ui.Muted}>{spot.X:0}, {spot.Z:0}</color>", Ui.Small);
                Widgets.Command(new Rect(content.width - 140f, ry, 70f, RowH - 3f), "Go", $"goto {spot.X:0} {spot.Z:0}");
                // Deleting inside the loop is fine because Spots.Current returned a copy, and
                // Remove changes only the backing list.
                if (GUI.Button(new Rect(content.width - 66f, ry, 66f, RowH - 3f), "Delete")) Spots.Remove(spot);
            }
            GUI.EndScrollView();
            return y + frame.height + 6f;
        }

        private static float PlayerList(float x, float y, float w)
        {
            var others = Widgets.OtherPlayers();
            int shown = 0;
            foreach (var info in others)
            {
                shown++;
                Ui.Label(new Rect(x, y, w - 170f, 24f), info.m_name, Ui.Small);
                // Go to appears only when a position can be found; Bring is handled separately
                // below.
                if (TryGetPosition(info, out var pos))
                {
                    Widgets.Command(new Rect(x + w - 164f, y, 80f, RowH - 3f), "Go to", $"goto {pos.x:0} {pos.z:0}");
                }
                // Only a word the game can pick out on its own. "recall"
                // grabs the first online player whose name CONTAINS the
                // word, so a word that is also part of another name
                // brings back somebody else entirely.
                var bw = new Rect(x + w - 80f, y, 80f, RowH - 3f);
                string word = RecallWord(info.m_name, others);
                if (word != null) Widgets.Command(bw, "Bring", "recall " + word);
                else
                {
                    bool enabled = GUI.enabled;
                    GUI.enabled = false;
                    GUI.Button(bw, new GUIContent("Bring",
                        "~The game's recall can't pick out this player: another name contains theirs"));
                    GUI.enabled = enabled;
                }
                y += RowH;
            }
            if (shown == 0) Widgets.Note(x, ref y, w, "No other players here.");
            return y;
        }

        /// <summary>A word of this player's name that no other player's name also has, or null if there is none.</summary>
        private static string RecallWord(string name, List<ZNet.PlayerInfo> others)
        {
            // The name is split on single spaces, so a double space yields an empty word, which is
            // skipped.
            var words = name.Split(' ');
            foreach (string word in words)
            {
                if (word.Length == 0) continue;
                string key = word.ToLowerInvariant();
                bool unique = true;
                foreach (var other in others)
                {
                    // The player's own entry is skipped by exact name; the others are checked
                    // case-insensitively for containing the word. With "Bjorn Iron" and
                    // "Bjornsson", "bjorn" sits inside "bjornsson", so "Iron" is returned instead.
                    if (other.m_name != name && other.m_name.ToLowerInvariant().Contains(key)) unique = false;
                }
                if (unique) return word;
            }
            return null;
        }

        /// <summary>
        /// Where a remote player stands: the position they share if they share it, otherwise
        /// the position of their own ZDO, if there is one.
        /// </summary>
        internal static bool TryGetPosition(ZNet.PlayerInfo info, out Vector3 pos)
        {
            // pos is set even when the method returns false; callers use it only on true.
            pos = info.m_position;
            if (info.m_publicPosition) return true;
            // A missing ZDOMan or an empty character id both lead to a null ZDO and a false
            // result.
            ZDO zdo = ZDOMan.instance != null && !info.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
            if (zdo == null) return false;
            pos = zdo.GetPosition();
            return true;
        }

        // ----------------------------------------------------------------- right

        private static float Right(float x, float w)
        {
            float y = 0f;
            // Called every frame, but BuildLocations returns at once unless the zone system
            // changed.
            BuildLocations();

            Widgets.Header(x, ref y, w, "Traders and bosses");
            Widgets.Note(x, ref y, w, "Teleports to the nearest one the world has");
            const int perRow = 3;
            // Three buttons per row with 6 px gaps: a 288-wide column gives (288 - 12) / 3 = 92
            // each.
            float bw = (w - (perRow - 1) * 6f) / perRow;
            int col = 0;
            foreach (var shortcut in _shortcuts)
            {
                Widgets.Command(new Rect(x + col * (bw + 6f), y, bw, RowH), shortcut[0], $"findtp {shortcut[1]}");
                if (++col == perRow) { col = 0; y += 30f; }
            }
            // Moves down past a partly filled last row.
            if (col != 0) y += 30f;

            y += 6f;
            Widgets.Header(x, ref y, w, "All locations");
            _search = Widgets.SearchField(new Rect(x, y, w, RowH), _search, SearchControl, "Search locations...");
            y += 30f;

            string text = (_search ?? "").Trim();
            // The filter reruns only when the trimmed text changes or BuildLocations has cleared
            // _shown.
            if (text != _shownFor || _shown == null)
            {
                _shownFor = text;
                // With empty text, _shown is the location list itself, not a copy.
                _shown = text.Length == 0
                    ? _locations
                    : _locations.Where(l => l.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            var shown = _shown;
            var frame = new Rect(x, y, w, ListH);
            Ui.Inset(frame);
            var content = new Rect(0f, 0f, w - Gap, shown.Count * RowH);
            _locScroll = GUI.BeginScrollView(new Rect(frame.x + 2f, frame.y + 3f, frame.width - 4f, frame.height - 6f), _locScroll, content);
            for (int i = 0; i < shown.Count; i++)
            {
                var rowRect = new Rect(0f, i * RowH, content.width, RowH - 3f);
                // Rows outside the visible window are not drawn: at scroll 260, row 10 (y = 260)
                // is drawn, and rows past roughly y = 410 are skipped.
                if (rowRect.yMax < _locScroll.y || rowRect.y > _locScroll.y + ListH) continue;
                Widgets.Command(rowRect, shown[i], $"findtp {shown[i]}");
            }
            GUI.EndScrollView();
            y += frame.height + 6f;

            Widgets.Header(x, ref y, w, "Nearest biome");
            col = 0;
            // The biome names come from the command's own options, and empty entries are skipped.
            foreach (var biome in Commands.Options("findbiometp"))
            {
                if (string.IsNullOrEmpty(biome)) continue;
                Widgets.Command(new Rect(x + col * (bw + 6f), y, bw, RowH), biome, $"findbiometp {biome}");
                if (++col == perRow) { col = 0; y += 30f; }
            }
            if (col != 0) y += 30f;

            return y;
        }

        private static void BuildLocations()
        {
            var zone = ZoneSystem.instance;
            // The list is rebuilt only when the zone system instance differs. While there is no
            // zone system the list is empty, and it is reread once an instance appears.
            if (zone == _locationsFor && _locations != null) return;
            _locationsFor = zone;
            // Clearing _shown makes Right refilter against the new list.
            _shown = null;

            _locations = zone == null
                ? new List<string>()
                : zone.m_locations
                    .Where(l => l != null && l.m_enable && !string.IsNullOrEmpty(l.m_prefabName))
                    .Select(l => l.m_prefabName).Distinct().OrderBy(n => n).ToList();

            _shortcuts.Clear();
            foreach (var shortcut in Shortcuts)
            {
                // A shortcut is kept if any location name contains its prefab text, ignoring case.
                if (_locations.Any(l => l.IndexOf(shortcut[1], StringComparison.OrdinalIgnoreCase) >= 0))
                    _shortcuts.Add(shortcut);
            }
        }

        // --------------------------------------------------------------- picking

        private static void StartPicking()
        {
            // Without a minimap, picking never starts and Picking stays false.
            if (Minimap.instance == null) return;
            Picking = true;
            // The menu is closed so that the next click reaches the map.
            Menu.Close();
            // The map has to be open for the click to land on it.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }

        /// <summary>Called from the map's click handler while Picking is on. Consumes the click.</summary>
        internal static void Pick(Minimap map)
        {
            // Picking is cleared first, so even if the method lookup failed, the next map click
            // behaves normally.
            Picking = false;
            if (ScreenToWorld == null) return;

            // Calls the minimap's private ScreenToWorldPoint through reflection with the current
            // pointer position.
            var pos = (Vector3)ScreenToWorld.Invoke(map, new object[] { ZInput.pointerPosition });

            // The map goes back to small before goto runs with the rounded x and z.
            map.SetMapMode(Minimap.MapMode.Small);
            Commands.Run($"goto {pos.x:0} {pos.z:0}");
        }

        /// <summary>
        /// AccessTools.Method yields null when the method is not found, which Pick checks.
        /// </summary>
        private static readonly MethodInfo ScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>
        /// Each entry holds a button label and the location prefab text passed to findtp.
        /// </summary>
        private static readonly string[][] Shortcuts =
        {
            new[] { "Haldor", "Vendor_BlackForest" },
            new[] { "Hildir", "Hildir_camp" },
            new[] { "Bog Witch", "BogWitch" },
            new[] { "Eikthyr", "Eikthyrnir" },
            new[] { "The Elder", "GDKing" },
            new[] { "Bonemass", "Bonemass" },
            new[] { "Moder", "Dragonqueen" },
            new[] { "Yagluth", "GoblinKing" },
            new[] { "The Queen", "DvergrBoss" },
            new[] { "Fader", "Fader" },
        };
    }

    /// <summary>While picking, a left click on the map teleports there instead of doing its usual thing.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class MapPickPatch
    {
        private static bool Prefix(Minimap __instance)
        {
            // Returning false from a Harmony prefix skips the original OnMapLeftClick, so the
            // picking click does only the teleport.
            if (!TeleportTab.Picking) return true;
            TeleportTab.Pick(__instance);
            return false;
        }
    }

    /// <summary>Says what the next map click will do.</summary>
    internal class MapPickHint : MonoBehaviour
    {
        private void Update()
        {
            // The map shut underneath the pick: the next time it opens
            // would teleport you on a click you didn't mean for that.
            if (TeleportTab.Picking && !Minimap.IsOpen()) TeleportTab.Picking = false;
        }

        private void OnGUI()
        {
            if (!TeleportTab.Picking) return;
            // BeginScaled returns the previous GUI matrix, which is restored at the end; w and h
            // are the scaled screen size.
            Matrix4x4 old = Ui.BeginScaled(out float w, out float h);

            // A 420 × 40 band, centred horizontally and 90 px from the top.
            var band = new Rect((w - 420f) * 0.5f, 90f, 420f, 40f);
            Ui.Panel(band);
            Ui.Label(band, $"<color={Ui.Gold}>Click the map to teleport there</color>  <color={Ui.Muted}>(close the map to cancel)</color>", Ui.TextCenter);
            GUI.matrix = old;
        }
    }

    internal static class Spots
    {
        private static readonly string FilePath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "OdinsEye.spots.txt");

        private static List<Spot> _all;

        // Each spot is kept per world: the spots file belongs to BepInEx, not to the save.
        internal class Spot { internal string World; internal string Name; internal float X; internal float Z; }

        /// <summary>
        /// With no ZNet instance the world name is empty, so only spots saved under an empty world
        /// match.
        /// </summary>
        private static string World => ZNet.instance != null ? ZNet.instance.GetWorldName() : "";

        /// <summary>
        /// A fresh filtered copy on each call, so callers can iterate it while spots are added or
        /// removed.
        /// </summary>
        internal static List<Spot> Current => All.Where(s => s.World == World).ToList();

        /// <summary>
        /// All spots, of every world there is. Read once: the file is tab-separated (world, name, x, z),
        /// so a spot's own name can hold anything but a tab.
        /// </summary>
        private static List<Spot> All
        {
            get
            {
                // The file is read only once; later outside edits to it are not picked up.
                if (_all != null) return _all;
                _all = new List<Spot>();
                if (!System.IO.File.Exists(FilePath)) return _all;
                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    var parts = line.Split(new[] { '\t' });
                    // Lines without exactly four fields, or whose coordinates don't parse in the
                    // invariant culture Save writes with, are silently dropped.
                    if (parts.Length == 4 && float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float z))
                    {
                        _all.Add(new Spot { World = parts[0], Name = parts[1], X = x, Z = z });
                    }
                }
                return _all;
            }
        }

        internal static void Add(string name, Vector3 pos)
        {
            // Tabs in the name become spaces so the saved line keeps exactly four fields.
            All.Add(new Spot { World = World, Name = name.Replace('\t', ' '), X = pos.x, Z = pos.z });
            Save();
        }

        internal static void Remove(Spot spot)
        {
            // Matches on all four fields, so identical duplicates are removed together.
            All.RemoveAll(s => s.World == spot.World && s.Name == spot.Name && s.X == spot.X && s.Z == spot.Z);
            Save();
        }

        private static void Save()
        {
            try
            {
                // The whole file is rewritten from the in-memory list on each change.
                System.IO.File.WriteAllLines(FilePath, All.Select(s =>
                    string.Join("\t", s.World, s.Name, s.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        s.Z.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
            catch (System.IO.IOException e)
            {
                // Only IOException is caught and logged; the in-memory list keeps the change
                // anyway.
                Plugin.Log.LogWarning($"Couldn't save teleport spots: {e.Message}");
            }
        }
    }
}
