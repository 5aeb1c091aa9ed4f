// The plugins, started once for all tests as the chainloader starts them, with a free web port
// set in their config file and a piece icon in the plugin folder first; each test loads the sample
// world afresh (with its own edits) and plays input lines as the example takes them.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using Newtonsoft.Json.Linq;
using OdinsEye.Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsEye.Tests
{
    static class Session
    {
        public static readonly Host Host;
        public static readonly int WebPort;
        static readonly string WorldJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json"));

        static Session()
        {
            Host = new Host(Path.Combine(Path.GetTempPath(), "odinseye-tests-" + Guid.NewGuid().ToString("N")));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            WebPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Paths.ConfigPath, OdinsEyePlugin.PluginGUID + ".cfg"), $"[1 - General]\nWebPort = {WebPort}\n");
            // Installed beside the mod as another mod would be: it holds a plugin whose id says cheat.
            File.Copy(typeof(Session).Assembly.Location, Path.Combine(Paths.PluginPath, "OdinsEye.Tests.dll"), true);
            File.WriteAllBytes(Path.Combine(Paths.PluginPath, "icon.png"), new Texture2D(6, 4).EncodeToPNG());
            Host.Start(WorldJson);
        }

        /// <summary>The sample world, edited, with the window closed and the mod's own cheats off.</summary>
        public static void Load(Action<JObject> edit = null)
        {
            var world = JObject.Parse(WorldJson);
            edit?.Invoke(world);
            Menu.Close();
            OdinsEye.Cheats.ResetAll();
            Commands.LastCommand = Commands.LastOutput = null;
            WorldFile.Load(world.ToString());
            Host.Run("frames 2");
        }

        /// <summary>Dev commands on and cheats confirmed: every cheat may run.</summary>
        public static void Cheats(JObject world)
        {
            world["devcommands"] = true;
            world["cheated"] = true;
        }

        /// <summary>Places more objects (JSON as in the world file) in the world being edited.</summary>
        public static void Place(JObject world, params string[] objects)
        {
            foreach (var o in objects) ((JArray)world["objects"]).Add(JObject.Parse(o));
        }

        public static string Run(params string[] lines) => string.Concat(lines.Select(Host.Run));

        /// <summary>The controls the last frame drew whose text, without tags, is this.</summary>
        public static List<GUIRecord.Control> Controls(string text) =>
            GUIRecord.LastFrame.Where(c => c.PlainText == text || c.Text == text).ToList();

        public static GUIRecord.Control Control(string text) =>
            Controls(text).FirstOrDefault() ?? throw new Xunit.Sdk.XunitException($"no control \"{text}\" on screen:\n{GUIRecord.Dump()}");

        public static string Click(GUIRecord.Control c) =>
            Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", c.Rect.center.x, c.Rect.center.y));

        public static string Click(string text) => Click(Control(text));

        /// <summary>Moves the mouse onto a screen point.</summary>
        public static string MoveTo(Vector2 p) =>
            Run(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", p.x - UnityEngine.Input.pointer.x, p.y - UnityEngine.Input.pointer.y));

        /// <summary>Moves the mouse onto the control with this text.</summary>
        public static string Hover(string text) => MoveTo(Control(text).Rect.center);

        /// <summary>Empties the tab's own search box (the last text field drawn) and types this in it.</summary>
        public static void Search(string text)
        {
            Click(GUIRecord.LastFrame.Last(c => c.Kind == "textfield"));
            Retype(text);
        }

        /// <summary>Empties the focused text field, which may hold what an earlier test typed, and types this.</summary>
        public static void Retype(string text)
        {
            var box = GUIRecord.LastFrame.First(c => c.Kind == "textfield" && c.Focused);
            Run(Enumerable.Repeat("key Backspace", box.Text.Length).Append("type " + text).ToArray());
        }

        /// <summary>A list the mod reads once a run from a file in BepInEx's config folder, as the
        /// next run finds it: the file holds these lines (none: there is no file).</summary>
        public static void Restart(Type holder, string file, params string[] lines)
        {
            var path = Path.Combine(Paths.ConfigPath, file);
            if (lines.Length == 0) File.Delete(path);
            else File.WriteAllLines(path, lines);
            HarmonyLib.AccessTools.Field(holder, "_all").SetValue(null, null);
        }

        public static Vector3 Me => Player.m_localPlayer.transform.position;

        /// <summary>The sample world with cheats on and this edit, the window open on a tab.</summary>
        public static void OpenWithCheats(Tab tab, Action<JObject> edit = null)
        {
            Load(w => { Cheats(w); edit?.Invoke(w); });
            Open(tab);
        }

        /// <summary>The same, the tab listing all it has: on its "All" choice if it has one, with its
        /// own search box emptied.</summary>
        public static void OpenWithCheatsUnfiltered(Tab tab, Action<JObject> edit = null)
        {
            OpenWithCheats(tab, edit);
            if (Controls("All").Count > 0) Click(Controls("All").Last());
            Search("");
        }

        /// <summary>Opens the window on a tab.</summary>
        public static void Open(Tab tab)
        {
            if (!Menu.IsOpen) Run("key Home");
            Click(tab.ToString());
        }
    }
}
