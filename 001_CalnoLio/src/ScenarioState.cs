/*
 * Holds the shared scenario: host actor, epoch, mode, armed flag, actor pairs and ghost observers.
 * Encode writes it as a compact pipe-delimited string, and TryDecode parses that string back under
 * strict checks. The transitions Ordinary, EliminateGhostPair and ReplaceEgg each return a
 * modified copy and leave the receiver untouched. The file also holds Harmony prefixes on Photon
 * room property updates, native island loads and PhotonView registration. SceneTransitionRules
 * keeps the pure decision that the scene-update prefix uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using BepInEx;
using Newtonsoft.Json;

namespace CalnoLio {
/// <summary>
/// Actor pair. Per TryDecode, Blocked is 0 or one of A and B, and Egg is empty or a unique
/// 32-hex-digit GUID.
/// </summary>
public sealed class Pair {
    public int A, B, Broken, Blocked;
    public string Egg = "";
    public int CoopRider { get { return A; } }
    public int CoopCarrier { get { return B; } }
    public Pair Copy() { return new Pair { A = A, B = B, Broken = Broken, Blocked = Blocked, Egg = Egg }; }
    public bool Contains(int actor) { return actor == A || actor == B; }
}

public sealed class ScenarioState {
    public int Host, Epoch;
    public Mode Mode;
    public bool Armed;
    public Pair[] Pairs = new Pair[0];
    public int[] GhostObservers = new int[0];
    public ScenarioState Copy() {
        return new ScenarioState {
            Host = Host, Epoch = Epoch, Mode = Mode, Armed = Armed,
            Pairs = Pairs.Select(p => p.Copy()).ToArray(), GhostObservers = (int[])GhostObservers.Clone()
        };
    }
    /// <summary>
    /// Example: Host 3, Epoch 7, Mode value 2, armed, one pair (4,5) with no egg and no observers
    /// gives "2:3:7:2:1|4,5,,0,0|". Pairs are separated by ';' and their fields by ','.
    /// </summary>
    public string Encode() {
        return "2:" + Host + ":" + Epoch + ":" + (int)Mode + ":" + (Armed ? "1" : "0") + "|" +
            string.Join(";", Pairs.Select(p => p.A + "," + p.B + "," + p.Egg + "," + p.Broken + "," + p.Blocked).ToArray()) + "|" +
            string.Join(",", GhostObservers.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToArray());
    }
    public static bool TryDecode(string wire, out ScenarioState state) {
        state = null;
        // Input is capped at 8192 characters before any splitting.
        if (wire == null || wire.Length > 8192) return false;
        try {
            var envelope = wire.Split('|');
            if (envelope.Length < 2 || envelope.Length > 3) return false;
            var top = envelope[0].Split(':');
            // Version "1" must have exactly two sections and version "2" exactly three. Armed must
            // be the literal "0" or "1".
            if (top.Length != 5 || (top[0] != "1" && top[0] != "2") || envelope.Length != (top[0] == "1" ? 2 : 3) ||
                (top[4] != "0" && top[4] != "1")) return false;
            // Int uses NumberStyles.None, so signs, spaces and empty fields throw. Those throws
            // are caught below and reported as a failed decode.
            var decoded = new ScenarioState { Host = Int(top[1]), Epoch = Int(top[2]), Mode = (Mode)Int(top[3]), Armed = top[4] == "1" };
            var list = new List<Pair>();
            foreach (var record in envelope[1].Split(';')) {
                // Empty records are skipped, so an empty pair section decodes to zero pairs.
                if (record.Length == 0) continue;
                var f = record.Split(',');
                if (f.Length != 5) return false;
                list.Add(new Pair { A = Int(f[0]), B = Int(f[1]), Egg = f[2], Broken = Int(f[3]), Blocked = Int(f[4]) });
            }
            decoded.Pairs = list.ToArray();
            // Version 1 strings, and version 2 strings with an empty third section, keep the empty
            // observer array.
            if (top[0] == "2" && envelope[2] != "") decoded.GhostObservers = envelope[2].Split(',').Select(Int).ToArray();
            // Allows at most 16 observers, each positive and none repeated.
            if (decoded.GhostObservers.Length > 16 || decoded.GhostObservers.Any(a => a <= 0) ||
                decoded.GhostObservers.Distinct().Count() != decoded.GhostObservers.Length) return false;
            foreach (var pair in decoded.Pairs) {
                var first = decoded.IsGhostObserver(pair.A);
                var second = decoded.IsGhostObserver(pair.B);
                // In Ghost mode a pair's two members must be both observers or both not. Other
                // modes except Normal allow no observer inside any pair.
                if (decoded.Mode == Mode.Ghost ? first != second : decoded.Mode != Mode.Normal && (first || second)) return false;
            }
            string error;
            // Enum.IsDefined rejects numeric modes that have no Mode member.
            if (decoded.Host <= 0 || decoded.Epoch < 0 || !Enum.IsDefined(typeof(Mode), decoded.Mode) || !ValidatePairs(decoded.Pairs, out error)) return false;
            var eggs = new HashSet<string>();
            foreach (var pair in decoded.Pairs) {
                Guid ignored;
                if (pair.Broken < 0 || pair.Blocked < 0 || (pair.Blocked != 0 && !pair.Contains(pair.Blocked))) return false;
                // Eggs must parse as "N"-format GUIDs, and HashSet.Add rejects a GUID already used
                // by an earlier pair.
                if (pair.Egg != "" && (!Guid.TryParseExact(pair.Egg, "N", out ignored) || !eggs.Add(pair.Egg))) return false;
                if (decoded.Mode == Mode.Egg && pair.Egg == "") return false;
            }
            // Every mode except Normal and PitchBlack needs at least one pair.
            if (decoded.Mode != Mode.Normal && decoded.Mode != Mode.PitchBlack && list.Count == 0) return false;
            state = decoded;
            return true;
        } catch (FormatException) { return false; } catch (OverflowException) { return false; }
    }
    static int Int(string value) { return int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Allows at most eight pairs, each with positive actors, and each actor in only one pair. A
    /// pair (4,4) fails because the second Add of 4 returns false.
    /// </summary>
    public static bool ValidatePairs(IEnumerable<Pair> pairs, out string error) {
        var seen = new HashSet<int>(); int count = 0;
        foreach (var pair in pairs) {
            if (++count > 8) { error = "Не больше восьми пар."; return false; }
            if (pair.A <= 0 || pair.B <= 0) { error = "Выберите обоих участников каждой пары."; return false; }
            if (!seen.Add(pair.A) || !seen.Add(pair.B)) { error = "Игрок может быть только в одной паре."; return false; }
        }
        error = ""; return true;
    }
    /// <summary>
    /// An empty guid never matches, because eggless pairs are excluded.
    /// </summary>
    public Pair EggPair(string guid) { return Pairs.FirstOrDefault(p => p.Egg != "" && p.Egg == guid); }
    public bool IsParticipant(int actor) { return Pairs.Any(p => p.Contains(actor)); }
    public bool IsGhostObserver(int actor) { return actor > 0 && Array.IndexOf(GhostObservers, actor) >= 0; }
    /// <summary>
    /// Keeps host and pairs but clears mode, arming and observers, under the given epoch.
    /// </summary>
    public ScenarioState Ordinary(int epoch) {
        var copy = Copy(); copy.Mode = Mode.Normal; copy.Armed = false; copy.Epoch = epoch; copy.GhostObservers = new int[0]; return copy;
    }
    public ScenarioState EliminateGhostPair(int index) {
        if (Mode != Mode.Ghost || !Armed || index < 0 || index >= Pairs.Length) throw new ArgumentException("Invalid Ghost elimination.");
        var copy = Copy();
        // Observers are merged, deduplicated and sorted. Example: observers [7] and pair (3,5)
        // give [3,5,7].
        copy.GhostObservers = GhostObservers.Concat(new[] { Pairs[index].A, Pairs[index].B }).Distinct().OrderBy(a => a).ToArray();
        return copy;
    }
    /// <summary>Build contiguous pairs from a stable host roster.</summary>
    public static Pair[] MakePairs(IEnumerable<int> roster, IEnumerable<int> observers) {
        var excluded = new HashSet<int>(observers);
        // At most 16 ids are kept, so at most eight pairs come out, which matches ValidatePairs.
        // Example: roster 9,2,5,2,7 with observer 7 gives ids 2,5,9, producing pair (2,5) and
        // leaving 9 unpaired.
        var ids = roster.Where(a => a > 0 && !excluded.Contains(a)).Distinct().OrderBy(a => a).Take(16).ToArray();
        var pairs = new List<Pair>();
        for (int i = 0; i + 1 < ids.Length; i += 2) pairs.Add(new Pair { A = ids[i], B = ids[i+1] });
        return pairs.ToArray();
    }
    public ScenarioState ReplaceEgg(int index, string guid) {
        Guid ignored;
        // The new GUID must not already belong to any pair.
        if (Mode != Mode.Egg || !Armed || index < 0 || index >= Pairs.Length || !Guid.TryParseExact(guid, "N", out ignored) || Pairs.Any(p => p.Egg == guid)) throw new ArgumentException("Invalid egg replacement.");
        // Placing a new egg clears the pair's block.
        var copy = Copy(); copy.Pairs[index].Egg = guid; copy.Pairs[index].Blocked = 0; return copy;
    }
    public bool CanPickup(string guid, int actor) {
        // A pickup is allowed only in armed Egg mode, by a member of the egg's pair who isn't that
        // pair's Blocked actor.
        var p = EggPair(guid); return Mode == Mode.Egg && Armed && p != null && p.Contains(actor) && p.Blocked != actor;
    }
    /// <summary>
    /// Zero up to distance 5, then 25 per unit, capped at 350 from distance 19. Example: distance 8
    /// gives 75.
    /// </summary>
    public static float ChainAcceleration(float distance) { return Math.Min(350f, Math.Max(0f, distance - 5f) * 25f); }
}

/// <summary>
/// The prefix returns false to skip Photon's handler.
/// </summary>
[HarmonyPatch(typeof(PhotonHandler), "OnRoomPropertiesUpdate")]
internal static class ScenePropertyUpdate {
    /// <summary>
    /// Set by TrackNativeIslandLoad to the island name passed to BeginIslandLoadRPC.
    /// </summary>
    internal static string NativeDestination = "";
    /// <summary>Defer only a nonmaster's update for the native scene it is actively loading.</summary>
    [HarmonyPrefix] static bool Prefix(ExitGames.Client.Photon.Hashtable __0) {
        if (__0 == null) return true;
        // While the plugin instance exists, the handler runs only if the update has "curScn" and
        // either this client is master or the update's value differs from the destination being
        // loaded.
        return SceneTransitionRules.CheckScene(Plugin.Instance != null, __0.ContainsKey("curScn"), PhotonNetwork.IsMasterClient,
            __0.ContainsKey("curScn") && LoadingScreenHandler.loading && !string.IsNullOrEmpty(NativeDestination) &&
            object.Equals(__0["curScn"], NativeDestination));
    }
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
internal static class TrackNativeIslandLoad {
    [HarmonyPrefix] static void Prefix(string __0) {
        if (Plugin.Instance != null && !string.IsNullOrEmpty(__0)) { ScenePropertyUpdate.NativeDestination = __0; Plugin.Instance.LoggerForAdapter("Native island load observed: " + __0); }
    }
}

/// <summary>Repair a stale dictionary entry in the game's fixed PhotonView ID space.</summary>
[HarmonyPatch(typeof(PhotonNetwork), "RegisterPhotonView")]
internal static class StaleViewRegistration {
    /// <summary>
    /// Photon's private view dictionary is reached by reflection, and its TryGetValue and Remove
    /// are looked up on its runtime type.
    /// </summary>
    static readonly System.Reflection.FieldInfo views = HarmonyLib.AccessTools.Field(typeof(PhotonNetwork), "photonViewList");
    [HarmonyPrefix] static void Prefix(PhotonView __0) {
        if (Plugin.Instance == null || __0 == null || __0.ViewID == 0) return;
        var dictionary = views.GetValue(null);
        var lookup = dictionary.GetType().GetMethod("TryGetValue");
        // Invoke writes the out value back into args[1].
        object[] args = { __0.ViewID, null };
        if (!(bool)lookup.Invoke(dictionary, args)) return;
        PhotonView existing = args[1] as PhotonView;
        // Returns when the entry is a live object. A null reference or a destroyed Unity object,
        // which the overloaded != treats as null, is removed instead.
        if (!ReferenceEquals(existing, null) && existing != null) return;
        var remove = dictionary.GetType().GetMethod("Remove", new System.Type[] { typeof(int) });
        remove.Invoke(dictionary, new object[] { __0.ViewID });
        Plugin.Instance.LoggerForAdapter("Removed destroyed PhotonView entry before registration id=" + __0.ViewID);
    }
}
public static class SceneTransitionRules {
    public static bool CheckScene(bool controllerPresent, bool hasSceneUpdate, bool host, bool loadingSameNativeDestination) {
        return !controllerPresent || (hasSceneUpdate && (host || !loadingSameNativeDestination));
    }
}
}
