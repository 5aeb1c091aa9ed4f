using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>Reapplies walk speed, jump height, size and ship speed every frame, because the game
    /// keeps resetting those from its own values; also keeps gear repaired when that is on.</summary>
    internal class Fun : MonoBehaviour
    {
        /// <summary>
        /// A tweak takes effect only when its own setting is on and the game allows cheats. Turning
        /// either off is enough to stop it.
        /// </summary>
        internal static bool On(ConfigEntry<bool> entry) => entry.Value && Cheats.Allowed;

        /// <summary>
        /// When cheats are not allowed, each multiplier falls back to 1, so the values below go
        /// back to the game's own.
        /// </summary>
        internal static float Size => Cheats.Allowed ? Plugin.FunSize.Value : 1f;
        internal static float Jump => Cheats.Allowed ? Plugin.FunJump.Value : 1f;
        internal static float Speed => Cheats.Allowed ? Plugin.FunSpeed.Value : 1f;
        internal static float ShipSpeed => Cheats.Allowed ? Plugin.FunShip.Value : 1f;

        Ship _ship;
        float _sailForce;
        float _rowForce;

        Player _player;
        float _speed, _walk, _run, _crouch, _swim;
        float _jump, _jumpForward;
        bool _moved, _scaled;
        float _repairTimer;

        void Update()
        {
            var player = Player.m_localPlayer;
            if (player != _player) { _moved = _scaled = false; } // new character, fresh baseline
            _player = player;
            if (player == null) return;

            float speedMul = Speed;
            float jumpMul = Jump;
            bool changed = speedMul != 1f || jumpMul != 1f;
            // The baseline is read only while nothing is scaled. Once scaled, the fields hold
            // multiplied values, and reading them again would compound the effect: run speed 5 at
            // ×2 becomes 10, then 20.
            if (!_moved)
            {
                _speed = player.m_speed; _walk = player.m_walkSpeed; _run = player.m_runSpeed;
                _crouch = player.m_crouchSpeed; _swim = player.m_swimSpeed;
                _jump = player.m_jumpForce; _jumpForward = player.m_jumpForceForward;
            }
            // When the multipliers return to 1 while still marked as moved, the baseline is
            // written back once. After that, _moved is false and the fields are left to the game.
            if (changed || _moved)
            {
                player.m_speed = _speed * speedMul;
                player.m_walkSpeed = _walk * speedMul;
                player.m_runSpeed = _run * speedMul;
                player.m_crouchSpeed = _crouch * speedMul;
                player.m_swimSpeed = _swim * speedMul;
                player.m_jumpForce = _jump * jumpMul;
                player.m_jumpForceForward = _jumpForward * jumpMul;
                _moved = changed;
            }

            // Size is set every frame; once it is back to 1 the proper size is restored one last
            // time and then left alone.
            float size = Size;
            if (size != 1f || _scaled)
            {
                var want = Vector3.one * size;
                // The scale is written only when it differs, so an unchanged size costs no
                // transform change each frame.
                if (player.transform.localScale != want) player.transform.localScale = want;
                _scaled = size != 1f;
            }

            UpdateShip(player.GetControlledShip());

            // The timer keeps counting down while the tweak is off, so turning it on repairs on
            // the very next frame.
            _repairTimer -= Time.deltaTime;
            if (_repairTimer <= 0f && On(Plugin.FunNoWear))
            {
                // Repairs at most twice a second, not every frame.
                _repairTimer = 0.5f;
                foreach (var item in player.GetInventory().GetAllItems())
                    if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                        item.m_durability = item.GetMaxDurability();
            }
        }

        /// <summary>Scales the sail and rowing force of the ship being steered from the values it had
        /// when steering began, and puts them back when another ship, or none, is steered.</summary>
        void UpdateShip(Ship ship)
        {
            // The old ship is restored before the new one is read. A ship left earlier is
            // therefore back at its own values when steered again.
            if (ship != _ship)
            {
                if (_ship != null) { _ship.m_sailForceFactor = _sailForce; _ship.m_backwardForce = _rowForce; }
                _ship = ship;
                if (ship != null) { _sailForce = ship.m_sailForceFactor; _rowForce = ship.m_backwardForce; }
            }
            if (ship == null) return;

            // The owner of the ship simulates it, so take ownership when the speed is changed.
            float speed = ShipSpeed;
            var nview = ship.GetComponent<ZNetView>();
            // Ownership is claimed only when the speed actually differs from 1.
            if (!Mathf.Approximately(speed, 1f) && nview != null && nview.IsValid() && !nview.IsOwner())
                nview.ClaimOwnership();

            // This is written even at ×1, which puts back the forces read when steering began.
            ship.m_sailForceFactor = _sailForce * speed;
            ship.m_backwardForce = _rowForce * speed;
        }
    }

    /// <summary>Infinite stamina for the local player.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    static class InfiniteStaminaPatch
    {
        /// <summary>
        /// Returning false skips the game's stamina use, and only for the local player.
        /// </summary>
        static bool Prefix(Player __instance) =>
            __instance != Player.m_localPlayer || !Fun.On(Plugin.FunStamina);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
    static class NoWeightLimitPatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // This only turns an encumbered result into false; it never makes anyone encumbered.
            if (__result && __instance == Player.m_localPlayer && Fun.On(Plugin.FunNoWeight)) __result = false;
        }
    }

    /// <summary>Everything that happens to an attack, taken in one patch so the order of effect
    /// is decided in one place and is easy to see.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class HitPatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            // With no hit or no cheats, the game handles the damage unchanged.
            if (hit == null || !Cheats.Allowed) return true;
            var player = Player.m_localPlayer;
            if (player == null) return true;

            // What hits you.
            if (__instance == player)
                return !(hit.m_hitType == HitData.HitType.Fall && Plugin.FunNoFall.Value);

            // What you hit. Other players are never touched.
            if (__instance.IsPlayer() || hit.GetAttacker() != player) return true;

            // Ten times the target's own health on top, so it is one hit on anything.
            if (Plugin.FunOneHit.Value)
                hit.m_damage.m_damage += __instance.GetMaxHealth() * 10f + 10000f;
            // A push of 5 becomes max(5, 20) × 10 = 200, and a push of 50 becomes 500. One hit on
            // a target with 100 max health adds 100 × 10 + 10000 = 11000 damage.
            if (Plugin.FunKnockback.Value)
            {
                // A weapon with little or no push still sends the target flying.
                hit.m_pushForce = Mathf.Max(hit.m_pushForce, 20f) * 10f;
                hit.m_staggerMultiplier *= 10f;
            }
            return true;
        }
    }

    /// <summary>
    /// Patched by name, because the method is not public.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    static class InstantCraftingPatch
    {
        static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

        static void Prefix(InventoryGui __instance)
        {
            // Only a craft already under way, with the timer above zero, is pushed forward.
            // Opening the window with nothing crafting is left alone.
            if (CraftTimer(__instance) > 0f && Fun.On(Plugin.FunInstantCraft))
                CraftTimer(__instance) = 1000f;
        }
    }

    /// <summary>Keeps the ambient light from dropping below a floor, so nights and caves stay readable.</summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    static class NightVisionPatch
    {
        /// <summary>
        /// The property ID is looked up once rather than on every environment change.
        /// </summary>
        static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");
        static readonly Color Floor = new Color(0.55f, 0.55f, 0.6f);

        /// <summary>
        /// Runs after the game has set its own ambient light, so the floor is applied last.
        /// </summary>
        static void Postfix()
        {
            if (!Fun.On(Plugin.FunNightVision)) return;
            var ambient = RenderSettings.ambientLight;
            // Each channel is raised on its own, and alpha is kept. (0.2, 0.7, 0.1) becomes (0.55,
            // 0.7, 0.6).
            ambient = new Color(Mathf.Max(ambient.r, Floor.r), Mathf.Max(ambient.g, Floor.g), Mathf.Max(ambient.b, Floor.b), ambient.a);
            RenderSettings.ambientLight = ambient;
            // The shader global is set as well, so shaders reading _AmbientColor get the same
            // raised value.
            Shader.SetGlobalColor(AmbientColor, ambient);
        }
    }
}
