/*
 * Keeps up to ten positions the local player teleported away from, so Go can return to the latest.
 * TeleportHistoryPatch records the start position before Player.TeleportTo runs and, on success
 * for the local player, passes start and destination to Remember. History clears when
 * ZNet.instance changes. Go sets _goingBack during its own teleport so the return trip isn't
 * recorded.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
/// <summary>
/// Every teleport moves you somewhere you can't get back from by hand,
/// so the mod records where you were.
/// </summary>
internal static class Back
{
    private const int Max = 10;
    private static ZNet _for;
    private static bool _goingBack;

    internal static bool Any { get { return Valid() && History.Count > 0; } }
    /// <summary>
    /// Indexing an empty list throws, so callers check Any first, as Line and Go do.
    /// </summary>
    internal static Vector3 Last { get { return History[History.Count - 1]; } }

    private static bool Valid()
    {
        if (ZNet.instance != _for)
        {
            _for = ZNet.instance;
            History.Clear();
        }
        return _for != null && Player.m_localPlayer != null;
    }

    internal static void Remember(Vector3 from, Vector3 to)
    {
        if (_goingBack || !Valid()) return;
        // Hops under 10 m are not recorded, and when an eleventh entry arrives the oldest is
        // dropped.
        if (Vector3.Distance(from, to) < 10f) return;
        History.Add(from);
        if (History.Count > Max) History.RemoveAt(0);
    }

    internal static string Line
    {
        // For example, a position of (123.6, y, -45.2) shows as "goto 124 -45".
        get { return Any ? "goto " + Last.x.ToString("0") + " " + Last.z.ToString("0") : null; }
    }

    internal static void Go()
    {
        if (!Any || !Commands.CanRun("goto")) return;

        Player me = Player.m_localPlayer;
        _goingBack = true;
        bool ok;
        // finally clears the flag even if TeleportTo throws. The entry is popped only when the
        // teleport succeeded.
        try { ok = me.TeleportTo(Last, me.transform.rotation, true); }
        finally { _goingBack = false; }

        Commands.LastCommand = "Back";
        Commands.LastOutput = ok ? "done" : "can't teleport again just yet";
        if (ok) History.RemoveAt(History.Count - 1);
    }

    private static readonly List<Vector3> History = new List<Vector3>();
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class TeleportHistoryPatch
{
    private static void Prefix(Player __instance, out Vector3 __state)
    {
        __state = __instance.transform.position;
    }

    private static void Postfix(Player __instance, Vector3 pos, bool __result, Vector3 __state)
    {
        if (__result && __instance == Player.m_localPlayer)
            Back.Remember(__state, pos);
    }
}
}
