/*
 * Draws a skills panel for the local player: a scrollable, name-sorted list of skills on the left,
 * and on the right the controls for the selected skill with a learning-speed block under them.
 * Each Draw rebuilds the skill list only when the player's Skills object changes, refreshes the
 * map of real levels, then lays out the list, the selected skill and the learning block in that
 * order. DrawSelected returns its bottom edge, and the learning block is placed below it. Level
 * changes for skills the game declares go out as console lines; for other skills they are written
 * directly through the game's private GetSkill. Speed choices go to Cheats and Plugin settings and
 * can only be clicked while Cheats.Allowed is true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye;

    internal static class SkillsTab
    {
        /// <summary>
        /// Width of the left list column; the right column gets whatever is left after Gap.
        /// </summary>
        private const float ListW = 470f;
        /// <summary>
        /// Height of a list row and the vertical step between control rows on the right.
        /// </summary>
        private const float RowH = 30f;
        private const float Gap = 14f;

        /// <summary>
        /// Learning-speed choices offered both per skill and for all skills; stored values are
        /// matched against them with Mathf.Approximately.
        /// </summary>
        private static readonly float[] Multipliers = { 1f, 2f, 5f, 10f, 25f };
        /// <summary>
        /// Skill definitions to list, one per type and sorted by display name; rebuilt only when
        /// Build sees a different Skills object.
        /// </summary>
        private static readonly List<Skills.SkillDef> Shown = new List<Skills.SkillDef>();
        /// <summary>
        /// The player's own skill entries by type, refilled on every Draw; a type missing here
        /// reads as level 0.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, Skills.Skill> Levels = new Dictionary<Skills.SkillType, Skills.Skill>();
        private static Skills.SkillType _selected = Skills.SkillType.None;
        /// <summary>
        /// The level the slider target was last synced to, so that a level change made elsewhere
        /// resets the slider in DrawSelected.
        /// </summary>
        private static int _targetFor = -1;

        // The game's private GetSkill, which finds or adds the player's entry for a skill.
        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
            AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(
                AccessTools.Method(typeof(Skills), "GetSkill"));
        /// <summary>
        /// The Skills object Shown was built from; this is a reference comparison, so a new Skills
        /// object triggers a rebuild.
        /// </summary>
        private static Skills _builtFor;
        private static int _target;
        private static Vector2 _scroll;

        internal static void Draw(Rect r)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Skills skills = player.GetSkills();
            Build(skills);
            // Cleared first so a skill that left the player's list stops counting; entries without
            // m_info are skipped because their type can't be read.
            Levels.Clear();
            foreach (Skills.Skill skill in skills.GetSkillList())
            {
                if (skill.m_info != null)
                {
                    Levels[skill.m_info.m_skill] = skill;
                }
            }
            DrawList(new Rect(r.x, r.y, ListW, r.height), skills);
            // The right column starts after the list plus Gap; the learning block goes 10 below
            // wherever DrawSelected stopped.
            Rect right = new Rect(r.x + ListW + Gap, r.y, r.width - ListW - Gap, r.height);
            float bottom = DrawSelected(right, skills);
            DrawLearning(right.x, bottom + 10f, right.width);
        }

        // A skill the game itself doesn't declare: raiseskill can't reach it.
        private static bool Modded(Skills.SkillType type) => !Enum.IsDefined(typeof(Skills.SkillType), type);

        private static void Build(Skills skills)
        {
            if (skills == _builtFor)
            {
                return;
            }
            _builtFor = skills;
            Shown.Clear();
            foreach (Skills.SkillDef def in skills.m_skills)
            {
                // Skips null defs, the None and All types, and any type already added, so the
                // first def of a repeated type wins.
                if (def == null || def.m_skill == Skills.SkillType.None || def.m_skill == Skills.SkillType.All
                    || Shown.Exists(d => d.m_skill == def.m_skill))
                {
                    continue;
                }
                Shown.Add(def);
            }
            // Ordinal comparison of the localized names, so uppercase sorts before lowercase, e.g.
            // "Zebra" before "axe".
            Shown.Sort((a, b) => string.CompareOrdinal(Name(a.m_skill), Name(b.m_skill)));
            // A default is picked only while nothing is selected; an earlier choice is kept across
            // rebuilds.
            if (_selected == Skills.SkillType.None && Shown.Count > 0)
            {
                Select(Shown[0].m_skill);
            }
        }

        private static string Name(Skills.SkillType type)
        {
            string name = Localization.instance.Localize("$skill_" + type.ToString().ToLower());
            // An untranslated result (starting with "[" or "$") falls back to the numeric type,
            // e.g. type 123 gives "Modded skill 123".
            return name.StartsWith("[") || name.StartsWith("$") ? "Modded skill " + (int)type : name;
        }

        // The level the player really has, 0 for a skill this world hasn't met yet.
        private static float BaseLevel(Skills.SkillType type) =>
            Levels.TryGetValue(type, out Skills.Skill skill) ? skill.m_level : 0f;

        private static void Select(Skills.SkillType type)
        {
            _selected = type;
            // The slider starts at the floored real level, e.g. 37.8 gives 37, and _targetFor
            // records it so DrawSelected doesn't reset it on the next frame.
            _target = Mathf.FloorToInt(BaseLevel(type));
            _targetFor = _target;
        }

        // --- the list of skills -------------------------------------------------

        private static void DrawList(Rect r, Skills skills)
        {
            float y = r.y;
            Ui.Label(new Rect(r.x, y, 120f, 26f), "<color=#e8c77e>Skills</color>", Ui.Text);
            Widgets.Command(new Rect(r.xMax - 96f - 96f - 96f - 12f, y, 96f, 24f), "All +10", "raiseskill all 10");
            Widgets.Command(new Rect(r.xMax - 96f - 96f - 6f, y, 96f, 24f), "All to 100", "raiseskill all 100");
            Widgets.Command(new Rect(r.xMax - 96f, y, 96f, 24f), "Reset all", "resetskill all", "Set every skill back to 0?");
            y += RowH;
            Rect list = new Rect(r.x, y, r.width, r.yMax - y);
            Ui.Inset(list);
            Rect body = new Rect(list.x + 4f, list.y + 4f, list.width - 8f, list.height - 8f);
            // The content is 20 narrower than the body, so rows fit beside the vertical scrollbar,
            // and as tall as all rows, e.g. 20 skills give 600.
            Rect content = new Rect(0f, 0f, body.width - 20f, Shown.Count * RowH);
            _scroll = GUI.BeginScrollView(body, _scroll, content);
            for (int i = 0; i < Shown.Count; i++)
            {
                // Each row is 3 shorter than RowH, which leaves a gap between the row buttons.
                DrawRow(new Rect(0f, i * RowH, content.width, RowH - 3f), Shown[i], skills);
            }
            GUI.EndScrollView();
        }

        // One skill: its icon, its name, its own bar and what it comes to with the player's status
        // effects.
        private static void DrawRow(Rect r, Skills.SkillDef def, Skills skills)
        {
            Skills.SkillType type = def.m_skill;
            // A blank button covering the whole row makes the row clickable; the icon, name and
            // bar are drawn over it afterwards.
            if (GUI.Button(r, GUIContent.none))
            {
                Select(type);
            }
            if (type == _selected)
            {
                Ui.Accent(new Rect(r.x + 3f, r.yMax - 4f, r.width - 6f, 2f), Ui.GoldColor);
            }
            Ui.Icon(new Rect(r.x + 5f, r.y + 3f, r.height - 6f, r.height - 6f), def.m_icon);
            Ui.Label(new Rect(r.x + r.height + 6f, r.y, 150f, r.height), Name(type), Ui.Small);
            float level = Mathf.Floor(BaseLevel(type));
            Rect bar = new Rect(r.x + 190f, r.y + r.height * 0.5f - 6f, r.width - 190f - 86f, 12f);
            Ui.Bar(bar, level / 100f, Ui.GoldColor);
            float effective = level;
            // Status effects adjust a copy of the base level; the floored result minus the base
            // shows as a green bonus or red penalty, e.g. base 40 and effective 55.3 give "+15".
            Player.m_localPlayer.GetSEMan().ModifySkillLevel(type, ref effective);
            int bonus = Mathf.RoundToInt(Mathf.Floor(effective) - level);
            string shown = $"<b>{level:0}</b>" + (bonus > 0 ? $" <color=#9be07a>+{bonus}</color>"
                : bonus < 0 ? $" <color=#ff6f55>{bonus}</color>" : "");
            Ui.Label(new Rect(bar.xMax + 8f, r.y, 78f, r.height), shown, Ui.Small);
        }

        // --- the selected skill -------------------------------------------------

        // Everything about the one skill: set its level with a slider, nudge it, max it or reset it,
        // and pick its own learning speed. Returns where it ended, so the learning block can go under
        // whatever is here.
        private static float DrawSelected(Rect r, Skills skills)
        {
            float x = r.x, w = r.width;
            float y = r.y;
            // If the selection isn't in Shown, nothing is drawn and the height stays at r.y.
            Skills.SkillDef def = Shown.Find(d => d.m_skill == _selected);
            if (def == null)
            {
                return y;
            }
            Skills.SkillType type = def.m_skill;
            string skill = type.ToString(); // what raiseskill answers to
            int level = Mathf.FloorToInt(BaseLevel(type));
            Ui.Icon(new Rect(x, y, 40f, 40f), def.m_icon);
            Ui.Label(new Rect(x + 48f, y, w - 48f, 24f), "<b>" + Name(type) + "</b>", Ui.Text);
            // Progress towards the next level; the progress part is left out at level 100.
            float progress = Levels.TryGetValue(type, out Skills.Skill s) ? s.GetLevelPercentage() : 0f;
            Ui.Label(new Rect(x + 48f, y + 22f, w - 48f, 20f),
                $"<color=#b9ad98>Level {level}" + (level < 100 ? $", {progress * 100f:0}% to {level + 1}" : "") + "</color>",
                Ui.Small);
            y += 48f;
            // Resyncs the slider when the real level moved since the last sync, but leaves it
            // alone while the user drags it.
            if (level != _targetFor)
            {
                _targetFor = level;
                _target = level;
            }
            _target = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(x, y + 8f, w - 110f, 16f), _target, 0f, 100f));
            int target = _target;
            // raiseskill takes a change, not a level, so the line sends target minus current, e.g.
            // level 30 and target 45 send 15; the copied local keeps this frame's value for the
            // modded action.
            Act(new Rect(x + w - 100f, y, 100f, 26f), $"Set to {target}", $"raiseskill {skill} {target - level}",
                () => SetLevel(skills, type, target));
            y += RowH;
            int[] steps = { -10, -1, 1, 10 };
            float step = (w - 18f) / 4f;
            for (int i = 0; i < steps.Length; i++)
            {
                int delta = steps[i];
                string label = delta > 0 ? "+" + delta : "" + delta;
                // For modded skills the step is added to the level at click time and SetLevel
                // clamps it, e.g. level 5 with -10 gives 0.
                Act(new Rect(x + i * (step + 6f), y, step, 26f), label, $"raiseskill {skill} {delta}",
                    () => SetLevel(skills, type, BaseLevel(type) + delta));
            }
            y += RowH;
            float half = (w - 6f) * 0.5f;
            Act(new Rect(x, y, half, 26f), "Max (100)", "raiseskill " + skill + " 100", () => SetLevel(skills, type, 100f));
            Act(new Rect(x + half + 6f, y, half, 26f), "Reset to 0", "resetskill " + skill, () => skills.ResetSkill(type));
            y += RowH;
            Ui.Label(new Rect(x, y, 60f, 26f), "Learns", Ui.Small);
            // The "All" choice is highlighted when the skill has no speed of its own; choosing it
            // removes the skill's entry by passing null.
            bool sped = Cheats.SkillSpeeds.TryGetValue(type, out float speed);
            bool enabled = GUI.enabled;
            // Speed buttons are disabled unless cheats are allowed; the earlier GUI.enabled is
            // restored afterwards so later controls aren't affected.
            GUI.enabled = enabled && Cheats.Allowed;
            float at = x + 60f;
            // Six buttons, All plus five multipliers, share the width after the 60-pixel label,
            // with 3 pixels between them.
            float each = (w - 60f - Multipliers.Length * 3f) / (Multipliers.Length + 1);
            if (Widgets.Choice(new Rect(at, y, each, 26f), "All", !sped, "~Learns at the speed for all skills (below)"))
            {
                Cheats.SetSkillSpeed(type, null);
            }
            for (int i = 0; i < Multipliers.Length; i++)
            {
                float m = Multipliers[i];
                if (Widgets.Choice(new Rect(at + (i + 1) * (each + 3f), y, each, 26f), $"x{m:0}",
                    sped && Mathf.Approximately(speed, m), "~This skill's own learning speed"))
                {
                    Cheats.SetSkillSpeed(type, m);
                }
            }
            GUI.enabled = enabled;
            y += RowH;
            return y;
        }

        // Every change below is a console line; a skill the game doesn't declare has no console
        // command, so its buttons run their own action instead.
        private static void Act(Rect r, string label, string line, Action own)
        {
            // Declared skills get a console-command button; other skills get a plain button
            // carrying the OwnCheat tooltip, gated by Cheats.Allowed.
            if (!Modded(_selected))
            {
                Widgets.Command(r, label, line);
                return;
            }
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Cheats.Allowed;
            if (GUI.Button(r, new GUIContent(label, Widgets.OwnCheat)))
            {
                // Drops keyboard focus before running the action.
                GUIUtility.keyboardControl = 0;
                own();
            }
            GUI.enabled = enabled;
        }

        // Sets the level directly on the skill the private GetSkill hands back, clamped to 0-100 and
        // with the progress towards the next level cleared.
        private static void SetLevel(Skills skills, Skills.SkillType type, float level)
        {
            // Without a bound delegate the change is skipped.
            if (GetSkill == null)
            {
                return;
            }
            Skills.Skill skill = GetSkill(skills, type);
            // Floors, then clamps, e.g. 104.6 becomes 100 and -3 becomes 0; clearing m_accumulator
            // drops the partial progress.
            skill.m_level = Mathf.Clamp(Mathf.Floor(level), 0f, 100f);
            skill.m_accumulator = 0f;
            // Reports the change through the Commands last-command fields, in place of console
            // output.
            Commands.LastCommand = Name(type) + " level";
            Commands.LastOutput = $"set to {skill.m_level:0}";
        }

        // --- how they are learnt ------------------------------------------------

        // The world's own rate multiplies on top of whatever is chosen here; what's chosen here only
        // comes to anything with cheats allowed, like the player's other cheats.
        private static void DrawLearning(float x, float y, float w)
        {
            Widgets.Header(x, ref y, w, "Learning");
            Ui.Label(new Rect(x, y, 90f, 26f), "All skills", Ui.Small);
            float at = x + 92f;
            // Five buttons share the width after the 92-pixel label, with 4 pixels between them;
            // the one matching the stored multiplier is highlighted.
            float each = (w - 92f - (Multipliers.Length - 1) * 4f) / Multipliers.Length;
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Cheats.Allowed;
            for (int i = 0; i < Multipliers.Length; i++)
            {
                float m = Multipliers[i];
                if (Widgets.Choice(new Rect(at + i * (each + 4f), y, each, 26f), $"x{m:0}",
                    Mathf.Approximately(Plugin.XpMultiplier.Value, m),
                    Widgets.OwnCheat))
                {
                    Plugin.XpMultiplier.Value = m;
                }
            }
            GUI.enabled = enabled;
            y += 32f;
            bool keep = Widgets.CheatSwitch(new Rect(x, y + 2f, w, 24f), "Keep skills when you die", Plugin.KeepSkills.Value);
            // The setting is written only when the switch returns a different value, so a frame
            // with no click leaves it untouched.
            if (keep != Plugin.KeepSkills.Value)
            {
                Plugin.KeepSkills.Value = keep;
            }
            y += RowH;
            // One of three notes: cheats are off; the world's rate isn't 1 (shown with up to two
            // decimals, e.g. x1.5); or otherwise that these stop with dev commands.
            string note = !Cheats.Allowed ? "Learning speeds and keeping skills are Odin's Eye's own cheats: "
                    + "they work once cheats are on."
                : !Mathf.Approximately(Game.m_skillGainRate, 1f) ? $"The world's own skill speed is x{Game.m_skillGainRate:0.##}; this multiplies on top."
                : "Odin's Eye's own cheats: they stop when dev commands are turned off.";
            GUI.Label(new Rect(x, y, w, 48f), "<color=#b9ad98>" + note + "</color>", Widgets.Wrap);
        }
    }
