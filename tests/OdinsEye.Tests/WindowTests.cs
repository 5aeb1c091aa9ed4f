/*
 * Checks the in-game Odin's Eye window through GUIRecord, which keeps the controls drawn in the
 * last frame, and Session, which loads a world and feeds it keys, clicks, typing and console
 * lines. The helper properties read the window's state back from that record. Tests change plugin
 * settings directly, and Dispose puts them back because xUnit makes a new instance for each test
 * and disposes it afterwards. TrainerPlugin is a second plugin in the test assembly whose id
 * contains "cheat", so that the startup check has another mod to name.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    /// <summary>Another mod in BepInEx/plugins: only its id says cheat.</summary>
    [BepInPlugin("com.example.cheatengine", "Trainer", "1.0.0")]
    public class TrainerPlugin : BaseUnityPlugin { }

    /// <summary>The Odin's Eye window: menu key, dragging, tabs, banner, search, footer, questions,
    /// what the game may not do while it is open, and the world-key and other-mod checks.</summary>
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Footer colours: Muted marks a reply and Red a refusal.
        /// </summary>
        const string Muted = "#b9ad98", Red = "#ff6f55";

        // The window's settings go back to their defaults after each test.
        public void Dispose()
        {
            // Back to no offset, no hidden tabs, asking before destructive buttons, and the Player
            // tab.
            Plugin.WindowOffset.Value = Vector2.zero;
            Plugin.HiddenTabs.Value = "";
            Plugin.AskFirst.Value = true;
            Plugin.LastTab.Value = Tab.Player;
        }

        static bool Shown => GUIRecord.Find("Odin's Eye", "label") != null;
        /// <summary>
        /// The window is the first control recorded in the frame.
        /// </summary>
        static Rect Window => GUIRecord.LastFrame[0].Rect;
        /// <summary>
        /// The footer is the last label whose bottom sits 18 px above the window's bottom.
        /// </summary>
        static GUIRecord.Control Footer => GUIRecord.LastFrame.Last(c => c.Kind == "label" && c.Rect.yMax == Window.yMax - 18f);
        static string[] Tabs => Enum.GetNames(typeof(Tab)).Where(t => GUIRecord.Find(t, "button") != null).ToArray();
        /// <summary>
        /// The selected tab's button text is wrapped in gold bold tags, and PlainText drops them.
        /// </summary>
        static string Selected => GUIRecord.LastFrame.First(c => c.Kind == "button" && c.Text.StartsWith("<color=#e8c77e><b>")).PlainText;
        /// <summary>
        /// Counts living tamed characters, so a test can see whether the kill of tamed creatures
        /// ran.
        /// </summary>
        static int Tamed => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && c.IsTamed());

        [Fact]
        public void HomeOpensTheWindowWithTitleTabsBannerBodyAndFooterAndHomeClosesIt()
        {
            Session.Load();
            Session.Run("key Home");
            Assert.True(Shown);
            Assert.Equal(Enum.GetNames(typeof(Tab)), Tabs);
            // The banner and a God mode toggle are there even with dev commands off.
            Assert.NotNull(GUIRecord.Find("Dev commands are off.", "label"));
            Assert.NotNull(GUIRecord.Find("God mode", "toggle"));
            Assert.Equal("Home or Esc to close", Footer.PlainText);
            Session.Run("key Home");
            Assert.False(Shown);
        }

        [Fact]
        public void HomeDoesNothingWithoutAPlayerOrWhileTypingInChatTheConsoleOrTheSearch()
        {
            // Without a local player, Home is ignored.
            Session.Load(w => w["player"] = null);
            Session.Run("key Home");
            Assert.False(Shown);
            Session.Load();
            // F5 opens the console before Home and closes it after, so the Home press goes to the
            // console.
            Session.Run("key F5", "key Home", "key F5");
            Assert.False(Shown);
            // Return opens and closes chat in the same way.
            Session.Run("key Return", "key Home", "key Return");
            Assert.False(Shown);
            Session.Run("key Home");
            Session.Click("Search features...");
            // Once the window is open, Home typed into the search neither closes it nor is lost.
            Session.Run("type boss", "key Home");
            Assert.True(Shown);
        }

        [Fact]
        public void EscapeDismissesTheQuestionThenClearsTheSearchThenClosesAndXCloses()
        {
            Session.Load(Session.Cheats);
            Session.Open(Tab.Creatures);
            Session.Click("Search features...");
            Session.Run("type kill");
            // A destructive button asks before it runs.
            Session.Click("Kill tamed creatures");
            // The first Escape only dismisses the question and leaves the search text in place.
            Session.Run("key Escape");
            Assert.Null(GUIRecord.Find("Yes, do it"));
            Assert.NotNull(GUIRecord.Find("kill", "textfield"));
            // The second Escape clears the search and the third closes the window.
            Session.Run("key Escape");
            Assert.NotNull(GUIRecord.Find("Search features..."));
            Assert.True(Shown);
            Session.Run("key Escape");
            Assert.False(Shown);
            // The one tamed creature is still alive, so dismissing the question did not run the
            // kill.
            Assert.Equal(1, Tamed);
            Session.Run("key Home");
            Session.Click("X");
            Assert.False(Shown);
        }

        [Fact]
        public void DraggingTheTitleBarMovesTheWindowOnScreenAndTheSavedOffsetIsUsedAtTheNextOpen()
        {
            Session.Load();
            Session.Run("key Home");
            var start = Window;
            Session.Click("Odin's Eye");
            // Dragging from the title label by 100, 50 moves the window and saves the offset.
            Session.Run("hold Mouse0", "mouse 100 50", "release Mouse0");
            Assert.Equal(start.position + new Vector2(100f, 50f), Window.position);
            Assert.Equal(new Vector2(100f, 50f), Plugin.WindowOffset.Value);
            // A drag far off screen is clamped to the 1920-wide screen, with the right edge at
            // 1920 and the top at 0.
            Session.Run("hold Mouse0", "mouse 3000 -3000", "release Mouse0");
            Assert.Equal((1920f, 0f), (Window.xMax, Window.y));
            Plugin.WindowOffset.Value = new Vector2(-100f, 0f);
            // Home twice closes and reopens the window, which then uses the offset set in config.
            Session.Run("key Home", "key Home");
            Assert.Equal(start.x - 100f, Window.x);
        }

        [Fact]
        public void ClickingATabShowsItAndSavesItForTheNextOpen()
        {
            Session.Load();
            Session.Open(Tab.Skills);
            Assert.Equal("Skills", Selected);
            Assert.Equal(Tab.Skills, Plugin.LastTab.Value);
            // The tab is saved in LastTab and chosen again when the window reopens.
            Session.Run("key Home", "key Home");
            Assert.Equal("Skills", Selected);
        }

        [Fact]
        public void HiddenTabsTakeNamesInAnyCaseAndNeverHideEveryTab()
        {
            // Names are trimmed and matched in any case; an unknown name such as nope is ignored.
            Plugin.HiddenTabs.Value = " spawn, ADMIN ,nope";
            // The saved last tab is one that is hidden.
            Plugin.LastTab.Value = Tab.Admin;
            Session.Load();
            Session.Run("key Home");
            Assert.DoesNotContain("Spawn", Tabs);
            Assert.DoesNotContain("Admin", Tabs);
            // Ten tabs less Spawn and Admin leaves 8.
            Assert.Equal(8, Tabs.Length);
            // A hidden last tab falls back to Player.
            Assert.Equal("Player", Selected);
            // Hiding every tab shows all ten again, read on the next frame.
            Plugin.HiddenTabs.Value = string.Join(",", Enum.GetNames(typeof(Tab)));
            Session.Run("frames 1");
            Assert.Equal(10, Tabs.Length);
        }

        [Fact]
        public void BannerTurnsOnDevCommandsAllowsCheatsAndTurnsThemOffGreyingWhatMayNotRun()
        {
            Session.Load();
            Session.Run("key Home");
            Session.Click("Turn on dev commands");
            Assert.NotNull(GUIRecord.Find("Using a cheat marks this character as cheated: no more achievements."));
            // Toggles stay grey until cheats are allowed.
            Assert.False(GUIRecord.Find("God mode", "toggle").Enabled);
            Session.Click("I understand, allow cheats");
            // Allowing cheats marks the character as cheated.
            Assert.True(Achievements.IsCheatedAtAll());
            Assert.NotNull(GUIRecord.Find("Cheats on. Every button runs the game's own console command."));
            Assert.True(GUIRecord.Find("God mode", "toggle").Enabled);
            Session.Click("Turn off dev commands");
            Assert.False(Terminal.m_cheat);
            Assert.NotNull(GUIRecord.Find("Dev commands are off."));
        }

        [Fact]
        public void OnAClientTheBannerSaysWhetherYouAreAdminAndOnlyAnAdminRunsAdminCommands()
        {
            // With server set to false the player joins as a client.
            Session.Load(w => w["server"] = false);
            Session.Open(Tab.Admin);
            Assert.NotNull(GUIRecord.Find("Cheats only work in single player or a world you host. You're not an admin here."));
            Assert.Null(GUIRecord.Find("Turn on dev commands"));
            Tall.Show("World: Midgard   you are not an admin");
            // Save world now is greyed out for a player who is not an admin.
            Assert.False(GUIRecord.Find("Save world now").Enabled);
            Session.Load(w => { w["server"] = false; w["admin"] = true; });
            Session.Open(Tab.Admin);
            Assert.NotNull(GUIRecord.Find("Cheats only work in single player or a world you host. Admin tools work here."));
            Tall.Show("World: Midgard   you are an admin");
            Session.Click("Save world now");
            // An admin's click saves the world once.
            Assert.Equal(1, ZNet.instance.m_saves);
        }

        [Fact]
        public void ACommandTheGameLacksGetsNoButton()
        {
            Session.Load(Session.Cheats);
            // Removes killtame from the game's private command table through Harmony's Traverse;
            // only that button goes and the others stay.
            Traverse.Create<Terminal>().Field<Dictionary<string, Terminal.ConsoleCommand>>("commands").Value.Remove("killtame");
            Session.Open(Tab.Creatures);
            Assert.Null(GUIRecord.Find("Kill tamed creatures"));
            Assert.NotNull(GUIRecord.Find("Tame every tameable creature"));
        }

        [Fact]
        public void SearchListsMatchingFeaturesAndClickingOneOpensItsTab()
        {
            Session.Load();
            Session.Run("key Home");
            Session.Click("Search features...");
            Session.Run("type kill tame");
            // Matches are listed under their tab's heading.
            Assert.NotNull(GUIRecord.Find("Creatures nearby"));
            Session.Click("Kill tamed creatures");
            Assert.Equal("Creatures", Selected);
            // After the jump the search field shows its hint again.
            Assert.NotNull(GUIRecord.Find("Search features..."));
        }

        [Fact]
        public void SearchNeedsEveryWordAndLeavesOutHiddenTabs()
        {
            Session.Load();
            Session.Run("key Home");
            Session.Click("Search features...");
            // Words may come in any order and extra spaces are ignored, so "day  time" finds Time
            // of day.
            Session.Run("type day  time");
            Assert.NotNull(GUIRecord.Find("Time of day"));
            Session.Run("type x");
            Assert.NotNull(GUIRecord.Find("Nothing found."));
            // Hiding World takes its features out of the search.
            Plugin.HiddenTabs.Value = "world";
            Session.Run("key Escape");
            Session.Click("Search features...");
            Session.Run("type of day");
            Assert.NotNull(GUIRecord.Find("Nothing found."));
        }

        [Fact]
        public void FooterShowsTheHoveredLineAnOwnCheatsHintAndTheLastReply()
        {
            Session.Load(Session.Cheats);
            Session.Open(Tab.Creatures);
            Session.Hover("Tame every tameable creature");
            // Hovering a button backed by a console command shows the command it runs.
            Assert.Equal("Runs: tame", Footer.PlainText);
            Session.Hover("Heal tames");
            // A feature with no console command says that it is the mod's own.
            Assert.Equal("Odin's Eye's own cheat: there's no console command for this.", Footer.PlainText);
            Session.Click("Tame every tameable creature");
            Session.Hover("Odin's Eye");
            // After a click the footer keeps the command and the game's reply in the muted colour.
            Assert.Equal($"<color=#e8c77e>> tame</color>   <color={Muted}>Tamed 1 creatures</color>", Footer.Text);
        }

        [Fact]
        public void FooterShowsARefusalInRedAndAReplyWithoutItsColourTags()
        {
            Session.Load(Session.Cheats);
            Session.Open(Tab.Creatures);
            Session.Click("Kill tamed creatures");
            // Turning dev commands off from the console before confirming makes the game refuse
            // the command.
            Session.Run("console devcommands");
            Session.Click("Yes, do it");
            Session.Hover("Odin's Eye");
            Assert.EndsWith($"<color={Red}>'killtame' is not valid in the current context.</color>", Footer.Text);
            Session.Click("Admin");
            // The second text field on the Admin tab takes the player name.
            Session.Click(GUIRecord.LastFrame.Where(c => c.Kind == "textfield").ElementAt(1));
            // Colour tags typed into the name show in the footer as plain text.
            Session.Retype("<color=red>Loki</color>");
            Session.Click("Unban");
            Session.Hover("Odin's Eye");
            Assert.EndsWith($"<color={Muted}>Not banned: Loki</color>", Footer.Text);
        }

        [Fact]
        public void WithAskingOffADestructiveButtonRunsAtOnce()
        {
            Plugin.AskFirst.Value = false;
            Session.Load(Session.Cheats);
            Session.Open(Tab.Creatures);
            Session.Click("Kill tamed creatures");
            Assert.Null(GUIRecord.Find("Yes, do it"));
            // With asking off, the first click kills the one tamed creature.
            Assert.Equal(0, Tamed);
        }

        [Fact]
        public void WhileOpenTheGameTakesNoKeysInventoryOrZoomAndClosedItDoes()
        {
            Session.Load();
            var player = Player.m_localPlayer;
            // While the window is open, movement, Tab and the wheel go nowhere: the player stays
            // at the origin, the inventory stays shut and the camera stays at distance 4.
            Session.Run("key Home", "run 0.5", "key Tab", "scroll -1");
            Assert.Equal(Vector3.zero, player.transform.position);
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(4f, GameCamera.instance.m_distance);
            // Once Home closes the window, the same input moves the player, opens the inventory
            // and zooms out to 5.
            Session.Run("key Home", "run 0.5", "key Tab", "scroll -1");
            Assert.NotEqual(Vector3.zero, player.transform.position);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(5f, GameCamera.instance.m_distance);
        }

        [Fact]
        public void AllPiecesUnlockedRebuildsTheBuildablePiecesAtOnceBothWays()
        {
            Session.Load(Session.Cheats);
            // The list is read only once, and it changes after each key command, so the game's own
            // list is rebuilt in place.
            var pieces = Player.m_localPlayer.GetBuildPieces();
            Assert.DoesNotContain(pieces, p => p.name == "wood_wall");
            Session.Run("console setkey AllPiecesUnlocked");
            Assert.Contains(pieces, p => p.name == "wood_wall");
            Session.Run("console removekey AllPiecesUnlocked");
            Assert.DoesNotContain(pieces, p => p.name == "wood_wall");
        }

        [Fact]
        public void AnotherModWhoseIdSaysCheatIsNamedOnceInTheLog()
        {
            Session.Load();
            // Two frames run, yet the other mod is logged only once.
            Session.Run("frames 2");
            var named = BepInEx.Logging.Logger.Lines.Where(l => l.Contains("changes console commands")).ToArray();
            Assert.Single(named);
            Assert.Contains("Trainer changes console commands; Odin's Eye follows whatever it allows.", named[0]);
        }
    }
}
