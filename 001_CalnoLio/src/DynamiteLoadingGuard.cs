/*
 * Stops a dynamite wick from being lit while loading, or while the local character's hip bodypart
 * cannot be reached.
 */
using HarmonyLib;
using UnityEngine;

namespace CalnoLio;

[HarmonyPatch(typeof(Dynamite), nameof(Dynamite.TestLightWick))]
internal static class DynamiteLoadingGuard
{
    private static bool Prefix()
    {
        Character local = Character.localCharacter;
        return !LoadingScreenHandler.loading
            && local != null
            && local.refs != null
            && local.refs.ragdoll != null
            && local.refs.ragdoll.partDict != null
            && local.refs.ragdoll.partDict.TryGetValue(BodypartType.Hip, out Bodypart hip)
            && hip != null
            && hip.transform != null;
    }
}
