/*
 * Pure checks deciding who may light campfires, plus an RPC-name extractor for Photon RPC
 * hashtables; actor numbers of 0 or less never count as host.
 */
using System.Collections.Generic;

namespace CalnoLio {
// Behavior-free exact restrictions for the active Room's MasterClient.
internal static class CampfireRules {
  /// <summary>
  /// For example, IsHost(0,0) is false even though the two values are equal.
  /// </summary>
  internal static bool IsHost(int actor, int master) {
    return actor > 0 && master > 0 && actor == master;
  }

  internal static bool CanInteract(bool restricted, bool inRoom, bool lit,
      int actor, int master) {
    // This allows everything unrestricted, offline or already lit, and otherwise only the host.
    return !restricted || !inRoom || lit || IsHost(actor, master);
  }

  internal static bool AllowRpc(bool restricted, bool inRoom, bool campfire,
      string method, int sender, int master) {
    return !restricted || !inRoom || !campfire ||
        method != "Light_Rpc" || IsHost(sender, master);
  }

  // RPC list index under byte key 5, or the method name under byte key 3.
  internal static string RpcName(IDictionary<object, object> data,
      IList<string> names) {
    if (data == null) return null;
    object value;
    // When key 5 exists but is not a byte, or there is no list, the result is null with no
    // fallback to key 3; for example, index 3 against a list of 2 names is also null.
    if (data.TryGetValue((byte)5, out value)) {
      if (!(value is byte) || names == null) return null;
      int index = (byte)value;
      return index < names.Count ? names[index] : null;
    }
    return data.TryGetValue((byte)3, out value) ? value as string : null;
  }
}
}
