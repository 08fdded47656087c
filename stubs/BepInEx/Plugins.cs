// Stand-in for BepInEx's plugin surface: BaseUnityPlugin, the plugin attributes and PluginInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// This stub has no minimum-version constructor; BepInEx's BepInDependency can also take a
        /// MinimumDependencyVersion, and its chainloader refuses a plugin whose dependency is older
        /// than that.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = new BepInIncompatibility[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        internal Type Type;
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
                info = Chainloader.Describe(GetType(), metadata);
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
