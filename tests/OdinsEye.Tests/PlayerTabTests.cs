// The Player tab's cheat boxes, heal and achievements switch, the Fun sliders and switches,
// "Back to normal", and the hotkeys, played through the window and the player's actions.
using System.Globalization;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    public class PlayerTabTests
    {
        /// <summary>
        /// A property, so it is read at each use and follows the player of the latest loaded world.
        /// </summary>
        static Player Me => Player.m_localPlayer;

        /// <summary>Clicks the Fun slider (0 Size, 1 Jump, 2 Speed, 3 Ship) at a fraction of its width.</summary>
        static void Slide(int slider, float fraction)
        {
            // The index counts every slider in the last frame in drawing order.
            var s = GUIRecord.LastFrame.Where(c => c.Kind == "slider").ElementAt(slider);
            // Clicks at that fraction along the track, on its vertical centre; the invariant
            // culture keeps the decimal point a dot in the command line.
            Session.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", s.Rect.x + fraction * s.Rect.width, s.Rect.center.y));
        }

        /// <summary>Opens the Player tab, clicks these switches and closes the window again.</summary>
        static void Switch(params string[] labels)
        {
            Session.Open(Tab.Player);
            foreach (var label in labels) Session.Click(label);
            // Home toggles the window; here it closes it again so play goes on without it.
            Session.Run("key Home");
        }

        static void Eikthyr(JObject w)
        {
            Session.Cheats(w);
            ((JArray)w["player"]["inventory"]).RemoveAt(0); // the sword, not the hammer, in hand
            // The boss stands 3 m from the player's start at the origin.
            Session.Place(w, "{\"prefab\": \"Eikthyr\", \"pos\": [0, 0, 3]}");
        }

        [Fact]
        public void CheatBoxesRunTheirCommandsShowTheLiveStateAndAreGreyedWhileTheyMayNotRun()
        {
            Session.Load();
            Session.Open(Tab.Player);
            // Without dev commands the box is drawn disabled, and the click below changes nothing.
            Assert.False(Session.Control("God mode").Enabled);
            Session.Click("God mode");
            Assert.False(Me.InGodMode());

            Session.Load(Session.Cheats);
            Session.Open(Tab.Player);
            Session.Click("God mode");
            Session.Click("Fly");
            // Ghost mode is turned on from the console, not the window, so the box states below
            // show the live player state rather than the last click.
            Session.Run("console ghost");
            // No build cost was never touched, so it stays off.
            Assert.True(Me.InGodMode() && Me.IsDebugFlying() && Me.InGhostMode() && !Me.NoCostCheat());
            Assert.Equal(new[] { true, true, true, false },
                new[] { "God mode", "Ghost mode", "Fly", "No build cost" }.Select(t => Session.Control(t).On));
            Session.Click("God mode");
            Assert.False(Me.InGodMode());
            Assert.False(Session.Control("God mode").On);
        }

        [Fact]
        public void HealToFullHealsAndTheAchievementsSwitchSendsTheBypassWithOneThenZero()
        {
            Session.Load(Session.Cheats);
            Session.Run("fall 10");
            // A 10 m fall costs 48 of 100 health; later tests reuse the figure 52 to show a fall
            // went unprevented.
            Assert.Equal(52f, Me.GetHealth());
            Session.Open(Tab.Player);
            Session.Click("Heal to full");
            Assert.Equal(100f, Me.GetHealth());

            // The switch sends this console command with 1 to turn on and 0 to turn off, and the
            // game's static flag follows it.
            const string bypass = "yesiuseddevcommandsbutiwantmyachievementsanyway";
            Session.Click("Achievements even with cheats");
            Assert.Equal(bypass + " 1", Commands.LastCommand);
            Assert.True(PlayerProfile.s_bypassCheatChecks);
            Assert.True(Session.Control("Achievements even with cheats").On);
            Session.Click("Achievements even with cheats");
            Assert.Equal(bypass + " 0", Commands.LastCommand);
            Assert.False(PlayerProfile.s_bypassCheatChecks);
        }

        [Fact]
        public void SizeJumpAndSpeedSlidersScaleThePlayerOnceAndX1OrCheatsOffPutTheGameValuesBack()
        {
            Session.Load(Session.Cheats);
            Session.Open(Tab.Player);
            Slide(0, 1.75f / 3.75f); // size 2
            Slide(1, 2f / 9f);       // jump 3
            Slide(2, 0.25f);         // speed 2
            Session.Run("frames 10");
            // Every speed is doubled and the jump forces tripled: run speed 7 becomes 14 and jump
            // force 8 becomes 24, the game values later asserts see put back.
            Assert.Equal(new[] { 4f, 3.2f, 14f, 4f, 4f, 24f, 6f },
                new[] { Me.m_speed, Me.m_walkSpeed, Me.m_runSpeed, Me.m_crouchSpeed, Me.m_swimSpeed, Me.m_jumpForce, Me.m_jumpForceForward }.Select(v => (float)Math.Round(v, 3)));
            Assert.Equal(2f, Me.transform.localScale.y, 3);
            // The window is closed first so the one second of running moves the player.
            Session.Run("key Home", "run 1");
            // One second at run speed 14 covers about 14 m from z 0; the stamina test covers 7 m
            // in the same second unscaled.
            Assert.Equal(14f, Me.transform.position.z, 1);

            Session.Open(Tab.Player);
            // The third x1 button belongs to the speed row, so only speed returns to the game
            // value while jump stays at 24.
            Session.Click(Session.Controls("x1")[2]);
            Session.Run("frames 1");
            Assert.Equal(7f, Me.m_runSpeed);
            Assert.Equal(24f, Me.m_jumpForce, 3);
            // Toggling dev commands turns cheats off, which puts back the jump force and the size
            // as well.
            Session.Run("console devcommands");
            Assert.Equal(8f, Me.m_jumpForce);
            Assert.Equal(Vector3.one, Me.transform.localScale);
        }

        [Fact]
        public void ShipSliderScalesTheSteeredShipTakesItOverAndGivesItsForcesBackWhenLeft()
        {
            Session.Load(w =>
            {
                Session.Cheats(w);
                w["player"]["pos"] = new JArray(0, 0, 21);
                // Another peer owns the ship at first, so steering it must take over ownership.
                w["objects"].First(o => (string)o["prefab"] == "Karve")["owner"] = "other";
            });
            Session.Open(Tab.Player);
            Slide(3, 0.25f); // ship 2
            Session.Run("key Home", "look 0 0.5 25", "use");
            var ship = Me.GetControlledShip();
            Assert.NotNull(ship);
            // Steered at ship speed 2, both forces are double the 0.05 and 0.5 given back once the
            // helm is left.
            Assert.Equal(0.1f, ship.m_sailForceFactor, 4);
            Assert.Equal(1f, ship.m_backwardForce, 4);
            Assert.True(ship.GetComponent<ZNetView>().IsOwner());

            var at = ship.transform.position;
            // A second use, aimed where the ship now is, lets go of the helm.
            Session.Run(string.Format(CultureInfo.InvariantCulture, "look {0} 0.5 {1}", at.x, at.z), "use");
            Assert.Null(Me.GetControlledShip());
            Assert.Equal(0.05f, ship.m_sailForceFactor, 4);
            Assert.Equal(0.5f, ship.m_backwardForce, 4);
        }

        [Fact]
        public void InfiniteStaminaAndNoWeightLimitLetAnOverloadedPlayerRunFreelyWhileCheatsAreOn()
        {
            Session.Load(w =>
            {
                Session.Cheats(w);
                ((JArray)w["player"]["inventory"]).Add(JObject.Parse("{\"item\": \"Copper\", \"stack\": 30}"));
            });
            // The 30 copper overloads the player before any switch is clicked.
            Assert.True(Me.IsEncumbered());
            Switch("Infinite stamina", "No weight limit");
            Session.Run("run 1");
            // Despite the load the player covers the full unscaled 7 m in one second, and stamina
            // stays full.
            Assert.Equal(7f, Me.transform.position.z, 1);
            Assert.Equal(100f, Me.GetStamina());

            Session.Run("console devcommands");
            // With cheats off the weight limit applies again.
            Assert.True(Me.IsEncumbered());
        }

        [Fact]
        public void NoWearRepairsGearWornByAHit()
        {
            Session.Load(Session.Cheats);
            var sword = Me.GetInventory().GetAllItems()[1];
            Switch("No wear");
            Assert.Equal(200f, sword.m_durability);
            Session.Run("hit Greyling");
            // The hit takes one point at once; only after the 0.6 s wait is the sword back at 200,
            // so wear is repaired afterwards, not blocked.
            Assert.Equal(199f, sword.m_durability);
            Session.Run("wait 0.6");
            Assert.Equal(200f, sword.m_durability);
        }

        [Fact]
        public void NoFallDamageStopsFallsButNoOtherHitAndNotWithCheatsOff()
        {
            Session.Load(Session.Cheats);
            Switch("No fall damage");
            Session.Run("fall 10");
            Assert.Equal(100f, Me.GetHealth());
            Session.Run("die");
            // The death still happens: only fall damage is stopped.
            Assert.Equal(1, Me.m_deaths);
            Session.Run("console devcommands", "fall 10");
            // With cheats off the same fall costs the usual 48 health again.
            Assert.Equal(52f, Me.GetHealth());
        }

        [Fact]
        public void NightVisionRaisesEachChannelOfTheAmbientLightToTheFloor()
        {
            Session.Load(w =>
            {
                Session.Cheats(w);
                w["time"] = 2400;
                // Green at 0.7 is above the floor and red and blue are below it, so the result
                // shows each channel raised on its own.
                w["environments"][0]["m_ambColorNight"] = new JArray(0.2, 0.7, 0.1);
            });
            Switch("Night vision");
            // Red rises to 0.55 and blue to 0.6 while green's 0.7 is kept; switching off again
            // restores the edited colour.
            Assert.Equal(new Color(0.55f, 0.7f, 0.6f), RenderSettings.ambientLight);
            Switch("Night vision");
            Assert.Equal(new Color(0.2f, 0.7f, 0.1f), RenderSettings.ambientLight);
        }

        [Fact]
        public void SuperKnockbackPushesAndStaggersTenTimesAndOneHitKillsButNeitherBoostsHitsOnThePlayer()
        {
            Session.Load(Eikthyr);
            var boss = Character.GetAllCharacters().First(c => c.m_boss);
            Switch("Super knockback");
            Session.Run("hit Eikthyr");
            Assert.Equal(465f, boss.GetHealth());
            // The single hit registers a push of 20 and one stagger.
            Assert.Equal(20f, boss.m_lastPush);
            Assert.Equal(1, boss.m_staggers);

            Switch("One-hit kills");
            // The fall still costs 48, so one-hit kills doesn't boost hits on the player.
            Session.Run("fall 10");
            Assert.Equal(52f, Me.GetHealth());
            Session.Run("hit Eikthyr");
            Assert.True(boss.IsDead());
        }

        [Fact]
        public void InstantCraftingFinishesACraftUnderWayAtOnceAndStartsNone()
        {
            Session.Load(Session.Cheats);
            Switch("Instant crafting");
            Session.Run("frames 5");
            // Switching on with no craft under way makes nothing over five frames.
            Assert.Equal(0, InventoryGui.instance.m_crafted);
            Session.Run("craft");
            // A started craft ends on the spot: one item made and no craft left running.
            Assert.Equal(1, InventoryGui.instance.m_crafted);
            Assert.False(InventoryGui.instance.IsCrafting());
        }

        [Fact]
        public void BackToNormalTurnsEveryOwnCheatOff()
        {
            Session.Load(Session.Cheats);
            // Each own cheat is set straight in config or static state, not through the window, so
            // Back to normal is tested against all of them.
            Plugin.FunSpeed.Value = 2f;
            Plugin.FunStamina.Value = true;
            Plugin.XpMultiplier.Value = 3f;
            Plugin.SkillSpeeds.Value = "1=2";
            Plugin.KeepSkills.Value = true;
            CreaturesTab.Frozen = true;
            Session.Open(Tab.Player);
            // Speed 2 doubles the game's run speed of 7.
            Assert.Equal(14f, Me.m_runSpeed);
            Session.Click("Back to normal");
            // One frame passes before the restored speed is read from the player.
            Session.Run("frames 1");
            Assert.Equal(7f, Me.m_runSpeed);
            Assert.False(Plugin.FunStamina.Value || Plugin.KeepSkills.Value || CreaturesTab.Frozen);
            Assert.Equal(1f, Plugin.XpMultiplier.Value);
            // Clearing the per-skill setting also empties the parsed speeds.
            Assert.Empty(Cheats.SkillSpeeds);
        }

        /// <summary>
        /// Binds a single key with no modifiers.
        /// </summary>
        static void Bind(ConfigEntry<KeyboardShortcut> entry, KeyCode key) => entry.Value = new KeyboardShortcut(key);

        [Fact]
        public void HotkeysToggleTheirCheatWithAMessageOrSayCheatsArentOnAndWaitWhileTyping()
        {
            Session.Load();
            Bind(Plugin.KeyGod, KeyCode.G); Bind(Plugin.KeyGhost, KeyCode.J); Bind(Plugin.KeyFly, KeyCode.K); Bind(Plugin.KeyNoCost, KeyCode.N);
            // The bindings are config values that outlive the test, so the finally block clears
            // them even when an assert fails.
            try
            {
                // Without cheats the hotkey only shows this message and changes nothing.
                Assert.Contains("message: TopLeft: Odin's Eye: cheats aren't on", Session.Run("key G"));
                Assert.False(Me.InGodMode());

                Session.Load(Session.Cheats);
                // Each key is pressed twice, on then off, so all four cheats end off.
                foreach (var (key, label) in new[] { ("G", "God mode"), ("J", "Ghost mode"), ("K", "Fly"), ("N", "No build cost") })
                {
                    Assert.Contains($"message: TopLeft: {label}: on", Session.Run("key " + key));
                    Assert.Contains($"message: TopLeft: {label}: off", Session.Run("key " + key));
                }
                Session.Run("key G", "key K");
                Assert.True(Me.InGodMode() && Me.IsDebugFlying() && !Me.InGhostMode());
                // G is ignored both while the game console (F5) is open and while the window
                // (Home) is open, and no message shows.
                Assert.DoesNotContain("message:", Session.Run("key F5", "key G", "key F5", "key Home", "key G"));
                Assert.True(Me.InGodMode());
                // Closing the window makes G work again.
                Assert.Contains("message: TopLeft: God mode: off", Session.Run("key Home", "key G"));
            }
            finally
            {
                foreach (var entry in new[] { Plugin.KeyGod, Plugin.KeyGhost, Plugin.KeyFly, Plugin.KeyNoCost }) entry.Value = KeyboardShortcut.Empty;
            }
        }

        [Fact]
        public void BackHotkeyReturnsOnceFromTheLastTeleportOf10MetresOrMoreInThisWorld()
        {
            Session.Load(Session.Cheats);
            Bind(Plugin.KeyBack, KeyCode.B);
            try
            {
                // No teleport yet, so there is nothing to return to.
                Assert.Contains("Odin's Eye: nowhere to go back to", Session.Run("key B"));
                // Only the 100 m jump from the origin is recorded; the 5 m hop to x 105 is under
                // 10 m and leaves the return point at the origin.
                Session.Run("console goto 100 100", "wait 2.1", "console goto 105 100", "key B");
                Assert.Equal(105f, Me.transform.position.x); // too soon after a teleport: refused, kept
                Assert.Equal("can't teleport again just yet", Commands.LastOutput);
                Session.Run("wait 2.1", "key B");
                // The return goes to the origin, the start of the only recorded jump.
                Assert.Equal(Vector3.zero, Me.transform.position);
                // The return point is used up once taken.
                Assert.Contains("nowhere to go back to", Session.Run("wait 2.1", "key B"));

                Session.Run("console goto 100 100", "wait 2.1", "console devcommands");
                // With cheats off the hotkey is refused even though a return point exists.
                Assert.Contains("Odin's Eye: cheats aren't on", Session.Run("key B"));
                Session.Load(Session.Cheats); // another world: the old return points are gone
                Assert.Contains("nowhere to go back to", Session.Run("key B"));
            }
            finally { Plugin.KeyBack.Value = KeyboardShortcut.Empty; }
        }
    }
}
