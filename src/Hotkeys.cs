using BepInEx.Configuration;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>Hotkeys that toggle the common cheat commands and go back after a jump. A key stands
    /// in for its command, so it honours the same rules the console does and says so when cheats
    /// are off rather than doing nothing.</summary>
    internal class Hotkeys : MonoBehaviour
    {
        void Update()
        {
            var player = Player.m_localPlayer;
            // Hotkeys are ignored while typing in chat or a text box, so letters typed there do
            // not trigger commands.
            if (player == null || Plugin.IsTyping() || TextInput.IsVisible()) return;

            Press(Plugin.KeyGod, "God mode", "god");
            Press(Plugin.KeyGhost, "Ghost mode", "ghost");
            Press(Plugin.KeyFly, "Fly", "fly");
            Press(Plugin.KeyNoCost, "No build cost", "nocost");

            if (Plugin.KeyBack.Value.IsDown())
            {
                // Having nowhere to go back to is reported before cheats are checked, so that
                // message wins when both apply.
                if (!Back.Any) { player.Message(MessageHud.MessageType.TopLeft, "Odin's Eye: nowhere to go back to", 0, null, false); return; }
                if (!Commands.CanRun("goto")) { player.Message(MessageHud.MessageType.TopLeft, "Odin's Eye: cheats aren't on", 0, null, false); return; }
                Back.Go();
            }
        }

        /// <summary>Toggles a command and says what happened, through the same code path the
        /// console uses.</summary>
        static void Press(ConfigEntry<KeyboardShortcut> key, string label, string line)
        {
            // A command the game does not have is skipped silently.
            if (!key.Value.IsDown() || !Commands.Exists(line)) return;

            var player = Player.m_localPlayer;
            // The player is known here, because Press is only called from Update after its null
            // check.
            if (!Commands.CanRun(line)) { player.Message(MessageHud.MessageType.TopLeft, "Odin's Eye: cheats aren't on", 0, null, false); return; }

            Commands.Run(line);
            // The state is read after the command runs, so the message shows the new state.
            player.Message(MessageHud.MessageType.TopLeft, label + ": " + State(line, player), 0, null, false);
        }

        static string State(string line, Player player)
        {
            switch (line)
            {
                case "god": return player.InGodMode() ? "on" : "off";
                case "ghost": return player.InGhostMode() ? "on" : "off";
                case "fly": return player.IsDebugFlying() ? "on" : "off";
                case "nocost": return player.NoCostCheat() ? "on" : "off";
                default: return Ui.StripColor(Commands.LastOutput); // the message the command wrote
            }
        }
    }
}
