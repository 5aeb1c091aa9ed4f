// Stand-in for the BepInEx mod loader's chainloader (BepInEx.dll): finds the plugin types of plugin
// dlls, honours BepInProcess and BepInDependency, fills PluginInfos and puts each plugin on its own
// GameObject. Host API: Paths.SetGameRoot(dir) sets the game folder, Start() loads every dll under
// BepInEx/plugins, LoadPlugins(dllPaths) the given ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plugin by GUID; a plugin's own entry is there before its Awake.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The plugin being made, which BaseUnityPlugin's constructor takes its Info from.</summary>
        [ThreadStatic] internal static PluginInfo Loading;

        static ManualLogSource Log => Logger.Loader;

        /// <summary>Loads the plugins of every dll in Paths.PluginPath and its folders.</summary>
        public static IList<PluginInfo> Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            return LoadPlugins(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToArray());
        }

        /// <summary>Loads the plugins of the dlls, each after those it depends on; gives them in that order.</summary>
        public static IList<PluginInfo> LoadPlugins(params string[] dllPaths)
        {
            var found = new List<PluginInfo>();
            foreach (var path in dllPaths.Select(Path.GetFullPath))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(path).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (BadImageFormatException) { continue; }
                catch (Exception e) { Log.LogWarning($"Couldn't load {path}: {e.Message}"); continue; }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    // The path as given: on .NET Core LoadFrom may hand back a copy loaded from elsewhere.
                    var info = PluginInfo.FromType(type, path);
                    if (info == null) continue;
                    if (PluginInfos.ContainsKey(info.Metadata.GUID) || found.Any(f => f.Metadata.GUID == info.Metadata.GUID))
                        Log.LogWarning($"Skipping [{info}]: a plugin with GUID {info.Metadata.GUID} is already there");
                    else found.Add(info);
                }
            }

            var loaded = new List<PluginInfo>();
            // Each round takes the first plugin whose dependencies among the found ones are done.
            while (found.Count > 0)
            {
                int next = found.FindIndex(f => f.Dependencies.All(d => !found.Any(o => o.Metadata.GUID == d.DependencyGUID)));
                if (next < 0)
                {
                    foreach (var f in found) Log.LogError($"Skipping [{f}] because of a dependency cycle");
                    break;
                }
                var info = found[next];
                found.RemoveAt(next);
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Present(d)).ToArray();
                if (info.Processes.Length > 0 && !info.Processes.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p.ProcessName), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    Log.LogWarning($"Skipping [{info}] because of process filters ({string.Join(", ", info.Processes.Select(p => p.ProcessName).ToArray())})");
                else if (missing.Length > 0)
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: " +
                        string.Join(", ", missing.Select(d => d.DependencyGUID).ToArray()));
                else if (Load(info)) loaded.Add(info);
            }
            return loaded;
        }

        static bool Present(BepInDependency d) => PluginInfos.ContainsKey(d.DependencyGUID);

        static bool Load(PluginInfo info)
        {
            Log.LogInfo($"Loading [{info}]");
            PluginInfos[info.Metadata.GUID] = info;
            var go = new GameObject(info.Metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Loading = info;
            try
            {
                go.AddComponent(info.Type); // Awake runs here; its exceptions are the engine's to log
                return true;
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{info}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                PluginInfos.Remove(info.Metadata.GUID);
                UnityEngine.Object.DestroyImmediate(go);
                return false;
            }
            finally { Loading = null; }
        }
    }
}
