// Stand-in for the co-op mod (com.peak.coopmod): its managers, each a static class with its own Harmony id.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>Item and warp fixes; each rule class is bound through Patch(Type).</summary>
public static class ItemFix
{
    const string Id = "com.peak.coopmod.itemfix";

    public static void Initialize(BaseUnityPlugin plugin) => Patch(typeof(Character_WarpPlayerRPC_CarriedCollisionPatch));

    /// <summary>Applies one rule class under the item-fix Harmony id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Patch(Type rule) => new Harmony(Id).CreateClassProcessor(rule).Patch();

    public static void Shutdown() => new Harmony(Id).UnpatchSelf();

    /// <summary>After a warp the carried rider is put back on the carrier's back instead of staying behind.</summary>
    [HarmonyPatch]
    public static class Character_WarpPlayerRPC_CarriedCollisionPatch
    {
        static MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(Character), m => m.Name == "WarpPlayerRPC");
        public static void Postfix(Character __instance)
        {
            Character rider = __instance.refs == null || __instance.refs.carrying == null ? null : __instance.refs.carrying.carriedPlayer;
            if (rider != null) rider.transform.position = __instance.transform.position - __instance.transform.forward * 0.4f + Vector3.up * 0.6f;
        }
    }
}

/// <summary>Carried state: the carrier carries its rider until cleared. Every player applies and clears it on its own copies of both characters.</summary>
public static class Rolechanger
{
    static readonly CoopPairs carried = new CoopPairs();

    public static void ApplyCarriedState(Character carrier, Character rider)
    {
        if (carrier == null || rider == null) return;
        carried.Add(carrier, rider);
        carrier.refs.carrying.RPCA_StartCarry(rider.photonView);
    }

    public static void ClearCarriedState(Character carrier, Character rider)
    {
        carried.Remove(carrier, rider);
        if (carrier != null && rider != null && carrier.refs.carrying.carriedPlayer == rider) carrier.refs.carrying.RPCA_Drop();
    }

    public static Character RiderOf(Character carrier) => carried.SecondOf(carrier);
    public static Character CarrierOf(Character rider) => carried.FirstOf(rider);
    public static Character PartnerOf(Character character) => carried.PartnerOf(character);
    public static void Shutdown() => carried.Clear();
}

/// <summary>Locked carrier/rider pairs: no one else can take the rider and the carrier cannot put it down.</summary>
public static class Piggyback
{
    const string Id = "com.peak.coopmod.piggyback";
    static readonly CoopPairs locked = new CoopPairs();

    public static void Initialize(BaseUnityPlugin plugin)
    {
        var harmony = new Harmony(Id);
        foreach (Type type in typeof(Piggyback).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            if (type.Name.StartsWith("CharacterCarrying_", StringComparison.Ordinal)) harmony.CreateClassProcessor(type).Patch();
    }

    public static void RegisterLockedPair(Character carrier, Character rider) => locked.Add(carrier, rider);
    public static void Shutdown() { new Harmony(Id).UnpatchSelf(); locked.Clear(); }

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
    public static class CharacterCarrying_RPCA_StartCarry
    {
        static bool Prefix(CharacterCarrying __instance, PhotonView __0)
        {
            Character rider = __0 == null ? null : __0.GetComponent<Character>();
            Character carrier = locked.FirstOf(rider);
            return carrier == null || carrier == __instance.character;
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_Drop")]
    public static class CharacterCarrying_RPCA_Drop
    {
        static bool Prefix(CharacterCarrying __instance) => __instance.carriedPlayer == null || !locked.Contains(__instance.character, __instance.carriedPlayer);
    }
}

/// <summary>When one of a pair dies, the other dies too.</summary>
public static class ShareDeath
{
    const string Id = "com.peak.coopmod.sharedeath";
    static readonly CoopPairs pairs = new CoopPairs();

    public static void Initialize(BaseUnityPlugin plugin) => new Harmony(Id).Patch(AccessTools.Method(typeof(Character), "RPCA_SetDead"), postfix: new HarmonyMethod(typeof(ShareDeath), nameof(Died)));
    public static void RegisterPair(Character first, Character second) => pairs.Add(first, second);
    public static void Shutdown() { new Harmony(Id).UnpatchSelf(); pairs.Clear(); }

    static void Died(Character __instance)
    {
        Character partner = pairs.PartnerOf(__instance);
        if (partner != null && !partner.data.dead && partner.photonView.IsMine) partner.photonView.RPC("RPCA_SetDead", RpcTarget.All);
    }
}

/// <summary>When one of a pair is revived, the other is revived beside it.</summary>
public static class ShareAlive
{
    const string Id = "com.peak.coopmod.sharealive";
    static readonly CoopPairs pairs = new CoopPairs();

    public static void Initialize(BaseUnityPlugin plugin) => new Harmony(Id).Patch(AccessTools.Method(typeof(Character), "RPCA_ReviveAtPosition"), postfix: new HarmonyMethod(typeof(ShareAlive), nameof(Revived)));
    public static void RegisterPair(Character first, Character second) => pairs.Add(first, second);
    public static void Shutdown() { new Harmony(Id).UnpatchSelf(); pairs.Clear(); }

    static void Revived(Character __instance)
    {
        Character partner = pairs.PartnerOf(__instance);
        if (partner != null && partner.data.dead && partner.photonView.IsMine) partner.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, __instance.transform.position, false, -1);
    }
}

/// <summary>Items dropped out of hands while a campfire lights land at the holder's feet.</summary>
public static class ShareInventory
{
    const string Id = "com.peak.coopmod.shareinventory";

    public static void Initialize(BaseUnityPlugin plugin) => new Harmony(Id).CreateClassProcessor(typeof(Campfire_LightRpc_SafeDrop_Patch)).Patch();
    public static void Shutdown() => new Harmony(Id).UnpatchSelf();

    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    public static class Campfire_LightRpc_SafeDrop_Patch
    {
        static void Prefix(out Item __state) { Character local = Character.localCharacter; __state = local == null ? null : local.data.currentItem; }
        static void Postfix(Item __state)
        {
            Character local = Character.localCharacter;
            if (__state != null && local != null && __state.holderCharacter == null) __state.transform.position = local.Center + Vector3.up * 0.3f;
        }
    }
}

/// <summary>The carrier walks, the rider handles items: a carrier cannot use items.</summary>
public static class SeparateRole
{
    const string Id = "com.peak.coopmod.separaterole";

    public static void Initialize(BaseUnityPlugin plugin) => new Harmony(Id).Patch(AccessTools.Method(typeof(CharacterItems), "DoUsing"), prefix: new HarmonyMethod(typeof(SeparateRole), nameof(Use)));
    public static void Shutdown() => new Harmony(Id).UnpatchSelf();
    static bool Use(CharacterItems __instance) => Rolechanger.RiderOf(__instance.GetComponent<Character>()) == null;
}

/// <summary>A carried rider takes no injury: the carrier's steps are its free pass.</summary>
public static class Freepass
{
    const string Id = "com.peak.coopmod.freepass";

    public static void Initialize(BaseUnityPlugin plugin)
    {
        MethodInfo addStatus = typeof(CharacterAfflictions).GetMethod("AddStatus", new[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
        new Harmony(Id).Patch(addStatus, prefix: new HarmonyMethod(typeof(Freepass), nameof(Status)));
    }
    public static void Shutdown() => new Harmony(Id).UnpatchSelf();
    static bool Status(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE __0, float __1) =>
        __0 != CharacterAfflictions.STATUSTYPE.Injury || __1 <= 0f || __instance.character == null || !__instance.character.data.isCarried;
}

/// <summary>Each local member of a carried pair keeps at least its partner's stamina.</summary>
public static class ShareStamina
{
    const string Id = "com.peak.coopmod.sharestamina";

    public static void Initialize(BaseUnityPlugin plugin) => new Harmony(Id).Patch(AccessTools.Method(typeof(CharacterData), "Update"), postfix: new HarmonyMethod(typeof(ShareStamina), nameof(Share)));
    public static void Shutdown() => new Harmony(Id).UnpatchSelf();
    static void Share(CharacterData __instance)
    {
        Character me = __instance.GetComponent<Character>();
        Character partner = me != null && me.IsLocal ? Rolechanger.PartnerOf(me) : null;
        if (partner != null && partner.data.currentStamina > __instance.currentStamina) __instance.currentStamina = partner.data.currentStamina;
    }
}

/// <summary>Remembers who was in the room when co-op started; everyone else joined late.</summary>
public static class Latejoin
{
    static readonly HashSet<int> present = new HashSet<int>();

    public static void Initialize(BaseUnityPlugin plugin) { present.Clear(); foreach (var player in PhotonNetwork.PlayerList) present.Add(player.ActorNumber); }
    public static bool IsLateJoiner(Photon.Realtime.Player player) => player != null && present.Count != 0 && !present.Contains(player.ActorNumber);
    public static void Shutdown() => present.Clear();
}

/// <summary>Co-op pairs need an even player count; warns when the room is odd.</summary>
public static class OnlyEven
{
    public static bool Even { get; private set; } = true;

    public static void Initialize(BaseUnityPlugin plugin)
    {
        Even = PhotonNetwork.PlayerList.Length % 2 == 0;
        if (!Even) plugin.Logger.LogWarning("Co-op needs an even number of players; one player stays without a partner.");
    }
    public static void Shutdown() => Even = true;
}
