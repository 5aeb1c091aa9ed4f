// Stand-in for the game's building pieces and world objects (assembly_valheim): pieces and the
// hammer's piece table, wear and snow, smelters, fermenters, cooking stations, beehives, sap
// collectors, pickables, plants, fires, and the plain components the prefabs carry. Each keeps its
// state in its ZDO, and works on in Update as time passes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_randomInitBuildRotation;
    public bool m_groundPiece;
    public bool m_allowRotatedOverlap;
    public Requirement[] m_resources = new Requirement[0];
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long id) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, id); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName();
}

/// <summary>What a building tool can build: the hammer's table of pieces.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}

public class WearNTear : MonoBehaviour
{
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_staticPosition;
    public float m_snowBuildup;
    /// <summary>The biome last applied, how often, and to how many renderers, for the status print.</summary>
    public Heightmap.Biome m_biome;
    public int m_biomeUpdates, m_tinted;
    List<Renderer> m_renderers;
    List<Renderer> m_nonSolidRenderers;
    ZNetView m_nview;
    float m_biomeTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_renderers = GetComponentsInChildren<Renderer>(true).ToList();
        m_nonSolidRenderers = new List<Renderer>();
        s_allInstances.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<float>("RPC_SetSnow", RPC_SetSnow);
    }

    void OnDestroy() => s_allInstances.Remove(this);

    void Start() => UpdateBiome();

    void Update()
    {
        m_biomeTimer += Time.deltaTime;
        if (m_biomeTimer < 10f) return;
        m_biomeTimer = 0f;
        UpdateBiome();
    }

    /// <summary>Tints every renderer for the biome the piece stands in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateBiome()
    {
        m_biome = Heightmap.FindBiome(transform.position);
        m_tinted = 0;
        foreach (var r in m_renderers.Concat(m_nonSolidRenderers))
            if (r.gameObject.activeInHierarchy) m_tinted++;
        m_biomeUpdates++;
    }

    void RPC_SetSnow(long sender, float snow) => m_snowBuildup = snow;

    public static List<WearNTear> GetAllInstances() => s_allInstances;
    ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public float GetHealth() => Zdo?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);

    public bool Repair()
    {
        if (Zdo == null || GetHealth() >= m_health) return false;
        Zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }
}

/// <summary>A smelter, kiln, spinning wheel, windmill or refinery: ore queued in its ZDO is turned,
/// one piece each m_secPerProduct, into processed items that drop at its output.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// This stub cooks the queue on every frame, on any machine, and uses no fuel. The game's
    /// smelter runs only for the ZDO's owner, advances by the time stored since its last update,
    /// and burns fuel for each product where it takes fuel.
    /// </summary>
    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || GetQueuedOre() == "") return;
        float timer = GetBakeTimer() + Time.deltaTime;
        if (timer < m_secPerProduct) { SetBakeTimer(timer); return; }
        string ore = GetQueuedOre();
        RemoveOneOre();
        QueueProcessed(ore);
        SpawnProcessed();
        SetBakeTimer(0f);
    }

    ZDO Zdo => m_nview.GetZDO();
    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued);

    /// <summary>Puts ore in the queue, as feeding it does.</summary>
    public void QueueOre(string name)
    {
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
    }

    string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0") : "";

    void RemoveOneOre()
    {
        int n = GetQueueSize();
        if (n == 0) return;
        for (int i = 1; i < n; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set(ZDOVars.s_queued, n - 1);
    }

    void QueueProcessed(string ore)
    {
        var conversion = m_conversion.FirstOrDefault(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == ore);
        if (conversion?.m_to == null) return;
        string to = Utils.GetPrefabName(conversion.m_to.gameObject);
        string queued = Zdo.GetString("SpawnOre");
        if (queued != "" && queued != to) SpawnProcessed();
        Zdo.Set("SpawnOre", to);
        Zdo.Set("SpawnAmount", Zdo.GetInt("SpawnAmount") + 1);
    }

    void SpawnProcessed()
    {
        int amount = Zdo.GetInt("SpawnAmount");
        var prefab = ObjectDB.instance?.GetItemPrefab(Zdo.GetString("SpawnOre"));
        if (amount > 0 && prefab != null)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        }
        Zdo.Set("SpawnOre", "");
        Zdo.Set("SpawnAmount", 0);
    }

    float GetBakeTimer() => Zdo.GetFloat("bakeTimer");
    void SetBakeTimer(float t) => Zdo.Set("bakeTimer", t);
}

public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>What is inside and whether it is ready: fermenting ends m_fermentationDuration
    /// seconds after the start time in the ZDO.</summary>
    public string GetStatus()
    {
        var zdo = m_nview.GetZDO();
        string content = zdo.GetString(ZDOVars.s_content);
        if (content == "") return "empty";
        long started = zdo.GetLong(ZDOVars.s_startTime);
        double seconds = (ZNet.instance.GetTime().Ticks - started) / (double)TimeSpan.TicksPerSecond;
        return content + (seconds > m_fermentationDuration ? " ready" : " fermenting");
    }
}

public class CookingStation : MonoBehaviour
{
    enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Food cooks here whether or not a fire is lit. The game's cooking station advances a slot
    /// only while the fire it needs is burning.
    /// </summary>
    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out bool fuel);
            if (item == "" || status == Status.Burnt) continue;
            time += Time.deltaTime;
            var conv = GetItemConversion(item);
            if (status == Status.NotDone && conv != null && time > conv.m_cookTime)
                SetSlot(i, Utils.GetPrefabName(conv.m_to.gameObject), time, Status.Done, fuel);
            else if (status == Status.Done && m_overCookedItem != null && time > (conv?.m_cookTime ?? 10f) * 2f)
                SetSlot(i, Utils.GetPrefabName(m_overCookedItem.gameObject), time, Status.Burnt, fuel);
            else SetSlot(i, item, time, status, fuel);
        }
    }

    /// <summary>Puts raw food on a free slot, as placing it does.</summary>
    public bool AddFood(string item)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string have, out _, out _, out _);
            if (have != "") continue;
            SetSlot(i, item, 0f, Status.NotDone, true);
            return true;
        }
        return false;
    }

    public string GetSlotText(int slot)
    {
        GetSlot(slot, out string item, out float time, out Status status, out _);
        return item == "" ? "empty" : item + " " + status + " " + time.ToString("0.#") + "s";
    }

    void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool hasFuel)
    {
        var zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slottime" + slot);
        status = (Status)zdo.GetInt("slotstatus" + slot);
        hasFuel = zdo.GetBool("slotfuel" + slot, true);
    }

    void SetSlot(int slot, string itemName, float cookedTime, Status status, bool hasFuel)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slottime" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set("slotfuel" + slot, hasFuel);
    }

    /// <summary>The conversion that cooks this food, found by its raw or its cooked item.</summary>
    ItemConversion GetItemConversion(string itemName) =>
        m_conversion.FirstOrDefault(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == itemName
            || c.m_to != null && Utils.GetPrefabName(c.m_to.gameObject) == itemName);
}

public class Beehive : MonoBehaviour
{
    public int m_maxHoney = 4;
    public int GetHoneyLevel() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level);
}

public class SapCollector : MonoBehaviour
{
    public int m_maxLevel = 10;
    public int GetLevel() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level);
}

/// <summary>Berries, mushrooms and the like: picking gives the item and it grows back after
/// m_respawnTimeMinutes.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || CanBePicked() || m_respawnTimeMinutes <= 0f) return;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        if ((ZNet.instance.GetTime().Ticks - picked) / TimeSpan.TicksPerSecond > m_respawnTimeMinutes * 60f)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    void RPC_SetPicked(long sender, bool picked) => m_nview.GetZDO().Set(ZDOVars.s_picked, picked);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !CanBePicked()) return false;
        // In this stub the picked item goes straight into the user's inventory. The game drops the
        // picked items into the world beside the pickable.
        if (m_itemPrefab != null) user.GetInventory().AddItem(m_itemPrefab, m_amount);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.name : name;
    public string GetHoverText() => GetHoverName() + (CanBePicked() ? "\n[E] Pick" : " (picked)");
}

/// <summary>Objects updated a few at a time rather than every frame.</summary>
public class SlowUpdate : MonoBehaviour
{
    static readonly List<SlowUpdate> s_allInstances = new List<SlowUpdate>();

    protected virtual void Awake() => s_allInstances.Add(this);
    protected virtual void OnDestroy() => s_allInstances.Remove(this);

    public static List<SlowUpdate> GetAllInstaces() => s_allInstances;
}

/// <summary>A sapling or crop: healthy ones grow into their grown prefab after m_growTime.</summary>
public class Plant : SlowUpdate
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold, NoAttachPiece, TooWet }

    public string m_name = "";
    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Status m_status = Status.Healthy;
    ZNetView m_nview;

    protected override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
        // This stub writes the plant time on every Awake. The game writes it only when the ZDO has
        // none yet, so a plant that is loaded again keeps its original start.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || GetStatus() != Status.Healthy) return;
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime);
        if ((ZNet.instance.GetTime().Ticks - planted) / TimeSpan.TicksPerSecond > m_growTime) Grow();
    }

    /// <summary>
    /// This stub never changes m_status itself. The game's plant recomputes its status from sun,
    /// cultivated ground, biome and free space as it grows.
    /// </summary>
    public Status GetStatus() => m_status;

    public GameObject Grow()
    {
        // This stub always grows into the first grown prefab. The game picks one of m_grownPrefabs
        // at random.
        if (m_grownPrefabs.Length == 0 || m_grownPrefabs[0] == null) return null;
        var grown = Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float GetFuel() => GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
}

/// <summary>
/// These components have empty bodies in this stub. The game's versions carry their own behaviour,
/// such as trees and rocks taking damage.
/// </summary>
public class Fire : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class RandomFlyingBird : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class StationExtension : MonoBehaviour { }
public class CircleProjector : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class HoverText : MonoBehaviour { public string m_text = ""; }

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[E] Open";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub opens the container at once. The game's container first checks ward access,
        // whether the chest is private to another player, and whether someone else already has it
        // open.
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
