// Stand-in for the game's world systems (assembly_valheim): global keys and locations (ZoneSystem),
// time of day, weather and wind (EnvMan), raids, biomes and terrain (Heightmap, TerrainComp),
// grass, the map, the game camera, and the mouse wheel (ZInput).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps the game's world state in memory. Global keys are stored as trimmed lower-case strings and
/// matched on the word before any space, so setting "WorldLevel 2" replaces a stored "worldlevel
/// 1". The day fraction is the network time modulo the day length, unless a debug time is forced.
/// The environment is the debug one if named, else the current one, else the first in the list.
/// Biomes come from the nearest biome area whose radius covers the point, or Meadows when none
/// does. The camera sits behind the eye point at a distance the wheel changes within the minimum
/// and maximum.
/// </summary>
public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate,
    SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip,
    DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked,
    NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals,
    DungeonBuild, TeleportAll, Preset, NonServerOption, Count
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    /// <summary>Global keys as the game keeps them: lower case, with any value after a space.</summary>
    readonly List<string> m_globalKeys = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    static string KeyName(string key) => key.Trim().Split(' ')[0].ToLowerInvariant();

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Any(k => KeyName(k) == KeyName(name));
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public void SetGlobalKey(string keyAndValue)
    {
        RemoveGlobalKey(keyAndValue);
        m_globalKeys.Add(keyAndValue.Trim().ToLowerInvariant());
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.RemoveAll(k => KeyName(k) == KeyName(name));

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = m_locationInstances
            .Where(l => l.m_location.m_enable && l.m_location.m_prefabName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(l => Vector3.Distance(l.m_position, point)).FirstOrDefault();
        return closest != null;
    }

    /// <summary>
    /// Always gives 0 in this stub, whatever the point; the game's ZoneSystem samples the terrain
    /// under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public Color m_ambColorDay = new Color(0.6f, 0.6f, 0.6f);
    public Color m_ambColorNight = new Color(0.1f, 0.1f, 0.15f);
}

/// <summary>Time of day from the world's time and day length, the weather now or forced, wind,
/// and the ambient light each frame.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_currentEnvName = "";
    bool m_debugWind;
    float m_debugWindAngle, m_debugWindIntensity;
    public float m_windAngle = 45f, m_windIntensity = 0.5f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        var env = GetCurrentEnvironment();
        if (env != null) SetEnv(env, Time.deltaTime);
    }

    /// <summary>Sets the ambient light: the environment's day colour by day, its night colour by night.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetEnv(EnvSetup env, float dt)
    {
        float f = GetDayFraction();
        float daylight = Mathf.Clamp01(Mathf.Sin((f - 0.25f) * 2f * Mathf.PI) * 2f + 0.5f);
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, daylight);
    }

    double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(Now / m_dayLengthSec);

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() =>
        !string.IsNullOrEmpty(m_debugEnv) ? GetEnv(m_debugEnv) : GetEnv(m_currentEnvName) ?? m_environments.FirstOrDefault();

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;
    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity : m_windIntensity;
    public float GetWindAngle() => m_debugWind ? m_debugWindAngle : m_windAngle;
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 60f;
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    RandomEvent m_activeEvent;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) m_activeEvent = null;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public bool SetRandomEventByName(string name)
    {
        var e = m_events.FirstOrDefault(x => x.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (e == null) return false;
        m_activeEvent = e;
        e.m_time = 0f;
        return true;
    }

    public void ResetRandomEvent() => m_activeEvent = null;
}

public class SpawnSystem : MonoBehaviour
{
    public static bool m_nospawn;
}

/// <summary>A piece of terrain: its size, and the biome at any point from the world's biome areas.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public class BiomeArea
    {
        public Biome m_biome;
        public Vector3 m_center;
        public float m_radius;
    }

    public static readonly List<BiomeArea> s_biomeAreas = new List<BiomeArea>();
    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>How often the mesh was asked to rebuild, for the status print.</summary>
    public int m_pokes;

    /// <summary>
    /// Only counts the call in this stub; the game's Heightmap schedules a rebuild of its mesh.
    /// </summary>
    public void Poke(int delay, bool immediate) => m_pokes++;

    public static Biome FindBiome(Vector3 point)
    {
        var area = s_biomeAreas.Where(a => Utils.DistanceXZ(a.m_center, point) <= a.m_radius)
            .OrderBy(a => Utils.DistanceXZ(a.m_center, point)).FirstOrDefault();
        return area?.m_biome ?? Biome.Meadows;
    }
}

/// <summary>The changes dug, raised, levelled and painted into a heightmap, corner by corner.</summary>
public class TerrainComp : MonoBehaviour
{
    Heightmap m_hmap;
    bool m_initialized;
    bool[] m_modifiedHeight;
    float[] m_levelDelta;
    float[] m_smoothDelta;
    bool[] m_modifiedPaint;
    ZNetView m_nview;
    /// <summary>How many saves were made, for the status print.</summary>
    public int m_saves;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = GetComponent<Heightmap>() ?? GetComponentInParent<Heightmap>();
        if (m_hmap == null) return;
        int n = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_initialized = true;
    }

    /// <summary>Raises the ground at corner (cx, cz), as digging or building up does.</summary>
    public void RaiseCorner(int cx, int cz, float delta)
    {
        int i = cx * (m_hmap.m_width + 1) + cz;
        m_modifiedHeight[i] = true;
        m_levelDelta[i] += delta;
        Save(true);
    }

    public int ChangedCorners() => m_initialized ? m_modifiedHeight.Where((m, i) => m || m_modifiedPaint[i]).Count() : 0;

    void Save(bool changed)
    {
        m_saves++;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("TCData", ChangedCorners());
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    /// <summary>Where grass was placed again, for the status print.</summary>
    public readonly List<string> m_resets = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only records the centre and radius as text in this stub; the game's ClutterSystem
    /// regenerates the grass in that area.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) => m_resets.Add(center + " r" + radius);
}

/// <summary>The map: small or large; a left click on the large map lands on OnMapLeftClick, where it
/// marks the world point under the pointer; M opens and closes it, Escape closes it.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_largeZoom = 2f;
    public Vector3 m_mapCenter;
    public bool m_exploredAll;
    public float m_explored = 0.1f;
    public bool m_sharedMapData = true;
    public Vector3? m_lastClick;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        m_mode = mode;
    }

    void Update()
    {
        if (m_mode == MapMode.Large)
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.M)) SetMapMode(MapMode.Small);
            else if (Input.GetMouseButtonDown(0)) OnMapLeftClick();
        }
        else if (Input.GetKeyDown(KeyCode.M) && !Console.IsVisible() && !TextInput.IsVisible()) SetMapMode(MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnMapLeftClick() => m_lastClick = ScreenToWorldPoint(ZInput.pointerPosition);

    /// <summary>The large map shows m_largeZoom world metres a pixel around its centre.</summary>
    Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        m_mapCenter + new Vector3((mousePos.x - Screen.width / 2f) * m_largeZoom, 0f, (mousePos.y - Screen.height / 2f) * m_largeZoom);
}

/// <summary>The camera behind the player's eyes: it follows where the player looks, at a distance
/// the mouse wheel zooms.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 10f;
    public Camera m_skyCamera;
    Camera m_camera;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        Vector3 dir = player.GetLookDir();
        transform.position = player.GetEyePoint() - dir * m_distance;
        transform.rotation = Quaternion.LookRotation(dir);
        UpdateListner();
    }

    /// <summary>
    /// Does nothing in this stub; the game's camera moves the audio listener here.
    /// </summary>
    void UpdateListner() { }
}

public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}
