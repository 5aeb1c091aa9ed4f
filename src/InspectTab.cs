/*
 * Shows what the camera is looking at within 60 m. Draw calls Read at most every half second; Read
 * raycasts from the game camera, takes the nearest hit that is not part of the local player, and
 * fills Lines, _title, _prefab and _creature. Draw then lays out those rows, a copy and a spawn
 * button, and star buttons when a non-player character was read. DrawAround follows in either
 * case, with two marks and a count of what is nearby. All state is static, so it carries over from
 * one opening of the window to the next.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
    internal static class InspectTab
    {
        /// <summary>
        /// Read clears this list and refills it through Add, and Draw shows the rows in the order
        /// they were added.
        /// </summary>
        static readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Read leaves this null when there is no camera or player or when nothing was hit, and
        /// Draw takes null as its signal to show the empty view.
        /// </summary>
        static string _title;
        /// <summary>
        /// Used by both the copy button and the spawn command, and always set before _title, so a
        /// non-null title means this is set too.
        /// </summary>
        static string _prefab;

        // The creature is remembered beside the text, so stars are set on what was read rather than
        // on whatever has come into view by the time a button is pressed.
        static Character _creature;

        static Vector3? _markA;
        static Vector3? _markB;
        /// <summary>
        /// Starting at -10 makes the first Draw read at once, because any unscaled time minus -10
        /// is already more than the half-second interval.
        /// </summary>
        static float _refreshedAt = -10f;

        const float LookRange = 60f;
        const float RefreshInterval = 0.5f;
        /// <summary>
        /// KeyW is the width of the key column, so every value starts at x + KeyW; LineH is the
        /// height of one row.
        /// </summary>
        const float KeyW = 130f, LineH = 22f;

        class Line { internal string Key, Value; }

        internal static void Draw(Rect r)
        {
            // Raycasting every frame is wasteful, so read twice a second.
            if (Time.unscaledTime - _refreshedAt > RefreshInterval) { _refreshedAt = Time.unscaledTime; Read(); }
            float x = r.x, y = r.y, col = r.width;

            if (_title == null)
            {
                Widgets.Header(x, ref y, col, "Nothing in view");
                Widgets.Note(x, ref y, col, $"Close the window, look at something within {LookRange:0} m, and open it again.");
                DrawAround(x, y + 10f, col);
                return;
            }

            Widgets.Header(x, ref y, col, _title);
            foreach (var line in Lines)
            {
                Ui.Label(new Rect(x, y, KeyW, LineH), "<color=#b9ad98>" + line.Key + "</color>", Ui.Small);
                Ui.Label(new Rect(x + KeyW, y, col - KeyW, LineH), line.Value, Ui.Small);
                y += LineH;
            }

            y += 10f;
            const float bw = 200f;
            if (GUI.Button(new Rect(x, y, bw, 26f), "Copy prefab name"))
            {
                GUIUtility.systemCopyBuffer = _prefab;
                // So it shows in the log like anything else you did.
                Commands.LastCommand = "copy"; Commands.LastOutput = _prefab + " copied";
            }
            // The command text is "spawn " followed by the prefab name that was read.
            Widgets.Command(new Rect(x + bw + 8f, y, bw, 26f), "Spawn another", "spawn " + _prefab, null);

            y += 30f;
            // Read stores only non-player characters here, so players never get star buttons.
            if (_creature != null)
            {
                void Stars()
                {
                    Ui.Label(new Rect(x, y, KeyW, LineH), "<color=#b9ad98>Stars</color>", Ui.Small);
                    // Button s stands for s stars, and the highlighted one is the level minus one;
                    // a level 3 creature highlights button 2. The buttons sit 44 apart and are 40
                    // wide, leaving a 4 px gap between them.
                    for (int s = 0; s <= 4; s++)
                    {
                        string cap = s == _creature.GetLevel() - 1 ? $"<color=#e8c77e><b>{s}</b></color>" : s.ToString();
                        if (Widgets.CheatButton(new Rect(x + KeyW + s * 44f, y, 40f, 26f), cap))
                            Nearby.SetStars(_creature, s);
                    }
                }

                Stars();
                y += 30f;
                Widgets.Note(x, ref y, col, "The game spawns up to 2 stars; 3 and 4 are for testing.");
            }
            DrawAround(x, y + 6f, col);
        }

        /// <summary>Where you are, what is near, and a ruler between two marked spots. The marks are
        /// kept while the menu is closed too, which is the point of marking something.</summary>
        static void DrawAround(float x, float y, float w)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var here = player.transform.position;

            Widgets.Header(x, ref y, w, "Around you");
            Ui.Label(new Rect(x, y, KeyW, LineH), "<color=#b9ad98>You</color>", Ui.Small);
            Ui.Label(new Rect(x + KeyW, y, w - KeyW, LineH), $"{here.x:0.0}, {here.z:0.0}, height {here.y:0.0}", Ui.Small);
            y += LineH;

            const float bw = 120f;
            if (GUI.Button(new Rect(x, y, bw, 26f), "Mark A here")) _markA = here;
            if (GUI.Button(new Rect(x + bw + 6f, y, bw, 26f), "Mark B here")) _markB = here;
            string distance = null;
            // Both marks give the distance between them; with only A set, the distance is measured
            // from where you stand now. The height format keeps the sign both ways, so a rise of
            // 2.5 m reads "+2.5".
            if (_markA is Vector3 a && _markB is Vector3 b)
                distance = $"A to B <b>{Vector3.Distance(a, b):0.0} m</b> <color=#b9ad98>({Utils.DistanceXZ(a, b):0.0} m flat, {b.y - a.y:+0.0;-0.0} m up)</color>";
            else if (_markA is Vector3 only)
                distance = $"You to A <b>{Vector3.Distance(here, only):0.0} m</b> <color=#b9ad98>({Utils.DistanceXZ(here, only):0.0} m flat)</color>";
            Ui.Label(new Rect(x + bw * 2f + 16f, y, w - bw * 2f - 16f, 26f),
                distance ?? "<color=#b9ad98>Mark a spot, walk, and read the distance.</color>", Ui.Small);
            y += 30f;

            const float radius = 30f;
            // The window is drawn every frame, but the counts are taken again only once more than
            // a second has passed since the last count.
            if (Time.unscaledTime - _countedAt > 1f) { _countedAt = Time.unscaledTime; _counts = Nearby.Count(radius); }
            Ui.Label(new Rect(x, y, KeyW, LineH), $"<color=#b9ad98>Within {radius:0} m</color>", Ui.Small);
            Ui.Label(new Rect(x + KeyW, y, w - KeyW, LineH),
                $"{_counts.Pieces} pieces, {_counts.Drops} items on the ground, {_counts.Creatures} creatures, {_counts.Objects} objects in all",
                Ui.Small);
        }

        // Counting nearby objects is the wrong thing to do every frame, so it happens only while
        // the window is drawn, and then about once a second.
        static Nearby.Counts _counts;
        static float _countedAt = -10f;

        static void Read()
        {
            Lines.Clear();
            _prefab = null;
            _title = null;
            _creature = null;

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            var player = Player.m_localPlayer;
            if (cam == null || player == null) return;

            GameObject go = null;
            var where = Vector3.zero;
            float nearest = float.MaxValue;
            // Everything the ray passes through, so the player's own colliders can be skipped.
            foreach (var hit in Physics.RaycastAll(cam.position, cam.forward, LookRange, ~0, QueryTriggerInteraction.Ignore))
            {
                // A hit is kept only if it is nearer than the best one so far, so the order of the
                // RaycastAll results does not matter.
                if (hit.distance >= nearest) continue;
                // Colliders under the player's own transform are skipped so the body does not hide
                // what lies in front of it.
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                nearest = hit.distance;
                where = hit.point;

                var nview = hit.collider.GetComponentInParent<ZNetView>();
                // Terrain is looked up only when the collider has no networked parent, so a
                // networked object resting on the ground wins.
                var terrain = nview == null ? hit.collider.GetComponentInParent<Heightmap>() : null;
                // The networked object first, then the terrain, then whatever the collider belongs to.
                go = nview != null ? nview.gameObject
                   : terrain != null ? terrain.gameObject
                   : hit.collider.transform.root.gameObject;
            }
            // Reached when every hit was the player's own or the ray hit nothing; the view then
            // stays empty.
            if (go == null) return;

            _prefab = Utils.GetPrefabName(go);
            // For terrain the biome comes from the hit point, not from the heightmap's own
            // position.
            _title = go.GetComponent<Heightmap>() != null
                ? $"Terrain ({Heightmap.FindBiome(where)})"
                : NameOf(go) ?? _prefab;
            Add("Prefab", _prefab);
            Add("Kind", KindOf(go));
            var pos = go.transform.position;
            // The shown position belongs to the object's transform, while the distance runs to the
            // point the ray struck.
            Add("Position", $"{pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}   ({Vector3.Distance(player.transform.position, where):0.0} m away)");

            var netView = go.GetComponent<ZNetView>();
            var zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo != null)
            {
                long owner = zdo.GetOwner();
                // An owner of 0 counts as no one, and a match with this session's id is reported
                // as you.
                string who = owner == 0 ? "no one" : owner == ZDOMan.GetSessionID() ? "you" : "another player or the server";
                Add("Network", $"id {zdo.m_uid}, owned by {who}{(zdo.Persistent ? "" : ", not saved")}");
            }
            else Add("Network", "not networked (part of the terrain or a location)");

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                long creator = piece.GetCreator();
                // A creator of 0 means the piece was not built by a player, for example one placed
                // with the world.
                Add("Built by", creator == 0 ? "the world" : creator == player.GetPlayerID() ? "you" : $"player {creator}");
            }
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) Add("Health", $"{wear.GetHealthPercentage() * 100f:0}%");

            var character = go.GetComponent<Character>();
            // The health, level and faction rows below are still added for players; only the star
            // target is limited to creatures.
            if (character != null && !character.IsPlayer()) _creature = character;
            if (character != null)
            {
                Add("Health", $"{character.GetHealth():0} / {character.GetMaxHealth():0}");
                // Level 1 has no stars; each level above it is one star.
                Add("Level", character.GetLevel() > 1 ? $"{character.GetLevel()} ({character.GetLevel() - 1} star)" : "1 (no stars)");
                Add("Faction", character.m_faction + (character.IsTamed() ? ", tamed" : ""));
                var ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    var target = ai.GetTargetCreature();
                    Add("Mind", (ai.IsAlerted() ? "alerted" : "calm") +
                                (target != null ? ", after " + Localization.instance.Localize(target.m_name) : ""));
                }
            }
            // The ZDO holds the current health; the prefab's value is the default.
            else if (zdo != null && go.GetComponent<Destructible>() != null)
                Add("Health", $"{zdo.GetFloat(ZDOVars.s_health, go.GetComponent<Destructible>().m_health):0}");
        }

        // Prefab names are what cheats take, but not what a person is looking for; the game's own
        // name is tried first, and the prefab name is the fallback.
        static string NameOf(GameObject go)
        {
            // Each source is tried only if the one before gave nothing, so a hover name wins over
            // the piece, character and item names.
            string raw = go.GetComponent<Hoverable>()?.GetHoverName();
            if (string.IsNullOrEmpty(raw)) raw = go.GetComponent<Piece>()?.m_name;
            if (string.IsNullOrEmpty(raw)) raw = go.GetComponent<Character>()?.m_name;
            if (string.IsNullOrEmpty(raw)) raw = go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            // Returning null lets the caller fall back to the prefab name.
            return string.IsNullOrEmpty(raw) ? null : Localization.instance.Localize(raw);
        }

        static string KindOf(GameObject go)
        {
            // The first component that matches decides, so an object that is both a character and
            // an item is reported as a creature.
            if (go.GetComponent<Character>() != null) return "creature";
            if (go.GetComponent<ItemDrop>() != null) return "item";
            if (go.GetComponent<Plant>() != null) return "growing plant";
            if (go.GetComponent<Pickable>() != null) return "pickable";
            if (go.GetComponent<Piece>() != null) return "building piece";
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null) return "tree";
            if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null) return "rock or ore";
            if (go.GetComponent<Destructible>() != null) return "destructible";
            if (go.GetComponent<Heightmap>() != null) return "terrain";
            return "object";
        }

        static void Add(string key, string value) => Lines.Add(new Line { Key = key, Value = value });
    }
}
