// Stand-in for the HarmonyX members that the loader ships and Lib.Harmony lacks; they hand on to Lib.Harmony.
using System;
using HarmonyLib;

// In the global namespace: HarmonyX has these as Harmony instance members, so callers use them without
// `using HarmonyLib;` (e.g. fully qualified HarmonyLib.Harmony), which only a global-namespace extension class covers.
public static class HarmonyExtensions
{
    /// <summary>Removes every patch owned by this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

    /// <summary>Lib.Harmony's only public constructor already takes unannotated classes, so the flag changes nothing here.</summary>
    public static PatchClassProcessor CreateClassProcessor(this Harmony harmony, Type type, bool allowUnannotatedType)
        => new PatchClassProcessor(harmony, type);
}
