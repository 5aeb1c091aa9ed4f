// The Skills tab and the learning cheats: the list of the skills the game declares, setting the
// selected one by console line (or directly for a modded skill), learning speeds and keeping skills
// on death, played through the window and the player's experience and deaths.
using System.Globalization;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Type = Skills.SkillType;

namespace OdinsEye.Tests
{
    public class SkillsTabTests
    {
        /// <summary>
        /// Skill number 250, which the list shows as "Modded skill 250".
        /// </summary>
        const Type Modded = (Type)250;
        static Skills Mine => Player.m_localPlayer.GetSkills();
        static float Level(Type t) => Mine.GetSkillLevel(t);
        /// <summary>
        /// Experience toward the next level; First throws if the player has no such skill yet.
        /// </summary>
        static float Xp(Type t) => Mine.GetSkillList().First(s => s.m_info.m_skill == t).m_accumulator;

        /// <summary>A world whose game declares Swords (twice), Run, Axes and the modded 250, with
        /// the tab open on one of them.</summary>
        static void Open(string skill, bool cheats = true)
        {
            Session.Load(w =>
            {
                if (cheats) Session.Cheats(w);
                // Swords is declared twice to check that the list shows it once.
                w["skills"] = new JArray("Swords", "Run", "Axes", 250, "Swords");
            });
            Session.Open(Tab.Skills);
            Session.Click(skill);
        }

        [Fact]
        public void TheListShowsEachDeclaredSkillOnceByNameWithLevelAndEffectBonusAndAClickSelects()
        {
            Open("Run", false);
            // The rows lie between the Reset all button and the bold heading of the selected
            // skill, and their labels alternate name and level.
            var rows = GUIRecord.LastFrame.SkipWhile(c => c.PlainText != "Reset all").TakeWhile(c => c.Text != "<b>Run</b>")
                .Where(c => c.Kind == "label").Select(c => c.PlainText);
            // Swords shows its level 20 followed by its effect bonus.
            Assert.Equal(new[] { "Axes", "0", "Modded skill 250", "0", "Run", "12", "Swords", "20 +5" }, rows);
            Session.Control("Level 12, 0% to 13");
        }

        [Fact]
        public void SetToAndTheStepButtonsRunRaiseskillWithTheDeltaAndResetRunsResetskill()
        {
            Open("Swords");
            var slider = GUIRecord.LastFrame.First(c => c.Kind == "slider");
            // A click 45% along the slider reads 45, so from level 20 Set to 45 raises by the
            // difference 25.
            Session.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", slider.Rect.x + slider.Rect.width * 0.45f, slider.Rect.center.y));
            Session.Click("Set to 45");
            Assert.Equal("raiseskill Swords 25", Commands.LastCommand);
            Session.Click("+10");
            Session.Click("-1");
            // 45 + 10 - 1 = 54.
            Assert.Equal(54f, Level(Type.Swords));
            Session.Click("Max (100)");
            Assert.Equal(100f, Level(Type.Swords));
            Session.Click("Reset to 0");
            Assert.Equal("resetskill Swords", Commands.LastCommand);
            Assert.Equal(0f, Level(Type.Swords));
        }

        [Fact]
        public void AModdedSkillIsSetDirectlyWithin0To100AndOnlyWhileCheatsAreOn()
        {
            Open("Modded skill 250", false);
            Session.Click("+10");
            // Without cheats the modded skill stays at 0.
            Assert.Equal(0f, Level(Modded));

            Open("Modded skill 250");
            Session.Click("+10");
            Assert.Equal(10f, Level(Modded));
            // The modded skill has no console command; the recorded command names the direct set.
            Assert.Equal("Modded skill 250 level", Commands.LastCommand);
            Session.Click("-10");
            Session.Click("-10");
            // Two steps of -10 from 10 stop at 0, not -10, and +1 past Max stays at 100.
            Assert.Equal(0f, Level(Modded));
            Session.Click("Max (100)");
            Session.Click("+1");
            Assert.Equal(100f, Level(Modded));
        }

        [Fact]
        public void AllPlus10RaisesEverySkillAndResetAllAsksFirst()
        {
            Open("Swords");
            Session.Click("All +10");
            // Each +10: Swords 20 → 30, Run 12 → 22, Axes 0 → 10.
            Assert.Equal(new[] { 30f, 22f, 10f }, new[] { Type.Swords, Type.Run, Type.Axes }.Select(Level));
            Session.Click("Reset all");
            // The first click only asks; nothing is reset until Yes.
            Assert.Equal(30f, Level(Type.Swords));
            Session.Click("Yes, do it");
            Assert.Empty(Mine.GetSkillList());
        }

        [Fact]
        public void LearningSpeedsForOneOrAllSkillsScaleExperienceAreSavedAndStopWithCheatsOff()
        {
            Open("Swords");
            // The first x5 sets the selected skill's speed and the second x10 the all-skills
            // speed, so one point of experience becomes 5 for Swords and 10 for Run.
            Session.Click(Session.Controls("x5")[0]);
            Session.Click(Session.Controls("x10")[1]);
            Session.Run("gain Swords 1", "gain Run 1");
            Assert.Equal(new[] { 5f, 10f }, new[] { Xp(Type.Swords), Xp(Type.Run) });
            // Per-skill speeds are saved as skill number = speed, here 1=5.
            Assert.Contains("Skill speed per skill = 1=5", File.ReadAllText(Path.Combine(Paths.ConfigPath, "OdinsEye.cfg")));
            Session.Click("All");
            Session.Run("gain Swords 1");
            // After All, Swords learns at the all-skills speed too: 5 + 10 = 15.
            Assert.Equal(15f, Xp(Type.Swords));
            Session.Run("console devcommands", "gain Run 1");
            // With cheats off the gain is unscaled: Run 10 → 11.
            Assert.Equal(11f, Xp(Type.Run));
        }

        [Fact]
        public void KeepSkillsWhenYouDieStopsBothTheLossAndTheHardcoreReset()
        {
            Open("Swords");
            Session.Run("die");
            // An ordinary death lowers Swords from 20 to 19.
            Assert.Equal(19f, Level(Type.Swords));
            Session.Click("Keep skills when you die");
            // With the switch on, neither an ordinary death nor one with the skills-reset key set
            // lowers Swords.
            Session.Run("die", "console setkey deathskillsreset", "die");
            Assert.Equal(19f, Level(Type.Swords));
            Session.Click("Keep skills when you die");
            Session.Run("die");
            // With the switch off and the key still set, death wipes every skill.
            Assert.Empty(Mine.GetSkillList());
        }
    }
}
