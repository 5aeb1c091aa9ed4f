// Stand-in for the game's items (assembly_valheim): item drops and their data, the inventory with
// stacks and weight, ObjectDB with items and status effects, the premade item sets, and ships.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public HitData.DamageTypes m_damages;
            public float m_attackForce;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            return copy;
        }
    }

    static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    void OnDestroy() => s_instances.Remove(this);

    public static List<ItemDrop> GetInstances() => s_instances;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user.GetInventory().AddItem(m_itemData.Clone())) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    /// <summary>
    /// Items here have no grid position. The game's inventory places each stack on a free cell of
    /// its width-by-height grid.
    /// </summary>
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Stacks onto items of the same name and quality first, then takes free slots;
    /// false (and nothing added) when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(i => Same(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
            + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory.Where(i => Same(i, item)))
        {
            int n = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }

    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) break;
        }
    }

    public void RemoveAll() => m_inventory.Clear();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g != null && g.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public class ItemSets : MonoBehaviour
{
    [Serializable]
    public class SetItem
    {
        public string m_item;
        public int m_quality = 1;
        public int m_stack = 1;
    }

    public static ItemSets instance;
    public Dictionary<string, List<SetItem>> m_sets = new Dictionary<string, List<SetItem>>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public List<string> GetSetNames() => m_sets.Keys.ToList();

    /// <summary>Gives the player a set; with dropCurrentItems their own items go to the ground first.</summary>
    public bool TryGetSet(string name, bool dropCurrentItems)
    {
        var player = Player.m_localPlayer;
        if (player == null || !m_sets.TryGetValue(name, out var set)) return false;
        var inventory = player.GetInventory();
        if (dropCurrentItems)
        {
            foreach (var item in inventory.GetAllItems().ToList())
                if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward, Quaternion.identity);
            inventory.RemoveAll();
        }
        foreach (var entry in set)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(entry.m_item);
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = entry.m_quality;
            item.m_stack = entry.m_stack;
            item.m_durability = item.GetMaxDurability();
            inventory.AddItem(item);
        }
        return true;
    }
}

/// <summary>A ship: using it takes (or gives up) the helm; while steered it sails with the wind.</summary>
public class Ship : MonoBehaviour, Hoverable, Interactable
{
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 0.5f;
    /// <summary>The speed it made in the last frame, metres a second.</summary>
    public float m_speed;

    /// <summary>
    /// This stub moves the ship by setting its transform each frame, at a speed that comes from the
    /// wind alone (0.05 × 0.5 × 100 = 2.5 m/s when there is no EnvMan), and puts the player a metre
    /// above it. The game's ship is moved by forces on its rigidbody.
    /// </summary>
    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.GetControlledShip() != this) { m_speed = 0f; return; }
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        m_speed = m_sailForceFactor * wind * 100f;
        transform.position += transform.forward * m_speed * Time.deltaTime;
        player.transform.position = transform.position + Vector3.up;
    }

    public string GetHoverName() => "Ship";
    public string GetHoverText() => "Ship\n[E] Steer";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        p.m_controlledShip = p.m_controlledShip == this ? null : this;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
