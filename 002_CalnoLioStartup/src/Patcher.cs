/*
 * When a CalnoLio.dll exists anywhere under the plugin folder, Finish adds a Harmony prefix to
 * every public PatchAll overload so that PatchAll calls from three listed Harmony IDs are skipped,
 * then sets Ready. It also watches for an assembly named CoopMod, checking both assemblies already
 * loaded and later loads. Once CoopMod is found, one ItemFix patch type is blocked from going
 * through ItemFix.Patch(Type) until CoopMod.Awake returns, and then that block is removed.
 * TargetDLLs is empty and Patch does nothing, so no assembly is rewritten and all the work happens
 * in Finish.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;

namespace CalnoLioStartup {
	public static class Patcher {
		/// <summary>
		/// Keeps a repeated Finish from subscribing the AssemblyLoad handler a second time.
		/// </summary>
		private static bool watchingCoop;
		private static Harmony coopStartup;
		private static MethodInfo coopDispatcher;
		public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }
		public static bool Ready { get; private set; }
		public static void Patch(AssemblyDefinition assembly) { }
		public static void Finish() {
			var controller = FindController(Paths.PluginPath);
			if (controller == null) { Logger.CreateLogSource("CalnoLio startup").LogInfo("No active CalnoLio.dll under plugins; startup guards skipped."); return; }
			var harmony = new Harmony("melreren.calnolio.startup");
			// A prefix that returns false makes Harmony skip the original call, so a blocked
			// owner's PatchAll never runs.
			foreach (MethodInfo method in typeof(Harmony).GetMethods(BindingFlags.Public | BindingFlags.Instance)) if (method.Name == "PatchAll") harmony.Patch(method, prefix: new HarmonyMethod(typeof(Patcher), "AllowPatchAll"));
			Ready = true;
			if (!watchingCoop) {
				watchingCoop = true;
				AppDomain.CurrentDomain.AssemblyLoad += ObserveCoop;
				// Covers a CoopMod that loaded before the handler was attached; any later load
				// reaches ObserveCoop instead.
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) if (assembly.GetName().Name == "CoopMod") BindCoopStartup(assembly);
			}
			Logger.CreateLogSource("CalnoLio startup").LogInfo("WatchEgg and Chainbound automatic PatchAll parked; co-op startup guarded; CalnoLio binds compatible rules. Original DLLs unchanged. Controller: " + controller);
		}
		public static string FindController(string pluginRoot) {
			if (string.IsNullOrEmpty(pluginRoot) || !Directory.Exists(pluginRoot)) return null;
			string[] files = Directory.GetFiles(pluginRoot, "CalnoLio.dll", SearchOption.AllDirectories);
			// If several copies match, the first path GetFiles returns is used.
			return files.Length == 0 ? null : files[0];
		}
		private static bool AllowPatchAll(Harmony __instance) { return AllowOwner(__instance.Id); }
		public static bool AllowOwner(string owner) { return owner != "sapphire009.watchegg" && owner != "Sapphire009.StaminaFull" && owner != "patchnote.chainbound"; }
		private static void ObserveCoop(object sender, AssemblyLoadEventArgs args) { if (args.LoadedAssembly.GetName().Name == "CoopMod") BindCoopStartup(args.LoadedAssembly); }
		private static void BindCoopStartup(Assembly assembly) {
			// Stops a second binding once coopStartup has been set.
			if (coopStartup != null) return;
			try {
				Type itemFix = assembly.GetType("ItemFix", true);
				MethodInfo itemFixPatch = itemFix.GetMethod("Patch", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Type) }, null);
				MethodInfo coopAwake = assembly.GetType("CoopMod", true).GetMethod("Awake", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
				// A lookup failure, including a throw from GetType, is caught below and leaves
				// coopStartup null, so a later CoopMod load can try again.
				if (itemFixPatch == null || coopAwake == null) throw new MissingMethodException("Co-op startup dispatcher");
				coopStartup = new Harmony("melreren.calnolio.coop-startup");
				coopDispatcher = itemFixPatch;
				coopStartup.Patch(itemFixPatch, prefix: new HarmonyMethod(typeof(Patcher), "AllowCoopRule"));
				coopStartup.Patch(coopAwake, postfix: new HarmonyMethod(typeof(Patcher), "CoopAwakeFinished"));
				AppDomain.CurrentDomain.AssemblyLoad -= ObserveCoop;
			} catch (Exception ex) { Logger.CreateLogSource("CalnoLio startup").LogInfo("Co-op startup guard unavailable: " + ex.Message); }
		}
		/// <summary>
		/// __0 is the first argument of ItemFix.Patch. A null type passes, and only the named
		/// nested type is refused.
		/// </summary>
		private static bool AllowCoopRule(Type __0) { return __0 == null || __0.FullName != "ItemFix+Character_WarpPlayerRPC_CarriedCollisionPatch"; }
		/// <summary>
		/// Removes only the AllowCoopRule prefix, so later ItemFix.Patch calls go through
		/// unfiltered.
		/// </summary>
		private static void CoopAwakeFinished() { if (coopStartup != null && coopDispatcher != null) coopStartup.Unpatch(coopDispatcher, typeof(Patcher).GetMethod("AllowCoopRule", BindingFlags.Static | BindingFlags.NonPublic)); }
	}
}
