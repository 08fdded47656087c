// Stand-in for the Chainbound mod's Harmony patches: chained landing damage and fall protection on the game's characters.
using HarmonyLib;
using UnityEngine;

namespace Chainbound
{
    public partial class ChainboundPlugin
    {
        /// <summary>A chained character that lands after falling takes the chain's speed-based damage.</summary>
        [HarmonyPatch(typeof(CharacterMovement), "Update")]
        static class CharacterMovementCheckFallDamagePatch
        {
            static void Prefix(CharacterMovement __instance)
            {
                ChainboundPlugin plugin = Instance;
                Character character = __instance.GetComponent<Character>();
                if (plugin == null || !plugin.ShouldRunHostEnabledGameplay() || !plugin.Landed(character)) return;
                plugin.ApplySpeedBasedFallDamage(character, 0f, "movement");
            }
        }

        /// <summary>A chained character torn off a wall while falling takes the chain's speed-based damage.</summary>
        [HarmonyPatch(typeof(CharacterClimbing), "StopAnyClimbing")]
        static class CharacterClimbingCheckFallDamagePatch
        {
            static void Prefix(CharacterClimbing __instance)
            {
                ChainboundPlugin plugin = Instance;
                Character character = __instance.GetComponent<Character>();
                if (plugin == null || !plugin.ShouldRunHostEnabledGameplay() || !plugin.IsChained(character) || !character.data.isClimbing) return;
                plugin.ApplySpeedBasedFallDamage(character, 0f, "climbing");
            }
        }

        readonly System.Collections.Generic.Dictionary<Character, bool> _wasGrounded = new System.Collections.Generic.Dictionary<Character, bool>();

        /// <summary>True once when a chained character becomes grounded again.</summary>
        bool Landed(Character character)
        {
            if (!IsChained(character) || character.data == null) return false;
            bool grounded = character.data.isGrounded;
            bool landed = grounded && _wasGrounded.TryGetValue(character, out bool was) && !was;
            _wasGrounded[character] = grounded;
            return landed;
        }
    }

    /// <summary>While the chain protects a character, its fall injuries are dropped; a landed injury briefly shields it from a second one.</summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus", new[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    static class CharacterAfflictionsAddStatusPatch
    {
        static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE __0, ref float __1)
        {
            ChainboundPlugin plugin = ChainboundPlugin.Instance;
            if (plugin != null && __0 == CharacterAfflictions.STATUSTYPE.Injury && __1 > 0f && plugin.InFallProtection && plugin.IsChained(__instance.character)) __1 = 0f;
        }

        static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE __0, float __1)
        {
            ChainboundPlugin plugin = ChainboundPlugin.Instance;
            if (plugin != null && __0 == CharacterAfflictions.STATUSTYPE.Injury && __1 > 0f && plugin.IsChained(__instance.character)) plugin.ProtectClimb(0.5f);
        }
    }
}
