/*
 * Entry point for the mod loader. Awake binds every setting to the config file, creates one
 * persistent GameObject that carries the menu, map hint, fun and hotkey components, and applies
 * the assembly's Harmony patches. The config entries are static, so the other classes read and
 * write them directly. Each frame Update closes the menu when there is no local player; otherwise
 * it prepares the UI art, logs other command-changing mods once, toggles the menu on its key
 * unless the player is typing, and rebuilds the build list when the unlock world key flips.
 * OnDestroy removes the patches and the menu object.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// Guid serves as both the plugin id and the Harmony id, and BepInProcess limits loading to the
    /// game executable.
    /// </summary>
    [BepInPlugin(Guid, "Odin's Eye", "0.3.0")]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        const string Guid = "OdinsEye";

        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<Tab> LastTab;
        internal static ConfigEntry<string> SpawnFavourites;
        internal static ConfigEntry<Vector2> WindowOffset;
        internal static ConfigEntry<bool> AskFirst;
        internal static ConfigEntry<string> HiddenTabs;
        internal static ConfigEntry<KeyboardShortcut> KeyGod;
        internal static ConfigEntry<KeyboardShortcut> KeyGhost;
        internal static ConfigEntry<KeyboardShortcut> KeyFly;
        internal static ConfigEntry<KeyboardShortcut> KeyNoCost;
        internal static ConfigEntry<KeyboardShortcut> KeyBack;
        internal static ConfigEntry<float> XpMultiplier;
        internal static ConfigEntry<bool> KeepSkills;
        internal static ConfigEntry<string> SkillSpeeds;
        internal static ConfigEntry<float> FunSize;
        internal static ConfigEntry<float> FunJump;
        internal static ConfigEntry<float> FunSpeed;
        internal static ConfigEntry<float> FunShip;
        internal static ConfigEntry<bool> FunStamina;
        internal static ConfigEntry<bool> FunNoWeight;
        internal static ConfigEntry<bool> FunNoWear;
        internal static ConfigEntry<bool> FunNoFall;
        internal static ConfigEntry<bool> FunNightVision;
        internal static ConfigEntry<bool> FunOneHit;
        internal static ConfigEntry<bool> FunKnockback;
        internal static ConfigEntry<bool> FunInstantCraft;
        internal static ManualLogSource Log;

        Harmony _harmony;
        GameObject _menuObject;
        /// <summary>
        /// Last seen state of the unlock key; it starts false, so the first frame on which the key
        /// is set triggers one refresh.
        /// </summary>
        bool _piecesUnlocked;
        /// <summary>
        /// Makes CheckCompat run once, on the first frame that has a local player.
        /// </summary>
        bool _compatChecked;
        /// <summary>
        /// Resolved once by name through reflection; if no such method is found it stays null, and
        /// the ?.Invoke below does nothing.
        /// </summary>
        static readonly MethodInfo UpdatePieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        void Awake()
        {
            // Log is set before anything else so the components and patches created below can use
            // it.
            Log = Logger;

            MenuKey = Config.Bind("General", "Menu key", new KeyboardShortcut(KeyCode.Home),
                "Opens and closes the Odin's Eye window.");
            // AcceptableValueRange makes BepInEx clamp a value outside 0.5 to 2 into that range.
            UiScale = Config.Bind("General", "UI scale", 1f,
                new ConfigDescription("Size of the window.", new AcceptableValueRange<float>(0.5f, 2f)));
            LastTab = Config.Bind("General", "Last tab", Tab.Player, "The tab the window opens on.");
            WindowOffset = Config.Bind("General", "Window offset", Vector2.zero,
                "Where you dragged the window, from the centre of the screen.");
            AskFirst = Config.Bind("General", "Ask before destructive actions", true,
                "Ask \"are you sure\" before killing everything, deleting, dropping your items and so on.");
            // The description lists the names taken from the Tab enum, so it always matches the
            // tabs that exist.
            HiddenTabs = Config.Bind("General", "Hidden tabs", "",
                "Tabs you don't use, comma-separated, e.g. \"Admin, Inspect\". " +
                "Names: " + string.Join(", ", Enum.GetNames(typeof(Tab))));

            // Hotkeys default to KeyboardShortcut.Empty, so none is bound until the user sets one.
            KeyGod = Config.Bind("Hotkeys", "God mode", KeyboardShortcut.Empty,
                "Turns god mode on or off without opening the window.");
            KeyGhost = Config.Bind("Hotkeys", "Ghost mode", KeyboardShortcut.Empty,
                "Turns ghost mode on or off without opening the window.");
            KeyFly = Config.Bind("Hotkeys", "Fly", KeyboardShortcut.Empty,
                "Turns flying on or off without opening the window.");
            KeyNoCost = Config.Bind("Hotkeys", "No build cost", KeyboardShortcut.Empty,
                "Turns no build cost on or off without opening the window.");
            KeyBack = Config.Bind("Hotkeys", "Back", KeyboardShortcut.Empty,
                "Teleports back to where you were before your last teleport.");
            XpMultiplier = Config.Bind("Cheats", "Skill speed", 1f,
                new ConfigDescription("Skills level this many times faster. Only while cheats are on.",
                    new AcceptableValueRange<float>(0f, 100f)));
            SkillSpeeds = Config.Bind("Cheats", "Skill speed per skill", "",
                "Skills with their own speed instead of \"Skill speed\", as skill number=speed, comma-separated. Set from the Skills tab.");
            KeepSkills = Config.Bind("Cheats", "Keep skills on death", false,
                "Dying doesn't lower your skills. Only while cheats are on.");

            // These ranges match the slider bounds in PlayerTab: 0.25 to 4 for size, 1 to 10 for
            // jump, and 1 to 5 for speed and ship.
            FunSize = Config.Bind("Fun", "Size", 1f,
                new ConfigDescription("Your size.", new AcceptableValueRange<float>(0.25f, 4f)));
            FunJump = Config.Bind("Fun", "Jump", 1f,
                new ConfigDescription("Jump strength.", new AcceptableValueRange<float>(1f, 10f)));
            FunSpeed = Config.Bind("Fun", "Speed", 1f,
                new ConfigDescription("Walking, running, crouching and swimming speed.",
                    new AcceptableValueRange<float>(1f, 5f)));
            FunShip = Config.Bind("Fun", "Ship speed", 1f,
                new ConfigDescription("Sailing and rowing speed of the ship you steer.",
                    new AcceptableValueRange<float>(1f, 5f)));
            FunStamina = Config.Bind("Fun", "Infinite stamina", false, "Nothing uses stamina.");
            FunNoWeight = Config.Bind("Fun", "No weight limit", false, "Never overweight.");
            FunNoWear = Config.Bind("Fun", "No wear", false, "Tools, weapons and armour stay at full durability.");
            FunNoFall = Config.Bind("Fun", "No fall damage", false, "Falls don't hurt.");
            FunNightVision = Config.Bind("Fun", "Night vision", false, "See at night and in caves without a torch.");
            FunOneHit = Config.Bind("Fun", "One-hit kills", false, "Your hits kill any creature.");
            FunKnockback = Config.Bind("Fun", "Super knockback", false, "Your hits send creatures flying.");
            FunInstantCraft = Config.Bind("Fun", "Instant crafting", false, "Crafting and upgrading at stations finish right away.");

            SpawnFavourites = Config.Bind("Spawn", "Favourites", "",
                "Prefab names ticked as favourites in the Spawn tab, comma-separated.");

            // One object carries all runtime components; DontDestroyOnLoad keeps it across scene
            // loads, and OnDestroy removes it.
            _menuObject = new GameObject("OdinsEye_Menu");
            DontDestroyOnLoad(_menuObject);
            _menuObject.AddComponent<Menu>();
            _menuObject.AddComponent<MapPickHint>();
            _menuObject.AddComponent<Fun>();
            _menuObject.AddComponent<Hotkeys>();

            _harmony = new Harmony(Guid);
            // Applies the patch classes in this assembly that have no Harmony category;
            // categorized ones are not applied here.
            _harmony.PatchAllUncategorized(typeof(Plugin).Assembly);

            Logger.LogInfo($"Loaded. Menu key: {MenuKey.Value}");
        }

        void OnDestroy()
        {
            // The null check covers a failed Awake that stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
            if (_menuObject != null) Destroy(_menuObject);
        }

        void Update()
        {
            // With no local player the window is closed and nothing else runs, so the steps below
            // can rely on Player.m_localPlayer.
            if (Player.m_localPlayer == null)
            {
                if (Menu.IsOpen) Menu.Close();
                return;
            }
            Ui.PrepareArt();
            if (!_compatChecked) CheckCompat();
            // IsTyping stops the key from toggling the window while chat, the console or the
            // search box has focus.
            if (MenuKey.Value.IsDown() && !IsTyping()) Menu.Toggle();
            RefreshPiecesOnUnlock();
        }

        // When the world key that unlocks the build pieces changes, the hammer's piece list is
        // rebuilt right away instead of waiting for the game to do it.
        void RefreshPiecesOnUnlock()
        {
            // Counts as false until ZoneSystem exists.
            bool unlocked = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked);
            // Only a change triggers the refresh: going from false to true calls it once, and
            // later frames return here.
            if (unlocked == _piecesUnlocked) return;
            _piecesUnlocked = unlocked;
            // A failure is logged at debug level, but the new state is already stored, so the
            // refresh isn't retried until the key changes again.
            try { UpdatePieces?.Invoke(Player.m_localPlayer, null); }
            catch (Exception e) { Log.LogDebug("Couldn't refresh the build menu: " + e.Message); }
        }

        // Logs the other mods that change console commands, once.
        void CheckCompat()
        {
            // The flag is set first, so the scan runs only once even if it throws.
            _compatChecked = true;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // GUID and name are joined and lowercased so the substring checks match either one
                // without regard to case.
                string id = (info.Metadata.GUID + " " + info.Metadata.Name).ToLowerInvariant();
                if (id.Contains("devcommands") || id.Contains("cheat") || id.Contains("debugmenu"))
                    Logger.LogInfo($"{info.Metadata.Name} changes console commands; Odin's Eye follows whatever it allows.");
            }
        }

        /// <summary>
        /// True while chat has focus, the console is visible or the menu reports the search box
        /// focused; Update uses it to ignore the menu key.
        /// </summary>
        internal static bool IsTyping()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            return Menu.SearchFocused;
        }
    }
}
