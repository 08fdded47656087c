/*
 * Reroutes one of the coop mod's warp patches onto the game's current WarpPlayerRPC signature.
 * Install checks the target, the patch class and the mod's Patch(Type) entry point before storing
 * the shared warpTarget and warpPostfix, and only then attaches PatchItemRule as a prefix.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CalnoLio;

internal static class CoopCompatibility
{
    internal const string WarpPatchName =
        "ItemFix+Character_WarpPlayerRPC_CarriedCollisionPatch";
    internal const string ItemFixOwner = "com.peak.coopmod.itemfix";
    private static MethodInfo? warpTarget, warpPostfix;

    /// <summary>
    /// Each check throws on a mismatch, so the stored methods and the prefix are set only once
    /// everything has been validated.
    /// </summary>
    internal static void Install(Assembly coop, Harmony guards)
    {
        MethodInfo warp = ResolveWarp(typeof(Character));
        Type? patch = coop.GetType(WarpPatchName, throwOnError: true);
        MethodInfo? postfix = MethodLookup.Require(patch!, "Postfix", 1, true);
        if (postfix.ReturnType != typeof(void)
            || postfix.GetParameters()[0].ParameterType != typeof(Character))
        {
            throw new MissingMethodException(WarpPatchName, "Postfix(Character)");
        }
        Type itemFix = coop.GetType("ItemFix", throwOnError: true)!;
        MethodInfo itemFixPatch = MethodLookup.Require(itemFix, "Patch", 1, true);
        if (itemFixPatch.GetParameters()[0].ParameterType != typeof(Type))
        {
            throw new MissingMethodException("ItemFix", "Patch(Type)");
        }
        warpTarget = warp;
        warpPostfix = postfix;
        guards.Patch(
            itemFixPatch,
            new HarmonyMethod(
                typeof(CoopCompatibility),
                nameof(PatchItemRule)
            )
        );
    }

    /// <summary>
    /// The three-parameter overload with PhotonMessageInfo is tried before the two-parameter one,
    /// and it must return void.
    /// </summary>
    internal static MethodInfo ResolveWarp(Type character)
    {
        MethodInfo target = character.GetMethod(
            "WarpPlayerRPC",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            [typeof(Vector3), typeof(bool), typeof(PhotonMessageInfo)],
            null
        )
            ?? character.GetMethod(
                "WarpPlayerRPC",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                [typeof(Vector3), typeof(bool)],
                null
            )!;
        if (target == null || target.ReturnType != typeof(void))
        {
            throw new MissingMethodException(
                character.FullName,
                "WarpPlayerRPC(Vector3, bool[, PhotonMessageInfo])"
            );
        }
        return target;
    }

    /// <summary>
    /// Types other than the warp patch's declaring type go through the mod's own Patch. That one is
    /// instead patched under the mod's Harmony ID onto the resolved target, and the original call
    /// is skipped.
    /// </summary>
    private static bool PatchItemRule(Type __0)
    {
        if (__0 == null || __0 != warpPostfix!.DeclaringType)
        {
            return true;
        }
        new Harmony(ItemFixOwner).Patch(
            warpTarget!,
            postfix: new HarmonyMethod(warpPostfix)
        );
        return false;
    }
}
