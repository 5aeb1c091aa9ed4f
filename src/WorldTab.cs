/*
 * Draws the world-control panel as two scrolling columns of buttons, sliders and lists, many of
 * which build a console command string and hand it to Widgets. Draw places the columns side by
 * side. Left and Right each stack their sections downward from y = 0 and return their bottom y,
 * and the taller of the two becomes the scroll content height for the next frame. Slider
 * positions, scroll offsets and the key text live in static fields, so they persist between
 * frames. Numbers go into commands through F, and the grow action works directly on nearby Plant
 * objects instead of sending a command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace OdinsEye {
  /// <summary>World control: weather, wind, raids, game speed, clean up and grow, boss progress,
  /// unlocks, world modifiers and world keys.</summary>
  internal static class WorldTab {
    /// <summary>
    /// Vertical step between rows, and also the spacing between the two columns.
    /// </summary>
    const float Gap = 24f;
    /// <summary>
    /// Fixed height of every scroll list box; List also uses it to skip rows that are out of sight.
    /// </summary>
    const float ListH = 104f;
    /// <summary>
    /// Scroll offsets for the page and for the weather and raid lists, kept between frames.
    /// </summary>
    static Vector2 _scroll, _envScroll, _eventScroll;
    static float _windAngle;

    /// <summary>
    /// Parallel to BossNames: the label at each index toggles the key at the same index, so both
    /// arrays must keep the same order and length.
    /// </summary>
    static readonly string[] BossKeys = {
      "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
      "defeated_goblinking", "defeated_queen", "defeated_fader"
    };
    static readonly string[] BossNames = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
    /// <summary>
    /// Slider values kept between frames. The defaults are noon, half wind strength and normal
    /// speed.
    /// </summary>
    static float _tod = 0.5f;
    static float _windStrength = 0.5f;
    static float _speed = 1f;

    internal static void Draw(Rect r) {
      // The content height comes from the previous frame's layout, because the columns' heights
      // are only known after they are drawn.
      Rect view = new Rect(0, 0, r.width - 20f, _contentH);
      _scroll = GUI.BeginScrollView(r, _scroll, view);
      // Two equal columns split what remains after one Gap, e.g. a 524-wide view gives two columns
      // 250 wide.
      float w = (view.width - Gap) * 0.5f;
      float ly = Left(0f, w);
      float ry = Right(w + Gap, w);
      _contentH = Mathf.Max(ly, ry) + 8f;
      GUI.EndScrollView();
    }

    /// <summary>
    /// Starting guess used on the first frame, before any column height has been measured.
    /// </summary>
    static float _contentH = 600f;

    static float Left(float x, float w) {
      float y = 0f;
      EnvMan env = EnvMan.instance;

      Widgets.Header(x, ref y, w, "Time");
      if (env != null) {
        // Turns the day fraction into whole minutes of a 24-hour clock, e.g. 0.75 gives 1080
        // minutes, shown as 18:00.
        int minutes = Mathf.FloorToInt(env.GetDayFraction() * 24f * 60f);
        Widgets.Note(x, ref y, w, string.Format("Day {0}, {1:00}:{2:00}", env.GetDay(), minutes / 60, minutes % 60) +
          (env.m_debugTimeOfDay ? "  (time frozen by tod)" : ""));
      }
      Widgets.CommandRow(x, ref y, w,
        new[] { "Morning", "Noon", "Evening", "Midnight" },
        new[] { "tod 0.27", "tod 0.5", "tod 0.72", "tod 0" });
      _tod = GUI.HorizontalSlider(new Rect(x, y + 8f, w - 190f, 16f), _tod, 0f, 1f);
      int tmin = Mathf.FloorToInt(_tod * 24f * 60f);
      // The button shows the slider's time and sends the same fraction through F, e.g. 0.25 shows
      // 06:00 and sends tod 0.25.
      Widgets.Command(new Rect(x + w - 180f, y, 90f, 26f), string.Format("{0:00}:{1:00}", tmin / 60, tmin % 60), "tod " + F(_tod));
      Widgets.Command(new Rect(x + w - 84f, y, 84f, 26f), "Real time", "tod -1");
      y += Gap + 6f;
      // Falls back to 1200 seconds when there is no EnvMan. Skip amounts are integer fractions of
      // a day, e.g. 1200 gives skiptime 50, 300 and 1200.
      long dayLen = env != null ? env.m_dayLengthSec : 1200;
      Widgets.CommandRow(x, ref y, w,
        new[] { "+1 hour", "+6 hours", "+1 day" },
        new[] { "skiptime " + (dayLen / 24), "skiptime " + (dayLen / 4), "skiptime " + dayLen });
      y += 6f;

      Widgets.Header(x, ref y, w, "Weather");
      if (env != null) {
        string now = env.GetCurrentEnvironment()?.m_name ?? "?";
        // An empty m_debugEnv means no weather is forced, so the current environment is shown
        // instead.
        Widgets.Note(x, ref y, w, string.IsNullOrEmpty(env.m_debugEnv) ? "Now: " + now : "Forced: " + env.m_debugEnv);
        // Each row sends env plus its name, and the row matching the forced weather is
        // highlighted.
        y = List(x, y, w, ref _envScroll, env.m_environments.Count,
          i => env.m_environments[i].m_name, name => "env " + name, name => name == env.m_debugEnv);
      }
      Widgets.CommandRow(x, ref y, w, new[] { "Back to normal weather" }, new[] { "resetenv" });
      y += 6f;

      Widgets.Header(x, ref y, w, "Wind");
      Ui.Label(new Rect(x, y, 80f, 22f), string.Format("Direction {0:0}°", _windAngle), Ui.Small);
      _windAngle = GUI.HorizontalSlider(new Rect(x + 100f, y + 6f, w - 100f, 16f), _windAngle, 0f, 360f);
      y += Gap;
      Ui.Label(new Rect(x, y, 80f, 22f), string.Format("Strength {0:0}%", _windStrength * 100f), Ui.Small);
      _windStrength = GUI.HorizontalSlider(new Rect(x + 100f, y + 6f, w - 100f, 16f), _windStrength, 0f, 1f);
      y += Gap + 2f;
      // F keeps the numbers culture-independent, e.g. angle 90 and strength 0.5 give wind 90 0.5.
      Widgets.CommandRow(x, ref y, w,
        new[] { "Set wind", "Normal wind" },
        new[] { "wind " + F(_windAngle) + " " + F(_windStrength), "resetwind" });
      y += 6f;

      y = Modifiers(x, y, w);
      return y;
    }

    static float Right(float x, float w) {
      float y = 0f;

      Widgets.Header(x, ref y, w, "Game speed");
      // The range is 0.1 to 3 times; the slider value only takes effect when the labelled button
      // sends it.
      _speed = GUI.HorizontalSlider(new Rect(x, y + 8f, w - 190f, 16f), _speed, 0.1f, 3f);
      Widgets.Command(new Rect(x + w - 180f, y, 90f, 26f), string.Format("{0:0.0}x", _speed), "timescale " + F(_speed));
      Widgets.Command(new Rect(x + w - 84f, y, 84f, 26f), "Normal", "timescale 1");
      y += Gap + 12f;

      Widgets.Header(x, ref y, w, "Raids");
      RandEventSystem events = RandEventSystem.instance;
      if (events != null) {
        RandomEvent active = events.GetActiveEvent();
        Widgets.Note(x, ref y, w, active != null ? "Active: " + active.m_name : "No raid right now");
        // The highlight follows the active raid by name, so nothing is marked when no raid is
        // running.
        y = List(x, y, w, ref _eventScroll, events.m_events.Count,
          i => events.m_events[i].m_name, name => "event " + name,
          name => active != null && active.m_name == name);
      }
      Widgets.CommandRow(x, ref y, w, new[] { "Random raid", "Stop raid" }, new[] { "randomevent", "stopevent" });
      y += 6f;

      Widgets.Header(x, ref y, w, "Clean up nearby");
      float half = (w - 6f) * 0.5f;
      // The fourth argument is question text for the two kill commands; the other clean-up buttons
      // pass none.
      Widgets.Command(new Rect(x, y, half, 26f), "Kill enemies", "killenemies", "Kill every enemy nearby?");
      Widgets.Command(new Rect(x + half + 6f, y, half, 26f), "Kill all creatures", "killall", "Kill every creature nearby, tames included?");
      y += Gap + 6f;
      Widgets.CommandRow(x, ref y, w, new[] { "Remove drops", "Remove fish", "Remove birds" },
        new[] { "removedrops", "removefish", "removebirds" });
      // The switch shows the live SpawnSystem flag rather than a stored copy.
      Widgets.Switch(new Rect(x, y + 4f, w, Gap), "No monster spawns", SpawnSystem.m_nospawn,
        "nospawn on", "nospawn off");
      y += Gap + 12f;

      Widgets.Header(x, ref y, w, string.Format("Speed up within {0:0} m", GrowRange));
      // These pairs run code in this process directly rather than sending console commands.
      Widgets.CheatPair(x, ref y, w,
        "Grow plants", () => GrowPlants(),
        "Finish production", () => Nearby.FinishProduction());
      Widgets.CheatPair(x, ref y, w,
        "Cook food", () => Nearby.Cook(false),
        "Burn food", () => Nearby.Cook(true));
      Widgets.CheatPair(x, ref y, w,
        "Fill beehives and sap", () => Nearby.FillHives(),
        "Regrow berries", () => Nearby.RegrowPickables());
      Widgets.Note(x, ref y, w, "Production: smelters, kilns, spinning wheels, windmills, refineries and fermenters.");
      y += 6f;

      Widgets.Header(x, ref y, w, "Boss progress");
      Widgets.Note(x, ref y, w, "World keys: unlock raids and the trader's items");
      ZoneSystem zone = ZoneSystem.instance;
      // Two switches go in each row: i % 2 picks the column, and y moves down after each odd index
      // or after the last one. The seventh boss therefore gets a row of its own, and the section
      // ends with four rows.
      for (int i = 0; i < BossKeys.Length; i++) {
        bool on = zone != null && zone.GetGlobalKey(BossKeys[i]);
        Widgets.Switch(new Rect(x + (i % 2) * (half + 6f), y + 4f, half, Gap), BossNames[i], on,
          "setkey " + BossKeys[i], "removekey " + BossKeys[i]);
        if (i % 2 == 1 || i == BossKeys.Length - 1) y += Gap + 4f;
      }
      y += 6f;

      Widgets.Header(x, ref y, w, "Unlocks");
      // The state is read through the GlobalKeys enum, while the commands spell the same names as
      // text.
      bool allRecipes = zone != null && zone.GetGlobalKey(GlobalKeys.AllRecipesUnlocked);
      bool allPieces = zone != null && zone.GetGlobalKey(GlobalKeys.AllPiecesUnlocked);
      Widgets.Switch(new Rect(x, y + 4f, half, Gap), "All recipes", allRecipes,
        "setkey AllRecipesUnlocked", "removekey AllRecipesUnlocked");
      Widgets.Switch(new Rect(x + half + 6f, y + 4f, half, Gap), "All building pieces", allPieces,
        "setkey AllPiecesUnlocked", "removekey AllPiecesUnlocked");
      y += Gap + 6f;
      Widgets.Note(x, ref y, w, "For everyone in this world while on. Crafting still needs the right station.");
      y += 6f;

      y = Keys(x, y, w);
      return y;
    }

    /// <summary>World modifiers, the same options as creating a world. Host only.</summary>
    static readonly string[][] ModifierOptions = {
      new[] { "Combat", "VeryEasy", "Easy", "Default", "Hard", "VeryHard" },
      new[] { "DeathPenalty", "Casual", "VeryEasy", "Easy", "Default", "Hard", "Hardcore" },
      new[] { "Resources", "MuchLess", "Less", "Default", "More", "MuchMore", "Most" },
      new[] { "Raids", "None", "MuchLess", "Less", "Default", "More", "MuchMore" },
      new[] { "Portals", "Casual", "Default", "Hard", "VeryHard" }
    };
    /// <summary>
    /// Each preset name is passed to setworldpreset exactly as written here.
    /// </summary>
    static readonly string[] Presets = { "Normal", "Casual", "Easy", "Hard", "Hardcore", "Immersive", "Hammer" };

    static float Modifiers(float x, float y, float w) {
      Widgets.Header(x, ref y, w, "World modifiers");
      Widgets.Note(x, ref y, w, "Like the world creation screen. Only the host.");
      // The first entry of each array is the modifier name; the rest are its values in button
      // order.
      foreach (string[] mod in ModifierOptions) {
        Ui.Label(new Rect(x, y, w, 20f), Spaced(mod[0]), Ui.Small);
        y += 20f;
        int count = mod.Length - 1;
        // The buttons share the width left after the 4-unit gaps, e.g. Combat has five values, so
        // each button is (w - 16) / 5 wide.
        float cw = (w - (count - 1) * 4f) / count;
        for (int i = 1; i <= count; i++) {
          // Short may shorten the label, but the command always carries the raw option name.
          Widgets.Command(new Rect(x + (i - 1) * (cw + 4f), y, cw, Gap), Short(mod[i]), "setworldmodifier " + mod[0] + " " + mod[i],
            null, false, Widgets.SmallButton);
        }
        y += Gap + 4f;
      }
      Ui.Label(new Rect(x, y, w, 20f), "Presets", Ui.Small);
      y += 20f;
      // Four preset buttons fit in each row, with three 4-unit gaps between them.
      float pw = (w - 12f) / 4f;
      for (int i = 0; i < Presets.Length; i++) {
        // i % 4 picks the column and i / 4 the row, so the seven presets fill one row of four and
        // one row of three.
        Widgets.Command(new Rect(x + (i % 4) * (pw + 4f), y + (i / 4) * (Gap + 4f), pw, Gap), Presets[i],
          "setworldpreset " + Presets[i], "Reset every world modifier to the " + Presets[i] + " preset?");
      }
      // Adds a second row's height only when the presets spill past four.
      y += (Presets.Length > 4 ? Gap + 4f : 0) + Gap + 4f;
      Widgets.Command(new Rect(x, y, w, Gap), "All modifiers back to default", "resetworldkeys",
        "Reset every world modifier to default?");
      return y + Gap + 6f;
    }

    /// <summary>
    /// Gives button text for long option names. Names not listed show as they are, and Default
    /// shows as Normal.
    /// </summary>
    static string Short(string option) {
      if (option == "VeryEasy") return "V. easy";
      if (option == "VeryHard") return "V. hard";
      if (option == "MuchLess") return "Much less";
      if (option == "MuchMore") return "Much more";
      if (option == "Default") return "Normal";
      return option;
    }

    static string Spaced(string name) {
      return name == "DeathPenalty" ? "Death penalty" : name;
    }

    /// <summary>
    /// Control name given to the key text field, so its focus can be checked when a suggestion is
    /// clicked.
    /// </summary>
    const string KeyControl = "OdinsEye_WorldKey";
    static Vector2 _keyScroll;
    static string _keyText = "";

    /// <summary>Lists the world keys and sets any key with a value. Buttons under the text field
    /// fill in matching key names.</summary>
    static float Keys(float x, float y, float w) {
      Widgets.Header(x, ref y, w, "World keys");
      ZoneSystem zone = ZoneSystem.instance;
      // With no ZoneSystem an empty list is used, and the box shows its empty message.
      List<string> keys = zone != null ? zone.GetGlobalKeys() : new List<string>();

      Rect list = new Rect(x, y, w, ListH);
      Ui.Inset(list);
      // At least one row tall, so the empty message has room.
      Rect view = new Rect(0, 0, w - 20f, Mathf.Max(1, keys.Count) * Gap);
      _keyScroll = GUI.BeginScrollView(new Rect(list.x + 2f, list.y + 2f, list.width - 4f, list.height - 4f), _keyScroll, view);
      if (keys.Count == 0) {
        Ui.Label(new Rect(6f, 0, view.width, Gap), "<color=#b9ad98>No world keys yet.</color>", Ui.Small);
      }
      for (int i = 0; i < keys.Count; i++) {
        Rect row = new Rect(0, i * Gap, view.width, 22f);
        Ui.Label(new Rect(row.x + 6f, row.y, row.width - 80f, row.height), keys[i], Ui.Small);
        // Entries may carry a value after a space, so only the first word is removed, e.g.
        // EnemyDamage 200 sends removekey EnemyDamage.
        string name = keys[i].Split(' ')[0];
        Widgets.Command(new Rect(row.xMax - 74f, row.y, 74f, row.height), "Remove", "removekey " + name);
      }
      GUI.EndScrollView();
      y += ListH + 6f;

      _keyText = Widgets.SearchField(new Rect(x, y, w - 80f, Gap), _keyText, KeyControl, "Key and value, e.g. EnemyDamage 200");
      bool enabled = GUI.enabled;
      // Set is disabled for blank or space-only text. The earlier enabled state is restored right
      // after, so later controls are unaffected.
      GUI.enabled = enabled && _keyText.Trim().Length > 0;
      // The field is cleared only when Command reports that the button was used.
      if (Widgets.Command(new Rect(x + w - 74f, y, 74f, Gap), "Set", "setkey " + _keyText.Trim())) _keyText = "";
      GUI.enabled = enabled;
      y += Gap + 4f;

      // Suggestions match on the first word only, lowercased.
      string first = _keyText.Trim().Split(' ')[0].ToLowerInvariant();
      if (first.Length > 0) {
        // The candidate names are built from the GlobalKeys enum on first use and reused
        // afterwards.
        if (AllKeys.Count == 0) {
          foreach (string name in Enum.GetNames(typeof(GlobalKeys))) {
            if (name != "NonServerOption" && name != "Count") AllKeys.Add(name);
          }
        }
        float bx = x;
        foreach (string key in Widgets.Matches(AllKeys, first, 20, false)) {
          // Buttons are sized to their text and laid out left to right. The loop stops at the
          // first button that would overflow the column, so later matches are not shown.
          float bw = GUI.skin.button.CalcSize(new GUIContent(key)).x + 8f;
          if (bx + bw > x + w) break;
          if (GUI.Button(new Rect(bx, y, bw, 22f), new GUIContent(key, "~Fill in " + key))) {
            // The trailing space lets the user type the value straight after the name.
            _keyText = key + " ";
            // The field keeps the focus, so its caret is moved past the space.
            if (GUI.GetNameOfFocusedControl() == KeyControl) {
              TextEditor edit = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
              edit.text = _keyText;
              edit.MoveTextEnd();
            }
          }
          bx += bw + 4f;
        }
        // The suggestion row only takes up space while there is text to match.
        y += 26f;
      }
      return y;
    }

    /// <summary>
    /// Filled lazily by Keys and never cleared.
    /// </summary>
    static readonly List<string> AllKeys = new List<string>();

    /// <summary>A scrollable list of choices that gets a command on click.</summary>
    static float List(float x, float y, float w, ref Vector2 scroll, int count,
      Func<int, string> name, Func<string, string> line, Func<string, bool> selected) {
      Rect box = new Rect(x, y, w, ListH);
      Ui.Inset(box);
      // The content height is one Gap per item, including skipped empty names, so every row keeps
      // the position of its index.
      Rect view = new Rect(0, 0, w - 20f, count * Gap);
      scroll = GUI.BeginScrollView(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), scroll, view);
      for (int i = 0; i < count; i++) {
        string choice = name(i);
        // Items without a name are skipped but still take up their slot.
        if (string.IsNullOrEmpty(choice)) continue;
        Rect row = new Rect(0, i * Gap, view.width, 22f);
        // Rows wholly above or below the visible window are not drawn, e.g. with scroll.y at 200
        // only rows 8 to 12 are drawn.
        if (row.yMax < scroll.y || row.y > scroll.y + ListH) continue;
        Widgets.Command(row, selected(choice) ? "<color=#e8c77e><b>" + choice + "</b></color>" : choice, line(choice));
      }
      GUI.EndScrollView();
      return y + ListH + 6f;
    }

    /// <summary>A number as console commands read it.</summary>
    static string F(float v) {
      // Uses the invariant culture with up to three decimals, so one third becomes 0.333 whatever
      // the system locale.
      return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Healthy plants within this range grow at once.</summary>
    const float GrowRange = 30f;

    static void GrowPlants() {
      // Drops keyboard focus so that no text field keeps it.
      GUIUtility.keyboardControl = 0;
      Player player = Player.m_localPlayer;
      if (player == null) return;
      Vector3 origin = player.transform.position;
      List<Plant> plants = new List<Plant>();
      // The candidates are every SlowUpdate instance that is a Plant within GrowRange of the local
      // player, measured as straight-line distance.
      foreach (SlowUpdate slow in SlowUpdate.GetAllInstaces()) {
        Plant plant = slow as Plant;
        if (plant == null) continue; // Unity null catches destroyed ones too
        if (Vector3.Distance(plant.transform.position, origin) <= GrowRange) plants.Add(plant);
      }

      int grew = 0, failed = 0;
      foreach (Plant plant in plants) {
        // Any status other than Healthy counts as failed. Plants without a valid ZNetView are
        // skipped and not counted at all.
        if (plant.GetStatus() != Plant.Status.Healthy) { failed++; continue; }
        ZNetView netView = plant.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid()) continue;
        if (!netView.IsOwner()) netView.ClaimOwnership(); // it's someone else's until asked
        // Only a non-null result from Grow counts as grown.
        if (plant.Grow() != null) grew++;
      }

      // Zero grown and zero failed gives the no-plants text, which also happens when every nearby
      // plant was skipped. Otherwise, e.g. 3 grown and 2 failed gives "grew 3, 2 can't grow where
      // they are…".
      string result = grew == 0 && failed == 0 ? "no plants nearby" :
        string.Format("grew {0}", grew) + (failed > 0 ? string.Format(", {0} can't grow where they are (no space, sky or right biome)", failed) : "");
      // The result is recorded like a console command's output, then shown on the HUD with its
      // first letter capitalised.
      Commands.LastCommand = "Grow plants";
      Commands.LastOutput = result;
      player.Message(MessageHud.MessageType.TopLeft, char.ToUpper(result[0]) + result.Substring(1));
    }
  }
}
