/*
 * Harmony patches that stop anyone but the Photon master client from lighting unlit campfires,
 * when the plugin's HostOnlyCampfires setting is on and a room is joined. Interaction can skip
 * Campfire.Interact and Interact_CastFinished, Availability forces the interactable checks to
 * false, Prompt swaps the prompt text for non-masters, and NetworkLight drops incoming Light_Rpc
 * calls aimed at a campfire's view from non-master senders. Every decision goes through
 * CampfireRules, using actor numbers where 0 means none.
 */
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace CalnoLio {
internal static class CampfireGuard {
  /// <summary>
  /// This is false when no plugin instance exists, which disables every patch here.
  /// </summary>
  private static bool Restricted {
    get {
      return Plugin.Instance != null && Plugin.Instance.HostOnlyCampfires;
    }
  }

  /// <summary>
  /// The value is 0 outside a room or without a master, and 0 is never treated as host.
  /// </summary>
  private static int Master {
    get {
      return PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ?
          PhotonNetwork.MasterClient.ActorNumber : 0;
    }
  }

  private static bool Allowed(Campfire fire, Character character) {
    return CampfireRules.CanInteract(Restricted, PhotonNetwork.InRoom, fire.Lit,
        Plugin.Actor(character), Master);
  }

  // Skip the interaction itself when a non-host touches an unlit campfire.
  [HarmonyPatch]
  private static class Interaction {
    /// <summary>
    /// Running first lets a false return skip the original interaction.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool Prefix(Campfire __instance, Character __0) {
      return Allowed(__instance, __0);
    }

    private static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(Campfire), "Interact");
      yield return AccessTools.Method(typeof(Campfire), "Interact_CastFinished");
    }
  }

  [HarmonyPatch]
  private static class Availability {
    /// <summary>
    /// Running last means this override applies after other postfixes, and it only ever turns true
    /// into false.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(Campfire __instance, Character __0, ref bool __result) {
      if (!Allowed(__instance, __0)) __result = false;
    }

    private static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(Campfire), "IsInteractible");
      yield return AccessTools.Method(typeof(Campfire), "IsConstantlyInteractable");
    }
  }

  [HarmonyPatch(typeof(Campfire), "GetInteractionText")]
  private static class Prompt {
    [HarmonyPostfix]
    private static void Postfix(Campfire __instance, ref string __result) {
      // This check uses IsMasterClient directly rather than comparing actor numbers.
      if (Restricted && PhotonNetwork.InRoom && !__instance.Lit &&
          !PhotonNetwork.IsMasterClient) {
        __result = "ЗАЖИГАЕТ ТОЛЬКО ХОСТ";
      }
    }
  }

  // Inspect the incoming RPC before Photon dispatches it. A Light_Rpc aimed at
  // a campfire's view is dropped unless the master client sent it; all other
  // RPCs continue on their ordinary path.
  [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc",
      new System.Type[] { typeof(Hashtable), typeof(Photon.Realtime.Player) })]
  private static class NetworkLight {
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool Prefix(Hashtable __0, Photon.Realtime.Player __1) {
      if (!Restricted || !PhotonNetwork.InRoom) return true;
      // The RPC list resolves shortcut indices that senders may use instead of method names.
      IList<string> names = PhotonNetwork.PhotonServerSettings == null ?
          null : PhotonNetwork.PhotonServerSettings.RpcList;
      string method = CampfireRules.RpcName(__0, names);
      if (method != "Light_Rpc") return true;
      object viewId;
      // Byte key 0 is read as the target view id, and anything other than an int passes through
      // untouched.
      if (__0 == null || !__0.TryGetValue((byte)0, out viewId) || !(viewId is int))
        return true;
      PhotonView view = PhotonNetwork.GetPhotonView((int)viewId);
      bool campfire = view != null && view.GetComponent<Campfire>() != null;
      // A null sender becomes actor 0, which IsHost rejects, so such a Light_Rpc on a campfire is
      // dropped.
      return CampfireRules.AllowRpc(true, true, campfire, method,
          __1 == null ? 0 : __1.ActorNumber, Master);
    }
  }
}
}
