// The Buffs tab: the status effect grid with its search and detail, guardian powers and food,
// played through the window.
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    public class BuffsTabTests
    {
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Grid buttons carry "~" plus the effect's shown name as their tooltip. First throws when
        /// no such cell is drawn.
        /// </summary>
        static GUIRecord.Control Cell(string name) => GUIRecord.LastFrame.First(c => c.Tooltip == "~" + name);

        /// <summary>Whether the cell has a mark under it: green for an effect on the player.</summary>
        static bool Marked(string name) =>
            GUIRecord.LastFrame.Any(c => c.Kind == "texture" && c.Rect.height == 2f && Cell(name).Rect.Contains(c.Rect.center));

        /// <summary>
        /// Lists the shown names in the order the grid draws them, with the "~" stripped.
        /// </summary>
        static IEnumerable<string> Grid() =>
            GUIRecord.LastFrame.Where(c => c.Kind == "button" && c.Tooltip.StartsWith("~")).Select(c => c.Tooltip.Substring(1));

        [Fact]
        public void TheGridMarksEffectsOnThePlayerAndAPickedOneShowsItsDetailToAddOrClear()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Buffs);
            // The loaded player already has Rested and doesn't have Wet, so only Rested is marked.
            Assert.True(Marked("Rested"));
            Assert.False(Marked("Wet"));
            Session.Click(Cell("Wet"));
            // Picking a cell opens its detail with the name and duration, and "Add to me" puts the
            // effect on the player.
            Session.Control("Wet, 2 min");
            Session.Click("Add to me");
            Assert.True(Me.GetSEMan().HaveStatusEffect("Wet"));
            Session.Click(Cell("Rested"));
            // The detail follows the picked cell. Clearing removes every effect, including Rested.
            Session.Control("Resting makes you learn faster.");
            Session.Click("Clear all effects");
            Assert.Empty(Me.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void SearchFindsByNameOrInternalNameAndTheGridLeavesOutPowersIconlessAndSpacedNames()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Buffs, w =>
            {
                w["translations"]["se_frost"] = "Frost resistance";
                // Each entry splits on ':' into an internal name and an m_name. Only Hidden gets
                // no icon, Nameless gets an empty m_name, and "Two words" has a space in its
                // internal name.
                foreach (var e in new[] { "Potion_frost:$se_frost", "Nameless:", "Hidden:Hidden", "Two words:Two" })
                {
                    var f = e.Split(':');
                    var set = new JObject { ["m_name"] = f[1] };
                    if (f[0] != "Hidden") set["m_icon"] = true;
                    ((JArray)w["statusEffects"]).Add(new JObject { ["name"] = f[0], ["set"] = set });
                }
            });
            // Hidden and "Two words" drop out, Potion_frost shows its translation, and Nameless
            // falls back to its internal name. The list comes out alphabetical.
            Assert.Equal(new[] { "Frost resistance", "Nameless", "Rested", "Wet" }, Grid());
            // Search matches the translated name and also, ignoring case, the internal name
            // Potion_frost.
            Session.Search("frost res");
            Assert.Equal(new[] { "Frost resistance" }, Grid());
            Session.Search("potion");
            Assert.Equal(new[] { "Frost resistance" }, Grid());
            // With no match the grid is empty and a message takes its place.
            Session.Search("xyz");
            Assert.Empty(Grid());
            Session.Control("Nothing matches.");
        }

        [Fact]
        public void GuardianPowersShowTheStateAndPickingOneSetsIt()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Buffs);
            // The state line reads a 5 min cooldown before a power is set and reads ready after
            // it.
            Session.Control("Guardian power (cooldown 5 min)");
            Session.Click(GUIRecord.LastFrame.First(c => c.Tooltip == "setpower GP_TheElder"));
            Assert.Equal("GP_TheElder", Me.GetGuardianPowerName());
            Session.Control("Guardian power (ready)");
        }

        [Fact]
        public void NoPowerReadsNoneAndAWorldWithoutPowersHasNoPowerSection()
        {
            // An empty power string reads as none.
            Session.OpenWithCheatsUnfiltered(Tab.Buffs, w => w["player"]["power"] = "");
            Session.Control("Guardian power (none)");
            // The world is reloaded with every GP_ effect removed, and then no power section is
            // drawn at all.
            Session.OpenWithCheatsUnfiltered(Tab.Buffs, w => ((JArray)w["statusEffects"]).Where(e => ((string)e["name"]).StartsWith("GP_")).ToList().ForEach(e => e.Remove()));
            Assert.DoesNotContain(GUIRecord.LastFrame, c => c.PlainText.StartsWith("Guardian power"));
        }

        [Fact]
        public void FoodShowsMinutesLeftAndEmptyStomachPukes()
        {
            Session.OpenWithCheatsUnfiltered(Tab.Buffs);
            // Food time left is shown in minutes, and emptying the stomach removes every food.
            Session.Control("15m");
            Session.Click("Empty stomach");
            Assert.Empty(Me.GetFoods());
            Session.Control("Nothing eaten.");
        }
    }
}
