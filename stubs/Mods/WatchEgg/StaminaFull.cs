// Stand-in for the StaminaFull mod (Sapphire009.StaminaFull), the second plugin of the WatchEgg assembly.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

/// <summary>Keeps a living character's stamina full and turns away new statuses and thorns.</summary>
[BepInPlugin("Sapphire009.StaminaFull", "StaminaFull", "1.0.0")]
public class StaminaFull : BaseUnityPlugin
{
    void Awake() => new Harmony("Sapphire009.StaminaFull").PatchAll();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanApplyProtection(Character character) => character != null && character.data != null && !character.data.dead;

    static bool Protected(Component afflictions) => afflictions != null && CanApplyProtection(afflictions.GetComponentInParent<Character>());

    [HarmonyPatch(typeof(CharacterData), "Update")]
    static class CharacterStaminaPatch
    {
        static void Postfix(CharacterData __instance)
        {
            Character character = __instance.GetComponent<Character>();
            if (character != null && character.IsLocal && CanApplyProtection(character)) __instance.currentStamina = 1f;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus", new[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    public static class CharacterAfflictionsAddStatusPatch
    {
        static bool Prefix(CharacterAfflictions __instance, float __1) => __1 <= 0f || !Protected(__instance);
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddThorn", new[] { typeof(Vector3), typeof(int) })]
    public static class CharacterAfflictionsAddThornPositionPatch
    {
        static bool Prefix(CharacterAfflictions __instance) => !Protected(__instance);
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddThorn", new[] { typeof(int), typeof(ushort), typeof(bool) })]
    public static class CharacterAfflictionsAddThornIndexPatch
    {
        static bool Prefix(CharacterAfflictions __instance) => !Protected(__instance);
    }
}
