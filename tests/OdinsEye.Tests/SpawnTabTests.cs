// The Spawn tab: categories and search, amount, quality and stars, into the inventory or in front of
// the player, tamed creatures, bosses, favourites, recent spawns and item sets, played through the
// window.
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    public class SpawnTabTests
    {
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Takes the last control with that text in the frame rather than the first; when there is
        /// none, Last throws and the test fails.
        /// </summary>
        static void Category(string name) => Session.Click(Session.Controls(name).Last());

        /// <summary>The grid's entries: an item by its icon's prefab name, a creature by its name.</summary>
        static List<string> Shown() => GUIRecord.LastFrame.SkipWhile(c => c.Kind != "textfield").Skip(1)
            .SkipWhile(c => c.Kind != "textfield").SkipWhile(c => c.Kind != "box").Skip(1).TakeWhile(c => c.Kind != "box")
            .Where(c => c.Kind == "texture" && c.Image != "" || c.Kind == "label" && !c.Text.StartsWith("<")).Select(c => c.Kind == "label" ? c.Text : c.Image).ToList();

        /// <summary>
        /// Clicks the first entry that matches the way Shown reads the grid: a texture whose image
        /// is the item's prefab name, or a label with the creature's name. First throws when
        /// nothing matches, which fails the test.
        /// </summary>
        static void Pick(string entry) => Session.Click(GUIRecord.LastFrame.First(c => c.Kind == "texture" && c.Image == entry || c.Kind == "label" && c.Text == entry));

        /// <summary>
        /// A click flips the toggle, so it clicks only when the state differs from the one wanted;
        /// asking for the current state leaves the toggle alone.
        /// </summary>
        static void Set(string toggle, bool on)
        {
            if (Session.Control(toggle).On != on) Session.Click(toggle);
        }

        /// <summary>
        /// Counts live characters whose prefab name matches; with a null filter every match counts,
        /// otherwise only those the filter accepts.
        /// </summary>
        static int Count(string prefab, Func<Character, bool> which = null) =>
            Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == prefab && (which == null || which(c)));

        /// <summary>
        /// One prefab can fill several inventory slots, so callers sum or search the stacks this
        /// returns.
        /// </summary>
        static IEnumerable<ItemDrop.ItemData> Carried(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab);

        [Fact]
        public void CategoriesAndSearchNarrowTheGridAllLeavesCreaturesOutAndPickingShowsTheDetail()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            // All lists 16 items and leaves out every creature, Boar among them.
            Assert.Equal(16, Shown().Count);
            Assert.DoesNotContain("Boar", Shown());
            Category("Weapons");
            Assert.Equal(new[] { "SwordBronze" }, Shown());
            Category("Creatures");
            Assert.Equal(new[] { "Boar", "Deer", "Eikthyr", "Greyling", "Piggy" }, Shown());
            Category("All");
            // The lower-case search matches both capitalised prefab names.
            Session.Search("bronze");
            Assert.Equal(new[] { "BronzeNails", "SwordBronze" }, Shown());
            Session.Search("copperore");
            Pick("CopperOre");
            // Looking up the bold display name expects the detail for the picked ore to be drawn.
            Session.Control("<b>Copper ore</b>");
        }

        [Fact]
        public void SpawnRunsTheCommandWithQualityIntoTheInventoryAndCreaturesWithStars()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Pick("SwordBronze");
            // Selects quality 3.
            Session.Click("3");
            Set("Straight into inventory", true);
            Session.Click("Spawn 1");
            // With the inventory toggle on, the command carries quality 3 and the trailing
            // arguments seen here, which the spawn in front of the player lacks.
            Assert.Equal("spawn SwordBronze 1 3 0.5 p", Commands.LastCommand);
            Assert.Contains(Carried("SwordBronze"), i => i.m_quality == 3);
            Category("Creatures");
            Pick("Greyling");
            Set("Tamed", false);
            // + raises the amount from 1 to 2.
            Session.Click("+");
            Session.Click("2 stars");
            Session.Click("Spawn 2 in front of you");
            // 2 stars give level 3, and with Tamed off both new greylings stay wild.
            Assert.Equal(2, Count("Greyling", c => c.GetLevel() == 3 && !c.IsTamed()));
        }

        [Fact]
        public void AmountGoesUpToOneStackAtMost100AndTo20ForCreatures()
        {
            // Adds an arrow item whose stack size, 999, is above the cap of 100.
            Session.OpenWithCheatsUnfiltered(Tab.Spawn, w => ((JArray)w["items"]).Add(JObject.Parse("{\"prefab\": \"ArrowWood\", \"shared\": {\"m_name\": \"Arrows\", \"m_itemType\": \"Ammo\", \"m_icons\": true, \"m_maxStackSize\": 999}}")));
            Pick("Wood");
            Set("Straight into inventory", true);
            // At 1, - keeps the amount at 1, as the unchanged button text shows.
            Session.Click("-");
            Session.Control("Spawn 1");
            // Max for wood is its stack size, 50.
            Session.Click("Max (50)");
            Session.Click("Spawn 50");
            // 90 is the 40 wood carried before plus the 50 spawned.
            Assert.Equal(90, Carried("Wood").Sum(i => i.m_stack));
            Pick("ArrowWood");
            // The 999 stack is capped at 100.
            Session.Control("Max (100)");
            Pick("Hammer");
            // The hammer does not stack, so + leaves the amount at 1.
            Session.Click("+");
            Session.Control("Spawn 1");
            Category("Creatures");
            Pick("Boar");
            // Creatures stop at 20.
            Session.Control("Max (20)");
        }

        [Fact]
        public void WithoutStraightIntoInventoryItemsLandInFrontOfThePlayer()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Pick("Stone");
            Set("Straight into inventory", false);
            Session.Click("Spawn 1");
            // In front of the player the command has only the prefab, the amount and the quality.
            Assert.Equal("spawn Stone 1 1", Commands.LastCommand);
            Assert.Single(ItemDrop.GetInstances(), d => Utils.GetPrefabName(d.gameObject) == "Stone");
            // The 10 carried stones are unchanged, so the new stone exists only as the single drop
            // in the world.
            Assert.Equal(10, Carried("Stone").Sum(i => i.m_stack));
        }

        [Fact]
        public void TamedTamesEveryCreatureTheSpawnAddedAndNoneThatWasThere()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Category("Creatures");
            Pick("Boar");
            Set("Tamed", true);
            Session.Click("+");
            Session.Click("Spawn 2 in front of you");
            Assert.Equal(2, Count("Boar", c => c.IsTamed()));
            // The one untamed boar is the one already in the world; only the two the spawn added
            // are tamed.
            Assert.Equal(1, Count("Boar", c => !c.IsTamed()));
        }

        [Fact]
        public void ABossAsksFirstAndCannotBeSpawnedTamed()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Category("Creatures");
            Pick("Eikthyr");
            // No Tamed toggle is drawn for a boss.
            Assert.Empty(Session.Controls("Tamed"));
            Session.Click("Spawn 1 in front of you");
            // The first click only asks; nothing spawns until the confirmation.
            Assert.Equal(0, Count("Eikthyr"));
            Session.Click("Yes, do it");
            Assert.Equal(1, Count("Eikthyr"));
        }

        [Fact]
        public void FavouritesAreSavedAndListedAndRecentListsSpawnsNewestFirstOnce()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Pick("Wood");
            Set("Favourite", false);
            // The toggle was set off first, so this click ticks it whatever the saved state was.
            Session.Click("Favourite");
            // The favourite is written to the config file straight away.
            Assert.Contains("Favourites = Wood", File.ReadAllText(Path.Combine(Paths.ConfigPath, "OdinsEye.cfg")));
            Category("Favourites");
            Assert.Equal(new[] { "Wood" }, Shown());
            // Unticking the only favourite empties the list, which then shows its hint.
            Session.Click("Favourite");
            Session.Control("No favourites yet: pick something and tick Favourite.");

            Category("All");
            // Stone is spawned twice with Wood in between.
            foreach (var prefab in new[] { "Stone", "Wood", "Stone" })
            {
                Pick(prefab);
                Session.Click("Spawn 1");
            }
            Category("Recent");
            // Newest first, and the repeated Stone moves to the front: Stone, then Wood, with
            // Stone listed once.
            Assert.Equal(new[] { "Stone", "Wood" }, Shown().Take(2));
            Assert.Single(Shown(), "Stone");
        }

        [Fact]
        public void RecentKeepsTheNewest24()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn, w =>
            {
                // 25 items with two-digit names and no item type; the test finds them under Other.
                for (int i = 0; i < 25; i++)
                    ((JArray)w["items"]).Add(JObject.Parse($"{{\"prefab\": \"Junk{i:00}\", \"shared\": {{\"m_name\": \"Junk {i:00}\", \"m_icons\": true}}}}"));
            });
            Category("Other");
            Pick("Junk00");
            // Set once before the loop; the setting holds for every spawn that follows.
            Set("Straight into inventory", false);
            for (int i = 0; i < 25; i++)
            {
                Pick($"Junk{i:00}");
                Session.Click("Spawn 1");
            }
            Category("Recent");
            // 25 spawns and 24 kept: Junk00, the oldest, is gone, and the rest run from Junk24
            // down to Junk01.
            Assert.Equal(Enumerable.Range(1, 24).Reverse().Select(i => $"Junk{i:00}"), Shown());
        }

        [Fact]
        public void ItemSetsGiveKeepingYourItemsOrAfterAskingDroppingThem()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Spawn);
            Category("Item sets");
            Session.Click("Bronze");
            Session.Click("Give, keep my items");
            // Keeping your items adds the set, including a quality 2 bronze sword, next to the
            // single hammer already carried.
            Assert.Contains(Carried("SwordBronze"), i => i.m_quality == 2);
            Assert.Single(Carried("Hammer"));
            Session.Click("Give, drop my items");
            // Dropping asks first, and the hammer stays until the confirmation.
            Assert.Single(Carried("Hammer"));
            Session.Click("Yes, do it");
            // Afterwards the inventory holds only the set, in this order, and the hammer lies in
            // the world.
            Assert.Equal(new[] { "SwordBronze x1", "CookedMeat x10" }, Me.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
            Assert.Contains(ItemDrop.GetInstances(), d => Utils.GetPrefabName(d.gameObject) == "Hammer");
        }
    }
}
