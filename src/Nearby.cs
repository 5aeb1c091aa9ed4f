using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye;

// Things the menu can do to what is around the player, done with the game's own
// methods and fields through reflection. They cannot go through a console command,
// because there is no argument that tells the game "every one within this distance".
internal static class Nearby
{
    /// <summary>
    /// In metres from the player, in 3D. Growing up and healing use 60 instead.
    /// </summary>
    internal const float Range = 30f;

    // A private method, by name. Missing it just means that button does nothing on
    // this game version, not that the mod fails to load.
    private static T Method<T>(Type type, string name) where T : Delegate
    {
        try
        {
            // A missing method ends in an exception here, which is caught, so the delegate is left
            // null.
            return AccessTools.MethodDelegate<T>(AccessTools.Method(type, name));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Odin's Eye] {type.Name}.{name} not found: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Any of these may be null. Smelters are handled only when the first four exist, and
    /// SetBakeTimer is optional.
    /// </summary>
    private static readonly Func<Smelter, string> QueuedOre = Method<Func<Smelter, string>>(typeof(Smelter), "GetQueuedOre");
    private static readonly Action<Smelter> RemoveOneOre = Method<Action<Smelter>>(typeof(Smelter), "RemoveOneOre");
    private static readonly Action<Smelter, string> QueueProcessed = Method<Action<Smelter, string>>(typeof(Smelter), "QueueProcessed");
    private static readonly Action<Smelter> SpawnProcessed = Method<Action<Smelter>>(typeof(Smelter), "SpawnProcessed");
    private static readonly Action<Smelter, float> SetBakeTimer = Method<Action<Smelter, float>>(typeof(Smelter), "SetBakeTimer");

    /// <summary>
    /// May be null. Cook checks all three before any use.
    /// </summary>
    private static readonly MethodInfo GetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
    private static readonly MethodInfo SetSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
    private static readonly MethodInfo GetConversion = AccessTools.Method(typeof(CookingStation), "GetItemConversion");
    private static readonly MethodInfo GrownPrefab = AccessTools.Method(typeof(Growup), "GetPrefab");

    // TerrainComp's height arrays, by name, for putting terrain built or flattened
    // nearby back, including the height-only change made with Level ground.
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
        AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
        AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
        AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
        AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
    private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap =
        AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
    private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
        AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
    private static readonly MethodInfo SaveTerrain = AccessTools.Method(typeof(TerrainComp), "Save");

    private static List<T> Around<T>(float range) where T : Component
    {
        var found = new List<T>();
        Player me = Player.m_localPlayer;
        if (me == null) return found;

        Vector3 at = me.transform.position;
        // This scans every loaded active object of the type on each call.
        foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            if (c != null && Vector3.Distance(c.transform.position, at) <= range) found.Add(c);
        return found;
    }

    // Claiming first, so it also works on something the server assigned elsewhere.
    private static ZNetView Own(Component c)
    {
        ZNetView view = c.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return null;
        if (!view.IsOwner()) view.ClaimOwnership();
        return view;
    }

    private static void Report(string what, string text)
    {
        // Some of these are single clicks and stop at a dialog that opens. Focus left
        // in a field would keep typing away from the menu with no way to get it back.
        GUIUtility.keyboardControl = 0;

        Commands.LastCommand = what;
        Commands.LastOutput = text;
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"{what}: {text}", 0, null);
    }

    internal static void FinishProduction()
    {
        int items = 0, stations = 0, ready = 0;

        // Fermenters are still handled when the smelter methods are missing.
        if (QueuedOre != null && RemoveOneOre != null && QueueProcessed != null && SpawnProcessed != null)
        {
            foreach (Smelter s in Around<Smelter>(Range))
            {
                if (Own(s) == null) continue;
                string ore = QueuedOre(s);
                // An empty string means no ore is queued.
                if (ore == "") continue;
                stations++;
                // The cap of 1000 ends the loop even if the queue never reports empty.
                for (int i = 0; i < 1000 && ore != ""; i++)
                {
                    RemoveOneOre(s);
                    QueueProcessed(s, ore);
                    items++;
                    ore = QueuedOre(s);
                }
                // Output is spawned once, after the whole queue has been processed.
                SpawnProcessed(s);
                SetBakeTimer?.Invoke(s, 0f);
            }
        }

        foreach (Fermenter f in Around<Fermenter>(Range))
        {
            ZNetView view = Own(f);
            if (view == null) continue;
            ZDO z = view.GetZDO();
            string content = z.GetString(ZDOVars.s_content);
            long started = z.GetLong(ZDOVars.s_startTime);
            // Empty content or a zero start time means nothing is fermenting.
            if (content == "" || started == 0) continue;

            // The start time, in ticks, moved back past the fermentation duration.
            long rewind = ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(f.m_fermentationDuration + 5f).Ticks;
            z.Set(ZDOVars.s_startTime, rewind);
            ready++;
        }

        Report("Finish production", stations + ready == 0
            ? "nothing in progress nearby"
            : $"{items} items from {stations} stations" + (ready > 0 ? $", {ready} fermenters ready" : ""));
    }

    // CookingStation's own private slot methods, through reflection: each slot that
    // holds food not burnt yet is set to its cooked result, or to the burnt item.
    internal static void Cook(bool burn)
    {
        if (GetSlot == null || SetSlot == null || GetConversion == null)
        {
            Report("Cook", "not available in this game version");
            return;
        }

        // The slot status enum is private, so its type is taken from GetSlot's fourth parameter, a
        // by-reference one (hence GetElementType). Values are built by number: 2 is treated as
        // burnt and 1 is set for cooked.
        var enumType = GetSlot.GetParameters()[3].ParameterType.GetElementType();
        object Enum(int v) => System.Enum.ToObject(enumType, v);

        int changed = 0;
        foreach (CookingStation s in Around<CookingStation>(Range))
        {
            if (Own(s) == null) continue;

            for (int slot = 0; slot < s.m_slots.Length; slot++)
            {
                // GetSlot writes its out values into args: [1] the item name, [3] the status and
                // [4] the fuel flag.
                object[] args = { slot, null, null, null, null };
                GetSlot.Invoke(s, args);

                string item = (string)args[1];
                object status = args[3];
                if (string.IsNullOrEmpty(item) || status.Equals(Enum(2))) continue; // empty or already burnt

                object conv = GetConversion.Invoke(s, new object[] { item });
                if (conv == null) continue;

                Traverse c = Traverse.Create(conv);
                ItemDrop from = c.Field("m_from").GetValue<ItemDrop>();
                ItemDrop to = c.Field("m_to").GetValue<ItemDrop>();
                float cookTime = c.Field("m_cookTime").GetValue<float>();
                bool haveFuel = (bool)args[4];

                if (burn)
                {
                    // Slightly past overcooked, so the burnt marker shows even on food
                    // that had only just started cooking.
                    if (s.m_overCookedItem == null) continue;
                    SetSlot.Invoke(s, new object[] { slot, s.m_overCookedItem.name, cookTime * 2f + 1f, Enum(2), haveFuel });
                }
                else
                {
                    // Only raw food with a conversion is moved on to its cooked result.
                    if (from == null || to == null || item != from.name) continue;
                    // Just past the cook time. For a cook time of 25 this gives 25.1, with the
                    // cooked item and status 1.
                    SetSlot.Invoke(s, new object[] { slot, to.name, cookTime + 0.1f, Enum(1), haveFuel });
                }
                changed++;
            }
        }

        Report(burn ? "Burn food" : "Cook food", changed == 0
            ? "nothing cooking nearby"
            : $"{changed} {(burn ? "burnt" : "done")}");
    }

    // The honey and sap levels are set on the ZDO directly, to the most each can hold.
    internal static void FillHives()
    {
        int changed = 0;
        foreach (Beehive h in Around<Beehive>(Range))
        {
            ZNetView view = Own(h);
            if (view == null) continue;
            // Written on the ZDO after ownership is claimed.
            view.GetZDO().Set(ZDOVars.s_level, h.m_maxHoney);
            changed++;
        }
        foreach (SapCollector p in Around<SapCollector>(Range))
        {
            ZNetView view = Own(p);
            if (view == null) continue;
            view.GetZDO().Set(ZDOVars.s_level, p.m_maxLevel);
            changed++;
        }
        Report("Fill beehives", changed == 0 ? "no beehives or sap collectors nearby" : $"{changed} full");
    }

    // Picked pickables that respawn are set back to unpicked, through the game's RPC.
    internal static void RegrowPickables()
    {
        int changed = 0;
        foreach (Pickable p in Around<Pickable>(Range))
        {
            // Skips plants that never respawn and ones that can already be picked.
            if (p.m_respawnTimeMinutes <= 0f || p.CanBePicked()) continue;
            ZNetView view = Own(p);
            if (view == null) continue;
            view.GetZDO().Set(ZDOVars.s_pickedTime, 0L);
            // The picked time is zeroed and the unpicked state goes to every client.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
            changed++;
        }
        Report("Regrow", changed == 0 ? "nothing picked nearby" : $"{changed} grown back");
    }

    // Young creatures nearby are replaced by their grown form, which keeps their
    // level, and their tameness where the creature inherits it.
    internal static void GrowUpYoung()
    {
        int changed = 0;
        foreach (Growup g in Around<Growup>(60f))
        {
            ZNetView view = Own(g);
            if (view == null || GrownPrefab == null) continue;
            GameObject prefab = GrownPrefab.Invoke(g, null) as GameObject;
            if (prefab == null) continue;

            Character young = g.GetComponent<Character>();
            var grown = UnityEngine.Object.Instantiate(prefab, g.transform.position, g.transform.rotation)
                            .GetComponent<Character>();
            if (young != null && grown != null)
            {
                if (g.m_inheritTame) grown.SetTamed(young.IsTamed());
                grown.SetLevel(young.GetLevel());
            }
            // The young one is removed only after the grown one exists, so the count covers real
            // replacements.
            view.Destroy();
            changed++;
        }
        Report("Grow up", changed == 0 ? "no young creatures nearby" : $"{changed} grown up");
    }

    internal static void HealTames()
    {
        int changed = 0;
        Player me = Player.m_localPlayer;
        // With no local player, there is no report at all.
        if (me == null) return;

        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || !c.IsTamed() || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, me.transform.position) > 60f) continue;
            // Ownership is claimed last, only for tames that will actually be healed.
            if (c.GetHealth() >= c.GetMaxHealth() || Own(c) == null) continue;

            c.SetHealth(c.GetMaxHealth());
            changed++;
        }
        Report("Heal tames", changed == 0 ? "no hurt tames nearby" : $"{changed} healed");
    }

    // The level is the star count plus one.
    internal static void SetStars(Character c, int stars)
    {
        if (c == null || Own(c) == null) return;

        // 0 stars gives level 1, and 2 stars gives level 3.
        c.SetLevel(stars + 1);
        Report("Stars", $"{Localization.instance.Localize(c.m_name)} now has {stars}");
    }

    // Clears the height, level, smooth and paint changes of the terrain within the
    // radius, then saves the terrain and places the grass again.
    internal static void UndoTerrain(float radius)
    {
        Player me = Player.m_localPlayer;
        if (me == null) return;

        Vector3 at = me.transform.position;
        int reset = 0;

        // Around the player, not the whole map.
        foreach (TerrainComp tc in Around<TerrainComp>(radius + 64f))
        {
            if (!Initialized(tc)) continue;

            Heightmap hm = Hmap(tc);
            bool[] modified = ModifiedHeight(tc);
            if (hm == null || modified == null) continue;

            // There is one more corner than cells per side, indexed cx * corners + cz. With a
            // width of 64 that is 65 corners and 4225 entries.
            int size = hm.m_width;          // Heightmap sizes are square
            int corners = size + 1;
            float scale = hm.m_scale;

            Vector3 tcPos = tc.transform.position;
            bool any = false;

            float[] level = LevelDelta(tc);
            float[] smooth = SmoothDelta(tc);
            bool[] paint = ModifiedPaint(tc);

            for (int cx = 0; cx < corners; cx++)
                for (int cz = 0; cz < corners; cz++)
                {
                    int i = cx * corners + cz;
                    // Only corners whose height or paint was changed.
                    if (!(modified[i] || paint[i])) continue;

                    // cz runs along world x and cx along world z, centred on the TerrainComp. With
                    // a width of 64 and a scale of 1, cz = 0 lies at tcPos.x - 32.
                    var w = new Vector3(tcPos.x + (cz - size / 2f) * scale, 0f, tcPos.z + (cx - size / 2f) * scale);
                    if (Utils.DistanceXZ(w, at) > radius) continue;

                    // Ownership is claimed only once a corner is actually in range.
                    if (Own(tc) == null) break;

                    modified[i] = false;
                    level[i] = 0f;
                    smooth[i] = 0f;
                    paint[i] = false;
                    any = true;
                    reset++;
                }

            if (any)
            {
                // Saved only when something was reset.
                SaveTerrain?.Invoke(tc, new object[] { false });
                hm.Poke(0, false);
            }
        }

        // Grass is placed again even when no ground changed.
        ClutterSystem.instance?.ResetGrass(at, radius);

        Report("Undo terrain", reset == 0 ? "no changed ground nearby" : $"ground restored within {radius:0} m");
    }

    internal static void ClearSnow()
    {
        int changed = 0;
        // For every wear-tracking piece.
        foreach (WearNTear w in WearNTear.GetAllInstances())
        {
            Player me = Player.m_localPlayer;
            if (w == null || me == null || w.m_snowBuildup <= 0f) continue;
            if (Vector3.Distance(w.transform.position, me.transform.position) > Range) continue;

            // Through the game's own RPC.
            ZNetView view = w.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            // No ownership claim here, because the RPC carries the change to everybody.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetSnow", 0f);
            changed++;
        }
        Report("Clear snow", changed == 0 ? "no snow on pieces nearby" : $"{changed} pieces cleared");
    }

    internal struct Counts
    {
        internal int Pieces, Drops, Creatures, Objects;
    }

    internal static Counts Count(float range)
    {
        var c = new Counts();
        Player me = Player.m_localPlayer;
        if (me == null) return c;

        Vector3 at = me.transform.position;
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(at, range, pieces);
        c.Pieces = pieces.Count;

        c.Drops = Around<ItemDrop>(range).Count;

        foreach (Character ch in Character.GetAllCharacters())
            if (ch != null && !ch.IsPlayer() && Vector3.Distance(ch.transform.position, at) <= range) c.Creatures++;

        // Without a ZNetScene, no objects are counted.
        foreach (ZNetView z in ZNetScene.instance != null ? UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None) : new ZNetView[0])
            if (z != null && Vector3.Distance(z.transform.position, at) <= range) c.Objects++;

        return c;
    }
}
