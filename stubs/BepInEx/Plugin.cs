// Stand-in for the BepInEx mod loader's plugin model (BepInEx.dll): BaseUnityPlugin with Info,
// Config and Logger ready before Awake, the BepInPlugin, BepInProcess and BepInDependency
// attributes, PluginInfo, and Paths (the game folder, BepInEx/plugins and BepInEx/config in it).
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>The game processes a plugin loads in; without one it loads in any.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    /// <summary>A plugin this one loads after; a hard one must be there.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BepInProcess[] Processes { get; internal set; }
        public BepInDependency[] Dependencies { get; internal set; }
        /// <summary>The plugin's dll, as the loader was given it.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;

        internal static PluginInfo FromType(Type type, string location)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            return meta == null ? null : new PluginInfo
            {
                Metadata = meta,
                Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray(),
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Location = location,
                Type = type,
            };
        }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // The chainloader's info for the plugin it is making, or made here for one added by hand.
            var info = Chainloader.Loading?.Type == GetType() ? Chainloader.Loading : PluginInfo.FromType(GetType(), GetType().Assembly.Location);
            Info = info ?? throw new InvalidOperationException(GetType() + " is a BaseUnityPlugin without a BepInPlugin attribute.");
            info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the current folder until a host sets it.</summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        /// <summary>The game's process name without extension, which BepInProcess is matched against.</summary>
        public static string ProcessName { get; } = "valheim";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Makes gameRoot the game folder, with BepInEx/plugins and BepInEx/config in it.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
