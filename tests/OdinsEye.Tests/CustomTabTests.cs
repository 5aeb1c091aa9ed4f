/*
 * Drives the Custom tab through recorded input and checks four things: a button is built from a
 * name and a completed console line, the form warns on unknown commands and only enables Add for a
 * named line, saved buttons run or grey out with a reason, and Remove rewrites the buttons file.
 * Form loads a world and empties both boxes before each use. Suggestions and Text read back what
 * the last drawn frame shows.
 */
using BepInEx;
using UnityEngine;
using Xunit;
using static OdinsEye.Tests.Session;

namespace OdinsEye.Tests
{
    public class CustomTabTests
    {
        const string File = "OdinsEye.buttons.txt";
        /// <summary>
        /// The tab saves here, one button a line as name, tab character, command line; asserts
        /// compare the file's lines with what the window did.
        /// </summary>
        static readonly string Path = System.IO.Path.Combine(Paths.ConfigPath, File);

        /// <summary>Opens the tab with a fresh form: the name box and the console line box.</summary>
        static (GUIRecord.Control Name, GUIRecord.Control Line) Form(bool cheats = true)
        {
            Load(cheats ? Session.Cheats : null);
            Open(Tab.Custom);
            // The name box and the line box are the last two text fields drawn, so TakeLast(2)
            // yields the name box first and the line box second.
            var boxes = GUIRecord.LastFrame.Where(c => c.Kind == "textfield").TakeLast(2).ToList();
            foreach (var box in boxes)
                for (Click(box); Text(box).Length > 0;) Run("key Backspace");
            return (boxes[0], boxes[1]);
        }

        /// <summary>
        /// Suggestion rows are told apart from every other control only by this tooltip text.
        /// </summary>
        static List<string> Suggestions() => GUIRecord.LastFrame.Where(c => c.Tooltip == "~Tab or click to use it").Select(c => c.PlainText).ToList();

        /// <summary>
        /// A recorded control is a snapshot of one frame, so the box's current text is looked up
        /// again by its rect in the latest frame.
        /// </summary>
        static string Text(GUIRecord.Control box) => GUIRecord.LastFrame.First(c => c.Rect == box.Rect && c.Kind == "textfield").Text;

        [Fact]
        public void NewButtonFromNameAndCompletedLineIsSaved()
        {
            // No lines means the file is deleted and the cached list cleared, so the tab starts
            // with no saved buttons.
            Restart(typeof(CustomButtons), File);
            var (name, line) = Form();
            Click(name);
            Run("type Day");
            Click(line);
            Run("type to");
            Assert.StartsWith("tod  [0-1] Sets the time of day", Suggestions()[0]);
            Run("key Tab", "type 0.5;spawn Bo");
            Assert.Equal(new[] { "Boar", "Boar_piggy", "TrophyBoar" }, Suggestions());
            Click("Boar_piggy");
            Assert.Equal("tod 0.5;spawn Boar_piggy ", Text(line));
            Click("Add button");
            // The saved line is normalised: a space after the semicolon and no trailing space,
            // unlike the typed text checked just above.
            Assert.Equal("tod 0.5; spawn Boar_piggy", Control("Day").Tooltip);
            Assert.Equal(new[] { "Day\ttod 0.5; spawn Boar_piggy" }, System.IO.File.ReadAllLines(Path));
        }

        [Fact]
        public void FormWarnsAndAddsOnlyNamedRealCommands()
        {
            var (name, line) = Form(cheats: false);
            Click(line);
            Run("type go");
            Assert.Equal("god  (needs dev commands) Toggles god mode: no damage", Suggestions()[0]);
            Run("key Backspace", "key Backspace", "type xyz; to");
            // Control throws when no such label is drawn, so this line alone asserts the warning
            // is on screen.
            Control("\"xyz\" isn't a console command.");
            Click(name);
            Run("type Bad");
            Assert.False(Control("Add button").Enabled);
            for (Click(line); Text(line).Length > 0;) Run("key Backspace");
            Run("type god");
            Assert.True(Control("Add button").Enabled);
        }

        [Fact]
        public void SavedButtonsRunTheirLineGreyWithReasonAndRemove()
        {
            // A valid button, one naming an unknown command, and a line with no tab, which the
            // later Empty assert shows is dropped.
            Restart(typeof(CustomButtons), File, "Day\ttod 0.5; spawn Boar_piggy", "Odd\txyz", "no line");
            Form(cheats: false);
            Assert.Equal("~The game won't run this right now: tod 0.5; spawn Boar_piggy", Control("Day").Tooltip);
            Assert.False(Control("Day").Enabled);
            Form();
            Assert.Equal("~\"xyz\" isn't a console command", Control("Odd").Tooltip);
            Assert.False(Control("Odd").Enabled);
            Assert.Empty(Controls("no line"));
            Click("Day");
            Assert.True(EnvMan.instance.m_debugTimeOfDay);
            Assert.Equal(2, Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar_piggy")));
            Assert.Equal("spawn Boar_piggy", Commands.LastCommand);
            Click("Use the last command");
            Assert.Equal("spawn Boar_piggy", GUIRecord.LastFrame.Last(c => c.Kind == "textfield").Text);
            Click("Remove...");
            Click("Remove Day");
            Assert.Equal(new[] { "Odd\txyz" }, System.IO.File.ReadAllLines(Path));
            Click("Done");
        }
    }
}
