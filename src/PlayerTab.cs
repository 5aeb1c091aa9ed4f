/*
 * Draws the local player's tab in two columns: the left one lists console-command toggles, a heal
 * button and, when the game offers it, the achievement bypass switch, and the right one edits the
 * fun options held in config entries. Each toggle reads its state from the player every frame and
 * runs its command only when the user flips the box, so the game stays the source of truth.
 * Sliders and switches write straight to the shared config entries in Plugin. Draw sets
 * GUI.enabled and reads control results on the same frame, so it has to run inside an IMGUI pass.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace OdinsEye
{
    // The screen for your own character: cheats on the left, fun stuff on the right.
    internal static class PlayerTab
    {
        /// <summary>
        /// Layout in pixels: RowH is the height of a cheat row, LeftW is the width of the left
        /// column, and Gap is the space before the fun column.
        /// </summary>
        const float RowH = 34f;
        const float LeftW = 420f;
        const float Gap = 24f;

        /// <summary>
        /// Each entry pairs a console command with a reader on Player, so the checkbox shows the
        /// live state and not a remembered one.
        /// </summary>
        static readonly Toggle[] Toggles =
        {
            new Toggle { Label = "God mode", Command = "god", Hint = "no damage",
                IsOn = p => p.InGodMode() },
            new Toggle { Label = "Ghost mode", Command = "ghost", Hint = "creatures ignore you",
                IsOn = p => p.InGhostMode() },
            new Toggle { Label = "Fly", Command = "fly", Hint = "Space up, Ctrl down",
                IsOn = p => p.IsDebugFlying() },
            new Toggle { Label = "No build cost", Command = "nocost", Hint = "no materials or workbench",
                IsOn = p => p.NoCostCheat() }
        };

        /// <summary>
        /// Label and Hint are display text, Command is the name passed to Commands, and IsOn reads
        /// the current state from the local player.
        /// </summary>
        class Toggle
        {
            internal string Label, Command, Hint;
            internal Func<Player, bool> IsOn;
        }

        // The bypass is a yes/no game option: it lets this character earn achievements again
        // even after a dev command.
        const string Bypass = "yesiuseddevcommandsbutiwantmyachievementsanyway";

        internal static void Draw(Rect r)
        {
            Player p = Player.m_localPlayer;
            // Without a local player IsOn has nothing to read, so nothing is drawn, the fun column
            // included.
            if (p == null) return;

            // The fun column is carved from the full rect first, then r is narrowed so everything
            // below lays out on the left; with r.width 900 the fun column gets 900 - 420 - 24 =
            // 456 pixels.
            DrawFun(new Rect(r.x + LeftW + Gap, r.y, r.width - LeftW - Gap, r.height));
            r.width = LeftW;

            float y = r.y;
            Ui.Label(new Rect(r.x, y, r.width, 26f), $"<color={Ui.Gold}>Cheats</color>", Ui.Text);
            y += 30f;

            foreach (Toggle t in Toggles)
            {
                // A command that doesn't exist takes no row, so y only advances for toggles that
                // are drawn.
                if (!Commands.Exists(t.Command)) continue;
                bool on = t.IsOn(p);
                // An existing command that can't run is greyed out, and GUI.enabled is reset right
                // away so the hint and later controls stay active.
                GUI.enabled = Commands.CanRun(t.Command);
                bool next = GUI.Toggle(new Rect(r.x, y + 6f, 220f, 24f), on, t.Label);
                GUI.enabled = true;
                Ui.Label(new Rect(r.x + 230f, y, r.width - 230f, RowH),
                    $"<color={Ui.Muted}>{t.Hint}</color>", Ui.Small);
                // Flipping the box doesn't set anything directly: running the command toggles the
                // state, and IsOn reports the new value on the next frame.
                if (next != on) Commands.Run(t.Command);
                y += RowH;
            }

            y += 10f;
            GUI.enabled = Commands.CanRun("heal");
            if (Commands.Exists("heal") && GUI.Button(new Rect(r.x, y, 220f, 30f), "Heal to full"))
                Commands.Run("heal");
            GUI.enabled = true;
            y += 44f;

            // The section only appears when the bypass command exists; the switch shows
            // PlayerProfile.s_bypassCheatChecks and runs the command with argument 1 to turn it on
            // or 0 to turn it off.
            if (Commands.Exists(Bypass))
            {
                Ui.Label(new Rect(r.x, y, r.width, 26f), $"<color={Ui.Gold}>Achievements</color>", Ui.Text);
                y += 30f;
                bool bypass = PlayerProfile.s_bypassCheatChecks;
                Widgets.Switch(new Rect(r.x, y + 6f, 300f, 24f), "Achievements even with cheats", bypass,
                    Bypass + " 1", Bypass + " 0");
                y += RowH;
                GUI.Label(new Rect(r.x, y, r.width, 70f),
                    $"<color={Ui.Muted}>The game's own option: while it's on you can earn achievements again, " +
                    "even on a character that used cheats. The cheat mark stays and still shows in the " +
                    "achievements list.</color>", Widgets.Wrap);
            }
        }

        static void DrawFun(Rect r)
        {
            float x = r.x, w = r.width, y = r.y;
            Ui.Label(new Rect(x, y, w, 26f), $"<color={Ui.Gold}>Fun</color>", Ui.Text);
            if (GUI.Button(new Rect(x + w - 130f, y, 130f, 24f),
                    new GUIContent("Back to normal", "~" +
                    "Turns every Odin's Eye cheat off: these, learning speeds, keep skills, frozen creatures.")))
            {
                // Keyboard focus is dropped from any text field before the reset.
                GUIUtility.keyboardControl = 0;
                Cheats.ResetAll();
            }
            y += 30f;

            // The caller's GUI.enabled is saved so the sliders are greyed out only while
            // Cheats.Allowed is false, then restored for the switches below.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Cheats.Allowed;

            Slider(x, ref y, w, "Size", Plugin.FunSize, 0.25f, 4f, 0.05f);
            Slider(x, ref y, w, "Jump", Plugin.FunJump, 1f, 10f, 0.5f);
            Slider(x, ref y, w, "Speed", Plugin.FunSpeed, 1f, 5f, 0.25f);
            Slider(x, ref y, w, "Ship", Plugin.FunShip, 1f, 5f, 0.25f);

            GUI.enabled = enabled;
            y += 6f;
            // Switches sit two to a row: each cell is half of the width left after an 8-pixel gap,
            // so w 456 gives 224.
            float half = (w - 8f) / 2f;
            Switch(new Rect(x, y, half, 24f), "Infinite stamina", Plugin.FunStamina);
            Switch(new Rect(x + half + 8f, y, half, 24f), "No weight limit", Plugin.FunNoWeight);
            y += 28f;
            Switch(new Rect(x, y, half, 24f), "No wear", Plugin.FunNoWear);
            Switch(new Rect(x + half + 8f, y, half, 24f), "No fall damage", Plugin.FunNoFall);
            y += 28f;
            Switch(new Rect(x, y, half, 24f), "Night vision", Plugin.FunNightVision);
            Switch(new Rect(x + half + 8f, y, half, 24f), "One-hit kills", Plugin.FunOneHit);
            y += 28f;
            Switch(new Rect(x, y, half, 24f), "Super knockback", Plugin.FunKnockback);
            Switch(new Rect(x + half + 8f, y, half, 24f), "Instant crafting", Plugin.FunInstantCraft);
            y += RowH;

            string note = Cheats.Allowed
                ? "Odin's Eye's own cheats: they stop when dev commands are off, and everything goes back to normal."
                : "Odin's Eye's own cheats: they work once cheats are on.";
            // The note's height runs to the bottom of r so the wrapped text uses whatever space is
            // left.
            GUI.Label(new Rect(x, y, w, r.yMax - y), $"<color={Ui.Muted}>{note}</color>", Widgets.Wrap);
        }

        /// <summary>
        /// Draws a label with the current multiplier, a slider snapped to step and an x1 reset
        /// button, writes the entry only on a change, and moves y down 30.
        /// </summary>
        static void Slider(float x, ref float y, float w, string label, ConfigEntry<float> entry,
            float min, float max, float step)
        {
            float v = entry.Value;
            Ui.Label(new Rect(x, y, 80f, 24f),
                $"{label} <color={Ui.Gold}>x{v:0.##}</color>", Ui.Small);
            float next = GUI.HorizontalSlider(new Rect(x + 84f, y + 6f, w - 84f - 58f, 16f), v, min, max);
            // Snaps to the nearest step, then clamps: with step 0.25 a raw 1.37 gives round(5.48)
            // = 5, so 1.25.
            next = Mathf.Clamp(Mathf.Round(next / step) * step, min, max);
            if (GUI.Button(new Rect(x + w - 50f, y, 50f, 24f),
                    new GUIContent("x1", Widgets.OwnCheat)))
                next = 1f;
            // Approximately keeps float noise from rewriting the config entry every frame, so it
            // only changes on a real move.
            if (!Mathf.Approximately(next, v)) entry.Value = next;
            y += 30f;
        }

        /// <summary>
        /// Draws a cheat switch for a bool entry and writes the entry only when the user changes
        /// it.
        /// </summary>
        static void Switch(Rect r, string label, ConfigEntry<bool> entry)
        {
            bool on = Widgets.CheatSwitch(r, label, entry.Value);
            if (on != entry.Value) entry.Value = on;
        }
    }
}
