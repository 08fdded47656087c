/*
 * Helpers used in Egg mode: Harmony-style prefixes that block handling of ground eggs and the
 * built-in egg HUD and markers, an Awake postfix that prepares every egg, and a host-only grant
 * into a player's temporary full slot.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CalnoLio;

internal static class EggCompatibility
{
    private static MethodInfo? serialize;

    internal static bool Active =>
        Plugin.Instance != null && Plugin.Instance.State.Mode == Mode.Egg;

    /// <summary>
    /// Outside Egg mode, or for an item that is not an egg, the original runs.
    /// </summary>
    internal static bool ProtectGroundEgg(Item __0)
    {
        return !Active || !Plugin.IsEgg(__0);
    }

    internal static bool OriginalEggHud()
    {
        return !Active;
    }

    internal static bool WorldMarker(UnityEngine.Component __instance)
    {
        return !Active;
    }

    /// <summary>
    /// Only the master client can grant, and only into an empty temporary slot. On success the
    /// inventory is synced to the other clients and slot points at that slot.
    /// </summary>
    internal static bool GrantHands(
        Player player,
        Item prefab,
        ItemInstanceData data,
        out ItemSlot? slot,
        bool egg = true
    )
    {
        slot = null;
        if (
            !PhotonNetwork.IsMasterClient
            || player == null
            || prefab == null
            || data == null
            || player.tempFullSlot == null
            || !player.tempFullSlot.IsEmpty()
        )
        {
            return false;
        }
        if (egg)
        {
            Plugin.Instance.PrepareEgg(prefab);
        }
        // The serializer is found once by reflection and cached in a static field for later calls.
        serialize ??= typeof(InventorySyncData)
            .GetInterfaces()
            .Single(t => t.FullName == "Zorro.Core.Serizalization.IBinarySerializable")
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "ToManagedArray")
            .MakeGenericMethod(typeof(InventorySyncData));
        player.tempFullSlot.SetItem(prefab, data);
        try
        {
            var payload = (byte[])
                serialize.Invoke(
                    null,
                    [
                        new InventorySyncData(
                            player.itemSlots,
                            player.backpackSlot,
                            player.tempFullSlot
                        ),
                    ]
                )!;
            player.photonView.RPC(
                "SyncInventoryRPC",
                RpcTarget.Others,
                payload,
                false
            );
            slot = player.tempFullSlot;
        }
        catch
        {
            // If serializing or sending fails, the slot is emptied again and the exception passes
            // on.
            player.tempFullSlot.SetItem(null!, null);
            throw;
        }
        return true;
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class Flags
    {
        /// <summary>
        /// Runs first among Awake postfixes, so the egg is prepared before any later postfix sees
        /// it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPostfix]
        private static void Postfix(Item __instance)
        {
            if (EggCompatibility.Active && Plugin.IsEgg(__instance))
            {
                Plugin.Instance.PrepareEgg(__instance);
            }
        }
    }
}
