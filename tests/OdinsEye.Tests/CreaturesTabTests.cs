/*
 * Drives the Creatures tab against live characters. Open loads a world edited by the callback,
 * opens the tab and waits before any check. Rows finds each list row from a label that reads only
 * digits and "m", and collects the controls to the right of x 900 that overlap it vertically.
 * Texts joins the labels of each row, and Press clicks a row button by its text. Results are read
 * from Character.GetAllCharacters, filtered to living characters of one prefab.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static OdinsEye.Tests.Session;

namespace OdinsEye.Tests
{
    public class CreaturesTabTests
    {
        /// <summary>
        /// Skips null and dead characters, so killed creatures stop counting at once.
        /// </summary>
        static List<Character> All(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

        /// <summary>
        /// Fails unless exactly one living creature of that prefab exists.
        /// </summary>
        static Character One(string prefab) => Assert.Single(All(prefab));

        /// <summary>The controls of each row of the list, found by its distance label.</summary>
        static List<List<GUIRecord.Control>> Rows() =>
            GUIRecord.LastFrame.Where(c => c.Kind == "label" && Regex.IsMatch(c.PlainText, @"^\d+m$"))
                .Select(d => GUIRecord.LastFrame.Where(c => c.Rect.yMin < d.Rect.yMax && c.Rect.yMax > d.Rect.yMin && c.Rect.x > 900).ToList()).ToList();

        static IEnumerable<string> Texts() => Rows().Select(r => string.Join(" ", r.Where(c => c.Kind == "label").Select(c => c.PlainText)));

        /// <summary>
        /// Single throws if the row has no button with that text, or more than one.
        /// </summary>
        static void Press(int row, string button) => Click(Rows()[row].Single(c => c.PlainText == button));

        static void Open(Action<JObject> edit)
        {
            Load(edit);
            Session.Open(Tab.Creatures);
            // Checks only run after 0.6 s of game time has passed since the tab opened.
            Run("wait 0.6");
        }

        [Fact]
        public void TameAngerAndKillTamedAfterAYes()
        {
            Open(Session.Cheats);
            // The boar is tamed but the greyling is not.
            Click("Tame every tameable creature");
            Assert.True(One("Boar").IsTamed());
            Assert.False(One("Greyling").IsTamed());
            Click("Make neutral creatures angry");
            Assert.True(One("Deer").GetComponent<BaseAI>().IsAggravated());
            Click("Kill tamed creatures");
            // The prompt shows the command, and the tamed boar survives until the command is
            // confirmed.
            Control("> killtame");
            Assert.Single(All("Boar"));
            Click("Yes, do it");
            // Killing tamed creatures removes both the adult boars and the piggies.
            Assert.Empty(All("Boar").Concat(All("Boar_piggy")));
        }

        [Fact]
        public void GrowUpKeepsLevelAndTamenessAndHealHealsTames()
        {
            Open(w =>
            {
                Session.Cheats(w);
                // The third object in the world gets level 2, which grow-up has to keep.
                w["objects"][2]["zdo"]["level"] = 2;
                Place(w, "{prefab:'Boar_piggy',pos:[50,0,0]}", "{prefab:'Boar_piggy',pos:[70,0,0]}", "{prefab:'Boar',pos:[0,0,-3],zdo:{health:4}}");
            });
            Click("Heal tames");
            // The order is piggies first, then boars, and the untamed boar placed with health 4
            // keeps 4.
            Assert.Equal(new[] { 10f, 5f, 5f, 20f, 4f }, All("Boar_piggy").Concat(All("Boar")).Select(c => c.GetHealth()));
            Click("Grow up young");
            // One frame has to pass before the grown adults replace the young.
            Run("frames 1");
            Assert.Equal(new Vector3(70, 0, 0), One("Boar_piggy").transform.position);
            // The boar at x 12 keeps level 2 and tameness, the boar at x 50 stays level 1 and
            // untamed, and the piggy at x 70 is left in place.
            Assert.Equal(new[] { "12 2 True", "50 1 False" }, All("Boar").Where(b => b.transform.position.x > 11)
                .Select(b => $"{b.transform.position.x} {b.GetLevel()} {b.IsTamed()}").OrderBy(s => s));
        }

        [Fact]
        public void PassiveMonstersAndFreezeAndRowButtonsUntilCheatsGoOff()
        {
            Open(Session.Cheats);
            // Each click flips the passivemobs global key.
            Click("Passive monsters");
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs));
            Click("Passive monsters");
            Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs));
            Click("Freeze creatures");
            var greyling = One("Greyling").transform;
            var at = greyling.position;
            Run("wait 1");
            // A frozen greyling stays on its spot through a full second.
            Assert.Equal(at, greyling.position);
            // Dev commands off and on again: the freeze and the row buttons went off with them.
            Run("console devcommands", "wait 0.6");
            Assert.False(Control("Freeze creatures").On);
            // The four rows stay listed, but each of their buttons is disabled.
            Assert.Equal(4, Rows().Count);
            Assert.DoesNotContain(Rows().SelectMany(r => r), c => c.Kind == "button" && c.Enabled);
            // Dev commands on again don't bring the freeze back, and the greyling then moves more
            // than 3 m.
            Run("console devcommands", "wait 1");
            Assert.False(Control("Freeze creatures").On);
            Assert.True(Vector3.Distance(at, greyling.position) > 3f);
        }

        [Fact]
        public void ListShowsCreaturesWithin40MNearestFirstToTameOrKillOrNone()
        {
            Open(w =>
            {
                Session.Cheats(w);
                // The deer placed at z 41 falls outside the count of 4 within 40 m.
                w["globalKeys"] = new JArray("passivemobs");
                Place(w, "{prefab:'Deer',pos:[0,0,41]}");
            });
            Control("Within 40 m (4)");
            // Rows come nearest first, and the tame state shows in each label.
            Assert.Equal(new[] { "Boar * 12m", "Piggy tamed 14m", "Greyling 16m", "Deer 19m" }, Texts());
            Assert.Equal(35f, Rows()[1].Where(c => c.Kind == "texture").Min(c => c.Rect.width));
            Press(0, "Tame");
            Press(1, "Untame");
            Press(3, "Kill");
            // After the wait the list reflects the tame, untame and kill: the deer's row is gone.
            Run("wait 0.6");
            Assert.Equal(new[] { "Boar * tamed 12m", "Piggy 14m", "Greyling 16m" }, Texts());
            // A world whose only creature is 45 m away shows the empty-list message.
            Open(w => w["objects"] = JArray.Parse("[{prefab:'Deer',pos:[0,0,45]}]"));
            Control("No creatures nearby.");
        }
    }
}
