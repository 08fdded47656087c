// Stand-in for the PEAKDirector mod (melreren.PEAKDirector): the host's director spawns enemies beside players and brings on the night.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PEAKDirector
{
    [BepInPlugin("melreren.PEAKDirector", "PEAKDirector", "1.0.0")]
    public class DirectorPlugin : BaseUnityPlugin
    {
        /// <summary>Enemy kinds the director knows, and the network prefab each one spawns.</summary>
        static readonly Dictionary<string, string> EnemyPrefabs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Zombie", "MushroomZombie" }, { "MushroomZombie", "MushroomZombie" },
            { "Bees", "BeeSwarm" }, { "BeeSwarm", "BeeSwarm" },
        };

        ConfigEntry<float> nightHour, spawnDistance;

        void Awake()
        {
            nightHour = Config.Bind("Night", "Night start hour", 21f, new ConfigDescription("Clock hour the night is set to.", new AcceptableValueRange<float>(0f, 24f)));
            spawnDistance = Config.Bind("Enemies", "Spawn distance", 3f, new ConfigDescription("Metres beside the target where enemies appear.", new AcceptableValueRange<float>(1f, 20f)));
        }

        /// <summary>Host only, in a level: the director's things may happen.</summary>
        static bool InLevel()
        {
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !LoadingScreenHandler.loading && MapHandler.ExistsAndInitialized && DayNightManager.instance != null;
        }

        /// <summary>Spawns the enemy <paramref name="kind"/> beside the living character of <paramref name="actor"/>; false when that cannot be done.</summary>
        public bool SpawnForGhostAction(string kind, int actor)
        {
            if (kind == null || !EnemyPrefabs.TryGetValue(kind.Trim(), out string prefab)) { Logger.LogWarning("Unknown enemy kind '" + kind + "'."); return false; }
            if (!InLevel()) { Logger.LogWarning("Enemy " + kind + " not spawned: not hosting a level."); return false; }
            if (!PlayerHandler.TryGetCharacter(actor, out Character target) || target.data == null || target.data.dead) { Logger.LogWarning("Enemy " + kind + " not spawned: actor " + actor + " has no living character."); return false; }
            Vector3 position = target.transform.position + target.transform.right * spawnDistance.Value;
            Quaternion facing = Quaternion.LookRotation(-target.transform.right);
            GameObject enemy = PhotonNetwork.Instantiate(prefab, position, facing);
            if (enemy == null) { Logger.LogWarning("Enemy " + kind + " not spawned: prefab " + prefab + " unavailable."); return false; }
            Logger.LogInfo("Spawned " + prefab + " beside actor " + actor + " at " + position + ".");
            return true;
        }

        /// <summary>Sets the shared clock to the night hour; false when not hosting a level.</summary>
        public bool EnableNightForTimer()
        {
            if (!InLevel()) return false;
            DayNightManager.instance.SetTimeOfDay(nightHour.Value);
            Logger.LogInfo("Night set for the timer: " + nightHour.Value.ToString("0.0") + " h.");
            return true;
        }
    }
}
