// Stand-in for the game's network layer (assembly_valheim): ZNet, ZDOs with their values, ZDOMan,
// ZNetView with local RPCs, ZNetScene with its prefabs. One machine: every RPC is
// delivered here, and this session owns what it creates.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash of a string that is the same on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text ?? "") hash = hash * 33 + c;
            return hash;
        }
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    internal bool m_valid = true;
    long m_owner;
    Vector3 m_position;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public bool IsValid() => m_valid;

    /// <summary>
    /// A value stored under one type is converted here when it is read as another type. The game's
    /// ZDO keeps ints, floats, longs, strings and the rest in separate tables, so there such a read
    /// gives the default.
    /// </summary>
    T Get<T>(int hash, T defaultValue)
    {
        if (!m_values.TryGetValue(hash, out var v)) return defaultValue;
        if (v is T t) return t;
        try { return (T)Convert.ChangeType(v, typeof(T)); } catch { return defaultValue; }
    }

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);

    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
}

/// <summary>The names of the ZDO values the game keeps, as their hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// This ID is fixed in this stub. The game's ZDOMan generates a new session ID when it is
    /// created.
    /// </summary>
    static long s_sessionID = 1001;
    uint m_nextId = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner != 0 ? owner : s_sessionID, m_nextId++) };
        zdo.SetOwner(owner);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO CreateNewZDO(Vector3 position) => CreateNewZDO(position, s_sessionID);
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent = true;
    /// <summary>While set, a new view makes no ZDO: the object stays out of the network.</summary>
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_zdo.Persistent = m_persistent;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the RPC here at once: every peer of this one-machine game is this one.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }

    /// <summary>Removes the object from the world, its ZDO with it.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p != null) return p;
        p = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(g => g != null && g.name.GetStableHashCode() == hash);
        if (p != null) m_namedPrefabs[hash] = p;
        return p;
    }

    /// <summary>Makes a prefab known by its name, as a registration of a modded prefab does.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        // This stub destroys the ZDO no matter who owns it. The game's ZNetScene destroys the ZDO
        // only when this session owns it.
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
    }

    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;
        public PlatformUserID(string platform, string id) { m_platform = platform; m_userID = id; }
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public bool m_isServer = true;
    public bool m_isAdmin;
    public string m_worldName = "";
    public double m_netTime = 2040;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly List<string> m_bannedList = new List<string>();
    public int m_saves;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public string GetWorldName() => m_worldName;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;

    /// <summary>
    /// Only counts calls in this stub; the game's ZNet.Save writes the world to disk.
    /// </summary>
    public void Save(bool sync) => m_saves++;

    /// <summary>The player with this name, user id or character id, as kick and ban look them up.</summary>
    public PlayerInfo? FindPlayer(string who) => m_players.Cast<PlayerInfo?>().FirstOrDefault(p =>
        p.Value.m_name == who || p.Value.m_userInfo.m_id.ToString() == who || p.Value.m_userInfo.m_id.m_userID == who);

    /// <summary>
    /// Kicking in this stub only removes the entry from m_players. The game's ZNet disconnects that
    /// player's peer.
    /// </summary>
    public bool Kick(string who)
    {
        var p = FindPlayer(who);
        if (p == null || p.Value.m_name == Player.m_localPlayer?.GetPlayerName()) return false;
        m_players.Remove(p.Value);
        return true;
    }

    public bool Ban(string who)
    {
        var p = FindPlayer(who);
        string id = p != null ? p.Value.m_userInfo.m_id.ToString() : who;
        if (!m_bannedList.Contains(id)) m_bannedList.Add(id);
        if (p != null) Kick(who);
        return true;
    }

    public bool Unban(string who) => m_bannedList.Remove(who);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}
