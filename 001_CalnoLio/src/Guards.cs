/*
 * Harmony patches that pass item pickup, inventory, dropping, carrying, breaking, death and some
 * input and UI paths through the plugin's current mode and pairing state. When Plugin.Instance is
 * null, every prefix lets the original method run and the postfixes change nothing. A prefix that
 * returns false skips the original method, and several prefixes use Priority.First so they run
 * ahead of other prefixes. Ghost observers are blocked from interacting, using items, pinging,
 * assisting characters and receiving items. Egg mode sends egg items through EggCompatibility, and
 * Coop mode allows carrying only within armed pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace CalnoLio
{
    static class Guards
    {
        [HarmonyPatch(typeof(Item), "Interact")] static class Interact
        {
            /// <summary>
            /// Returning false cancels the interaction whenever CanPickup refuses this character.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(Item __instance, Character __0)
            {
                return Plugin.Instance == null || Plugin.Instance.CanPickup(__instance, __0);
            }
        }

        [HarmonyPatch(typeof(Item), "IsInteractible")]
        static class Interactible
        {
            /// <summary>
            /// This postfix can only switch the result off, so the game's own interactible checks
            /// still decide in every other case.
            /// </summary>
            [HarmonyPostfix] static void Postfix(Item __instance, Character __0, ref bool __result)
            {
                if (Plugin.Instance != null && !Plugin.Instance.CanPickup(__instance, __0)) __result = false;
            }
        }

        [HarmonyPatch(typeof(Item), "RequestPickup")] static class HostPickup
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(Item __instance, PhotonView __0)
            {
                var p = Plugin.Instance;
                // The requester is found through its PhotonView; if there is no Character,
                // CanPickup is asked with null.
                var c = __0 == null ? null : __0.GetComponent<Character>();
                if (p == null || p.CanPickup(__instance, c)) return true;
                // Before the original is skipped, a refused requester is sent DenyPickupRPC on its
                // owner's connection.
                if (__instance.photonView != null && c != null && c.player != null)
                    __instance.photonView.RPC("DenyPickupRPC", c.player.photonView.Owner);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "AddItem")]
        static class Inventory
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(Player __instance, ushort __0, ItemInstanceData __1, ref ItemSlot __2, ref bool __result)
            {
                var p = Plugin.Instance;
                // Observers never receive items: the slot out value is set to null, AddItem
                // reports false, and the original method is skipped.
                if (p != null && p.IsGhostObserver(__instance.character))
                {
                    __2 = null; __result = false; return false;
                }
                Item item;
                // Items that are not eggs, unknown item ids, or any mode other than Egg fall
                // through to the normal AddItem.
                if (p == null || p.State.Mode != Mode.Egg || !ItemDatabase.TryGetItem(__0, out item) || !Plugin.IsEgg(item)) return true;
                __2 = null; __result = false;
                // Even a refused egg makes the prefix return false, so the original AddItem never
                // adds it. The result stays false unless GrantHands succeeds.
                if (p.State.CanPickup(Plugin.GuidOf(__1), Plugin.Actor(__instance.character)))
                    __result = EggCompatibility.GrantHands(__instance, item, __1, out __2, true);
                return false;
            }
            /// <summary>
            /// Picked runs after every successful add, including eggs granted by the prefix,
            /// because Harmony still runs postfixes when a prefix skips the original.
            /// </summary>
            [HarmonyPostfix] static void Postfix(ItemInstanceData __1, bool __result) { if (__result && Plugin.Instance != null) Plugin.Instance.Picked(__1); }
        }

        [HarmonyPatch(typeof(Interaction), "LateUpdate")] static class ObserverInteractionUpdate
        {
            /// <summary>
            /// Skipping LateUpdate and DoInteraction for a local observer stops the game from both
            /// selecting and triggering interactions.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix() { return Plugin.Instance == null || !Plugin.Instance.IsGhostObserver(Character.localCharacter); }
        }

        [HarmonyPatch(typeof(Interaction), "DoInteraction")] static class ObserverInteraction
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix() { return Plugin.Instance == null || !Plugin.Instance.IsGhostObserver(Character.localCharacter); }
        }

        [HarmonyPatch(typeof(CharacterItems), "DoUsing")] static class ObserverUse
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(CharacterItems __instance) { return Plugin.Instance == null || !Plugin.Instance.IsGhostObserver(__instance.GetComponent<Character>()); }
        }

        [HarmonyPatch(typeof(PointPinger), "DoPing")] static class ObserverPing
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(PointPinger __instance) { return Plugin.Instance == null || !Plugin.Instance.IsGhostObserver(__instance.character); }
        }

        [HarmonyPatch] static class ObserverAssist
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(Character __0) { return Plugin.Instance == null || !Plugin.Instance.IsGhostObserver(__0); }
            /// <summary>
            /// TargetMethods applies the same prefix to both CharacterInteractible methods. Their
            /// first argument is treated as the acting character.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(CharacterInteractible), "Interact");
                yield return AccessTools.Method(typeof(CharacterInteractible), "Interact_CastFinished");
            }
        }

        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")] static class Drop
        {
            /// <summary>
            /// As a prefix, this reports the drop before the original RPC runs.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix(CharacterItems __instance, byte __1, ItemInstanceData __5)
            { if (Plugin.Instance != null) Plugin.Instance.Dropped(__instance, __1, __5); }
        }

        [HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
        static class DropFromSlot
        {
            [HarmonyPrefix] static void Prefix(CharacterItems __instance, byte __0)
            {
                var c = __instance.GetComponent<Character>();
                // The slot's data is read in the prefix, before the original method runs. A
                // missing character, player or slot skips the report.
                var s = c == null || c.player == null ? null : c.player.GetItemSlot(__0);
                if (Plugin.Instance != null && s != null) Plugin.Instance.Dropped(__instance, __0, s.data);
            }
        }

        [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")] static class SelectedCarryOnly
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(CharacterCarrying __instance, PhotonView __0)
            {
                var p = Plugin.Instance;
                // Outside Coop mode carrying is left alone. In Coop mode it needs the state to be
                // armed and a pair whose CoopCarrier and CoopRider match carrier and rider in that
                // order. For example, with carrier 3 and rider 5 paired, actor 5 picking up actor
                // 3 is refused.
                if (p == null || p.State.Mode != Mode.Coop) return true;
                int carrier = Plugin.Actor(__instance.GetComponent<Character>());
                int rider = Plugin.Actor(__0 == null ? null : __0.GetComponent<Character>());
                return p.State.Armed && Array.Exists(p.State.Pairs, pair => pair.CoopCarrier == carrier && pair.CoopRider == rider);
            }
        }

        [HarmonyPatch(typeof(Breakable), "RPC_BroadcastBreak")]
        static class Break
        {
            [HarmonyPrefix] static void Prefix(Breakable __instance)
            { if (Plugin.Instance != null) Plugin.Instance.Broken(__instance.GetComponent<Item>()); }
        }

        [HarmonyPatch(typeof(Character), "RPCA_SetDead")] static class GhostPairDeath
        {
            [HarmonyPostfix] static void Postfix(Character __instance)
            { if (Plugin.Instance != null) Plugin.Instance.GhostDeathObserved(__instance); }
        }

        [HarmonyPatch(typeof(UI_Stamina), "Update")] static class GhostStaminaDisplay
        {
            [HarmonyPostfix] static void Postfix(UI_Stamina __instance)
            {
                var local = Character.localCharacter;
                // In Ghost mode a dead local character's stamina fill is forced to empty after
                // each run of the game's own Update.
                if (Plugin.Instance != null && Plugin.Instance.State.Mode == Mode.Ghost && local != null && local.data.dead && __instance.fill != null)
                    __instance.fill.fillAmount = 0f;
            }
        }

        internal static void Protection(Character __0, ref bool __result)
        {
            var p = Plugin.Instance;
            // This can only narrow a true result. It stays true only in armed Egg mode when the
            // character's actor belongs to some pair, and it becomes false when the plugin is
            // absent.
            __result = __result && p != null && p.State.Mode == Mode.Egg && p.State.Armed && Array.Exists(p.State.Pairs, pair => pair.Contains(Plugin.Actor(__0)));
        }
    }
}
