using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye;

// Console-command machinery shared by the tabs:
//  - what a command can do right now (run, grey out, or leave out)
//  - what the player sent last, copied exactly
//  - a command's tab completions, asked the same way the game asks them
//  - a hook on Terminal.AddString so responses land on the tab that asked for them
internal static class Commands
{
    /// <summary>
    /// The game's private command table. Every lookup below lowercases the name first, so a key
    /// holding capitals is never found.
    /// </summary>
    static readonly AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> All = AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(AccessTools.Field(typeof(Terminal), "commands"));

    static List<string> _captured;

    // Every command the game has, minus the ones it hides from the player.
    internal static IEnumerable<Terminal.ConsoleCommand> Visible()
    {
        foreach (Terminal.ConsoleCommand command in All.Invoke().Values)
        {
            if (!command.IsSecret) yield return command;
        }
    }

    internal static string LastCommand; // exactly what was sent, null if nothing was
    internal static string LastOutput;  // everything the game said in reply

    // Says why a command can't run right now. Server state is only known once a world is loaded.
    internal static Access Access =>
        ZNet.instance == null || Player.m_localPlayer == null || Console.instance == null ? Access.NoWorld :
        !ZNet.instance.IsServer() ? Access.NotHost :
        !Terminal.m_cheat ? Access.DevCommandsOff :
        !Achievements.IsCheatedAtAll() ? Access.NeedsConfirm : Access.Ready;

    internal static bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

    internal static bool CanRun(string name)
    {
        Console console = Console.instance;
        if (console == null || name == null || !All.Invoke().TryGetValue(name.ToLowerInvariant(), out Terminal.ConsoleCommand command)) return false;
        if (command.IsCheat && !Achievements.IsCheatedAtAll()) return false; // IsValid would squirt into the console
        // A remote command may still run on a client whose player is admin, even when IsValid says
        // no.
        return command.IsValid(console, false) || (command.RemoteCommand && ZNet.instance != null && !ZNet.instance.IsServer() && IsAdmin);
    }

    // A command's tab completions, asked exactly the way the game asks them.
    internal static List<string> Options(string name)
    {
        // Never returns null: an unknown or null name gives an empty list.
        if (name == null || !All.Invoke().TryGetValue(name.ToLowerInvariant(), out Terminal.ConsoleCommand command)) return new();
        try
        {
            // A command's own option code can return null or throw; both give an empty list so the
            // caller can enumerate freely.
            return command.GetTabOptions() ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    internal static Terminal.ConsoleCommand Find(string name) => name != null && All.Invoke().TryGetValue(name.ToLowerInvariant(), out Terminal.ConsoleCommand command) ? command : null;

    internal static bool Exists(string name) => name != null && All.Invoke().ContainsKey(name.ToLowerInvariant());

    // Runs a line and captures what it printed.
    internal static void Run(string line)
    {
        Console console = Console.instance;
        if (console == null) return;
        // _captured is non-null only while a line runs, so console text from other sources is not
        // collected.
        _captured = new();
        try
        {
            console.TryRunCommand(line);
        }
        finally
        {
            // In finally so the reply is recorded and capturing stops even if the command throws.
            // The log line after it is then skipped.
            LastCommand = line;
            // Several printed lines are joined with two spaces; a command that prints nothing
            // reads as "done".
            LastOutput = _captured.Count > 0 ? string.Join("  ", _captured) : "done";
            _captured = null;
        }
        Plugin.Log.LogInfo($"{line} -> {LastOutput}");
    }

    // While a command runs, what it says on the console is collected as its reply.
    internal static void Capture(string text)
    {
        // This exact line is never kept as part of a reply.
        if (text == "Skill not found None") return;
        _captured?.Add(text);
    }
}

// Terminal.AddString is where the game puts text on its console, so every command's reply
// lands here first.
[HarmonyPatch(typeof(Terminal), "AddString", typeof(string))]
static class TerminalOutputPatch
{
    /// <summary>
    /// A prefix, so the text is captured before the game adds it.
    /// </summary>
    static void Prefix(string text) => Commands.Capture(text);
}
