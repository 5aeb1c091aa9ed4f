// Stand-in for the game's screens and session state (assembly_valheim): the console (Terminal with
// its private command table), chat, the text input dialog, the inventory window with crafting, the
// message HUD, localization, and the game's cheat flags (Game, PlayerProfile, Achievements).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        public bool IsSecret;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        internal Action<ConsoleEventArgs> m_action;
        internal Func<List<string>> m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat = false,
            bool onlyServer = false, bool remoteCommand = false, bool onlyAdmin = false, Func<List<string>> optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        /// <summary>Whether the command may run here: a server command on the server, a cheat with
        /// dev commands on and cheats confirmed, an admin command for an admin or the host.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            var net = ZNet.instance;
            if ((OnlyServer || OnlyAdmin || RemoteCommand) && (net == null || !net.IsServer())) return false;
            if (OnlyAdmin && !net.LocalPlayerIsAdminOrHost()) return false;
            if (IsCheat && !m_cheat) return false;
            if (IsCheat && !skipAllowedCheck && !Achievements.IsCheatedAtAll())
            {
                context.AddString("Cheats are not confirmed for this character: run confirmcheats first.");
                return false;
            }
            return true;
        }
    }

    static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    /// <summary>Everything the console printed, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>Prints a line on this console.</summary>
    public void Print(string text) => AddString(text);

    /// <summary>Runs a console line, or says why it can't.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        string name = args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out var command))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        // A client admin's remote command is run by the server, which here is this machine.
        var net = ZNet.instance;
        bool remote = command.RemoteCommand && net != null && !net.IsServer() && net.LocalPlayerIsAdminOrHost();
        if (!remote && !command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not valid in the current context.");
            return;
        }
        command.m_action(new ConsoleEventArgs { Args = args, Context = this });
    }
}

/// <summary>The console window; F5 opens and closes it.</summary>
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>Chat: Enter starts typing a message, Enter or Escape ends it.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    bool m_focused;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (m_focused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))) m_focused = false;
        else if (!m_focused && Input.GetKeyDown(KeyCode.Return) && !Console.IsVisible() && !TextInput.IsVisible()) m_focused = true;
    }

    public bool HasFocus() => m_focused;
}

/// <summary>The dialog that asks for a text: typing replaces the text it starts with, Backspace
/// deletes, Enter gives it to the asker, Escape cancels.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    bool m_visible;
    bool m_selected;
    TextReceiver m_queuedSign;
    public string m_topic = "";
    public string m_text = "";
    int m_limit;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_limit = charLimit;
        m_text = sign.GetText() ?? "";
        m_selected = true;
        m_visible = true;
    }

    void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { m_visible = false; return; }
        if (Input.GetKeyDown(KeyCode.Return))
        {
            m_visible = false;
            m_queuedSign.SetText(m_text);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Backspace))
        {
            m_text = m_selected || m_text.Length == 0 ? "" : m_text.Substring(0, m_text.Length - 1);
            m_selected = false;
        }
        if (Input.inputString.Length == 0) return;
        if (m_selected) m_text = "";
        m_selected = false;
        m_text = (m_text + Input.inputString);
        if (m_text.Length > m_limit) m_text = m_text.Substring(0, m_limit);
    }
}

/// <summary>The inventory window: Tab opens and closes it; a craft started at a station runs its
/// timer in UpdateRecipe every frame and adds the item when the timer passes the craft time.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f;
    public string m_craftItem = "";
    public Container m_currentContainer;
    public int m_crafted;
    float m_craftTimer = -1f;
    bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    /// <summary>Starts crafting the station's item, as pressing Craft does.</summary>
    public void StartCraft(string item)
    {
        m_craftItem = item;
        m_craftTimer = 0.0001f;
    }

    public bool IsCrafting() => m_craftTimer > 0f;

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        bool typing = Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (Input.GetKeyDown(KeyCode.Tab) && !typing)
        {
            if (m_visible) Hide();
            else Show(null);
        }
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
        UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer <= 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        var prefab = ObjectDB.instance?.GetItemPrefab(m_craftItem);
        if (prefab != null && player.GetInventory().AddItem(prefab, 1))
        {
            m_crafted++;
            player.Message(MessageHud.MessageType.Center, "Crafted " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first, as "TopLeft: text".</summary>
    public readonly List<string> m_messages = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(type + ": " + Localization.instance.Localize(text));
        if (m_messages.Count > 100) m_messages.RemoveAt(0);
    }
}

/// <summary>Turns $tokens into text; a token it has no text for shows as [token].</summary>
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { { "KEY_Use", "E" } };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
    }

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
}

public class Game : MonoBehaviour
{
    /// <summary>The world's own skill gain rate (a world modifier).</summary>
    public static float m_skillGainRate = 1f;
    /// <summary>The difficulty scale set by the players command, 0 for the real count.</summary>
    public static int m_forcePlayers;
}

public class PlayerProfile
{
    /// <summary>The game's option that lets a character that used cheats earn achievements again.</summary>
    public static bool s_bypassCheatChecks;
}

public static class Achievements
{
    /// <summary>Whether this character was marked as cheated by confirming cheats.</summary>
    public static bool s_cheated;
    public static bool IsCheatedAtAll() => s_cheated;
}
