/*
 * Applies local-player cheat settings held in Plugin config entries through Harmony patches, all
 * gated on Allowed. XpMultiplier scales skill XP using per-skill speeds parsed from a
 * "number=speed" string, with the global multiplier as fallback. KeepSkills skips Skills.OnDeath,
 * and skips Skills.Clear only while PlayerDeathPatch marks the local player's Player.OnDeath as
 * running. ResetAll restores every listed setting to its default.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
/// <summary>
/// Cheats for the local player, active only when command access is ready.
/// </summary>
internal static class Cheats
{
    /// <summary>
    /// Per-skill speeds, keyed by the enum's number.
    /// </summary>
    private static readonly Dictionary<Skills.SkillType, float> Speeds = new Dictionary<Skills.SkillType, float>();
    private static string _speedsFor;
    internal static bool Allowed { get { return Commands.Access == Access.Ready; } }

    internal static float XpMultiplier(Skills.SkillType skill)
    {
        if (!Allowed) return 1f;
        float per;
        // A skill with no entry of its own falls back to the global multiplier, clamped so a
        // negative value gives 0.
        return SkillSpeeds.TryGetValue(skill, out per) ? per : Mathf.Max(0f, Plugin.XpMultiplier.Value);
    }

    internal static Dictionary<Skills.SkillType, float> SkillSpeeds
    {
        get
        {
            string raw = Plugin.SkillSpeeds.Value ?? "";
            // The parse is cached by the raw string and redone only when the config text changes.
            if (raw == _speedsFor) return Speeds;
            _speedsFor = raw;
            Speeds.Clear();

            // Skill names as the number they are, so renaming one keeps working.
            foreach (string part in raw.Split(','))
            {
                string[] bits = part.Split('=');
                int key;
                float speed;
                // For example, "2=1.5,bad,7=x" sets skill 2 to 1.5 and ignores the rest. Negative
                // speeds become 0.
                if (bits.Length == 2 && int.TryParse(bits[0].Trim(), out key)
                    && float.TryParse(bits[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
                    Speeds[(Skills.SkillType)key] = Mathf.Max(0f, speed);
            }
            return Speeds;
        }
    }

    internal static void SetSkillSpeed(Skills.SkillType skill, float? speed)
    {
        // A copy is edited so the cached dictionary is not changed directly. Writing the config
        // string afterwards makes the next SkillSpeeds read reparse it.
        Dictionary<Skills.SkillType, float> updated = new Dictionary<Skills.SkillType, float>(SkillSpeeds);
        if (speed.HasValue) updated[skill] = speed.Value;
        else updated.Remove(skill);

        List<string> parts = new List<string>();
        foreach (KeyValuePair<Skills.SkillType, float> kv in updated)
            parts.Add(((int)kv.Key).ToString() + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
        Plugin.SkillSpeeds.Value = string.Join(",", parts.ToArray());
    }

    /// <summary>
    /// Puts every cheat setting back to its default.
    /// </summary>
    internal static void ResetAll()
    {
        // DefaultValue is an object, so it is cast back to each entry's type.
        foreach (ConfigEntry<float> setting in new[] { Plugin.FunSize, Plugin.FunJump, Plugin.FunSpeed, Plugin.FunShip, Plugin.XpMultiplier })
            setting.Value = (float)setting.DefaultValue;
        foreach (ConfigEntry<bool> setting in new[] { Plugin.FunStamina, Plugin.FunNoWeight, Plugin.FunNoWear,
                     Plugin.FunNoFall, Plugin.FunNightVision, Plugin.FunOneHit, Plugin.FunKnockback, Plugin.FunInstantCraft, Plugin.KeepSkills })
            setting.Value = (bool)setting.DefaultValue;
        Plugin.SkillSpeeds.Value = "";
        CreaturesTab.Frozen = false;

        Commands.LastCommand = "Back to normal";
        Commands.LastOutput = "every Odin's Eye cheat is off";
    }
    internal static bool KeepSkills { get { return Allowed && Plugin.KeepSkills.Value; } }

    internal static bool IsLocal(Skills skills)
    {
        // A reference comparison picks out the local player's Skills instance, so other characters
        // are left alone.
        return Player.m_localPlayer != null && skills == Player.m_localPlayer.GetSkills();
    }
}

[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class XpMultiplierPatch
{
    private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
    {
        // Only the factor passed to RaiseSkill is scaled, and only for the local player.
        if (Cheats.IsLocal(__instance)) factor *= Cheats.XpMultiplier(skillType);
    }
}

[HarmonyPatch(typeof(Skills), "OnDeath")]
internal static class KeepSkillsPatch
{
    private static bool Prefix(Skills __instance)
    {
        // Returning false skips the original OnDeath, which happens only with KeepSkills on and
        // the local player's skills.
        return !Cheats.KeepSkills || !Cheats.IsLocal(__instance);
    }
}

/// <summary>
/// Marks the local player's death so that Skills.Clear can be skipped while it runs.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class PlayerDeathPatch
{
    internal static bool Dying;
    private static void Prefix(Player __instance) { Dying = __instance == Player.m_localPlayer; }
    /// <summary>
    /// The finalizer runs even when OnDeath throws, so the flag never stays set.
    /// </summary>
    private static void Finalizer() { Dying = false; }
}

[HarmonyPatch(typeof(Skills), "Clear")]
internal static class KeepSkillsResetPatch
{
    private static bool Prefix(Skills __instance)
    {
        // Outside the local player's death, Clear always runs normally.
        return !PlayerDeathPatch.Dying || !Cheats.KeepSkills || !Cheats.IsLocal(__instance);
    }
}
}
