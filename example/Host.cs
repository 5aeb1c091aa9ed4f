// The host's part: what BepInEx and the game would do. It sets up a game folder, loads a world
// into the game stand-in, loads the plugins through the BepInEx stand-in's chainloader, and turns a
// player's input lines into the stand-ins' keys, mouse, typing and actions, frame by frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace OdinsEye.Example
{
    public sealed class Host
    {
        /// <summary>The plugin assemblies, copied into BepInEx/plugins as a user installs them.</summary>
        static readonly string[] PluginFiles = { "Jotunn.dll", "OdinsEye.dll" };

        /// <summary>Runs one frame: at once in tests, in real time in the example.</summary>
        public Action Tick = Engine.Frame;
        int _consoleSeen, _messagesSeen;

        /// <summary>Makes the game folder with BepInEx/plugins and BepInEx/config and installs the
        /// plugins; a new folder also gets the sample camera and console models.</summary>
        public Host(string gameDir)
        {
            bool fresh = !Directory.Exists(Path.Combine(gameDir, "BepInEx", "plugins"));
            Paths.SetGameRoot(gameDir);
            foreach (var file in PluginFiles)
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Paths.PluginPath, file), true);
            if (!fresh) return;
            File.WriteAllBytes(Path.Combine(Paths.PluginPath, "cam.glb"), Glb.Make(2));
            File.WriteAllBytes(Path.Combine(Paths.PluginPath, "console.glb"), Glb.Make(1));
        }

        /// <summary>Loads every plugin in BepInEx/plugins, then the world, as the mod loader and the
        /// game would: the plugins start with the game, before any world is loaded.</summary>
        public void Start(string worldJson)
        {
            Chainloader.Start();
            WorldFile.Load(worldJson);
            Tick();
        }

        void Frames(int n)
        {
            for (int i = 0; i < n; i++) Tick();
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>Runs one input line on the frame loop; gives what it printed. Null ends the run.</summary>
        public string Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = line.Trim().Substring(words[0].Length).Trim();
            var player = Player.m_localPlayer;
            var output = new StringBuilder();
            switch (words[0].ToLowerInvariant())
            {
                case "frames": Frames(int.Parse(words[1])); break;
                case "wait": Frames((int)(Num(words[1]) * 60f)); break;
                case "key": UnityEngine.Input.Press(Key(words[1])); Frames(2); break;
                case "hold": UnityEngine.Input.Hold(Key(words[1])); Frames(1); break;
                case "release": UnityEngine.Input.Release(Key(words[1])); Frames(1); break;
                case "click": UnityEngine.Input.Click(Num(words[1]), Num(words[2])); Frames(1); break;
                case "type": UnityEngine.Input.Type(rest); Frames(1); break;
                case "mouse": UnityEngine.Input.Move(Num(words[1]), Num(words[2])); Frames(1); break;
                case "scroll": UnityEngine.Input.Scroll(Num(words[1])); Frames(1); break;
                case "look":
                    player.SetLookDir(new Vector3(Num(words[1]), Num(words[2]), Num(words[3])) - player.GetEyePoint());
                    Frames(1);
                    break;
                case "use":
                    bool alt = words.Length > 1 && words[1] == "alt";
                    if (alt) UnityEngine.Input.Hold(KeyCode.LeftAlt);
                    UnityEngine.Input.Press(KeyCode.E);
                    Frames(1);
                    if (alt) UnityEngine.Input.Release(KeyCode.LeftAlt);
                    Frames(1);
                    break;
                case "place":
                    var piece = ZNetScene.instance.GetPrefab(words[1])?.GetComponent<Piece>();
                    if (piece == null) output.AppendLine("no piece " + words[1]);
                    else player.PlacePiece(piece, new Vector3(Num(words[2]), Num(words[3]), Num(words[4])), player.transform.rotation);
                    Frames(1);
                    break;
                case "console": Console.instance.TryRunCommand(rest); Frames(1); break;
                case "gain": player.RaiseSkill((Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), words[1], true), Num(words[2])); Frames(1); break;
                case "die":
                    var death = new HitData();
                    death.m_damage.m_damage = player.GetHealth() + 1f;
                    player.Damage(death);
                    Frames(1);
                    break;
                case "run":
                    UnityEngine.Input.Hold(KeyCode.W);
                    UnityEngine.Input.Hold(KeyCode.LeftShift);
                    Frames((int)(Num(words[1]) * 60f));
                    UnityEngine.Input.Release(KeyCode.W);
                    UnityEngine.Input.Release(KeyCode.LeftShift);
                    Frames(1);
                    break;
                case "fall": player.Fall(Num(words[1])); Frames(1); break;
                case "hit":
                    var target = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == words[1])
                        .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
                    if (target == null) output.AppendLine("no " + words[1] + " here");
                    else player.Attack(target);
                    Frames(1);
                    break;
                case "craft": InventoryGui.instance.StartCraft(InventoryGui.instance.m_craftItem); Frames(1); break;
                case "screen": output.AppendLine(GUIRecord.Dump()); break;
                case "status": output.Append(WorldFile.Status()); break;
                case "quit": return null;
                default: output.AppendLine("unknown input: " + line); break;
            }
            AppendNews(output);
            return output.ToString();
        }

        /// <summary>What the console printed and the HUD showed since the last line.</summary>
        void AppendNews(StringBuilder output)
        {
            var console = Console.instance != null ? Console.instance.m_chatBuffer : new List<string>();
            foreach (var text in console.Skip(Math.Min(_consoleSeen, console.Count))) output.AppendLine("console: " + text);
            _consoleSeen = console.Count;
            var messages = MessageHud.instance != null ? MessageHud.instance.m_messages : new List<string>();
            foreach (var text in messages.Skip(Math.Min(_messagesSeen, messages.Count))) output.AppendLine("message: " + text);
            _messagesSeen = messages.Count;
        }
    }

    /// <summary>Small glTF binary models: a triangle per mesh, enough for the model loader to build.</summary>
    public static class Glb
    {
        public static byte[] Make(int meshes)
        {
            var bin = new List<byte>();
            foreach (float v in new[] { 0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0.1f, 0f }) bin.AddRange(BitConverter.GetBytes(v));
            foreach (ushort i in new ushort[] { 0, 1, 2, 0 }) bin.AddRange(BitConverter.GetBytes(i));
            var mesh = "{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}";
            string json = "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":44}]," +
                "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":6}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"}]," +
                "\"meshes\":[" + string.Join(",", Enumerable.Repeat(mesh, meshes)) + "]}";
            var text = Encoding.UTF8.GetBytes(json);
            var padded = text.Concat(Enumerable.Repeat((byte)' ', (4 - text.Length % 4) % 4)).ToArray();
            var glb = new List<byte>();
            glb.AddRange(BitConverter.GetBytes(0x46546C67u));
            glb.AddRange(BitConverter.GetBytes(2u));
            glb.AddRange(BitConverter.GetBytes((uint)(12 + 8 + padded.Length + 8 + bin.Count)));
            glb.AddRange(BitConverter.GetBytes((uint)padded.Length));
            glb.AddRange(BitConverter.GetBytes(0x4E4F534Au));
            glb.AddRange(padded);
            glb.AddRange(BitConverter.GetBytes((uint)bin.Count));
            glb.AddRange(BitConverter.GetBytes(0x004E4942u));
            glb.AddRange(bin);
            return glb.ToArray();
        }
    }
}
