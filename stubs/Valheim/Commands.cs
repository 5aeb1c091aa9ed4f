// Stand-in for the game's console commands (assembly_valheim): the cheats, world, map, teleport,
// spawn and admin commands that Terminal registers in its command table when it wakes, each with
// its cheat, server-only and remote flags and its tab options. Each does the simplest thing the
// mod's menu reads back and answers with a short line on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Terminal
{
    static readonly System.Random s_random = new System.Random();

    /// <summary>World modifier and option to the global key it sets ("" only removes the modifier's keys).</summary>
    static readonly Dictionary<string, string> s_modifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Combat VeryEasy", "enemydamage 50" }, { "Combat Easy", "enemydamage 75" }, { "Combat Default", "" },
        { "Combat Hard", "enemydamage 150" }, { "Combat VeryHard", "enemydamage 200" },
        { "DeathPenalty Casual", "deathkeepequip" }, { "DeathPenalty VeryEasy", "skillreductionrate 25" },
        { "DeathPenalty Easy", "skillreductionrate 50" }, { "DeathPenalty Default", "" },
        { "DeathPenalty Hard", "skillreductionrate 150" }, { "DeathPenalty Hardcore", "deathskillsreset" },
        { "Resources MuchLess", "resourcerate 50" }, { "Resources Less", "resourcerate 75" }, { "Resources Default", "" },
        { "Resources More", "resourcerate 150" }, { "Resources MuchMore", "resourcerate 200" }, { "Resources Most", "resourcerate 300" },
        { "Raids None", "eventrate 0" }, { "Raids MuchLess", "eventrate 25" }, { "Raids Less", "eventrate 50" },
        { "Raids Default", "" }, { "Raids More", "eventrate 150" }, { "Raids MuchMore", "eventrate 200" },
        { "Portals Casual", "teleportall" }, { "Portals Default", "" }, { "Portals Hard", "nobossportals" }, { "Portals VeryHard", "noportals" },
    };

    /// <summary>Each world preset as the global keys it sets; Normal sets none.</summary>
    static readonly Dictionary<string, string[]> s_presets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        { "Normal", new string[0] },
        { "Casual", new[] { "enemydamage 50", "deathkeepequip", "resourcerate 200", "eventrate 0", "teleportall" } },
        { "Easy", new[] { "enemydamage 75", "skillreductionrate 50", "resourcerate 150", "eventrate 50" } },
        { "Hard", new[] { "enemydamage 150", "skillreductionrate 150", "resourcerate 75", "eventrate 150", "nobossportals" } },
        { "Hardcore", new[] { "enemydamage 200", "deathskillsreset", "resourcerate 75", "eventrate 200", "noportals" } },
        { "Immersive", new[] { "noportals", "nomap" } },
        { "Hammer", new[] { "nobuildcost", "passivemobs", "eventrate 0" } },
    };

    static readonly string[] s_modifierNames = { "Combat", "DeathPenalty", "Resources", "Raids", "Portals" };

    /// <summary>Every global key a world modifier or preset may set.</summary>
    static IEnumerable<string> WorldKeys() =>
        s_modifiers.Values.Concat(s_presets.Values.SelectMany(k => k)).Where(k => k != "").Select(k => k.Split(' ')[0]).Distinct();

    static float Num(ConsoleEventArgs a, int i, float defaultValue) =>
        i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

    static bool TryNum(ConsoleEventArgs a, int i, out float v)
    {
        v = 0f;
        return i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    static string S(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    static string Rest(ConsoleEventArgs a, int from) => string.Join(" ", a.Args.Skip(from).ToArray());

    /// <summary>A command that needs the local player; without one it does nothing.</summary>
    static Action<ConsoleEventArgs> Me(Action<ConsoleEventArgs, Player> f) => a =>
    {
        var p = Player.m_localPlayer;
        if (p != null) f(a, p);
    };

    static void Cheat(string name, string description, Action<ConsoleEventArgs> action, Func<List<string>> options = null, bool onlyServer = false) =>
        new ConsoleCommand(name, description, action, true, onlyServer, optionsFetcher: options);

    static void Admin(string name, string description, Action<ConsoleEventArgs> action) =>
        new ConsoleCommand(name, description, action, false, false, true, true);

    static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
    }

    static int RemoveAll<T>() where T : Component
    {
        var found = Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        foreach (var c in found) Remove(c.gameObject);
        return found.Length;
    }

    /// <summary>Kills every living non-player character that matches, with a hit far above its health.</summary>
    static int Kill(Func<Character, bool> which)
    {
        int n = 0;
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || !which(c)) continue;
            var hit = new HitData { m_point = c.transform.position, m_hitType = HitData.HitType.Undefined };
            hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 1e6f;
            c.Damage(hit);
            if (c.IsDead()) n++;
        }
        return n;
    }

    static float Ground(float x, float z) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;

    static void Teleport(ConsoleEventArgs a, Player p, Vector3 pos, string what)
    {
        if (p.TeleportTo(pos, p.transform.rotation, true)) a.Context.Print("Teleporting to " + what + S(pos.x) + ", " + S(pos.z));
    }

    static List<string> StatusNames(bool powers) => ObjectDB.instance == null ? new List<string>() :
        ObjectDB.instance.m_StatusEffects.Where(s => s != null && (!powers || s.name.StartsWith("GP_"))).Select(s => s.name).ToList();

    void InitTerminal()
    {
        // The player's own cheats.
        Cheat("god", "Toggles god mode: no damage", Me((a, p) => { p.SetGodMode(!p.InGodMode()); a.Context.Print("God mode: " + p.InGodMode()); }));
        Cheat("ghost", "Toggles ghost mode: creatures ignore you", Me((a, p) => { p.SetGhostMode(!p.InGhostMode()); a.Context.Print("Ghost mode: " + p.InGhostMode()); }));
        Cheat("fly", "Toggles flying", Me((a, p) => { p.ToggleDebugFly(); a.Context.Print("Fly: " + p.IsDebugFlying()); }));
        Cheat("nocost", "Toggles building without cost", Me((a, p) => { p.ToggleNoPlacementCost(); a.Context.Print("No placement cost: " + p.NoCostCheat()); }));
        Cheat("heal", "Heals you to full health", Me((a, p) => { p.SetHealth(p.GetMaxHealth()); a.Context.Print("Healed to full health"); }));
        Cheat("puke", "Empties your stomach", Me((a, p) => { p.ClearFood(); a.Context.Print("Food cleared"); }));

        // Dev commands and the cheat mark.
        new ConsoleCommand("devcommands", "Toggles the dev commands", a => { m_cheat = !m_cheat; a.Context.Print("Dev commands: " + m_cheat); }, false, true);
        new ConsoleCommand("confirmcheats", "Allows cheats on this character, marking it as cheated", a =>
        {
            if (!m_cheat) { a.Context.Print("Dev commands must be on first: run devcommands"); return; }
            Achievements.s_cheated = true;
            a.Context.Print("Cheats confirmed: this character is marked as cheated");
        }, false, true);
        new ConsoleCommand("yesiuseddevcommandsbutiwantmyachievementsanyway", "[1/0] Lets a cheated character earn achievements", a =>
        {
            PlayerProfile.s_bypassCheatChecks = a.Length > 1 ? a[1] == "1" : !PlayerProfile.s_bypassCheatChecks;
            a.Context.Print("Achievements with dev commands: " + PlayerProfile.s_bypassCheatChecks);
        });

        // Skills and status effects.
        Func<List<string>> skills = () => Enum.GetNames(typeof(Skills.SkillType)).Where(n => n != "None" && n != "All").Concat(new[] { "all" }).ToList();
        Cheat("raiseskill", "[skill] [amount] Raises a skill (or all)", Me((a, p) =>
        {
            if (a.Length < 3 || !TryNum(a, 2, out float v)) { a.Context.Print("Usage: raiseskill <skill> <amount>"); return; }
            p.GetSkills().CheatRaiseSkill(a[1], v, a.Context);
        }), skills);
        Cheat("resetskill", "[skill] Resets a skill (or all)", Me((a, p) =>
        {
            if (a.Length < 2) { a.Context.Print("Usage: resetskill <skill>"); return; }
            p.GetSkills().CheatResetSkill(a[1], a.Context);
        }), skills);
        Cheat("addstatus", "[name] Adds a status effect", Me((a, p) =>
        {
            if (a.Length < 2) { a.Context.Print("Usage: addstatus <name>"); return; }
            var se = p.GetSEMan().AddStatusEffect(a[1].GetStableHashCode(), true);
            a.Context.Print(se != null ? "Added status effect " + a[1] : "Missing status effect " + a[1]);
        }), () => StatusNames(false));
        Cheat("clearstatus", "Removes every status effect", Me((a, p) => { p.GetSEMan().RemoveAllStatusEffects(); a.Context.Print("Status effects cleared"); }));
        Cheat("setpower", "[name] Sets your guardian power", Me((a, p) =>
        {
            if (a.Length < 2) { a.Context.Print("Usage: setpower <name>"); return; }
            p.SetGuardianPower(a[1]);
            a.Context.Print("Guardian power: " + a[1]);
        }), () => StatusNames(true));

        // Spawning and gear.
        Cheat("spawn", "[prefab] [amount] [level] [radius] [p] Spawns in front of you, or with p into the inventory", Me(Spawn), () =>
            (ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Where(g => g != null).Select(g => g.name) : new string[0])
            .Concat(ObjectDB.instance != null ? ObjectDB.instance.m_items.Where(g => g != null).Select(g => g.name) : new string[0]).Distinct().ToList());
        Cheat("itemset", "[name] [keep] Gives a premade item set; without keep your items are dropped", Me((a, p) =>
        {
            bool keep = a.Length > 2 && a[a.Length - 1].Equals("keep", StringComparison.OrdinalIgnoreCase);
            string name = string.Join(" ", a.Args, 1, Math.Max(0, a.Length - 1 - (keep ? 1 : 0)));
            if (name == "") { a.Context.Print("Usage: itemset <name> [keep]"); return; }
            bool ok = ItemSets.instance != null && ItemSets.instance.TryGetSet(name, !keep);
            a.Context.Print(ok ? "Gave item set " + name : "No item set " + name);
        }), () => ItemSets.instance != null ? ItemSets.instance.GetSetNames() : new List<string>());
        Cheat("repairall", "Repairs everything you carry", Me((a, p) =>
        {
            int n = 0;
            foreach (var item in p.GetInventory().GetAllItems())
                if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) { item.m_durability = item.GetMaxDurability(); n++; }
            a.Context.Print("Repaired " + n + " items");
        }));

        // Time, weather and raids.
        Cheat("tod", "[0-1] Sets the time of day, below 0 back to normal", a =>
        {
            var env = EnvMan.instance;
            if (env == null) return;
            if (!TryNum(a, 1, out float t)) { a.Context.Print("Usage: tod <0-1>, or -1 for normal"); return; }
            env.m_debugTimeOfDay = t >= 0f;
            if (t >= 0f) env.m_debugTime = Mathf.Clamp01(t);
            a.Context.Print(t >= 0f ? "Setting time of day " + S(env.m_debugTime) : "Time of day back to normal");
        });
        Cheat("skiptime", "[seconds] Moves the world's time forward", a =>
        {
            if (ZNet.instance == null) return;
            float s = Num(a, 1, 240f);
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + s);
            a.Context.Print("Skipping " + S(s) + " seconds");
        });
        Cheat("env", "[name] Forces a weather", a =>
        {
            string name = Rest(a, 1);
            var env = EnvMan.instance;
            if (env == null || name == "") { a.Context.Print("Usage: env <name>"); return; }
            if (env.GetEnv(name) == null) { a.Context.Print("No environment " + name); return; }
            env.m_debugEnv = name;
            a.Context.Print("Setting environment " + name);
        }, () => EnvMan.instance != null ? EnvMan.instance.m_environments.Select(e => e.m_name).ToList() : new List<string>());
        Cheat("resetenv", "Weather back to normal", a => { if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = ""; a.Context.Print("Environment back to normal"); });
        Cheat("wind", "[angle] [intensity] Sets the wind", a =>
        {
            if (!TryNum(a, 1, out float angle) || !TryNum(a, 2, out float intensity)) { a.Context.Print("Usage: wind <angle> <intensity>"); return; }
            EnvMan.instance?.SetDebugWind(angle, intensity);
            a.Context.Print("Setting wind " + S(angle) + " " + S(Mathf.Clamp01(intensity)));
        });
        Cheat("resetwind", "Wind back to normal", a => { EnvMan.instance?.ResetDebugWind(); a.Context.Print("Wind back to normal"); });
        Cheat("timescale", "[0-3] Sets the game speed", a =>
        {
            if (!TryNum(a, 1, out float s)) { a.Context.Print("Usage: timescale <0-3>"); return; }
            Time.timeScale = Mathf.Clamp(s, 0f, 3f);
            a.Context.Print("Setting time scale " + S(Time.timeScale));
        });
        Func<List<string>> events = () => RandEventSystem.instance != null ? RandEventSystem.instance.m_events.Select(e => e.m_name).ToList() : new List<string>();
        Cheat("event", "[name] Starts a raid", a =>
        {
            string name = Rest(a, 1);
            if (name == "") { a.Context.Print("Usage: event <name>"); return; }
            bool ok = RandEventSystem.instance != null && RandEventSystem.instance.SetRandomEventByName(name);
            a.Context.Print(ok ? "Starting event " + RandEventSystem.instance.GetActiveEvent().m_name : "No event " + name);
        }, events);
        Cheat("randomevent", "Starts a random raid", a =>
        {
            var all = events();
            if (all.Count == 0) { a.Context.Print("No events"); return; }
            string name = all[s_random.Next(all.Count)];
            RandEventSystem.instance.SetRandomEventByName(name);
            a.Context.Print("Starting event " + name);
        });
        Cheat("stopevent", "Stops the raid", a =>
        {
            var res = RandEventSystem.instance;
            if (res == null || res.GetActiveEvent() == null) { a.Context.Print("No event running"); return; }
            res.ResetRandomEvent();
            a.Context.Print("Event stopped");
        });

        // Creatures and clutter.
        Cheat("killenemies", "Kills every enemy", a => a.Context.Print("Killed " + Kill(c => !c.IsTamed()) + " monsters"));
        Cheat("killall", "Kills every creature, tames included", a => a.Context.Print("Killed " + Kill(c => true) + " monsters"));
        Cheat("killtame", "Kills every tamed creature", a => a.Context.Print("Killed " + Kill(c => c.IsTamed()) + " tamed creatures"));
        Cheat("tame", "Tames every tameable creature", Me((a, p) => a.Context.Print("Tamed " + Tameable.TameAllInArea(p.transform.position, 1e6f) + " creatures")));
        Cheat("aggravate", "Makes neutral creatures nearby hostile", Me((a, p) => a.Context.Print("Aggravated " + BaseAI.AggravateAllInArea(p.transform.position, 100f) + " creatures")));
        Cheat("removedrops", "Removes every item on the ground", a => a.Context.Print("Removed " + RemoveAll<ItemDrop>() + " item drops"));
        Cheat("removefish", "Removes every fish", a => a.Context.Print("Removed " + RemoveAll<Fish>() + " fish"));
        Cheat("removebirds", "Removes every bird", a => a.Context.Print("Removed " + RemoveAll<RandomFlyingBird>() + " birds"));
        Cheat("nospawn", "[on/off] Stops monsters spawning", a =>
        {
            string arg = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            SpawnSystem.m_nospawn = arg == "on" || arg == "1" || (arg != "off" && arg != "0" && !SpawnSystem.m_nospawn);
            a.Context.Print("No spawn: " + SpawnSystem.m_nospawn);
        });

        // Global keys and world modifiers.
        Func<List<string>> keys = () => Enum.GetNames(typeof(GlobalKeys)).Where(n => n != "NonServerOption" && n != "Count").ToList();
        Cheat("setkey", "[key] [value] Sets a global key", a =>
        {
            string key = Rest(a, 1).Trim().ToLowerInvariant();
            if (key == "" || ZoneSystem.instance == null) { a.Context.Print("Usage: setkey <key> [value]"); return; }
            ZoneSystem.instance.SetGlobalKey(key);
            a.Context.Print("Setting global key " + key);
        }, keys);
        Cheat("removekey", "[key] Removes a global key", a =>
        {
            if (a.Length < 2 || ZoneSystem.instance == null) { a.Context.Print("Usage: removekey <key>"); return; }
            ZoneSystem.instance.RemoveGlobalKey(a[1]);
            a.Context.Print("Removing global key " + a[1].ToLowerInvariant());
        }, keys);
        Cheat("setworldmodifier", "[modifier] [option] Sets a world modifier", a =>
        {
            if (a.Length < 3 || !s_modifiers.TryGetValue(a[1] + " " + a[2], out string key) || ZoneSystem.instance == null)
            {
                a.Context.Print("Usage: setworldmodifier <" + string.Join("|", s_modifierNames) + "> <option>");
                return;
            }
            foreach (var owned in s_modifiers.Where(m => m.Key.StartsWith(a[1] + " ", StringComparison.OrdinalIgnoreCase) && m.Value != ""))
                ZoneSystem.instance.RemoveGlobalKey(owned.Value);
            if (key != "") ZoneSystem.instance.SetGlobalKey(key);
            a.Context.Print("Setting world modifier " + a[1] + " " + a[2] + (key != "" ? ": " + key : ""));
        }, () => s_modifierNames.ToList(), true);
        Cheat("setworldpreset", "[preset] Sets every world modifier from a preset", a =>
        {
            if (a.Length < 2 || !s_presets.TryGetValue(a[1], out var set) || ZoneSystem.instance == null)
            {
                a.Context.Print("Usage: setworldpreset <" + string.Join("|", s_presets.Keys.ToArray()) + ">");
                return;
            }
            foreach (var key in WorldKeys()) ZoneSystem.instance.RemoveGlobalKey(key);
            foreach (var key in set) ZoneSystem.instance.SetGlobalKey(key);
            a.Context.Print("Setting world preset " + a[1] + (set.Length > 0 ? ": " + string.Join(", ", set) : ""));
        }, () => s_presets.Keys.ToList(), true);
        Cheat("resetworldkeys", "Every world modifier back to default", a =>
        {
            if (ZoneSystem.instance != null) foreach (var key in WorldKeys()) ZoneSystem.instance.RemoveGlobalKey(key);
            a.Context.Print("World modifiers reset");
        }, null, true);
        Cheat("noportals", "Toggles portals off for everyone", a => a.Context.Print("No portals: " + ToggleKey(GlobalKeys.NoPortals)), null, true);
        Cheat("nomap", "Toggles the map off for everyone", a => a.Context.Print("No map: " + ToggleKey(GlobalKeys.NoMap)), null, true);

        // Teleports.
        Cheat("goto", "[x,z] or [x,y,z] Teleports you", Me((a, p) =>
        {
            float y = 0f;
            if ((a.Length != 3 && a.Length != 4) || !TryNum(a, 1, out float x) || !TryNum(a, a.Length - 1, out float z) || (a.Length == 4 && !TryNum(a, 2, out y)))
            {
                a.Context.Print("Usage: goto <x> <z> or goto <x> <y> <z>");
                return;
            }
            if (a.Length == 3) y = Ground(x, z);
            Teleport(a, p, new Vector3(x, y, z), "");
        }));
        Cheat("findtp", "[location] Teleports to the nearest such location", Me((a, p) =>
        {
            if (a.Length < 2) { a.Context.Print("Usage: findtp <location>"); return; }
            if (ZoneSystem.instance == null || !ZoneSystem.instance.FindClosestLocation(a[1], p.transform.position, out var loc))
            {
                a.Context.Print("No location " + a[1]);
                return;
            }
            Vector3 at = loc.m_position + new Vector3(0f, 0f, -5f);
            at.y = Ground(at.x, at.z);
            Teleport(a, p, at, loc.m_location.m_prefabName + " at ");
        }), () => ZoneSystem.instance != null
            ? ZoneSystem.instance.m_locations.Where(l => l.m_enable && l.m_prefabName != "").Select(l => l.m_prefabName).Distinct().ToList() : new List<string>());
        Cheat("findbiometp", "[biome] Teleports to the nearest such biome", Me((a, p) =>
        {
            string biome = a.Length > 1 ? BiomeNames().FirstOrDefault(n => n.Equals(a[1], StringComparison.OrdinalIgnoreCase)) : null;
            if (biome == null) { a.Context.Print("Usage: findbiometp <" + string.Join("|", BiomeNames().ToArray()) + ">"); return; }
            var type = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome);
            var area = Heightmap.s_biomeAreas.Where(b => b.m_biome == type)
                .OrderBy(b => Utils.DistanceXZ(b.m_center, p.transform.position)).FirstOrDefault();
            if (area == null) { a.Context.Print("No biome " + biome); return; }
            Teleport(a, p, new Vector3(area.m_center.x, Ground(area.m_center.x, area.m_center.z), area.m_center.z), biome + " at ");
        }), () => BiomeNames().ToList());
        Cheat("recall", "[name] Brings another player (or all) to you", Me((a, p) =>
        {
            var net = ZNet.instance;
            string name = Rest(a, 1);
            var list = net != null ? net.GetPlayerList() : new List<ZNet.PlayerInfo>();
            int n = 0;
            for (int i = 0; i < list.Count && (name == "" || n == 0); i++)
            {
                var info = list[i];
                if (info.m_name == p.GetPlayerName() || info.m_name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                info.m_position = p.transform.position;
                list[i] = info;
                ZDOMan.instance?.GetZDO(info.m_characterID)?.SetPosition(p.transform.position);
                a.Context.Print("Recalling " + info.m_name);
                n++;
            }
            if (n == 0) a.Context.Print("No player " + name);
        }));

        // The map.
        Cheat("exploremap", "Reveals the whole map", a => a.Context.Print(Map(m => { m.m_exploredAll = true; m.m_explored = 1f; }, "Map explored")));
        Cheat("resetmap", "Forgets the explored map", a => a.Context.Print(Map(m => { m.m_exploredAll = false; m.m_explored = 0f; }, "Map reset")));
        Cheat("resetsharedmap", "Removes the shared map data", a => a.Context.Print(Map(m => m.m_sharedMapData = false, "Shared map data reset")));

        // Objects around you.
        Cheat("forcedelete", "[radius] [name] Deletes every object within the radius (whose name contains name)", Me((a, p) =>
        {
            if (!TryNum(a, 1, out float radius)) { a.Context.Print("Usage: forcedelete <radius> [name]"); return; }
            string name = a.Length > 2 ? a[2] : "";
            int n = 0;
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view.GetComponent<Player>() != null || Vector3.Distance(view.transform.position, p.transform.position) > radius
                    || Utils.GetPrefabName(view.gameObject).IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Remove(view.gameObject);
                n++;
            }
            a.Context.Print("Deleted " + n + " objects");
        }));
        Cheat("setfuel", "[amount] Sets the fuel of every fire", a =>
        {
            if (!TryNum(a, 1, out float fuel)) { a.Context.Print("Usage: setfuel <amount>"); return; }
            int n = 0;
            foreach (var fire in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                var view = fire.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                fire.SetFuel(fuel);
                n++;
            }
            a.Context.Print("Set fuel " + S(fuel) + " in " + n + " fires");
        });
        Cheat("stopfire", "Puts out every fire", a => a.Context.Print("Removed " + RemoveAll<Fire>() + " fires"));
        Cheat("stopsmoke", "Clears all smoke", a => a.Context.Print("Removed " + RemoveAll<Smoke>() + " smoke"));

        // Server administration.
        Admin("save", "Saves the world", a => { ZNet.instance.Save(false); a.Context.Print("World saved"); });
        Admin("banned", "Lists the banned users", a =>
            a.Context.Print(ZNet.instance.m_bannedList.Count == 0 ? "No banned users" : "Banned users: " + string.Join(", ", ZNet.instance.m_bannedList.ToArray())));
        Admin("unban", "[id] Unbans a user", a =>
        {
            string who = Rest(a, 1);
            if (who == "") { a.Context.Print("Usage: unban <id>"); return; }
            a.Context.Print(ZNet.instance.Unban(who) ? "Unbanning user " + who : "Not banned: " + who);
        });
        Admin("kick", "[name/id] Kicks a player", a =>
        {
            string who = Rest(a, 1);
            if (who == "") { a.Context.Print("Usage: kick <name/id>"); return; }
            a.Context.Print(ZNet.instance.Kick(who) ? "Kicking user " + who : "No player " + who);
        });
        Admin("ban", "[name/id] Bans a player", a =>
        {
            string who = Rest(a, 1);
            if (who == "") { a.Context.Print("Usage: ban <name/id>"); return; }
            ZNet.instance.Ban(who);
            a.Context.Print("Banning user " + who);
        });
        Cheat("players", "[n] Scales difficulty as if n players were near, 0 for the real count", a =>
        {
            if (!TryNum(a, 1, out float n)) { a.Context.Print("Usage: players <n>"); return; }
            Game.m_forcePlayers = Mathf.Max(0, Mathf.RoundToInt(n));
            a.Context.Print(Game.m_forcePlayers == 0 ? "Player count back to real" : "Setting player count to " + Game.m_forcePlayers);
        });
    }

    static string Map(Action<Minimap> change, string done)
    {
        if (Minimap.instance != null) change(Minimap.instance);
        return done;
    }

    static IEnumerable<string> BiomeNames() => Enum.GetNames(typeof(Heightmap.Biome)).Where(n => n != "None" && n != "All");

    static bool ToggleKey(GlobalKeys key)
    {
        var zone = ZoneSystem.instance;
        if (zone == null) return false;
        if (zone.GetGlobalKey(key)) zone.RemoveGlobalKey(key.ToString());
        else zone.SetGlobalKey(key);
        return zone.GetGlobalKey(key);
    }

    /// <summary>spawn PREFAB [AMOUNT] [LEVEL] [RADIUS] [p]: into the inventory with p for an item, otherwise
    /// in front of the player; a creature gets the level, an item the quality.</summary>
    static void Spawn(ConsoleEventArgs a, Player p)
    {
        if (a.Length < 2) { a.Context.Print("Usage: spawn <prefab> [amount] [level] [radius] [p]"); return; }
        string name = a[1];
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) { a.Context.Print("Missing object " + name); return; }
        bool toInventory = a.Length > 2 && a[a.Length - 1].Equals("p", StringComparison.OrdinalIgnoreCase);
        int amount = Mathf.Max(1, (int)Num(a, 2, 1f)), level = Mathf.Max(1, (int)Num(a, 3, 1f));
        float radius = Mathf.Max(0f, Num(a, 4, 0.5f));
        var drop = prefab.GetComponent<ItemDrop>();
        if (toInventory && drop != null)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            item.m_quality = Mathf.Clamp(level, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            item.m_durability = item.GetMaxDurability();
            a.Context.Print(p.GetInventory().AddItem(item)
                ? "Added " + amount + " " + name + " to the inventory" : "Not enough room in the inventory for " + amount + " " + name);
            return;
        }
        Vector3 front = p.transform.position + p.transform.forward * 2f + Vector3.up;
        for (int i = 0; i < amount; i++)
        {
            double angle = s_random.NextDouble() * Math.PI * 2, r = radius * Math.Sqrt(s_random.NextDouble());
            var at = front + new Vector3((float)(Math.Cos(angle) * r), 0f, (float)(Math.Sin(angle) * r));
            var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            var character = go.GetComponent<Character>();
            if (character != null) character.SetLevel(level);
            var spawned = go.GetComponent<ItemDrop>();
            if (spawned != null)
            {
                spawned.m_itemData.m_quality = Mathf.Clamp(level, 1, Mathf.Max(1, spawned.m_itemData.m_shared.m_maxQuality));
                spawned.m_itemData.m_durability = spawned.m_itemData.GetMaxDurability();
            }
        }
        a.Context.Print("Spawning object " + name + (amount > 1 ? " x" + amount : "") + (level > 1 ? ", level " + level : ""));
    }
}
