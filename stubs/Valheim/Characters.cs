// Stand-in for the game's characters (assembly_valheim): Character with health, level, tameness,
// damage, push and stagger; Humanoid; HitData; Tameable, Growup and the AI that moves creatures.
// No physics engine: a push moves a character by force over mass, a chase moves it towards its
// target at its speed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (var c in Character.GetAllCharacters())
            if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().m_uid == m_attacker) return c;
        return null;
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_mass = 10f;
    public float m_staggerDamageFactor = 0.5f;

    internal ZNetView m_nview;
    protected SEMan m_seman;
    protected bool m_dead;
    /// <summary>What the last hit did, for the status print: damage, push distance and staggers.</summary>
    public float m_lastDamage, m_lastPush;
    public int m_staggers;
    float m_staggerDamage;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public int GetLevel() => Zdo?.GetInt(ZDOVars.s_level, 1) ?? 1;
    public void SetLevel(int level)
    {
        Zdo?.Set(ZDOVars.s_level, Mathf.Max(1, level));
        SetHealth(GetMaxHealth());
    }
    public float GetMaxHealth() => m_health * GetLevel();
    public float GetHealth() => Zdo?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? m_health;
    public void SetHealth(float health) => Zdo?.Set(ZDOVars.s_health, Mathf.Max(0f, health));
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public bool IsTamed() => Zdo?.GetBool(ZDOVars.s_tamed) ?? false;
    public void SetTamed(bool tamed) => Zdo?.Set(ZDOVars.s_tamed, tamed);

    /// <summary>Takes a hit: damage, then a push by force over mass, then stagger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || (this is Player p && p.InGodMode())) return;
        // The whole total comes off health here, unlike the game, where the character's damage
        // modifiers scale each damage type before health drops.
        m_lastDamage = hit.GetTotalDamage();
        SetHealth(GetHealth() - m_lastDamage);
        Vector3 dir = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized;
        m_lastPush = hit.m_pushForce / m_mass;
        transform.position += dir * m_lastPush;
        m_staggerDamage += m_lastDamage * hit.m_staggerMultiplier;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggers++;
            m_staggerDamage = 0f;
        }
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName() + (IsTamed() ? " (tamed)" : "");
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>The first weapon carried, or else the first tool, which the stand-in treats as the one in hand.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        var items = m_inventory.GetAllItems();
        return items.FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            ?? items.FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool);
    }
}

public class Tameable : MonoBehaviour
{
    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_character.GetComponent<BaseAI>()?.SetAlerted(false);
    }

    /// <summary>Every tameable creature within the radius, as the tame command does.</summary>
    public static int TameAllInArea(Vector3 point, float radius)
    {
        int n = 0;
        foreach (var t in FindObjectsByType<Tameable>(FindObjectsSortMode.None))
            if (Vector3.Distance(t.transform.position, point) <= radius && t.m_character != null && !t.m_character.IsTamed())
            {
                t.Tame();
                n++;
            }
        return n;
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    GameObject GetPrefab() => m_grownPrefab;
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected bool m_alerted;
    protected bool m_aggravated;
    protected Character m_targetCreature;
    /// <summary>How far this creature moved in its last update.</summary>
    public float m_moved;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        m_moved = 0f;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => true;

    public void StopMoving() => m_moved = 0f;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAggravated() => m_aggravated;

    protected void MoveTowards(Vector3 point, float speed, float dt)
    {
        // The creature steps straight along XZ with no pathfinding or collision, unlike the game's
        // AI, which routes around terrain and obstacles.
        Vector3 d = point - transform.position;
        d.y = 0f;
        float step = Mathf.Min(d.magnitude, speed * dt);
        if (step <= 0f) return;
        transform.position += d.normalized * step;
        transform.rotation = Quaternion.LookRotation(d);
        m_moved = step;
    }

    /// <summary>Makes the neutral creatures within the radius hostile, as the aggravate command does.</summary>
    public static int AggravateAllInArea(Vector3 point, float radius)
    {
        int n = 0;
        foreach (var ai in FindObjectsByType<BaseAI>(FindObjectsSortMode.None))
            if (Vector3.Distance(ai.transform.position, point) <= radius && !ai.m_aggravated && ai.m_character != null
                && ai.m_character.m_faction == Character.Faction.AnimalsVeg)
            {
                ai.m_aggravated = true;
                n++;
            }
        return n;
    }
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 20f;
    public float m_attackRange = 1.5f;

    /// <summary>Hunts the local player: a hostile creature that sees the player runs at them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        Player player = Player.m_localPlayer;
        bool hostile = !m_character.IsTamed() && (m_character.m_faction != Character.Faction.AnimalsVeg || m_aggravated)
            && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs) || m_aggravated);
        if (player == null || !hostile || player.InGhostMode() || player.IsDead()
            || Vector3.Distance(player.transform.position, transform.position) > m_viewRange)
        {
            m_targetCreature = null;
            return true;
        }
        m_targetCreature = player;
        m_alerted = true;
        if (Vector3.Distance(player.transform.position, transform.position) > m_attackRange)
            MoveTowards(player.transform.position, m_character.m_runSpeed, dt);
        return true;
    }
}
