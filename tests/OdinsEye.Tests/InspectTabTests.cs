/*
 * Checks the Inspect tab's readout by pointing the view at world points and reading the labels the
 * window draws. A creature shows kind, position, network owner, health, level, faction and mind,
 * and its buttons copy, set stars and spawn. A piece shows its builder, terrain shows its biome,
 * and empty view reads nothing. With nothing in view it shows counts around the player and
 * distances between two marks.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using static OdinsEye.Tests.Session;

namespace OdinsEye.Tests
{
    public class InspectTabTests
    {
        /// <summary>Looks at a point, opens the tab and lets it read: the title, then each key and its value.</summary>
        static List<string> Look(string at)
        {
            Run("look " + at);
            Open(Tab.Inspect);
            // The tab needs time to read what is in view, so the wait comes before the frame is
            // read.
            Run("wait 0.6");
            // Key labels are picked out only by their 130-pixel width and the title by its y of
            // 402, so a layout change to either breaks every test here.
            var keys = GUIRecord.LastFrame.Where(c => c.Kind == "label" && c.Rect.width == 130f).ToList();
            var title = GUIRecord.LastFrame.First(c => c.Kind == "label" && c.Rect.y == 402f).PlainText;
            // Each value is the first control on the key's row lying to its right; the title is
            // put first.
            return keys.Select(k => k.PlainText + ": " + GUIRecord.LastFrame.First(c => c.Rect.y == k.Rect.y && c.Rect.x > k.Rect.x).PlainText)
                .Prepend(title).ToList();
        }

        [Fact]
        public void InspectReadsCreatureCopiesStarsAndSpawns()
        {
            Load(Session.Cheats);
            var lines = Look("10 0.5 -6");
            Assert.Equal(new[] { "Boar", "Prefab: Boar", "Kind: creature" }, lines.Take(3));
            Assert.StartsWith("Position: 10.0, 0.0, -6.0   (", lines[3]);
            Assert.Matches("^Network: id .*, owned by you$", lines[4]);
            Assert.Equal(new[] { "Health: 20 / 20", "Level: 2 (1 star)", "Faction: AnimalsVeg", "Mind: calm" }, lines.Skip(5).Take(4));
            Click("Copy prefab name");
            Assert.Equal("Boar", GUIUtility.systemCopyBuffer);
            Assert.Equal("Boar copied", Commands.LastOutput);
            // Clicking 3 stars sets the boar to level 4, one above the star count.
            Click("3");
            Assert.Equal(4, Character.GetAllCharacters().Single(c => c.name.StartsWith("Boar(")).GetLevel());
            Click("Spawn another");
            Assert.Equal(2, Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar(")));
        }

        [Fact]
        public void InspectTellsBuilderOwnerTargetBiomeOrNothing()
        {
            Load(Session.Cheats);
            Assert.Equal("Mind: alerted, after Ragnar", Look("8 0.8 14").Last(l => l.StartsWith("Mind")));
            Assert.Equal(new[] { "Built by: you", "Health: 40%" }, Look("4 0.5 4").Skip(5).Take(2));
            var wall = Look("-4 0.5 4");
            Assert.Contains("owned by another player or the server", wall[4]);
            Assert.Equal("Built by: the world", wall[5]);
            Assert.Equal("Nothing in view", Look("0 1.6 -100")[0]);
            Run("console goto 420 0");
            Assert.Equal("Terrain (BlackForest)", Look("425 0 0")[0]);
        }

        [Fact]
        public void AroundYouPositionMarksAndCounts()
        {
            // The marks are static and outlive a world load, so both are cleared by reflection
            // first or an earlier test's marks would show.
            AccessTools.Field(typeof(InspectTab), "_markA").SetValue(null, null);
            AccessTools.Field(typeof(InspectTab), "_markB").SetValue(null, null);
            Load(w => { Session.Cheats(w); Place(w, "{prefab:'Wood',pos:[3,0,3]}", "{prefab:'Wood',pos:[31,0,0]}", "{prefab:'Deer',pos:[0,0,31]}"); });
            Run("wait 1");
            var lines = Look("0 1.6 -100");
            Assert.Equal("You: 0.0, 0.0, height 0.0", lines[1]);
            Assert.Equal("Within 30 m: 8 pieces, 1 items on the ground, 4 creatures, 21 objects in all", lines[2]);
            Click("Mark A here");
            // From mark A at the origin this puts the player 3 and 4 away on the ground and 5 up:
            // 5.0 m flat and sqrt(25 + 25) ≈ 7.1 m in all.
            Run("console goto 3 5 4", "frames 1");
            Control("You to A 7.1 m (5.0 m flat)");
            Click("Mark B here");
            Control("A to B 7.1 m (5.0 m flat, +5.0 m up)");
        }
    }
}
