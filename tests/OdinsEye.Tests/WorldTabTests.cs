/*
 * Tests the World tab through Tall, which reaches controls on the tall scroll views by scrolling
 * to the top and then down two wheel steps at a time until a matching control at least 20 px tall
 * is drawn. Slide and Type build on Show to click the slider or text field next to a found
 * control, while Status and Keys read back the game's state. Each WorldTabTests test opens the
 * tab, most of them with cheats on, and checks the clock, weather, raids, cleanup, the mod's own
 * cheats and the world keys.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    /// <summary>The World and Admin tabs are tall scroll views: a control is reached with the wheel.</summary>
    static class Tall
    {
        /// <summary>
        /// The invariant culture keeps a dot as the decimal mark in the click coordinates whatever
        /// the machine's locale.
        /// </summary>
        static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        /// <summary>
        /// A key ending in * matches the start of a control's text; any other key matches the plain
        /// text or the tooltip, which holds the command line.
        /// </summary>
        static bool Is(GUIRecord.Control c, string key) =>
            key.EndsWith("*") ? c.PlainText.StartsWith(key.TrimEnd('*')) : c.PlainText == key || c.Tooltip == key;

        /// <summary>The first control with this text or command line (or text start, with a trailing *),
        /// scrolled into view from the top with the wheel over the gap between the tab's two columns.</summary>
        public static GUIRecord.Control Show(string key)
        {
            Session.MoveTo(new Vector2(950, 600));
            // Scrolling 50 up first starts every search from the top of the view.
            Session.Run("scroll 50");
            // Up to 30 tries, 60 wheel steps in all, before failing with a dump of the frame.
            for (int i = 0; i < 30; i++, Session.Run("scroll -2"))
            {
                // A match under 20 px tall is passed over, and the view scrolls on.
                var c = GUIRecord.LastFrame.FirstOrDefault(x => Is(x, key) && x.Rect.height >= 20);
                if (c != null) return c;
            }
            throw new Xunit.Sdk.XunitException($"no \"{key}\" on the tab:\n{GUIRecord.Dump()}");
        }

        public static string Click(string key) => Session.Click(Show(key));

        /// <summary>Clicks the slider in the row of this control at a fraction of its width.</summary>
        public static void Slide(string rowKey, float f)
        {
            var row = Show(rowKey);
            var s = GUIRecord.LastFrame.Where(c => c.Kind == "slider")
                .OrderBy(c => Math.Abs(c.Rect.center.y - row.Rect.center.y) * 10f + Math.Abs(c.Rect.center.x - row.Rect.center.x)).First();
            // Clicks at fraction f across the slider, so 0.75 on a 200 px slider lands 150 px from
            // its left edge.
            Session.Run(F("click {0} {1}", s.Rect.x + f * s.Rect.width, s.Rect.center.y));
        }

        /// <summary>Clicks a text field (through its hint or the control beside it), empties it and types.</summary>
        public static void Type(string nearKey, float dx, string text)
        {
            var near = Show(nearKey);
            // dx shifts the click sideways from the found control; it is 0 when that control is
            // the field's own hint.
            Session.Run(F("click {0} {1}", near.Rect.center.x + dx, near.Rect.center.y));
            Session.Retype(text);
        }

        /// <summary>
        /// Returns the text of the session's status command, which the tests match object by
        /// object.
        /// </summary>
        public static string Status() => Session.Run("status");

        public static string[] Keys() => ZoneSystem.instance.GetGlobalKeys().ToArray();
    }

    public class WorldTabTests
    {
        [Fact]
        public void TimeShowsDayAndClockAndSetsOrSkipsItInTheWorldsDayLength()
        {
            // A 2400 s day with the time at 3000 s is 600 s into day 1, a quarter of a day, so the
            // clock reads 06:00.
            Session.OpenWithCheats(Tab.World, w => { w["dayLength"] = 2400; w["time"] = 3000; });
            Tall.Show("Day 1, 06:00");
            Tall.Click("Noon");
            // A set time freezes the clock with tod until Real time is chosen again.
            Tall.Show("Day 1, 12:00  (time frozen by tod)");
            Tall.Slide("Real time", 0.75f);
            Tall.Click("18:00");
            // The 18:00 button sets the day fraction to 0.75.
            Assert.Equal(0.75f, EnvMan.instance.GetDayFraction(), 3);
            double before = ZNet.instance.GetTimeSeconds();
            Tall.Click("+1 hour");
            // One hour of a 2400 s day is 100 s of world time.
            Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 100.0, 101.0);
            Tall.Click("+1 day");
            Tall.Click("Real time");
            Tall.Show("Day 2, 07:*");
        }

        [Fact]
        public void WeatherIsForcedFromTheListAndWindAndGameSpeedAreSet()
        {
            Session.OpenWithCheats(Tab.World);
            Tall.Click("Rain");
            Tall.Show("Forced: Rain");
            // The forced weather's entry is drawn gold and bold, and its tooltip env Rain is its
            // command.
            Assert.Equal("<color=#e8c77e><b>Rain</b></color>", Tall.Show("env Rain").Text);
            Tall.Click("Back to normal weather");
            Tall.Show("Now: Clear");
            Tall.Slide("Direction*", 0.75f);
            Tall.Slide("Strength*", 0.25f);
            Tall.Click("Set wind");
            // The slider fractions give 0.75 of 360 degrees, which is 270, and a strength of 0.25.
            Assert.Equal(270f, EnvMan.instance.GetWindAngle(), 1);
            Assert.Equal(0.25f, EnvMan.instance.GetWindIntensity(), 2);
            Tall.Click("Normal wind");
            // Normal wind sets the angle back to 45.
            Assert.Equal(45f, EnvMan.instance.GetWindAngle());
            Tall.Slide("Game speed", 0.6552f);
            Tall.Click("2.0x");
            Assert.Equal(2f, Time.timeScale, 2);
        }

        [Fact]
        public void RaidsStartFromTheListAtRandomAndStop()
        {
            Session.OpenWithCheats(Tab.World);
            Tall.Click("foresttrolls");
            Tall.Show("Active: foresttrolls");
            Tall.Click("Stop raid");
            Tall.Show("No raid right now");
            Tall.Click("Random raid");
            // Only that some event is running is checked, since the raid is picked at random.
            Assert.NotNull(RandEventSystem.instance.GetActiveEvent());
        }

        [Fact]
        public void CleanUpKillsAfterAskingRemovesClutterAndSwitchesSpawns()
        {
            Session.OpenWithCheats(Tab.World, w => Session.Place(w, "{ \"prefab\": \"Wood\", \"pos\": [3, 0, 3] }"));
            // Prefab names of the living characters that are not players.
            string[] Alive() => Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()).Select(c => Utils.GetPrefabName(c.gameObject)).ToArray();
            Tall.Click("Kill enemies");
            // The question comes first, and the four creatures live until Yes is clicked.
            Assert.Equal(4, Alive().Length);
            Session.Click("Yes, do it");
            // The enemies die and the tamed piggy stays.
            Assert.Equal(new[] { "Boar_piggy" }, Alive());
            Tall.Click("Kill all creatures");
            Session.Click("Yes, do it");
            Assert.Empty(Alive());
            Tall.Click("Remove drops");
            Tall.Click("Remove fish");
            Tall.Click("Remove birds");
            // status no longer lists the dropped wood, the fish or the crows.
            Assert.DoesNotMatch("(?m)^(Wood|Fish1|Crow) at", Tall.Status());
            Tall.Click("No monster spawns");
            Assert.True(SpawnSystem.m_nospawn);
            // While spawns are off, the control whose command is nospawn off shows as on; a second
            // click turns spawns back on.
            Assert.True(Tall.Show("nospawn off").On);
            Tall.Click("No monster spawns");
            Assert.False(SpawnSystem.m_nospawn);
        }

        [Fact]
        public void OwnCheatsSpeedUpWhatIsWithin30mAndReport()
        {
            // A second smelter 40 m away with ore queued must be left alone.
            Session.OpenWithCheats(Tab.World, w => Session.Place(w, "{ \"prefab\": \"smelter\", \"pos\": [40, 0, 0], \"call\": { \"QueueOre\": [ \"CopperOre\" ] } }"));
            // Each report is read from the message the command shows.
            Assert.Contains("message: TopLeft: Grew 1, 1 can't grow where they are", Tall.Click("Grow plants"));
            Assert.Contains("message: TopLeft: Finish production: 3 items from 1 stations, 1 fermenters ready", Tall.Click("Finish production"));
            Assert.Contains("message: TopLeft: Cook food: 1 done", Tall.Click("Cook food"));
            Tall.Click("Fill beehives and sap");
            Tall.Click("Regrow berries");
            Assert.Equal("1 grown back", Commands.LastOutput);
            string status = Tall.Status();
            // The sapling at 14 0 2 grew into a Beech while the one at 15 0 4 stays; the near
            // smelter's queue is emptied and the far one keeps its 1.
            foreach (var line in new[] { "Beech at 14 0 2", "sapling_beech at 15 0 4", "smelter at 6 0 -2 .* queue 0", "smelter at 40 0 0 .* queue 1",
                "MeadTasty ready", "Copper at .* stack 3", "slots: CookedMeat Done", "honey 4/4", "sap 10/10", "picked False" })
                Assert.Matches(line, status);
            Assert.DoesNotContain("sapling_beech at 14", status);
        }

        [Fact]
        public void BurnFoodBurnsCookedFoodAndOwnCheatsWaitForCheats()
        {
            Session.Load();
            Session.Open(Tab.World);
            // Without cheats, the mod's own Burn food is greyed out.
            Assert.False(Tall.Show("Burn food").Enabled);
            Session.OpenWithCheats(Tab.World);
            Tall.Click("Cook food");
            Tall.Click("Burn food");
            // Burning turns the cooked meat in the slot into coal.
            Assert.Contains("slots: Coal Burnt", Tall.Status());
        }

        [Fact]
        public void BossProgressUnlocksAndWorldModifiersSetTheWorldKeys()
        {
            Session.OpenWithCheats(Tab.World);
            Tall.Click("Bonemass");
            // The world starts with defeated_eikthyr, so clicking Eikthyr clears that key.
            Tall.Click("Eikthyr");
            Tall.Click("All recipes");
            Tall.Click("setworldmodifier Combat Hard");
            // Combat Hard is stored as enemydamage 150, and the keys keep the order they were set
            // in.
            Assert.Equal(new[] { "defeated_bonemass", "allrecipesunlocked", "enemydamage 150" }, Tall.Keys());
            Assert.True(Tall.Show("All recipes").On);
            Tall.Click("setworldpreset Casual");
            // A preset asks first: until Yes the old modifier stays, and after it Casual adds
            // teleportall and drops enemydamage 150.
            Assert.Contains("enemydamage 150", Tall.Keys());
            Session.Click("Yes, do it");
            Assert.Contains("teleportall", Tall.Keys());
            Assert.DoesNotContain("enemydamage 150", Tall.Keys());
            Tall.Click("All modifiers back to default");
            Session.Click("Yes, do it");
            // Resetting the modifiers keeps the boss and recipe keys.
            Assert.Equal(new[] { "defeated_bonemass", "allrecipesunlocked" }, Tall.Keys());
        }

        [Fact]
        public void WorldKeysAreSetFromTheFieldWithOneRowOfSuggestionsAndRemovedFromTheList()
        {
            Session.OpenWithCheats(Tab.World);
            // Set is greyed out while the field is empty.
            Assert.False(Tall.Show("Set").Enabled);
            Tall.Type("Key and value, e.g. EnemyDamage 200", 0f, "e");
            // The suggestions are at the bottom of the view, all in one row and between 2 and 19
            // of them.
            Session.Run("scroll -50");
            var row = GUIRecord.LastFrame.Where(c => c.Tooltip.StartsWith("~Fill in ")).ToList();
            Assert.InRange(row.Count, 2, 19);
            Assert.All(row, c => Assert.Equal(row[0].Rect.y, c.Rect.y));
            Session.Run("type ne");
            // Typing more narrows the suggestions, and clicking one fills in EnemyDamage before
            // the value is typed.
            Tall.Click("EnemyDamage");
            Session.Run("type 200");
            Tall.Click("Set");
            Assert.Contains("enemydamage 200", Tall.Keys());
            // Each key in the list has its own removekey button.
            Tall.Click("removekey enemydamage");
            Assert.Equal(new[] { "defeated_eikthyr" }, Tall.Keys());
        }
    }
}
