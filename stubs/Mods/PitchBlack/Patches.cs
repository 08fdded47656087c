// Stand-in for the Pitch Black mod's Harmony patches on the game (darkness hooks and the hip lantern hooks).
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pitch_Black_PEAK
{
    /// <summary>The level's baked ambient light fades with the darkness.</summary>
    [HarmonyPatch(typeof(LightVolume), "SetShaderVars")]
    static class Patch_LightVolume_SetShaderVars
    {
        static void Postfix(LightVolume __instance)
        {
            if (PitchBlackRuntime.ShouldApplyModEffects()) Shader.SetGlobalFloat("_LightVolumeStrength", __instance.strength * (1f - EnvironmentController.Weight));
        }
    }

    /// <summary>A light volume that comes up makes the darkness rescan the level's lights.</summary>
    [HarmonyPatch(typeof(LightVolume), "Start")]
    static class Patch_LightVolume_Start
    {
        static void Postfix() { if (PitchBlackRuntime.ShouldApplyModEffects()) EnvironmentController.ForceFullSyncRebuild(); }
    }

    /// <summary>Lava keeps glowing in the dark: its glow rises as the rest darkens.</summary>
    [HarmonyPatch(typeof(LavaPost), "LateUpdate")]
    static class Patch_LavaPost
    {
        static void Postfix(LavaPost __instance)
        {
            if (PitchBlackRuntime.ShouldApplyModEffects()) Shader.SetGlobalFloat("_LavaGlow", __instance.glow * (1f + EnvironmentController.Weight));
        }
    }

    /// <summary>A new segment brings new suns and light volumes.</summary>
    [HarmonyPatch(typeof(MapHandler), "CampfireLit")]
    static class Patch_MapHandler_Segment
    {
        static void Postfix() { if (PitchBlackRuntime.ShouldApplyModEffects()) EnvironmentController.ForceFullSyncRebuild(); }
    }

    /// <summary>Stowing a lantern records its state for the hip lantern and keeps it from being snuffed.</summary>
    [HarmonyPatch(typeof(Item), "OnStash")]
    static class Patch_Item_OnStash_HipLantern
    {
        static void Prefix(Item __instance)
        {
            if (!PitchBlackRuntime.ShouldApplyModEffects()) return;
            HipLanternInventory.Stashing = true;
            HipLanternInventory.PreserveHolsterState(__instance, __instance.holderCharacter);
        }
        static void Finalizer() { HipLanternInventory.Stashing = false; }
    }

    [HarmonyPatch(typeof(Lantern), "SnuffLantern")]
    static class Patch_Lantern_Snuff_HipLantern
    {
        static bool Prefix() { return !HipLanternInventory.Stashing; }
    }

    /// <summary>Lighting or snuffing a held lantern updates its slot's hip state.</summary>
    [HarmonyPatch(typeof(Lantern), "LightLantern")]
    static class Patch_Lantern_LightLantern
    {
        static void Postfix(Lantern __instance, bool __0)
        {
            if (PitchBlackRuntime.ShouldApplyModEffects()) HipLanternInventory.SyncHeld(__instance, __instance.lit);
        }
    }

    /// <summary>Lanterns shine in the mod's colour and intensity whenever their item changes state.</summary>
    [HarmonyPatch(typeof(Item), "SetState")]
    static class Patch_Item_SetState_LanternColor
    {
        static readonly Dictionary<Lantern, float> native = new Dictionary<Lantern, float>();

        static void Postfix(Item __instance)
        {
            Lantern lantern = __instance.GetComponent<Lantern>();
            if (lantern == null || lantern.lanternLight == null || !PitchBlackRuntime.ShouldApplyModEffects()) return;
            lantern.lanternLight.color = __instance.data != null ? HipLanternInventory.ReadColor(__instance.data) : PluginSettings.LanternColor;
            if (!native.ContainsKey(lantern)) native.Add(lantern, lantern.baseIntensity);
            lantern.baseIntensity = PluginSettings.LanternIntensity;
        }

        internal static void Restore()
        {
            foreach (KeyValuePair<Lantern, float> entry in native) if (entry.Key != null) entry.Key.baseIntensity = entry.Value;
            native.Clear();
        }
    }
}
