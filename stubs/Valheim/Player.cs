// Stand-in for the game's local player (assembly_valheim): cheats (god, ghost, fly, no cost),
// skills, status effects, foods, guardian power, stamina, carry weight, known and buildable
// pieces, teleport, death, and the player's own actions: moving and running (PlayerController),
// using what the camera looks at, building, hitting, falling.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    public string m_playerName = "Viking";
    public long m_playerID = 4242;
    public float m_stamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_guardianPowerCooldown;
    public Ship m_controlledShip;
    public PieceTable m_buildPieces;
    public int m_deaths;
    public Vector3 m_spawnPoint;

    bool m_godMode, m_ghostMode, m_debugFly, m_noPlacementCost;
    string m_guardianPower = "";
    float m_teleportCooldown = 1000f;
    Vector3 m_lookDir = Vector3.forward;
    Skills m_skills;
    GameObject m_hovering;
    readonly List<Food> m_foods = new List<Food>();
    readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    readonly List<Piece> m_availablePieces = new List<Piece>();

    protected override void Awake()
    {
        base.Awake();
        m_health = 100f;
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_teleportCooldown += dt;
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (var food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        if (this != m_localPlayer) return;
        m_hovering = FindHover();
        if (TakeInput() && Input.GetKeyDown(KeyCode.E) && m_hovering != null)
            Interact(m_hovering, false, Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool on) => m_godMode = on;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool on) => m_ghostMode = on;
    public bool IsDebugFlying() => m_debugFly;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool NoCostCheat() => m_noPlacementCost;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;

    public string GetGuardianPowerName() => m_guardianPower;
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianPowerCooldown = 0f;
    }

    public List<Food> GetFoods() => m_foods;
    public void ClearFood() => m_foods.Clear();
    public Ship GetControlledShip() => m_controlledShip;
    public float GetStamina() => m_stamina;
    /// <summary>
    /// This stub returns the field as it is. The game's GetMaxCarryWeight also lets active status
    /// effects change the limit.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(string name) => m_knownRecipes.Add(name);
    public List<Piece> GetBuildPieces() => m_availablePieces;
    public GameObject GetHoverObject() => m_hovering;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>Teleports at once; refused while the last teleport is less than two seconds old.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleportCooldown < 2f) return false;
        m_teleportCooldown = 0f;
        // In this stub the player moves at once. The game only marks the player as teleporting and
        // moves them after the destination area has loaded.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>Dying lowers every skill (or, with the hardcore key, clears them), then the player
    /// comes back at the spawn point with full health and no food.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_deaths++;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset)) m_skills.Clear();
        else m_skills.OnDeath();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
        // In this stub the same player object stays and keeps its inventory. In the game, dying
        // leaves the carried items in a tombstone and a new player object is spawned.
        transform.position = m_spawnPoint;
        SetHealth(GetMaxHealth());
        Message(MessageHud.MessageType.Center, "You died");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() =>
        (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !InventoryGui.IsVisible() && !Minimap.IsOpen();

    internal void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "New piece: " + piece.m_name);
    }

    /// <summary>The pieces of the hammer's table this player can build now.</summary>
    internal void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        bool all = m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked));
        foreach (var go in m_buildPieces.m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (all || m_knownRecipes.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
    }

    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    /// <summary>What the camera's ray meets first within reach, the player's own colliders skipped.</summary>
    GameObject FindHover()
    {
        var cam = GameCamera.instance;
        if (cam == null) return null;
        float best = float.MaxValue;
        GameObject found = null;
        foreach (var hit in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= best || hit.collider.transform.IsChildOf(transform)) continue;
            best = hit.distance;
            found = Vector3.Distance(hit.point, GetEyePoint()) <= m_maxInteractDistance ? hit.collider.gameObject : null;
        }
        return found;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    /// <summary>Builds a piece this player can build, paying its cost unless building is free.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!m_availablePieces.Contains(piece))
        {
            Message(MessageHud.MessageType.Center, "You can't build " + piece.m_name + " yet");
            return false;
        }
        if (!m_noPlacementCost)
        {
            foreach (var req in piece.m_resources)
                if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                {
                    Message(MessageHud.MessageType.Center, "Missing " + req.m_resItem.m_itemData.m_shared.m_name);
                    return false;
                }
            foreach (var req in piece.m_resources)
                if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        var built = Instantiate(piece.gameObject, pos, rot);
        built.GetComponent<Piece>()?.SetCreator(m_playerID);
        Message(MessageHud.MessageType.TopLeft, "Built " + Localization.instance.Localize(piece.m_name));
        return true;
    }

    /// <summary>One swing at a creature with what is in hand: its damage and push, and wear on it.</summary>
    public void Attack(Character target)
    {
        var weapon = GetCurrentWeapon();
        var hit = new HitData();
        if (weapon != null)
        {
            hit.m_damage = weapon.m_shared.m_damages;
            hit.m_pushForce = weapon.m_shared.m_attackForce;
            if (weapon.m_shared.m_useDurability)
                weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        }
        else hit.m_damage.m_blunt = 5f;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(this);
        target.Damage(hit);
    }

    /// <summary>A fall: eight points of damage for each metre past four.</summary>
    public void Fall(float meters)
    {
        if (meters <= 4f) return;
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = (meters - 4f) * 8f;
        Damage(hit);
    }
}

/// <summary>Turns the player's keys into movement: W walks forward, with Left Shift it runs, which
/// uses stamina and is not possible while encumbered or out of stamina. The captured mouse turns the
/// player's look unless a window is open.</summary>
public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (Cursor.lockState == CursorLockMode.Locked && !InInventoryEtc())
        {
            Vector3 look = m_character.GetLookDir();
            Vector3 right = Vector3.Cross(Vector3.up, look);
            m_character.SetLookDir(Quaternion.AngleAxis(Input.GetAxis("Mouse X"), Vector3.up) * (Quaternion.AngleAxis(-Input.GetAxis("Mouse Y"), right) * look));
        }
        if (!TakeInput() || !Input.GetKey(KeyCode.W)) return;
        bool run = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && !m_character.IsEncumbered() && m_character.GetStamina() > 0f;
        float speed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        if (run) m_character.UseStamina(m_character.m_runStaminaDrain * Time.deltaTime);
        m_character.transform.position += m_character.transform.forward * speed * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() =>
        (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen();
}
