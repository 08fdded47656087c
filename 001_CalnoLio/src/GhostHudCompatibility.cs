/*
 * Harmony patches on GUIManager and StaminaBar. The native reticle and throw updates are skipped
 * while a GhostAdapter owns the throw HUD, and the adapter draws its own after
 * GUIManager.LateUpdate. While the local ghost is dead, the stamina bar is refreshed for an
 * observed living player.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CalnoLio
{
    // GhostAdapter.DrawThrowHud is the sole throw indicator.  Prevent the base
    // GUIManager from also drawing its own throw and reticle display.
    internal static class GhostHudCompatibility
    {
        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateReticle))]
        static class NativeReticleDisplay
        {
            /// <summary>
            /// Returning false skips the original method. With no adapter, or one not owning the
            /// HUD, native drawing runs unchanged.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            static bool Prefix() { return GhostAdapter.Instance == null || !GhostAdapter.Instance.OwnsThrowHud; }
        }

        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateThrow))]
        static class NativeThrowDisplay
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            static bool Prefix() { return GhostAdapter.Instance == null || !GhostAdapter.Instance.OwnsThrowHud; }
        }

        [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
        static class ThrowDisplay
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPostfix]
            static void Postfix(GUIManager __instance)
            {
                // This runs after every LateUpdate whenever an adapter exists, whether or not it
                // owns the HUD.
                if (GhostAdapter.Instance != null) GhostAdapter.Instance.DrawThrowHud(__instance);
            }
        }

        // While the local ghost is dead and observes another living player,
        // refresh the stamina bar and its petrify affliction before the base
        // Update runs.
        [HarmonyPatch(typeof(StaminaBar), nameof(StaminaBar.Update))]
        static class ObservedAfflictions
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            static void Prefix(StaminaBar __instance)
            {
                var plugin = Plugin.Instance;
                var local = Character.localCharacter;
                // Any failed guard leaves the base Update to run alone.
                if (plugin == null || plugin.State.Mode != Mode.Ghost || !plugin.State.Armed ||
                    LoadingScreenHandler.loading || local == null || local.data == null || !local.data.dead) return;
                var observed = Character.observedCharacter;
                if (observed == null || observed == local || observed.data == null || observed.data.dead ||
                    observed.refs == null || observed.refs.afflictions == null ||
                    __instance.afflictions == null || __instance.fullBar == null) return;
                // The petrify affliction is refreshed here only when it is absent from the bar's
                // affliction array.
                __instance.ChangeBar();
                if (__instance.petrifyAffliction != null &&
                    Array.IndexOf(__instance.afflictions, __instance.petrifyAffliction) < 0)
                {
                    __instance.petrifyAffliction.ChangeAffliction(__instance);
                    __instance.petrifyAffliction.UpdateAffliction(__instance);
                }
            }
        }
    }
}
