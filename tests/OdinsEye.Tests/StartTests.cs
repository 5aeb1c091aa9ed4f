/*
 * Loads the game through the BepInEx chainloader and checks both plugins: the menu plugin is
 * registered as "OdinsEye" from BepInEx/plugins and the surveillance plugin under its PluginGUID.
 * Each writes its start line to the log. The menu plugin is expected to own the Harmony patch on
 * TextInput.IsVisible and the surveillance plugin the one on GameCamera.LateUpdate.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    public class StartTests
    {
        [Fact]
        public void BothPluginsLoadThroughTheChainloaderWithTheirPatches()
        {
            Session.Load();
            Assert.True(Chainloader.PluginInfos.ContainsKey("OdinsEye"));
            Assert.True(Chainloader.PluginInfos.ContainsKey(OdinsEyePlugin.PluginGUID));
            Assert.EndsWith(Path.Combine("BepInEx", "plugins", "OdinsEye.dll"), Chainloader.PluginInfos["OdinsEye"].Location);
            var lines = BepInEx.Logging.Logger.Lines;
            Assert.Contains(lines, l => l.Contains("Loaded. Menu key: Home"));
            Assert.Contains(lines, l => l.Contains("Odin's Eye v1.0.0 initialized successfully."));
            Assert.Contains("OdinsEye", Harmony.GetPatchInfo(AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible))).Owners);
            Assert.Contains(OdinsEyePlugin.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(GameCamera), "LateUpdate")).Owners);
        }
    }
}
