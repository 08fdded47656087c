// Stand-in for the WatchEgg mod: the egg rules (drop, pockets, eating, carrying, ground despawn, magma).
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Sapphire009.WatchEgg
{
    /// <summary>The egg drops from a character's hands when its timer runs out or when the character dies holding it.</summary>
    public static class AutoDrop
    {
        static Character lastDropper; static int lastFrame = -1;

        public static void Drop(Character character)
        {
            if (!WatchEggPlugin.HoldsEgg(character) || !character.IsLocal || character.player == null) return;
            // Both plugins' PatchAll may hold this rule twice; one drop per character and frame.
            if (lastDropper == character && lastFrame == Time.frameCount) return;
            lastDropper = character; lastFrame = Time.frameCount;
            byte slot = 250; ItemSlot source = character.player.tempFullSlot;
            if (source == null || source.IsEmpty() || !WatchEggPlugin.IsEgg(source.prefab))
                for (int i = 0; i < character.player.itemSlots.Length; i++)
                    if (!character.player.itemSlots[i].IsEmpty() && WatchEggPlugin.IsEgg(character.player.itemSlots[i].prefab)) { slot = (byte)i; source = character.player.itemSlots[i]; break; }
            if (source == null || source.IsEmpty()) return;
            character.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, slot, character.Center, Vector3.zero, Quaternion.identity, source.data, false);
        }

        [HarmonyPatch(typeof(Character), "RPCA_SetDead")]
        static class DeathPatch { static void Prefix(Character __instance) => Drop(__instance); }
    }

    /// <summary>The egg never goes into a pocket: it stays droppable and in the hands.</summary>
    public static class NoInventory
    {
        /// <summary>Marks the egg and its database prefab as not pocketable and droppable.</summary>
        public static void Keep(Item item)
        {
            if (item == null) return;
            Item prefab;
            foreach (Item egg in new[] { item, ItemDatabase.TryGetItem(item.itemID, out prefab) ? prefab : null })
                if (egg != null && egg.UIData != null) { egg.UIData.canPocket = false; egg.UIData.canDrop = true; }
        }

        /// <summary>Moves an egg that reached a pocket slot into the empty hand slot.</summary>
        public static void MoveEggToHands(Player player)
        {
            if (player == null || player.tempFullSlot == null || !player.tempFullSlot.IsEmpty() || !player.photonView.IsMine) return;
            foreach (ItemSlot slot in player.itemSlots)
                if (!slot.IsEmpty() && WatchEggPlugin.IsEgg(slot.prefab)) { player.tempFullSlot.SetItem(slot.prefab, slot.data); slot.SetItem(null, null); return; }
        }

        /// <summary>While the egg is in hand no other slot can be equipped.</summary>
        [HarmonyPatch(typeof(CharacterItems), "EquipSlot")]
        public static class EquipSlotPatch { static bool Prefix(CharacterItems __instance) => !WatchEggPlugin.HoldsEgg(__instance.GetComponent<Character>()); }

        [HarmonyPatch(typeof(Player), "SyncInventoryRPC")]
        public static class SyncInventoryPatch { static void Postfix(Player __instance) => MoveEggToHands(__instance); }

        [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
        public static class PickupAcceptedPatch
        {
            static void Postfix(CharacterItems __instance) { Character c = __instance.GetComponent<Character>(); if (c != null) MoveEggToHands(c.player); }
        }
    }

    /// <summary>The egg cannot be eaten or used; eggs on the ground despawn after a while.</summary>
    public static class NoEat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureTimedDespawn(Item item, float seconds)
        {
            if (item == null) return;
            WatchEggTimedDespawn despawn = item.GetComponent<WatchEggTimedDespawn>();
            if (despawn == null) despawn = item.gameObject.AddComponent<WatchEggTimedDespawn>();
            despawn.Lifetime = seconds;
        }

        /// <summary>True when a ground egg got its despawn timer now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryMarkSpawnedItem(Item item)
        {
            if (!WatchEggPlugin.IsEgg(item) || item.GetComponent<WatchEggTimedDespawn>() != null) return false;
            EnsureTimedDespawn(item, 30f);
            return true;
        }

        [HarmonyPatch(typeof(CharacterItems), "DoUsing")]
        static class UsePatch { static bool Prefix(CharacterItems __instance) => !WatchEggPlugin.HoldsEgg(__instance.GetComponent<Character>()); }
    }

    /// <summary>Removes its item after it has lain on the ground for its lifetime (at most 30 s).</summary>
    public class WatchEggTimedDespawn : MonoBehaviour
    {
        public float Lifetime = 30f;
        float groundTime;
        Item item;

        public float RemainingGroundTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Math.Max(0f, Math.Min(Lifetime, 30f) - groundTime); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (item == null) item = GetComponent<Item>();
            if (item == null || item.itemState != ItemState.Ground) { groundTime = 0f; return; }
            groundTime += Time.deltaTime;
            if (groundTime < Math.Min(Lifetime, 30f)) return;
            enabled = false;
            // The master client removes networked items for everyone.
            if (item.photonView == null || item.photonView.ViewID == 0) Destroy(item.gameObject);
            else if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) PhotonNetwork.Destroy(item.gameObject);
        }
    }

    /// <summary>A character holding the egg cannot pick up and carry another body.</summary>
    public static class NoBody
    {
        [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
        static class CarryPatch { static bool Prefix(CharacterCarrying __instance) => !WatchEggPlugin.HoldsEgg(__instance.GetComponent<Character>()); }
    }

    /// <summary>Magma burns through StaminaFull: while a heat status lands, protection is off.</summary>
    public static class Magma
    {
        public static bool LavaHit;
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus", new[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    public static class MagmaLavaHitPlayerPatch
    {
        [HarmonyPriority(Priority.First)] static void Prefix(CharacterAfflictions.STATUSTYPE __0) => Magma.LavaHit = __0 == CharacterAfflictions.STATUSTYPE.Hot;
        static void Postfix() => Magma.LavaHit = false;
    }

    [HarmonyPatch(typeof(StaminaFull), nameof(StaminaFull.CanApplyProtection))]
    public static class MagmaStaminaFullProtectionPatch
    {
        static void Postfix(ref bool __result) { if (Magma.LavaHit) __result = false; }
    }
}
