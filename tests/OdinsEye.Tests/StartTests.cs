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

        [Fact]
        public void EachPluginAppliesOnlyItsOwnPatchesSoLearningAtX2DoublesTheExperience()
        {
            Session.Load(Session.Cheats);
            Session.Open(Tab.Skills);
            Session.Click(Session.Controls("x2").Last());
            Session.Run("gain Swords 1");
            var swords = Player.m_localPlayer.GetSkills().GetSkillList().First(s => s.m_info.m_skill == Skills.SkillType.Swords);
            Assert.Equal(2f, swords.m_accumulator, 3);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Skills), "RaiseSkill")).Prefixes);
        }
    }
}
