/*
 * Drives the Teleport tab through the window: picking a spot on the map, the Back history, saved
 * spots kept in a tab-separated file with world, name, x and z, going to and bringing other
 * players, and traders, locations and biomes. Most checks read a button's tooltip, which is the
 * console command it runs, or the player's position after a click. With Session imported
 * statically, Click, Run, Control and Me come from Session, and Me is the player's position.
 */
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static OdinsEye.Tests.Session;

namespace OdinsEye.Tests
{
    public class TeleportTabTests
    {
        static readonly string SpotsFile = Path.Combine(Paths.ConfigPath, "OdinsEye.spots.txt");

        /// <summary>
        /// One Backspace key line per character, for clearing n characters of the focused field.
        /// </summary>
        static string[] Erase(int n) => Enumerable.Repeat("key Backspace", n).ToArray();

        /// <summary>
        /// For each control with that text, in frame order, its tooltip, or "off" when it is
        /// disabled.
        /// </summary>
        static List<string> Tips(string text) => Controls(text).Select(c => c.Enabled ? c.Tooltip : "off").ToList();

        [Fact]
        public void PickOnTheMapTeleportsAndClosingCancels()
        {
            OpenWithCheats(Tab.Teleport);
            Click("Pick a spot on the map");
            Run("frames 1");
            // Picking closes the menu and shows the map hint.
            Assert.False(Menu.IsOpen);
            Assert.Contains(GUIRecord.LastFrame, c => c.PlainText.StartsWith("Click the map to teleport there"));
            // 2 m a pixel around the player: 100 px right of and above the centre.
            Run("click 1060 440");
            Assert.Equal(new Vector3(200, 0, 200), Me);
            Assert.Equal("goto 200 200", Commands.LastCommand);
            Assert.False(Minimap.IsOpen());

            OpenWithCheats(Tab.Teleport);
            Click("Pick a spot on the map");
            // Escape cancels the pick; a map opened with M then only records the click and does
            // not teleport.
            Run("key Escape", "key M", "click 1060 440");
            // The fresh open put the player back at the origin, and that is still where the player
            // stands.
            Assert.Equal(Vector3.zero, Me);
            Assert.Equal(new Vector3(200, 0, 200), Minimap.instance.m_lastClick);
            Assert.DoesNotContain(GUIRecord.LastFrame, c => c.PlainText.StartsWith("Click the map"));
        }

        [Fact]
        public void BackKeepsTenHopsOf10MPerWorld()
        {
            OpenWithCheats(Tab.Teleport);
            // A 9 m hop is below 10 m, so Back stays off.
            Run("console goto 9 0", "wait 2.1");
            Assert.False(Control("Back").Enabled);
            for (int i = 1; i <= 11; i++) Run($"console goto {i * 100} 0", "wait 2.1");
            // The eleven hops leave from 9, 100 and so on up to 1000; the ten newest are kept, so
            // ten Backs go 1000, 900 and so on down to 100, and Back is off again.
            for (int i = 0; i < 10; i++) { Click("Back"); Run("wait 2.1"); }
            Assert.Equal(new Vector3(100, 0, 0), Me);
            Assert.False(Control("Back").Enabled);
            // Any new hop turns Back on again.
            Run("console goto 500 0", "frames 1");
            Assert.True(Control("Back").Enabled);
            OpenWithCheats(Tab.Teleport);
            // A fresh open starts with no history.
            Assert.False(Control("Back").Enabled);
        }

        [Fact]
        public void SaveThisSpotWritesTheFileAndNamesSpotN()
        {
            Restart(typeof(Spots), "OdinsEye.spots.txt");
            OpenWithCheats(Tab.Teleport);
            // The name field is the text field on the same row as the Save button.
            Click(GUIRecord.LastFrame.First(c => c.Kind == "textfield" && c.Rect.y == Control("Save this spot").Rect.y));
            Run("type Home");
            Click("Save this spot");
            // Clears the four letters of Home, so the next save gets the default name Spot 2.
            Run(Erase(4));
            Run("console goto 30 40");
            Click("Save this spot");
            // Each line holds world, name, x and z, separated by tabs.
            Assert.Equal(new[] { "Midgard\tHome\t0\t0", "Midgard\tSpot 2\t30\t40" }, File.ReadAllLines(SpotsFile));
            Control("Spot 2 30, 40");
            Run("wait 2.1");
            // The first Go is Home, at the origin.
            Click(Controls("Go")[0]);
            Assert.Equal(Vector3.zero, Me);
        }

        [Fact]
        public void NewRunReadsThisWorldsSpotsAndDeleteRewrites()
        {
            // One line per spot: two in Midgard, one in Asgard, a Midgard line with a missing
            // coordinate, and a Midgard spot at -7.5.
            Restart(typeof(Spots), "OdinsEye.spots.txt", "Midgard\tHome\t1\t2", "Asgard\tHall\t5\t6", "Midgard\tbad\t1", "Midgard\tBoat\t-7.5\t8");
            OpenWithCheats(Tab.Teleport);
            // Only this world's well-formed spots are listed; -7.5 is shown as -8 in the command.
            Assert.Equal(new[] { "goto 1 2", "goto -8 8" }, Tips("Go"));
            Click(Controls("Delete")[0]);
            // Deleting rewrites the file without Home and without the malformed line, keeping the
            // Asgard spot.
            Assert.Equal(new[] { "Asgard\tHall\t5\t6", "Midgard\tBoat\t-7.5\t8" }, File.ReadAllLines(SpotsFile));
            OpenWithCheats(Tab.Teleport, w => w["world"] = "Asgard");
            Assert.Equal(new[] { "goto 5 6" }, Tips("Go"));
        }

        [Fact]
        public void PlayersGoToAndBring()
        {
            OpenWithCheats(Tab.Teleport);
            // Bjorn shares his position, Bjornsson's is his character's, Astrid's is unknown.
            Assert.Equal(new[] { "goto 120 40", "goto -80 300" }, Tips("Go to"));
            // The first Bring is off, and its tooltip says Bjorn's name is contained in
            // Bjornsson's.
            Assert.Contains("another name contains theirs", Controls("Bring")[0].Tooltip);
            Assert.Equal(new[] { "off", "recall Bjornsson", "recall Astrid" }, Tips("Bring"));
            Click(Controls("Bring")[1]);
            Run("frames 1");
            Assert.Equal("Recalling Bjornsson", Commands.LastOutput);
            // After the recall, Bjornsson's Go to points at the origin.
            Assert.Equal(new[] { "goto 120 40", "goto 0 0" }, Tips("Go to"));
        }

        [Fact]
        public void BringWordIsUniqueIgnoringCaseAndNoPlayersSaysSo()
        {
            OpenWithCheats(Tab.Teleport, w => w["players"] = JArray.Parse("[{name:'Red Erik'},{name:'Redbeard'},{name:'eri'}]"));
            // Each name needs a word found in no other name, ignoring case: Red is in Redbeard, so
            // Red Erik is recalled by Erik; Redbeard is unique; eri sits inside Red Erik, so its
            // button is off.
            Assert.Equal(new[] { "recall Erik", "recall Redbeard", "off" }, Tips("Bring"));
            OpenWithCheats(Tab.Teleport, w => w["players"] = new JArray());
            Control("No other players here.");
        }

        [Fact]
        public void TradersLocationsAndBiomesPerWorld()
        {
            OpenWithCheats(Tab.Teleport);
            Click("Eikthyr");
            Assert.Equal(new Vector3(150, 0, -225), Me);
            var hint = Control("Search locations...").Rect;
            // The search box is the text field that contains a point just inside the placeholder's
            // rect.
            Click(GUIRecord.LastFrame.First(c => c.Kind == "textfield" && c.Rect.Contains(hint.position + Vector2.one)));
            Run("type CRYPT", "wait 2.1");
            // Upper-case CRYPT matches Crypt2; only the wide result buttons are counted.
            Assert.Equal(new[] { "findtp Crypt2" }, GUIRecord.LastFrame.Where(c => c.Kind == "button" && c.Rect.width > 300).Select(c => c.Tooltip));
            // Clears the five typed letters.
            Run(Erase(5));
            Click("Crypt2");
            Assert.Equal(new Vector3(-700, 0, 245), Me);
            Run("wait 2.1");
            Click("Swamp");
            Assert.Equal(new Vector3(-800, 0, 200), Me);

            OpenWithCheats(Tab.Teleport, w => w["locations"] = JArray.Parse("[{name:'Hildir_camp'},{name:'Dragonqueen'},{name:'GDKing',enabled:false}]"));
            // Each enabled location is expected twice, in this order, and the disabled GDKing
            // never.
            Assert.Equal(new[] { "findtp Hildir_camp", "findtp Dragonqueen", "findtp Dragonqueen", "findtp Hildir_camp" },
                GUIRecord.LastFrame.Where(c => c.Tooltip.StartsWith("findtp")).Select(c => c.Tooltip));
        }
    }
}
