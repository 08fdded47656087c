/*
 * Hands control of a separately loaded chain-linking plugin to this plugin's pair selection, using
 * reflection and Harmony. TakeControl binds that plugin's instance and private members and
 * attaches hooks through the caller's guards instance. It then removes every patch registered
 * under that plugin's Harmony ID and reapplies its patch classes under this adapter's own runtime
 * ID. The static hooks read the shared current instance and the Active flag, which needs a room,
 * Chains mode and the armed state. The released set records pairs dropped after a death until
 * Clear empties it, and Dispose removes the reapplied patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CalnoLio;

internal sealed class ChainAdapter
{
    /// <summary>
    /// Static hooks reach adapter state through this. It stays null until TakeControl runs, and
    /// hooks that need it then yield false or do nothing.
    /// </summary>
    private static ChainAdapter? current;
    /// <summary>
    /// Holds the A actor of each pair released after a death. ChainSelection treats both members of
    /// such a pair as unlinked.
    /// </summary>
    private readonly HashSet<int> released = [];
    /// <summary>
    /// Owns the reapplied patch classes under a separate ID, so Dispose can remove them without
    /// touching the guard patches.
    /// </summary>
    private readonly Harmony runtime = new("melreren.calnolio.chain");
    private BaseUnityPlugin engine = null!;
    private Type type = null!;
    private MethodInfo stableKey = null!;
    private FieldInfo enabled = null!;
    private FieldInfo groupSize = null!;
    /// <summary>
    /// The Active value seen by the previous Refresh, kept so that a change from true to false
    /// triggers Clear once.
    /// </summary>
    private bool wasActive;
    /// <summary>
    /// All four conditions must hold, and a null Plugin.Instance ends the check first.
    /// </summary>
    private static bool Active =>
        Plugin.Instance != null
        && PhotonNetwork.InRoom
        && Plugin.Instance.State.Mode == Mode.Chains
        && Plugin.Instance.State.Armed;

    /// <summary>
    /// The plugin ID must be present in Chainloader.PluginInfos or the indexer throws. Each Field
    /// and Method lookup throws when its member is absent, and the other plugin's own patches are
    /// only removed after all of these hooks are attached.
    /// </summary>
    internal void TakeControl(Assembly assembly, Harmony guards)
    {
        current = this;
        engine = Chainloader.PluginInfos["patchnote.chainbound"].Instance;
        type =
            assembly.GetType("Chainbound.ChainboundPlugin", throwOnError: true)!;
        enabled = Field("_roomEnabled");
        groupSize = Field("_roomMaxGroupSize");
        stableKey = Method("GetUniquePlayerStableKey");
        // These are looked up only so that a missing clear method fails here rather than later
        // inside Clear.
        foreach (
            string name in new[]
            {
                "ClearChainLines",
                "ClearProxyChain",
                "ClearApiGroups",
            }
        )
        {
            Method(name);
        }

        // This postfix re-imposes the adapter's field values after the other plugin has applied
        // its room settings.
        guards.Patch(
            Method("RefreshRoomSettings"),
            postfix: Hook("RoomSettings")
        );
        // Both the gameplay gate and the ApiEnabled getter get the value of Active, and their own
        // logic is skipped.
        guards.Patch(
            Method("ShouldRunHostEnabledGameplay"),
            prefix: Hook("Gameplay")
        );
        guards.Patch(
            Method("get_ApiEnabled"),
            prefix: Hook("Gameplay")
        );
        // Both order getters return the list built by Order instead of computing their own.
        guards.Patch(
            Method("GetEffectiveChainOrder"),
            prefix: Hook("Order")
        );
        guards.Patch(
            Method("GetPublishedChainOrder"),
            prefix: Hook("Order")
        );
        // This postfix, and the link postfix below it, can only turn a true result into false;
        // they never grant a link.
        guards.Patch(
            Method("IsPlayerOptedIntoChain"),
            postfix: Hook("Participant")
        );
        guards.Patch(
            Method("CanLinkConnect"),
            postfix: Hook("LinkOnlySelectedLivingPair")
        );
        guards.Patch(
            Method("HasInstalledCompatibleMod"),
            prefix: Hook("Compatible")
        );
        guards.Patch(
            Method("DrawStatusOverlay"),
            prefix: Hook("ShowOverlay")
        );

        // The member-collection predicate is found by its exact name on the non-public nested type
        // and gets the same participant rule.
        MethodInfo collectMembers =
            type.GetNestedType("<>c", BindingFlags.NonPublic)?.GetMethod(
                "<CollectActiveChainMembers>b__257_0",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            )
            ?? throw new MissingMethodException("Chainbound member collection predicate");
        guards.Patch(collectMembers, postfix: Hook("Participant"));
        // These routines are skipped outright, so the other plugin never reorders or regroups
        // players by itself.
        foreach (
            string name in new[]
            {
                "MaintainHostChainOrderIfNeeded",
                "ShuffleChainOrder",
                "UpdateHostShuffleInput",
                "HandleCampfireSegmentAdvanced",
            }
        )
        {
            guards.Patch(Method(name), prefix: Hook("SuppressAutoGroups"));
        }
        // Each nested fall-damage patch keeps its Prefix, but ReplaceFallDamageCall swaps its
        // single damage call.
        foreach (
            string name in new[]
            {
                "CharacterMovementCheckFallDamagePatch",
                "CharacterClimbingCheckFallDamagePatch",
            }
        )
        {
            Type patch =
                type.GetNestedType(name, BindingFlags.NonPublic)
                ?? throw new MissingMemberException(type.FullName, name);
            MethodInfo target =
                patch.GetMethod(
                    "Prefix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                )!;
            guards.Patch(
                target,
                transpiler: Hook("ReplaceFallDamageCall")
            );
        }

        // Patches owned by the other plugin's ID are removed and its attributed classes are
        // reapplied under runtime. The guard patches carry a different ID and therefore stay in
        // place.
        new Harmony("patchnote.chainbound").UnpatchSelf();
        foreach (Type candidate in assembly.GetTypes())
        {
            if (candidate.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
            {
                continue;
            }
            // The AddStatus patch class is bound by hand to the seven-parameter overload with its
            // Prefix and Postfix, rather than through its attribute target.
            if (candidate.Name == "CharacterAfflictionsAddStatusPatch")
            {
                MethodInfo origin =
                    AccessTools.Method(
                        typeof(CharacterAfflictions),
                        "AddStatus",
                        [
                            typeof(CharacterAfflictions.STATUSTYPE),
                            typeof(float),
                            typeof(bool),
                            typeof(bool),
                            typeof(bool),
                            typeof(bool),
                            typeof(bool),
                        ]
                    ) ?? throw new MissingMethodException(
                        "CharacterAfflictions.AddStatus current signature"
                    );
                runtime.Patch(
                    origin,
                    new HarmonyMethod(AccessTools.Method(candidate, "Prefix")),
                    new HarmonyMethod(AccessTools.Method(candidate, "Postfix"))
                );
                continue;
            }
            runtime.CreateClassProcessor(candidate).Patch();
        }
        // Refresh writes the room fields. Clear then resets enabled to false, runs the clear
        // methods and zeroes the protection timers, which leaves wasActive false.
        Refresh();
        Clear();
        Plugin.Instance.LoggerForAdapter(
            "Chainbound original rules bound to current PEAK API."
        );
    }

    /// <summary>
    /// Only private or other non-public instance fields are searched. A missing field throws
    /// instead of returning null.
    /// </summary>
    private FieldInfo Field(string name)
    {
        return type.GetField(
                name,
                BindingFlags.Instance | BindingFlags.NonPublic
            )
            ?? throw new MissingFieldException(type.FullName, name);
    }

    /// <summary>
    /// The search is by name alone, so an overloaded name raises AmbiguousMatchException rather
    /// than returning null.
    /// </summary>
    private MethodInfo Method(string name)
    {
        return type.GetMethod(
                name,
                BindingFlags.Static
                    | BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Instance
            )
            ?? throw new MissingMethodException(type.FullName, name);
    }

    /// <summary>
    /// Names a private static method of this class. Harmony fills parameters such as __result, __0
    /// and __1 by their names.
    /// </summary>
    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(ChainAdapter), name);
    }

    /// <summary>
    /// Returning false skips the original, so the gate follows Active alone.
    /// </summary>
    private static bool Gameplay(ref bool __result)
    {
        __result = Active;
        return false;
    }

    private static bool SuppressAutoGroups()
    {
        return false;
    }

    /// <summary>
    /// Returning true lets the original draw, so only the overlay whose first argument equals that
    /// status text is hidden.
    /// </summary>
    private static bool ShowOverlay(string __0)
    {
        return __0 != "Chainbound Lobby Check";
    }

    /// <summary>
    /// While inactive, the original check runs unchanged. Otherwise the second argument is forced
    /// to false and the result comes from PeerReady.
    /// </summary>
    private static bool Compatible(Photon.Realtime.Player __0, ref bool __1, ref bool __result)
    {
        if (!Active)
        {
            return true;
        }
        __1 = false;
        __result = Plugin.Instance.PeerReady(__0);
        return false;
    }

    /// <summary>
    /// Dead pairs are released first. The original result then survives only if Active holds, an
    /// adapter is bound and the player is in an unreleased pair.
    /// </summary>
    private static void Participant(Photon.Realtime.Player __0, ref bool __result)
    {
        current?.ReleaseDeadPairs();
        __result = __result && Active && current != null
            && __0 != null
            && ChainSelection.IsLinked(Plugin.Instance.State, __0.ActorNumber, current.released);
    }

    /// <summary>
    /// Adds to the participant rule that both characters exist and sit in the same pair. Actor
    /// numbers come from Plugin.Actor.
    /// </summary>
    private static void LinkOnlySelectedLivingPair(
        Character __0,
        Character __1,
        ref bool __result
    )
    {
        current?.ReleaseDeadPairs();
        __result = __result && Active && current != null
            && __0 != null
            && __1 != null
            && ChainSelection.CanConnect(
                Plugin.Instance.State,
                Plugin.Actor(__0),
                Plugin.Actor(__1),
                current.released
            );
    }

    /// <summary>
    /// Runs only while Active. A pair is released when either bound character's data says dead,
    /// while a character that cannot be found does not release it. Pairs already released are
    /// skipped, so each one is logged once, and release lasts until Clear.
    /// </summary>
    private void ReleaseDeadPairs()
    {
        if (!Active)
        {
            return;
        }
        foreach (Pair pair in Plugin.Instance.State.Pairs)
        {
            if (released.Contains(pair.A))
            {
                continue;
            }
            Character? a = Plugin.CharacterFor(pair.A);
            Character? b = Plugin.CharacterFor(pair.B);
            if (a?.data is { dead: true } || b?.data is { dead: true })
            {
                released.Add(pair.A);
                Plugin.Instance.LoggerForAdapter(
                    $"Chained pair released after death: {pair.A}/{pair.B}. Other pairs remain linked."
                );
            }
        }
    }

    private static void RoomSettings()
    {
        current?.Refresh();
    }

    /// <summary>
    /// Stands in for the other plugin's fall-damage call. Its parameters match that call site, and
    /// engine is the target for the reflected calls and field reads.
    /// </summary>
    private static void ApplyCurrentFallDamage(
        object engine,
        Character character,
        float extraSpeed,
        string source
    )
    {
        // Only the local character, with data, refs and afflictions present, takes damage, and
        // only while Active.
        if (
            !Active
            || current == null
            || character == null
            || !character.IsLocal
            || character.data == null
            || character.refs == null
            || character.refs.afflictions == null
        )
        {
            return;
        }
        // Index 1 receives the out value of the speed lookup after Invoke returns.
        object[] arguments = [character, 0f];
        bool tracked = (bool)
            current
                .Method("TryGetRecentCenterDownSpeed")
                .Invoke(engine, arguments);
        // Takes the larger of extraSpeed and either the tracked speed or the downward average
        // velocity, floored at zero.
        float speed = Mathf.Max(
            extraSpeed,
            tracked ? (float)arguments[1] : Mathf.Max(0f, -character.data.avarageVelocity.y)
        );
        float minimum = (float)current.Field("_roomFallDamageMinSpeed")
            .GetValue(engine);
        float maximum = (float)current.Field("_roomFallDamageMaxSpeed")
            .GetValue(engine);
        float multiplier = (float)current.Field("_roomFallDamageMultiplier")
            .GetValue(engine);
        // Example: minimum 10, maximum 20, multiplier 1, speed 15. InverseLerp(min(10, 19.9) = 10,
        // 20, 15) gives 0.5, and 0.5^1.5 is about 0.354, which stays after the clamp. Lowering the
        // start to maximum − 0.1 keeps it below the end.
        float amount = Mathf.Clamp01(
            Mathf.Pow(
                Mathf.InverseLerp(Mathf.Min(minimum, maximum - 0.1f), maximum, speed),
                1.5f
            ) * multiplier
        );
        // Damage under 0.025 is dropped, as is any landing that the other plugin's protection
        // check suppresses.
        if (
            amount < 0.025f
            || (bool)current.Method("ShouldSuppressProtectedLandingDamage")
                .Invoke(engine, [character, amount, speed, source])
        )
        {
            return;
        }
        // A hard landing also sends the fall RPC to every client with amount × 5; for example,
        // 0.354 sends about 1.77.
        if (amount > 0.3f)
        {
            character.refs.view.RPC("RPCA_Fall", RpcTarget.All, amount * 5f);
        }
        // The extra-damage multiplier is floored at 0.001, so its division cannot be by zero.
        character.refs.afflictions.AddStatus(
            CharacterAfflictions.STATUSTYPE.Injury,
            amount * Ascents.fallDamageMultiplier
                / Mathf.Max(0.001f, Ascents.etcDamageMultiplier),
            false,
            true,
            true,
            false,
            false
        );
    }

    /// <summary>
    /// When inactive, the result is an empty list. Otherwise each linked player gets a stable key,
    /// and the original getter is always skipped.
    /// </summary>
    private static bool Order(ref List<string> __result)
    {
        __result = [];
        if (!Active || current == null)
        {
            return false;
        }
        current.ReleaseDeadPairs();
        // One set is shared by every key call, so the call order affects which key each player
        // gets. Sorting by ActorNumber fixes that order.
        HashSet<string> used = new(StringComparer.Ordinal);
        Dictionary<int, string> keys = [];
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList.Where(p =>
                     ChainSelection.IsLinked(
                         Plugin.Instance.State,
                         p.ActorNumber,
                         current.released
                     )
                 ).OrderBy(p => p.ActorNumber))
        {
            // The key method is invoked with a null target, so it is called as a static method.
            keys[player.ActorNumber] = (string)current.stableKey.Invoke(
                null,
                [player, used]
            );
        }
        __result = ChainSelection.MakeOrder(Plugin.Instance.State, keys);
        return false;
    }

    /// <summary>
    /// Does nothing until TakeControl has bound the engine and fields.
    /// </summary>
    internal void Refresh()
    {
        if (
            engine == null
            || enabled == null
        )
        {
            return;
        }
        bool active = Active;
        ReleaseDeadPairs();
        enabled.SetValue(engine, active);
        // Groups are fixed at two because chains follow pairs.
        groupSize.SetValue(engine, 2);
        // The host flag simply follows whether the client is in a room.
        Field("_roomHasChainboundHost").SetValue(
            engine,
            PhotonNetwork.InRoom
        );
        // Clear runs only on the change from active to inactive, not on every inactive refresh.
        if (!active && wasActive)
        {
            Clear();
        }
        wasActive = active;
    }

    internal void Clear()
    {
        // The released set is emptied even when nothing is bound yet.
        released.Clear();
        if (engine == null || type == null)
        {
            return;
        }
        enabled.SetValue(engine, false);
        foreach (
            string name in new[]
            {
                "ClearChainLines",
                "ClearProxyChain",
                "ClearApiGroups",
            }
        )
        {
            Method(name).Invoke(engine, null);
        }
        foreach (
            string name in new[]
            {
                "_chainFallProtectedUntil",
                "_chainClimbDamageProtectedUntil",
            }
        )
        {
            // Zeroing both timers ends any fall or climb protection still running.
            Field(name).SetValue(engine, 0f);
        }
        wasActive = false;
    }

    /// <summary>
    /// Clears the state before removing the reapplied patches that runtime owns.
    /// </summary>
    internal void Dispose()
    {
        Clear();
        runtime.UnpatchSelf();
    }

    /// <summary>
    /// Turns any call to the other plugin's fall-damage method into a static call to
    /// ApplyCurrentFallDamage. Instructions are yielded lazily, so the count check runs after the
    /// last one, and its exception makes Harmony fail the patch.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceFallDamageCall(
        IEnumerable<CodeInstruction> instructions
    )
    {
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (
                instruction.operand is MethodInfo { DeclaringType.FullName: "Chainbound.ChainboundPlugin", Name: "ApplySpeedBasedFallDamage" }
            )
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(ChainAdapter).GetMethod(
                    nameof(ApplyCurrentFallDamage),
                    BindingFlags.Static | BindingFlags.NonPublic
                );
                replaced++;
            }
            yield return instruction;
        }
        if (replaced != 1)
        {
            throw new InvalidOperationException(
                "Expected exactly one Chainbound legacy fall-damage call."
            );
        }
    }
}
