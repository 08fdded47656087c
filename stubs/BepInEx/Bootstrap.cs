// Stand-in for BepInEx's preloader and chainloader: runs patchers' Finish, then loads and creates the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        internal static PluginInfo Describe(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata, Type = type, TypeName = type.FullName, Location = type.Assembly.Location,
            Dependencies = type.GetCustomAttributes<BepInDependency>(true).ToArray(),
            Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>(true).ToArray(),
        };

        /// <summary>Loads BepInEx/plugins/**.dll and creates every loadable plugin on one manager object, dependencies first.</summary>
        public static void Start()
        {
            var found = new Dictionary<string, PluginInfo>();
            if (Directory.Exists(Paths.PluginPath))
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    foreach (PluginInfo info in Scan(file))
                    {
                        // Of two plugins with one GUID, this stub keeps the one whose file path
                        // sorts first in ordinal order and skips the rest; BepInEx itself keeps
                        // the one with the highest version.
                        if (found.TryGetValue(info.Metadata.GUID, out PluginInfo first)) log.LogWarning("Skipping [" + info + "] at " + file + ": GUID " + info.Metadata.GUID + " is already taken by " + first.Location);
                        else found.Add(info.Metadata.GUID, info);
                    }
            log.LogInfo(found.Count + " plugins to load");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (PluginInfo info in Order(found))
            {
                string guid = info.Metadata.GUID;
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).Distinct().ToList();
                if (missing.Count != 0) { log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing)); continue; }
                var clashes = info.Incompatibilities.Select(i => i.IncompatibilityGUID).Where(found.ContainsKey).Distinct().ToList();
                if (clashes.Count != 0) { log.LogError("Could not load [" + info + "] because it is incompatible with: " + string.Join(", ", clashes)); continue; }
                log.LogInfo("Loading [" + info + "]");
                PluginInfos[guid] = info;
                try { ManagerObject.AddComponent(info.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError("Error loading [" + info + "]: " + ((e as TargetInvocationException)?.InnerException ?? e));
                }
            }
            var owners = HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners ?? (IEnumerable<string>)new string[0])
                .Distinct().OrderBy(o => o, StringComparer.Ordinal).ToList();
            log.LogInfo("Chainloader startup complete: " + PluginInfos.Count + " plugins loaded; Harmony owners with patches: " + (owners.Count == 0 ? "none" : string.Join(", ", owners)));
        }

        static IEnumerable<PluginInfo> Scan(string file)
        {
            Assembly assembly;
            try { assembly = Preloader.Load(file); }
            catch (BadImageFormatException) { return new PluginInfo[0]; }
            catch (Exception e) { log.LogError("Could not load " + file + ": " + e.Message); return new PluginInfo[0]; }
            return Preloader.TypesOf(assembly)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => { var info = Describe(t, t.GetCustomAttribute<BepInPlugin>()); info.Location = file; return info; })
                .ToList();
        }

        /// <summary>Every plugin after the found plugins it depends on (hard or soft); otherwise by GUID.</summary>
        static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var ordered = new List<PluginInfo>();
            var state = new Dictionary<string, bool>(); // false: being visited, true: done
            void Visit(PluginInfo info)
            {
                string guid = info.Metadata.GUID;
                if (state.TryGetValue(guid, out bool done))
                {
                    if (!done) log.LogError("Dependency cycle through [" + info + "]; that edge is ignored");
                    return;
                }
                state[guid] = false;
                foreach (var dependency in info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (found.TryGetValue(dependency.DependencyGUID, out PluginInfo needed)) Visit(needed);
                state[guid] = true;
                ordered.Add(info);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(found[guid]);
            return ordered;
        }
    }

    public static class Preloader
    {
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Preloader");

        /// <summary>Loads every BepInEx/patchers/**.dll; for each public static class with TargetDLLs,
        /// hands each target to Patch(AssemblyDefinition) if it has one, then calls Finish().</summary>
        public static void Run()
        {
            if (!Directory.Exists(Paths.PatcherPluginPath)) return;
            foreach (string file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(file); }
                catch (BadImageFormatException) { continue; }
                catch (Exception e) { log.LogError("Could not load " + file + ": " + e.Message); continue; }
                foreach (Type type in TypesOf(assembly).Where(t => t.IsVisible && t.IsAbstract && t.IsSealed))
                {
                    PropertyInfo targets = type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static);
                    if (targets == null || !typeof(IEnumerable<string>).IsAssignableFrom(targets.PropertyType)) continue;
                    try
                    {
                        log.LogInfo("Running patcher " + type.FullName);
                        // Only Patch and Finish are looked up here, so a patcher's optional static
                        // Initialize(), which BepInEx calls before patching, is never called by
                        // this stub.
                        MethodInfo patch = type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AssemblyDefinition) }, null);
                        foreach (string target in (IEnumerable<string>)targets.GetValue(null) ?? new string[0])
                            if (patch != null) PatchTarget(type, patch, target);
                        type.GetMethod("Finish", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                    }
                    catch (Exception e) { log.LogError("Patcher " + type.FullName + " failed: " + ((e as TargetInvocationException)?.InnerException ?? e)); }
                }
            }
        }

        /// <summary>The launcher's folder holds the game's managed assemblies. The patched image is not
        /// swapped in: the running process keeps the original, and a warning says so.</summary>
        static void PatchTarget(Type patcher, MethodInfo patch, string target)
        {
            string path = Path.Combine(AppContext.BaseDirectory, target);
            if (!File.Exists(path)) { log.LogWarning(patcher.FullName + " targets " + target + ", which is not present"); return; }
            using (AssemblyDefinition definition = AssemblyDefinition.ReadAssembly(path)) patch.Invoke(null, new object[] { definition });
            log.LogWarning(patcher.FullName + " patched " + target + " in memory only; this stand-in keeps running the original file");
        }

        /// <summary>An assembly whose name is already loaded is reused instead of loaded twice.</summary>
        internal static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }

        internal static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
