/*
 * Draws the Creatures tab: a left column of console-command buttons and switches, and a right list
 * of living non-player creatures within 40 m with per-row Tame/Untame and Kill buttons. The list
 * is rebuilt at most every half second and kept sorted nearest first, so rows are reused between
 * rescans. The Freeze switch writes Frozen, which FreezeAIPatch reads each AI update to skip
 * creature AI while cheats are allowed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye;

// The Creatures tab: the ones around you and your tames, with the console commands for them.
internal static class CreaturesTab
{
    /// <summary>
    /// Read by FreezeAIPatch on every AI update; only this tab's switch writes it.
    /// </summary>
    internal static bool Frozen;

    /// <summary>
    /// Shared between scans: a creature can be destroyed before the next rescan, which is why each
    /// row is null-checked before drawing.
    /// </summary>
    static readonly List<Character> Nearby = new();
    const float Range = 40f;
    static float _nextScan;

    static Vector2 _scroll;

    internal static void Draw(Rect r)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return; // the switcher only draws this in a world, the guard is for what's between frames

        // The command column is a fixed 330 wide; the creature list takes whatever is left after
        // the 20 gap.
        const float LeftW = 330f, Gap = 20f;
        DrawCommands(r.x, r.y, LeftW);
        DrawNearby(new(r.x + LeftW + Gap, r.y, r.width - LeftW - Gap, r.height), player);
    }

    const float RowH = 30f;

    static void DrawCommands(float x, float y, float w)
    {
        Widgets.Header(x, ref y, w, "Around you");

        Widgets.Command(new(x, y, w, 26), "Tame every tameable creature", "tame");
        y += RowH;
        Widgets.Note(x, ref y, w, "The game tames every one that's loaded, not just nearby.");

        Widgets.Command(new(x, y, w, 26), "Make neutral creatures angry", "aggravate");
        y += RowH;

        Widgets.Command(new(x, y, w, 26), "Kill tamed creatures", "killtame", confirm: "Kill every tamed creature nearby?");
        y += RowH;

        Widgets.CheatPair(x, ref y, w, "Grow up young", OdinsEye.Nearby.GrowUpYoung, "Heal tames", OdinsEye.Nearby.HealTames);
        Widgets.Note(x, ref y, w, "Young wolves, boars, lox and askvins become adults.");

        y += 6;
        Widgets.Header(x, ref y, w, "Behaviour");

        // Read back from the world's global key each frame, so the switch reflects changes made
        // from the console too.
        bool passive = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);
        Widgets.Switch(new(x, y + 2, w, 24), "Passive monsters", passive, "setkey PassiveMobs", "removekey PassiveMobs");
        y += 28;
        Widgets.Note(x, ref y, w, "World setting: monsters don't attack until you hit them.");

        // Frozen is cleared on the next draw once cheats stop being allowed, so creatures don't
        // stay frozen.
        Frozen = Widgets.CheatSwitch(new(x, y + 2, w, 24), "Freeze creatures", Frozen) && Cheats.Allowed;
        y += 28;
        Widgets.Note(x, ref y, w, "They stand still and do nothing. For building and screenshots.");
    }

    static void DrawNearby(Rect r, Player player)
    {
        // Rescans at most twice a second, since walking every character each frame scales with the
        // world.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.5f;
            Nearby.Clear();
            Vector3 at = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Players and dead characters are skipped; the range test is inclusive, so one
                // exactly 40 m away is listed.
                if (character != null && !character.IsPlayer() && !character.IsDead() && Vector3.Distance(character.transform.position, at) <= Range) Nearby.Add(character);
            }
            // Nearest first; distances are recomputed per comparison against the same scan
            // position.
            Nearby.Sort((a, b) => Vector3.Distance(a.transform.position, at).CompareTo(Vector3.Distance(b.transform.position, at)));
        }

        Ui.Label(new(r.x, r.y, r.width, 26), $"<color={Ui.Gold}>Within {Range:0} m</color> <color={Ui.Muted}>({Nearby.Count})</color>", Ui.Text);

        // The 26 px title plus a 4 px gap sit above the inset list.
        Rect list = new(r.x, r.y + 26 + 4, r.width, r.height - 26 - 4);
        Ui.Inset(list);
        Rect content = new(list.x + 4, list.y + 4, list.width - 8, list.height - 8);

        if (Nearby.Count == 0)
        {
            Ui.Label(new(content.x + 6, content.y, content.width, 24), $"<color={Ui.Muted}>No creatures nearby.</color>", Ui.Small);
            return;
        }

        // A row per creature, with its own buttons.
        Rect view = new(0, 0, content.width - 20, Nearby.Count * RowH);
        _scroll = GUI.BeginScrollView(content, _scroll, view);
        for (int i = 0; i < Nearby.Count; i++)
        {
            if (Nearby[i] != null) DrawRow(new(0, i * RowH, view.width, RowH - 3), Nearby[i], player);
        }
        GUI.EndScrollView();
    }

    static void DrawRow(Rect r, Character c, Player player)
    {
        string name = Localization.instance.Localize(c.m_name);
        // Level 1 shows no stars; a level 3 creature shows "**".
        int stars = c.GetLevel() - 1;
        string level = stars > 0 ? $" <color={Ui.Gold}>" + new string('*', stars) + "</color>" : "";
        string tamed = c.IsTamed() ? $" <color=#9be07a>tamed</color>" : "";
        // The name is cut short 250 px before the right edge, leaving room for the health bar,
        // distance and both buttons.
        Ui.Label(new(r.x + 4, r.y, r.width - 250, r.height), name + level + tamed, Ui.Small);

        float distance = Vector3.Distance(c.transform.position, player.transform.position);
        Ui.Bar(new(r.xMax - 240, r.y + r.height * 0.5f - 5, 70, 10), c.GetHealthPercentage(), new(0.75f, 0.2f, 0.15f));
        Ui.Label(new(r.xMax - 164, r.y, 40, r.height), $"<color={Ui.Muted}>{distance:0}m</color>", Ui.Small);

        bool enabled = GUI.enabled;
        GUI.enabled = enabled && Cheats.Allowed; // there's no console command for either of these, so they're ours
        if (GUI.Button(new(r.xMax - 122, r.y, 64, r.height), new GUIContent(c.IsTamed() ? "Untame" : "Tame", Widgets.OwnCheat))) SetTamed(c, !c.IsTamed());
        if (GUI.Button(new(r.xMax - 54, r.y, 54, r.height), new GUIContent("Kill", Widgets.OwnCheat))) Kill(c);
        GUI.enabled = enabled;
    }

    // Tameable.Tame is reached through AccessTools.
    static readonly Action<Tameable> Tame = AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "Tame"));

    /// <summary>
    /// Also called from outside this tab, which is why it is internal.
    /// </summary>
    internal static void SetTamed(Character c, bool tamed)
    {
        ZNetView view = c.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership(); // Tameable only writes when owned

        // Taming goes through the game's own Tameable.Tame; untaming just clears the flag.
        Tameable tameable = c.GetComponent<Tameable>();
        // Falls back to SetTamed when there is no Tameable or the delegate couldn't be resolved,
        // so untaming and odd creatures still change.
        if (tamed && tameable != null && Tame != null) Tame(tameable);
        else c.SetTamed(tamed);
    }

    static void Kill(Character c)
    {
        HitData hit = new();
        // Set far above the creature's maximum health: a 200-health creature takes 12000.
        hit.m_damage.m_damage = c.GetMaxHealth() * 10 + 10000;
        hit.m_point = c.transform.position;
        c.Damage(hit);
    }
}

// While creatures are frozen, their AI update is skipped. Both BaseAI.UpdateAI and
// MonsterAI.UpdateAI are patched.
[HarmonyPatch]
static class FreezeAIPatch
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BaseAI), "UpdateAI");
        yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
    }

    static bool Prefix(BaseAI __instance, ref bool __result)
    {
        // Lets the original run whenever freezing is off or cheats aren't allowed.
        if (!CreaturesTab.Frozen || !Cheats.Allowed) return true;
        __instance.StopMoving(); // so a creature that was moving isn't left sliding the way it was going
        // Returning false skips the original update, and the result it would have returned is
        // reported as false.
        __result = false;
        return false;
    }
}
