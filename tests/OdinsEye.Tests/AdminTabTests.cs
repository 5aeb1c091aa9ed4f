/*
 * Drives the Admin tab through recorded GUI frames and checks the game state each action changes.
 * Every test opens the tab with cheats on, then clicks, types into or slides its controls and
 * reads the results back from the game's singletons or from the status text. Actions that remove
 * data (kick, ban, forgetting the map, clearing shared map data, deleting) only take effect after
 * "Yes, do it" is clicked. Sliders relabel the command button next to them, so a button is clicked
 * by the text the slider produced.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace OdinsEye.Tests
{
    public class AdminTabTests
    {
        [Fact]
        public void ServerSavesUnbansKicksAndBansAfterAskingAndSetsTheDifficulty()
        {
            Session.OpenWithCheats(Tab.Admin);
            // The header has to report the world and the host role before any server action is
            // tried.
            Tall.Show("World: Midgard   you are the host");
            Tall.Click("Save world now");
            // A single click makes exactly one save.
            Assert.Equal(1, ZNet.instance.m_saves);
            // With an empty id the Unban button stays disabled, so nothing is sent without a name.
            Tall.Type("Unban", -100f, "");
            Assert.False(Tall.Show("Unban").Enabled);
            Tall.Type("Unban", -100f, "Steam_666");
            Tall.Click("Unban");
            // Click returns the output the button produced, here a console reply confirming that
            // no one is banned after the unban.
            Assert.Contains("console: No banned users", Tall.Click("List banned"));
            Tall.Click("kick Steam_76561");
            // The kick waits on a prompt naming the player, and it only happens once "Yes, do it"
            // is clicked.
            Tall.Show("Kick Bjorn?");
            Session.Click("Yes, do it");
            Assert.DoesNotContain(ZNet.instance.GetPlayerList(), p => p.m_name == "Bjorn");
            Tall.Click("ban Steam_76562");
            Session.Click("Yes, do it");
            // The ban also confirms first and leaves exactly that one id in the ban list.
            Assert.Equal(new[] { "Steam_76562" }, ZNet.instance.m_bannedList);
            // At 0.36 the slider labels its button "4 players", and clicking it forces a count of
            // 4. Sliding to 0 relabels the same button "players 0", which resets the count to 0.
            Tall.Slide("Real", 0.36f);
            Tall.Click("4 players");
            Assert.Equal(4, Game.m_forcePlayers);
            Tall.Slide("4 players", 0f);
            Tall.Click("players 0");
            Assert.Equal(0, Game.m_forcePlayers);
        }

        [Fact]
        public void WorldRulesSwitchAndTheMapIsRevealedOrForgottenAfterAsking()
        {
            Session.OpenWithCheats(Tab.Admin);
            Tall.Click("Portals off");
            Tall.Click("Map off");
            // Each toggle sets its own global key, and the toggle then reads as on.
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
            Assert.True(Tall.Show("Portals off").On);
            // Revealing the map asks for nothing, while forgetting it leaves the map fully
            // explored until the prompt is confirmed.
            Tall.Click("Reveal whole map");
            Assert.True(Minimap.instance.m_exploredAll);
            Tall.Click("Forget explored map");
            Assert.True(Minimap.instance.m_exploredAll);
            Session.Click("Yes, do it");
            Assert.False(Minimap.instance.m_exploredAll);
            // Clearing cartography table data also waits for confirmation before shared map data
            // goes off.
            Tall.Click("Clear cartography table data");
            Session.Click("Yes, do it");
            Assert.False(Minimap.instance.m_sharedMapData);
        }

        [Fact]
        public void DeleteAsksWithWhatItDeletesWithinTheRadiusAndNameFilter()
        {
            Session.OpenWithCheats(Tab.Admin);
            // This slider position gives a 10 m radius, as the prompt text shows.
            Tall.Slide("Radius*", 0.1837f);
            Tall.Click("Delete");
            // Without a name filter the prompt warns that everything is deleted, and Cancel leaves
            // the world as it was.
            Tall.Show("Delete EVERYTHING within 10 m? There's no undo.");
            Session.Click("Cancel");
            // The typed "wood wall" reaches the command as wood_wall, so the space becomes an
            // underscore.
            Tall.Type("only names containing... (optional)", 0f, "wood wall");
            Tall.Click("forcedelete 10 wood_wall");
            Tall.Show("Delete every object whose name contains \"wood_wall\" within 10 m? There's no undo.");
            Session.Click("Yes, do it");
            // The status lists the objects that remain: the matching wall is gone and the
            // workbench in range is kept.
            string status = Tall.Status();
            Assert.DoesNotContain("wood_wall at", status);
            Assert.Contains("piece_workbench at", status);
        }

        [Fact]
        public void FiresGetFuelOrGoOutSmokeClearsAndYourGearIsRepaired()
        {
            Session.OpenWithCheats(Tab.Admin);
            // At 0.5 the slider labels its button "setfuel 5", and the fire pit's status line then
            // reports fuel 5.
            Tall.Slide("Set all", 0.5f);
            Tall.Click("setfuel 5");
            Assert.Contains("fire_pit at 0 0 6 (6 m) owner me: creator 0 fuel 5", Tall.Status());
            Tall.Click("Put out fires");
            Tall.Click("Clear smoke");
            Tall.Click("Your gear");
            string status = Tall.Status();
            // In multiline mode no status line may start with fire_pit or smoke, so both the fire
            // and its smoke are gone.
            Assert.DoesNotMatch("(?m)^(fire_pit|smoke) at", status);
            // The sword is back at full durability, 200 of 200.
            Assert.Contains("SwordBronze x1 q1 200/200", status);
        }

        [Fact]
        public void BuildingsWithin30mAreRepairedAndClearedOfSnowAndGroundWithinTheRadiusRestored()
        {
            // The world gets an extra raised corner on its last object, plus a damaged workbench
            // and a snowy wall, both 40 m out and so beyond the 30 m range.
            Session.OpenWithCheats(Tab.Admin, w =>
            {
                ((JArray)w["objects"].Last["call"]["RaiseCorner"]).Add(new JArray(52, 32, 1.0));
                Session.Place(w, "{ \"prefab\": \"piece_workbench\", \"pos\": [40, 0, 0], \"zdo\": { \"health\": 400.0 } }");
                Session.Place(w, "{ \"prefab\": \"wood_wall\", \"pos\": [-40, 0, 0], \"set\": { \"m_snowBuildup\": 0.6 } }");
            });
            Tall.Click("Buildings within 30 m");
            // Only one piece is repaired, because the damaged one 40 m away is left alone.
            Assert.Equal("repaired 1 pieces", Commands.LastOutput);
            Assert.Contains("message: TopLeft: Clear snow: 1 pieces cleared", Tall.Click("Clear snow within 30 m"));
            Tall.Slide("Restore ground", 0.2105f);
            Tall.Click("Restore ground");
            string status = Tall.Status();
            // Nearby pieces come back at full wear with no snow, while the ones 40 m out keep 40%
            // wear and 0.6 snow. The terrain patch line shows the ground being restored.
            foreach (var line in new[] { "piece_workbench at 4 0 4 .* wear 100%", "piece_workbench at 40 0 0 .* wear 40%", "wood_wall at -4 0 4 .* snow 0 ",
                "wood_wall at -40 0 0 .* snow 0.6", "terrain_patch at 0 0 0 \\(0 m\\) owner me: changed corners 1 saves 4 rebuilds 1 grass placed again 1" })
                Assert.Matches(line, status);
        }
    }
}
