// Stand-in for the SymbioticGhost mod: the plugin, its config entries and the behaviours it starts.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SymbioticGhost
{
    [BepInPlugin(Id, "Symbiotic Ghost", "1.0.0")]
    public class SymbioticGhostPlugin : BaseUnityPlugin
    {
        public const string Id = "com.youxia173.SymbioticGhost";
        internal static SymbioticGhostPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Instance = this; Log = Logger;
            Configuration.Bind(Config);
            // The behaviours live beside the plugin; they act only for a dead local player.
            FreeSpectatorController.Instance = new FreeSpectatorController();
            foreach (var type in new[] { typeof(ModPresence), typeof(HostBond), typeof(GhostFreeSync),
                typeof(SoulLinkVisual), typeof(GhostHeldVisualProxy), typeof(GhostItemHaul) }) gameObject.AddComponent(type);
            GhostHeldItemHud.Ensure();
            new Harmony(Id).PatchAll(typeof(SymbioticGhostPlugin).Assembly);
            Logger.LogInfo("Symbiotic Ghost loaded: free flight " + Configuration.ToggleKey.Value + ", leash " + Configuration.LeashDistance.Value + " m");
        }

        private void Update() { FreeSpectatorController.Instance?.Update(); }

        private void OnDestroy() { FreeSpectatorController.Instance = null; }
    }

    /// <summary>The plugin's config entries, reachable as static fields.</summary>
    public static class Configuration
    {
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<float> LeashDistance, MoveSpeed, MoveDamping, MaxGhostHaulDisplayWeight;
        public static ConfigEntry<bool> EnableGhostHaul, EnableGhostPing, EnableGhostBackpack, EnableHostGhostRevive;

        internal static void Bind(ConfigFile config)
        {
            ToggleKey = config.Bind("Flight", "ToggleKey", KeyCode.G, "Starts or stops free flight while dead.");
            LeashDistance = config.Bind("Flight", "LeashDistance", 30f, new ConfigDescription("Farthest distance from the bound host, in metres.", new AcceptableValueRange<float>(1f, 500f)));
            MoveSpeed = config.Bind("Flight", "MoveSpeed", 8f, new ConfigDescription("Flight speed, metres per second.", new AcceptableValueRange<float>(0.5f, 100f)));
            MoveDamping = config.Bind("Flight", "MoveDamping", 6f, new ConfigDescription("How fast the velocity follows the keys.", new AcceptableValueRange<float>(0.1f, 50f)));
            EnableGhostHaul = config.Bind("Items", "EnableGhostHaul", true, "Ghosts may pick up one item and carry it.");
            MaxGhostHaulDisplayWeight = config.Bind("Items", "MaxGhostHaulDisplayWeight", 20f, "Heaviest item (rigidbody mass) a ghost may haul.");
            EnableGhostBackpack = config.Bind("Items", "EnableGhostBackpack", true, "Items a ghost receives go into its hands slot.");
            EnableGhostPing = config.Bind("Items", "EnableGhostPing", true, "Ghosts may ping.");
            EnableHostGhostRevive = config.Bind("Bond", "EnableHostGhostRevive", true, "R revives the ghost beside its living host.");
        }
    }

    /// <summary>Marks that the mod is loaded; does nothing else.</summary>
    public class ModPresence : MonoBehaviour { }
}
