// Stand-in for loading a world into the game (assembly_valheim): WorldFile.Load reads a world
// file (JSON, its shape in the README) into the stand-in: the game's systems, its prefabs (items,
// creatures, pieces, status effects), the local player, other players and the world objects with
// their state. WorldFile.Status prints what the stand-in holds, so a run can be read. Missing art
// is a blank placeholder sprite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class WorldFile
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    static readonly Assembly s_game = typeof(Player).Assembly;

    /// <summary>Unloads the world there is, if any, and loads this one.</summary>
    public static void Load(string json)
    {
        var w = JObject.Parse(json);
        Engine.UnloadScene();
        s_prefabs.Clear();
        Heightmap.s_biomeAreas.Clear();
        Player.m_localPlayer = null;
        Terminal.m_cheat = (bool?)w["devcommands"] ?? false;
        Achievements.s_cheated = (bool?)w["cheated"] ?? false;
        PlayerProfile.s_bypassCheatChecks = false;
        SpawnSystem.m_nospawn = false;
        Game.m_skillGainRate = 1f;
        Game.m_forcePlayers = 0;
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        foreach (var t in (JObject)w["translations"] ?? new JObject()) Localization.instance.AddWord(t.Key, (string)t.Value);

        new ZDOMan();
        var main = new GameObject("_GameMain");
        var net = main.AddComponent<ZNet>();
        net.m_worldName = (string)w["world"] ?? "World";
        net.m_isServer = (bool?)w["server"] ?? true;
        net.m_isAdmin = (bool?)w["admin"] ?? false;
        net.m_netTime = (double?)w["time"] ?? 2040.0;
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        var zone = main.AddComponent<ZoneSystem>();
        var env = main.AddComponent<EnvMan>();
        var events = main.AddComponent<RandEventSystem>();
        var sets = main.AddComponent<ItemSets>();
        foreach (var type in new[] { typeof(Minimap), typeof(Console), typeof(Chat), typeof(TextInput), typeof(InventoryGui), typeof(MessageHud), typeof(ClutterSystem), typeof(Game) })
            main.AddComponent(type);
        env.m_dayLengthSec = (long?)w["dayLength"] ?? 1200;
        env.m_currentEnvName = (string)w["weather"] ?? "";
        InventoryGui.instance.m_craftItem = (string)w["craft"] ?? "";
        foreach (var e in Items(w, "environments")) env.m_environments.Add((EnvSetup)Convert(e, typeof(EnvSetup)));
        foreach (var e in Items(w, "raids")) events.m_events.Add((RandomEvent)Convert(e, typeof(RandomEvent)));
        foreach (var k in Items(w, "globalKeys")) zone.SetGlobalKey((string)k);
        foreach (var b in Items(w, "biomes"))
            Heightmap.s_biomeAreas.Add(new Heightmap.BiomeArea { m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), (string)b["biome"]), m_center = Vec(b["pos"]), m_radius = (float?)b["radius"] ?? 500f });
        foreach (var l in Items(w, "locations"))
        {
            var location = new ZoneSystem.ZoneLocation { m_prefabName = (string)l["name"], m_enable = (bool?)l["enabled"] ?? true };
            zone.m_locations.Add(location);
            if (l["pos"] != null) zone.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_location = location, m_position = Vec(l["pos"]) });
        }

        // Prefabs live under an inactive object, so none of their scripts run, as assets.
        var prefabRoot = new GameObject("_Prefabs");
        prefabRoot.SetActive(false);
        var defs = new List<(GameObject, JToken)>();
        foreach (var i in Items(w, "items"))
        {
            var go = Prefab(prefabRoot, i, new[] { "ItemDrop" }, new Vector3(0.3f, 0.3f, 0.3f));
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            db.m_items.Add(go);
            defs.Add((go, i));
        }
        foreach (var p in Items(w, "prefabs"))
        {
            var go = Prefab(prefabRoot, p, Items(p, "components").Select(c => (string)c).ToArray(), Vec(p["collider"], Vector3.one));
            if ((bool?)p["network"] ?? true) scene.m_prefabs.Add(go);
            else scene.m_nonNetViewPrefabs.Add(go);
            defs.Add((go, p));
        }
        foreach (var (go, def) in defs)
        {
            if (def["shared"] != null) SetFields(go.GetComponent<ItemDrop>().m_itemData.m_shared, (JObject)def["shared"], go.name);
            if (def["set"] != null) SetOn(go, (JObject)def["set"]);
        }
        foreach (var s in Items(w, "statusEffects"))
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = (string)s["name"];
            if (s["set"] != null) SetFields(se, (JObject)s["set"], se.name);
            db.m_StatusEffects.Add(se);
        }
        foreach (var set in (JObject)w["itemSets"] ?? new JObject())
            sets.m_sets[set.Key] = set.Value.Select(e => (ItemSets.SetItem)Convert(e, typeof(ItemSets.SetItem))).ToList();

        var ground = new GameObject("_Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.AddComponent<Heightmap>();
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(8000f, 1f, 8000f);

        var cameraObject = new GameObject("_GameCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<GameCamera>();

        // "player": null leaves the world without a local player, as while it loads.
        if (w["player"]?.Type != JTokenType.Null) LoadPlayer(w["player"] as JObject ?? new JObject(), w, net);
        foreach (var p in Items(w, "players"))
        {
            var zdo = ZDOMan.instance.CreateNewZDO(Vec(p["pos"]), 555L);
            net.m_players.Add(new ZNet.PlayerInfo
            {
                m_name = (string)p["name"],
                m_characterID = (bool?)p["zdo"] ?? true ? zdo.m_uid : ZDOID.None,
                m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = new ZNet.PlatformUserID("Steam", (string)p["id"] ?? "7656" + net.m_players.Count) },
                m_publicPosition = (bool?)p["public"] ?? false,
                m_position = (bool?)p["public"] ?? false ? Vec(p["pos"]) : Vector3.zero,
            });
        }
        foreach (var b in Items(w, "banned")) net.m_bannedList.Add((string)b);
        foreach (var o in Items(w, "objects")) Place(o);
    }

    static IEnumerable<JToken> Items(JToken parent, string key) => parent[key] as JArray ?? new JArray();

    static Vector3 Vec(JToken t, Vector3? fallback = null) =>
        t is JArray a ? new Vector3((float)a[0], a.Count > 1 ? (float)a[1] : 0f, a.Count > 2 ? (float)a[2] : 0f) : fallback ?? Vector3.zero;

    static GameObject Prefab(GameObject root, JToken def, IEnumerable<string> components, Vector3 collider)
    {
        var go = new GameObject((string)def["prefab"]);
        go.transform.SetParent(root.transform, false);
        go.layer = LayerMask.NameToLayer((string)def["layer"] ?? "piece");
        if ((bool?)def["network"] ?? true) go.AddComponent<ZNetView>();
        foreach (var name in components)
            go.AddComponent(s_game.GetType(name) ?? typeof(Camera).Assembly.GetType("UnityEngine." + name)
                ?? throw new Exception("Unknown component " + name));
        if (collider != Vector3.zero && go.GetComponent<Collider>() == null)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = collider;
            box.center = new Vector3(0f, collider.y / 2f, 0f);
        }
        s_prefabs[go.name] = go;
        return go;
    }

    /// <summary>Sets each field on every component of the object that has it.</summary>
    static void SetOn(GameObject go, JObject fields)
    {
        foreach (var c in go.GetComponents<Component>())
        {
            var own = new JObject(fields.Properties().Where(p => FieldIn(c.GetType(), p.Name) != null));
            if (own.Count > 0) SetFields(c, own, go.name);
        }
    }

    static FieldInfo FieldIn(Type t, string name)
    {
        for (; t != null; t = t.BaseType)
        {
            var f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        return null;
    }

    static void SetFields(object target, JObject fields, string owner)
    {
        foreach (var p in fields.Properties())
        {
            var f = FieldIn(target.GetType(), p.Name) ?? throw new Exception(target.GetType().Name + " has no field " + p.Name);
            f.SetValue(target, Convert(p.Value, f.FieldType, owner, target as Component));
        }
    }

    /// <summary>JSON to a field's type: numbers, strings, enums by name, colours and vectors as
    /// arrays, prefabs and their components by name, a placeholder sprite for true, a count of
    /// child slots for a Transform array, lists, arrays and plain serializable classes.</summary>
    static object Convert(JToken t, Type type, string owner = "", Component on = null)
    {
        if (t == null || t.Type == JTokenType.Null) return null;
        if (type == typeof(Color))
        {
            var a = (JArray)t;
            return new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f);
        }
        if (type == typeof(Vector3)) return Vec(t);
        if (type == typeof(Sprite)) return t.Type == JTokenType.Boolean && !(bool)t ? null : Placeholder(t.Type == JTokenType.String ? (string)t : owner);
        if (type == typeof(GameObject)) return Find((string)t);
        if (type == typeof(Transform[]) && t.Type == JTokenType.Integer)
            return Enumerable.Range(0, (int)t).Select(i =>
            {
                var slot = new GameObject("slot" + i).transform;
                slot.SetParent(on.transform, false);
                return slot;
            }).ToArray();
        if (typeof(Component).IsAssignableFrom(type)) return Find((string)t)?.GetComponent(type);
        // A single value where a list is wanted is a list of one.
        if ((type.IsArray || typeof(System.Collections.IList).IsAssignableFrom(type)) && !(t is JArray)) t = new JArray(t);
        if (type.IsArray)
        {
            var items = ((JArray)t).Select(e => Convert(e, type.GetElementType(), owner, on)).ToArray();
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (System.Collections.IList)Activator.CreateInstance(type);
            foreach (var e in (JArray)t) list.Add(Convert(e, type.GetGenericArguments()[0], owner, on));
            return list;
        }
        if (t is JObject o && !type.IsPrimitive && type != typeof(string))
        {
            object value = Activator.CreateInstance(type, true);
            SetFields(value, o, owner);
            return value;
        }
        return t.ToObject(type);
    }

    static GameObject Find(string name) =>
        name == null ? null : s_prefabs.TryGetValue(name, out var go) ? go : throw new Exception("Unknown prefab " + name);

    static readonly Dictionary<string, Sprite> s_placeholders = new Dictionary<string, Sprite>();

    /// <summary>A blank 32 x 32 sprite standing in for the game's art.</summary>
    static Sprite Placeholder(string name)
    {
        if (s_placeholders.TryGetValue(name, out var sprite) && sprite != null) return sprite;
        var tex = new Texture2D(32, 32) { name = name };
        var sp = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        sp.name = name;
        Object.DontDestroyOnLoad(tex);
        return s_placeholders[name] = sp;
    }

    static void LoadPlayer(JObject p, JObject w, ZNet net)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        var skills = go.AddComponent<Skills>();
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        var body = go.AddComponent<BoxCollider>();
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        body.center = new Vector3(0f, 0.9f, 0f);
        var declared = w["skills"] != null
            ? Items(w, "skills").Select(s => s.Type == JTokenType.Integer ? (Skills.SkillType)(int)s : (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), (string)s))
            : Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>().Where(s => s != Skills.SkillType.None && s != Skills.SkillType.All);
        foreach (var type in declared)
        {
            skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_icon = Placeholder("skill_" + type) });
            if (!Localization.instance.m_translations.ContainsKey("skill_" + type.ToString().ToLower()) && Enum.IsDefined(typeof(Skills.SkillType), type))
                Localization.instance.AddWord("skill_" + type.ToString().ToLower(), type.ToString());
        }
        player.m_playerName = player.m_name = (string)p["name"] ?? "Viking";
        go.transform.position = player.m_spawnPoint = Vec(p["pos"]);
        Player.m_localPlayer = player;
        go.SetActive(true);
        if (p["health"] != null) player.SetHealth((float)p["health"]);
        if (p["set"] != null) SetFields(player, (JObject)p["set"], "Player");
        foreach (var i in Items(p, "inventory"))
        {
            var prefab = Find((string)i["item"]);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = (int?)i["stack"] ?? 1;
            item.m_quality = (int?)i["quality"] ?? 1;
            item.m_durability = (float?)i["durability"] ?? item.GetMaxDurability();
            player.GetInventory().AddItem(item);
        }
        foreach (var s in (JObject)p["skills"] ?? new JObject())
            skills.CheatRaiseSkill(s.Key, (float)s.Value, Console.instance);
        foreach (var f in Items(p, "foods"))
        {
            var item = Find((string)f["item"]).GetComponent<ItemDrop>().m_itemData;
            player.GetFoods().Add(new Player.Food { m_name = (string)f["item"], m_item = item, m_time = (float?)f["time"] ?? item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina });
        }
        foreach (var e in Items(p, "effects")) player.GetSEMan().AddStatusEffect(((string)e).GetStableHashCode());
        foreach (var k in Items(p, "known")) player.AddKnownRecipe((string)k);
        player.SetGuardianPower((string)p["power"] ?? "");
        player.m_guardianPowerCooldown = (float?)p["powerCooldown"] ?? 0f;
        player.m_buildPieces = Find((string)w["hammer"] ?? "Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        player.UpdateAvailablePiecesList();
        Console.instance.m_chatBuffer.Clear();
        net.m_players.Add(new ZNet.PlayerInfo
        {
            m_name = player.m_playerName,
            m_characterID = go.GetComponent<ZNetView>().GetZDO().m_uid,
            m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = new ZNet.PlatformUserID("Steam", "1") },
            m_publicPosition = true,
        });
    }

    /// <summary>A world object: a prefab placed with its ZDO values, fields and the calls that give
    /// it its state (ore in a smelter, food on a station, changed ground).</summary>
    static void Place(JToken o)
    {
        var go = Object.Instantiate(Find((string)o["prefab"]), Vec(o["pos"]), Quaternion.Euler(0f, (float?)o["yaw"] ?? 0f, 0f));
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            var zdo = view.GetZDO();
            string owner = (string)o["owner"] ?? "me";
            zdo.SetOwner(owner == "none" ? 0L : owner == "other" ? 777L : ZDOMan.GetSessionID());
            foreach (var v in (JObject)o["zdo"] ?? new JObject())
            {
                int key = v.Key.GetStableHashCode();
                var t = v.Value;
                if (t is JObject ago) zdo.Set(key, ZNet.instance.GetTime().Ticks - (long)((double)ago["ago"] * TimeSpan.TicksPerSecond));
                else if (t.Type == JTokenType.Integer && (long)t >= int.MinValue && (long)t <= int.MaxValue) zdo.Set(key, (int)t);
                else if (t.Type == JTokenType.Integer) zdo.Set(key, (long)t);
                else if (t.Type == JTokenType.Float) zdo.Set(key, (float)t);
                else if (t.Type == JTokenType.Boolean) zdo.Set(key, (bool)t);
                else zdo.Set(key, (string)t);
            }
        }
        if (o["set"] != null) SetOn(go, (JObject)o["set"]);
        foreach (var call in (JObject)o["call"] ?? new JObject())
            foreach (var args in call.Value)
            {
                var target = go.GetComponents<Component>().Select(c => (c, m: c.GetType().GetMethod(call.Key))).First(x => x.m != null);
                var ps = target.m.GetParameters();
                var values = args is JArray a && ps.Length > 1 ? a.ToArray() : new[] { args };
                target.m.Invoke(target.c, ps.Select((p, i) => Convert(values[i], p.ParameterType)).ToArray());
            }
    }

    // ------------------------------------------------------------------ status

    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    static string P(Vector3 v) => F(v.x) + " " + F(v.y) + " " + F(v.z);

    /// <summary>The player, the world and every placed object's state, as lines of text.</summary>
    public static string Status()
    {
        var sb = new StringBuilder();
        var net = ZNet.instance;
        var player = Player.m_localPlayer;
        if (net == null || player == null) return "no world loaded";
        var env = EnvMan.instance;
        var zone = ZoneSystem.instance;
        int minutes = (int)(env.GetDayFraction() * 24f * 60f);
        sb.AppendLine($"world: {net.GetWorldName()} {(net.IsServer() ? "server" : "client")}{(net.m_isAdmin ? " admin" : "")} devcommands {Terminal.m_cheat} cheated {Achievements.IsCheatedAtAll()} bypass {PlayerProfile.s_bypassCheatChecks}");
        sb.AppendLine($"time: day {env.GetDay()} {minutes / 60:00}:{minutes % 60:00}{(env.m_debugTimeOfDay ? " (tod)" : "")} weather {env.GetCurrentEnvironment()?.m_name}{(env.m_debugEnv != "" ? " (forced)" : "")} wind {F(env.GetWindAngle())} {F(env.GetWindIntensity())} timescale {F(Time.timeScale)} ambient {F(RenderSettings.ambientLight.r)} {F(RenderSettings.ambientLight.g)} {F(RenderSettings.ambientLight.b)}");
        sb.AppendLine($"raid: {RandEventSystem.instance.GetActiveEvent()?.m_name ?? "none"}  nospawn {SpawnSystem.m_nospawn}  difficulty players {Game.m_forcePlayers}  saves {net.m_saves}");
        sb.AppendLine("keys: " + string.Join(", ", zone.GetGlobalKeys().ToArray()));
        var map = Minimap.instance;
        sb.AppendLine($"map: {map.m_mode} explored {F(map.m_exploredAll ? 1f : map.m_explored)} shared {map.m_sharedMapData}{(map.m_lastClick.HasValue ? " last click " + P(map.m_lastClick.Value) : "")}  banned: {string.Join(", ", net.m_bannedList.ToArray())}");
        sb.AppendLine($"player: {player.GetPlayerName()} at {P(player.transform.position)} health {F(player.GetHealth())}/{F(player.GetMaxHealth())} stamina {F(player.GetStamina())} deaths {player.m_deaths}");
        sb.AppendLine($"  cheats: god {player.InGodMode()} ghost {player.InGhostMode()} fly {player.IsDebugFlying()} nocost {player.NoCostCheat()}");
        sb.AppendLine($"  body: scale {F(player.transform.localScale.x)} speed {F(player.m_speed)} walk {F(player.m_walkSpeed)} run {F(player.m_runSpeed)} crouch {F(player.m_crouchSpeed)} swim {F(player.m_swimSpeed)} jump {F(player.m_jumpForce)} forward {F(player.m_jumpForceForward)}");
        sb.AppendLine($"  carry: {F(player.GetInventory().GetTotalWeight())}/{F(player.GetMaxCarryWeight())} encumbered {player.IsEncumbered()}");
        sb.AppendLine("  inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i =>
            $"{i.m_dropPrefab?.name ?? i.m_shared.m_name} x{i.m_stack} q{i.m_quality}" + (i.m_shared.m_useDurability ? $" {F(i.m_durability)}/{F(i.GetMaxDurability())}" : "")).ToArray()));
        sb.AppendLine("  skills: " + string.Join(", ", player.GetSkills().GetSkillList().Select(s => $"{s.m_info.m_skill} {F(s.m_level)} (+{F(s.m_accumulator)})").ToArray()));
        sb.AppendLine("  effects: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray())
            + $"  power: {player.GetGuardianPowerName()} cooldown {F(player.m_guardianPowerCooldown)}  foods: " + string.Join(", ", player.GetFoods().Select(f => f.m_name + " " + F(f.m_time)).ToArray()));
        sb.AppendLine($"  buildable pieces ({player.GetBuildPieces().Count}): " + string.Join(", ", player.GetBuildPieces().Select(p => p.name).ToArray()));
        var hover = player.GetHoverObject();
        var hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        sb.AppendLine($"  looking at: {(hover != null ? Utils.GetPrefabName(hover.transform.root.gameObject) : "nothing")}{(hoverable != null ? " \"" + hoverable.GetHoverText().Replace("\n", " | ") + "\"" : "")}");
        var cam = GameCamera.instance;
        sb.AppendLine($"  camera: at {P(cam.transform.position)} fov {F(Camera.main != null ? Camera.main.fieldOfView : 0f)} distance {F(cam.m_distance)} cursor {Cursor.lockState}  ship {(player.GetControlledShip() != null ? Utils.GetPrefabName(player.GetControlledShip().gameObject) : "none")}");
        var input = TextInput.instance;
        sb.AppendLine($"  screens: console {Console.IsVisible()} chat {Chat.instance.HasFocus()} inventory {InventoryGui.IsVisible()} text input {(TextInput.IsVisible() ? "\"" + input.m_topic + "\" \"" + input.m_text + "\"" : "closed")} crafting {InventoryGui.instance.IsCrafting()} crafted {InventoryGui.instance.m_crafted}");
        sb.AppendLine("  messages: " + string.Join(" / ", MessageHud.instance.m_messages.Skip(Math.Max(0, MessageHud.instance.m_messages.Count - 5)).ToArray()));
        foreach (var other in net.GetPlayerList().Where(i => i.m_name != player.GetPlayerName()))
        {
            var zdo = ZDOMan.instance.GetZDO(other.m_characterID);
            sb.AppendLine($"other player: {other.m_name} {(other.m_publicPosition ? "shared at " + P(other.m_position) : zdo != null ? "at " + P(zdo.GetPosition()) : "hidden")}");
        }
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.GetComponent<Player>() == null && view.IsValid()) sb.AppendLine(Describe(view, player));
        return sb.ToString();
    }

    static string Describe(ZNetView view, Player player)
    {
        var go = view.gameObject;
        var zdo = view.GetZDO();
        long owner = zdo.GetOwner();
        var sb = new StringBuilder($"{Utils.GetPrefabName(go)} at {P(go.transform.position)} ({F(Vector3.Distance(go.transform.position, player.transform.position))} m) owner {(owner == 0 ? "none" : owner == ZDOMan.GetSessionID() ? "me" : "other")}:");
        if (go.GetComponent<Character>() is Character c)
            sb.Append($" level {c.GetLevel()} health {F(c.GetHealth())}/{F(c.GetMaxHealth())} tamed {c.IsTamed()} pushed {F(c.m_lastPush)} staggers {c.m_staggers}" + (go.GetComponent<BaseAI>() is BaseAI ai ? $" moved {F(ai.m_moved)} alerted {ai.IsAlerted()}" : ""));
        if (go.GetComponent<Piece>() is Piece piece) sb.Append($" creator {piece.GetCreator()}");
        if (go.GetComponent<WearNTear>() is WearNTear wear) sb.Append($" wear {F(wear.GetHealthPercentage() * 100f)}% snow {F(wear.m_snowBuildup)} biome updates {wear.m_biomeUpdates}");
        if (go.GetComponent<Smelter>() is Smelter smelter) sb.Append($" queue {smelter.GetQueueSize()}");
        if (go.GetComponent<Fermenter>() is Fermenter fermenter) sb.Append(" " + fermenter.GetStatus());
        if (go.GetComponent<CookingStation>() is CookingStation station)
            sb.Append(" slots: " + string.Join(", ", Enumerable.Range(0, station.m_slots.Length).Select(station.GetSlotText).ToArray()));
        if (go.GetComponent<Beehive>() is Beehive hive) sb.Append($" honey {hive.GetHoneyLevel()}/{hive.m_maxHoney}");
        if (go.GetComponent<SapCollector>() is SapCollector sap) sb.Append($" sap {sap.GetLevel()}/{sap.m_maxLevel}");
        if (go.GetComponent<Pickable>() is Pickable pickable) sb.Append($" picked {!pickable.CanBePicked()}");
        if (go.GetComponent<Plant>() is Plant plant) sb.Append($" {plant.GetStatus()}");
        if (go.GetComponent<Fireplace>() is Fireplace fire) sb.Append($" fuel {F(fire.GetFuel())}");
        if (go.GetComponent<ItemDrop>() is ItemDrop drop) sb.Append($" stack {drop.m_itemData.m_stack}");
        if (go.GetComponent<Ship>() is Ship ship) sb.Append($" sail {F(ship.m_sailForceFactor)} rowing {F(ship.m_backwardForce)} speed {F(ship.m_speed)}");
        if (go.GetComponent<TerrainComp>() is TerrainComp terrain) sb.Append($" changed corners {terrain.ChangedCorners()} saves {terrain.m_saves} rebuilds {go.GetComponentInParent<Heightmap>()?.m_pokes} grass placed again {ClutterSystem.instance.m_resets.Count}");
        foreach (var h in go.GetComponents<Hoverable>())
            if (!(h is Character) && !(h is ItemDrop)) sb.Append(" \"" + h.GetHoverText().Replace("\n", " | ") + "\"");
        if (go.transform.childCount > 0)
            sb.Append(" parts: " + string.Join(", ", go.transform.Cast<Transform>().Select(t => t.name).ToArray()));
        return sb.ToString();
    }
}
