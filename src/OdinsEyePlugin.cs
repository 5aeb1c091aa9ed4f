/*
 * Loads as a BepInEx plugin that binds its settings, applies the Harmony patches tagged with its
 * GUID category, sets up the mod's pieces and, if configured, starts a local web GUI. Each frame,
 * Update first runs every action that other threads posted through RunOnMainThread, then drives
 * the pieces, the scrying session and web frame capture while the mod is enabled. The two patch
 * classes prune destroyed or null renderers from WearNTear's renderer lists before the game uses
 * them. OnDestroy stops the web GUI, shuts down the pieces and removes the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// Fix for NullReferenceException in WearNTear.UpdateBiome when renderers or m_nonSolidRenderers
    /// are null or contain destroyed Unity objects (which bypass standard C# null checks).
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateBiome")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class WearNTear_UpdateBiome_Patch
    {
        /// <summary>
        /// Field accessor built once when the class initializes, with the private field matched by
        /// its string name.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> s_renderersRef = 
            AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");
        private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> s_nonSolidRenderersRef = 
            AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_nonSolidRenderers");

        /// <summary>
        /// Always returns true, so the game's own UpdateBiome still runs after the lists are
        /// pruned; for example, a list of [r1, destroyed, null] becomes [r1].
        /// </summary>
        public static bool Prefix(WearNTear __instance)
        {
            if (__instance == null) return true;

            try
            {
                // Predicate<Renderer> forces Unity's null-check operator (== null),
                // which safely detects and purges destroyed renderer references.
                s_renderersRef?.Invoke(__instance)?.RemoveAll(r => r == null);
                s_nonSolidRenderersRef?.Invoke(__instance)?.RemoveAll(r => r == null);
            }
            catch
            {
                // Safe wrapper. If structure changes, continue to original method.
            }
            // Reached even after a caught exception, so a failed prune never skips the original
            // method.
            return true;
        }
    }

    /// <summary>
    /// Prunes m_renderers right after a piece wakes, so stale entries are gone before the first
    /// biome update; m_nonSolidRenderers is left to the UpdateBiome prefix.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class WearNTear_Awake_Patch
    {
        private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> s_renderersRef = 
            AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");

        public static void Postfix(WearNTear __instance)
        {
            if (__instance == null) return;

            try
            {
                // The empty catch below keeps a failure here from reaching the game's Awake path.
                s_renderersRef?.Invoke(__instance)?.RemoveAll(r => r == null);
            }
            catch
            {
            }
        }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class OdinsEyePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elvotia.odinseye";
        public const string PluginName = "Odin's Eye";
        public const string PluginVersion = "1.0.0";

        internal static OdinsEyePlugin Instance { get; private set; } = null!;
        internal static ManualLogSource Log = null!;

        /// <summary>
        /// Shared between worker threads, which enqueue, and the Unity main thread, which drains it
        /// in Update; every access goes through a lock on this object.
        /// </summary>
        private static readonly Queue<Action> s_mainThreadQueue = new Queue<Action>();

        public static void RunOnMainThread(Action action)
        {
            // A null action is dropped here instead of being queued.
            if (action == null) return;
            lock (s_mainThreadQueue)
            {
                s_mainThreadQueue.Enqueue(action);
            }
        }

        // Configuration
        public static ConfigEntry<bool> Enabled = null!;
        public static ConfigEntry<bool> EnableWebGui = null!;
        public static ConfigEntry<int> WebPort = null!;
        public static ConfigEntry<int> OrbRenderFps = null!;
        public static ConfigEntry<int> WebStreamFps = null!;
        public static ConfigEntry<float> ProximityDistance = null!;
        public static ConfigEntry<float> CameraFarClip = null!;
        public static ConfigEntry<float> ThreatScanRange = null!;

        private Harmony m_harmony = null!;
        private static OdinsEyeWebGui s_webGui;

        internal static string PluginDirectory { get; private set; } = null!;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDirectory = Path.GetDirectoryName(Info.Location);

            // Config binding
            Enabled = Config.Bind("1 - General", "Enabled", true, "Enable Odin's Eye surveillance mod.");
            EnableWebGui = Config.Bind("1 - General", "EnableWebGui", true, "Enable the local surveillance web control room.");
            WebPort = Config.Bind("1 - General", "WebPort", 8794, "Local HTTP port for the web surveillance feed.");

            OrbRenderFps = Config.Bind("2 - Performance", "OrbRenderFps", 10, "Framerate of the in-world crystal ball video projection (5-15 recommended).");
            WebStreamFps = Config.Bind("2 - Performance", "WebStreamFps", 5, "Framerate of the external web browser surveillance stream (3-10 recommended).");
            ProximityDistance = Config.Bind("2 - Performance", "ProximityDistance", 18.0f, "Max player distance (meters) to the crystal ball before pausing 3D camera rendering.");

            CameraFarClip = Config.Bind("3 - Cameras", "CameraFarClip", 80.0f, "Max render distance (meters) for surveillance camera sensors.");
            ThreatScanRange = Config.Bind("3 - Cameras", "ThreatScanRange", 35.0f, "Max range (meters) to detect aggressive hostiles in front of a camera.");

            try
            {
                m_harmony = new Harmony(PluginGUID);
                // Patches only the classes tagged with the PluginGUID category, which includes the
                // two WearNTear patches above; a failure is logged and loading continues without
                // them.
                m_harmony.PatchCategory(typeof(OdinsEyePlugin).Assembly, PluginGUID);
                Log.LogInfo("Odin's Eye: Harmony patches applied.");
            }
            catch (Exception ex)
            {
                Log.LogError("Odin's Eye: failed to apply Harmony patches: " + ex);
            }

            OdinsEyePieces.Initialize();

            // Read only once at startup, so toggling the setting later neither starts nor stops
            // the server.
            if (EnableWebGui.Value)
            {
                StartWebGui();
            }

            Log.LogInfo($"Odin's Eye v{PluginVersion} initialized successfully.");
        }

        private void StartWebGui()
        {
            try
            {
                // The port is read once here; changing WebPort later has no effect until the next
                // start.
                s_webGui = new OdinsEyeWebGui(WebPort.Value);
                s_webGui.Start();
            }
            catch (Exception ex)
            {
                Log.LogError("Odin's Eye: failed to start Web GUI: " + ex);
            }
        }

        private void Update()
        {
            // Actions run while the lock is held, so other threads calling RunOnMainThread wait
            // until the drain ends. An action that queues another action runs it in this same
            // loop, because the lock is reentrant on this thread.
            lock (s_mainThreadQueue)
            {
                while (s_mainThreadQueue.Count > 0)
                {
                    try
                    {
                        // Dequeuing inside the try removes a throwing action before its error is
                        // logged, so the loop still moves on.
                        var action = s_mainThreadQueue.Dequeue();
                        action?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Odin's Eye: error executing main thread action: " + ex);
                    }
                }
            }

            // The queue is drained even when the mod is disabled; only the per-frame systems below
            // stop.
            if (!Enabled.Value) return;
            OdinsEyePieces.Update();
            ScryingSession.Update();
            OdinsEyeWebGui.CaptureFrameOnMainThread();
        }

        private void OnGUI()
        {
            if (!Enabled.Value) return;
            ScryingSession.OnGUI();
        }

        private void OnDestroy()
        {
            try
            {
                // Stopped first, before pieces shut down, with any error swallowed so the cleanup
                // below still runs.
                s_webGui?.Stop();
                s_webGui = null;
            }
            catch { }

            OdinsEyePieces.Shutdown();
            try
            {
                // UnpatchSelf removes every patch applied by this Harmony id; m_harmony is
                // null-checked for when Awake never got this far.
                m_harmony?.UnpatchSelf();
            }
            catch { }
        }
    }
}
