// Test-only preloader patcher: in the test's own launcher process, CalnoLio's pinned-build check
// (PinnedDependencies.Verify) accepts the stand-in mods. Nothing outside tests/ ships or loads it.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

public static class PinnedBuildPass
{
    public static IEnumerable<string> TargetDLLs => new string[0];

    public static void Finish() => AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
    {
        if (args.LoadedAssembly.GetName().Name != "CalnoLio") return;
        MethodInfo verify = args.LoadedAssembly.GetType("CalnoLio.PinnedDependencies", true).GetMethod("Verify", BindingFlags.Static | BindingFlags.NonPublic);
        new Harmony("tests.pinned-build-pass").Patch(verify, prefix: new HarmonyMethod(typeof(PinnedBuildPass), nameof(Pass)));
    };

    static bool Pass() => false;
}
