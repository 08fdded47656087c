// Stand-in for the SymbioticGhost mod: free flight of the dead player's spectator camera and its pose sync.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace SymbioticGhost
{
    /// <summary>
    /// Flies the spectator camera with W/A/S/D, Space (up), Left Control (down), Shift (faster), within the leash of the bound host.
    /// Not a component: the plugin's Update drives it.
    /// </summary>
    public class FreeSpectatorController
    {
        public static FreeSpectatorController Instance { get; internal set; }
        public bool IsActive { get; private set; }
        private Vector3 _velocity;

        /// <summary>The toggle key starts or stops flight for a dead local player; flight ends when the player lives again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Update()
        {
            Character local = Character.localCharacter;
            bool dead = local != null && local.data != null && local.data.dead;
            if (IsActive && !dead) { SetActive(false, false); return; }
            if (dead && Configuration.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Configuration.ToggleKey.Value)) SetActive(!IsActive, true);
        }

        /// <summary>resetPose places the camera one metre above the spectated character when flight starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool active, bool resetPose)
        {
            if (IsActive == active) return;
            IsActive = active; _velocity = Vector3.zero;
            if (!active) return;
            var camera = Singleton<MainCameraMovement>.Instance;
            Character target = HostBond.Instance != null && HostBond.Instance.Host != null ? HostBond.Instance.Host : MainCameraMovement.specCharacter;
            if (resetPose && camera != null && target != null) camera.transform.position = target.Center + Vector3.up;
            GhostFreeSync.NotifyLocalFreeFlyStarted();
        }

        /// <summary>One flight step: keys to velocity (damped), move, keep within LeashDistance of the host, send the pose.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateFreeCam()
        {
            var camera = Singleton<MainCameraMovement>.Instance;
            if (!IsActive || camera == null) return;
            Transform t = camera.transform;
            float dt = Time.unscaledDeltaTime;
            Vector3 wish = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) wish += t.forward;
            if (Input.GetKey(KeyCode.S)) wish -= t.forward;
            if (Input.GetKey(KeyCode.D)) wish += t.right;
            if (Input.GetKey(KeyCode.A)) wish -= t.right;
            if (Input.GetKey(KeyCode.Space)) wish += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) wish -= Vector3.up;
            if (wish.sqrMagnitude > 1f) wish = wish.normalized;
            float speed = Configuration.MoveSpeed.Value * (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 2f : 1f);
            float blend = 1f - Mathf.Exp(-Configuration.MoveDamping.Value * dt);
            _velocity = Vector3.Lerp(_velocity, wish * speed, blend);
            Vector3 position = t.position + _velocity * dt;
            Character host = HostBond.Instance != null ? HostBond.Instance.Host : null;
            if (host != null)
            {
                Vector3 offset = position - host.Center; float leash = Configuration.LeashDistance.Value;
                if (offset.magnitude > leash) { position = host.Center + offset.normalized * leash; _velocity = Vector3.zero; }
            }
            t.position = position;
            GhostFreeSync.TickLocalPose(position, t.rotation);
        }
    }

    /// <summary>Sends the local flying ghost's pose to the other players and places theirs on their ghosts.</summary>
    public class GhostFreeSync : MonoBehaviour
    {
        public const byte PoseEvent = 173;
        private const float SendInterval = 0.1f, Stale = 1.5f;
        private static float nextSend;
        private static readonly Dictionary<int, Pose> remote = new Dictionary<int, Pose>();
        private struct Pose { public Vector3 Position; public Quaternion Rotation; public float Received; }

        private void OnEnable() { PhotonNetwork.NetworkingClient.EventReceived += OnEvent; }
        private void OnDisable() { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; remote.Clear(); }

        /// <summary>The next pose goes out at once, so peers see the start of a flight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void NotifyLocalFreeFlyStarted()
        {
            nextSend = 0f;
            if (SymbioticGhostPlugin.Log != null) SymbioticGhostPlugin.Log.LogInfo("Ghost free flight started");
        }

        /// <summary>Moves the local ghost to the pose and sends it (at most ten times a second).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TickLocalPose(Vector3 position, Quaternion rotation)
        {
            Character local = Character.localCharacter;
            if (local != null && local.Ghost != null) local.Ghost.transform.SetPositionAndRotation(position, rotation);
            if (!PhotonNetwork.InRoom || Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + SendInterval;
            PhotonNetwork.RaiseEvent(PoseEvent, new object[] { position, rotation }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, new SendOptions());
        }

        /// <summary>True while poses from this actor keep arriving.</summary>
        public static bool IsFlying(int actor) => remote.TryGetValue(actor, out Pose pose) && Time.unscaledTime - pose.Received < Stale;

        /// <summary>Applies the last received pose of a flying actor to its ghost.</summary>
        public static bool ApplyRemotePose(Character owner)
        {
            int actor = owner == null || owner.photonView == null ? 0 : owner.photonView.OwnerActorNr;
            if (owner == null || owner.Ghost == null || !IsFlying(actor)) return false;
            Pose pose = remote[actor]; owner.Ghost.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
            return true;
        }

        private static void OnEvent(EventData data)
        {
            if (data.Code != PoseEvent || !(data.CustomData is object[] p) || p.Length != 2 || !(p[0] is Vector3 position) || !(p[1] is Quaternion rotation)) return;
            remote[data.Sender] = new Pose { Position = position, Rotation = rotation, Received = Time.unscaledTime };
        }

        private void LateUpdate()
        {
            foreach (int actor in new List<int>(remote.Keys))
                if (PlayerHandler.TryGetCharacter(actor, out Character owner)) ApplyRemotePose(owner);
        }
    }

    /// <summary>While flight is active the camera is a god cam (the game does not move it) and each camera step is a flight step.</summary>
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    public static class FreeCamPatches
    {
        private static readonly System.Reflection.FieldInfo godCam = AccessTools.Field(typeof(MainCameraMovement), "isGodCam");
        private static bool forced;

        [HarmonyPrefix]
        public static void Prefix(MainCameraMovement __instance)
        {
            bool active = FreeSpectatorController.Instance != null && FreeSpectatorController.Instance.IsActive;
            if (active || forced) { godCam.SetValue(__instance, active); forced = active; }
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            var controller = FreeSpectatorController.Instance;
            if (controller != null && controller.IsActive) controller.UpdateFreeCam();
        }
    }

    /// <summary>A ghost whose owner flies freely is not moved by the game's own ghost follow.</summary>
    [HarmonyPatch(typeof(PlayerGhost), "Update")]
    public static class PlayerGhostFreeFlyPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(PlayerGhost __instance)
        {
            Character owner = __instance == null ? null : __instance.m_owner;
            if (owner == null) return true;
            if (owner == Character.localCharacter) return FreeSpectatorController.Instance == null || !FreeSpectatorController.Instance.IsActive;
            return !GhostFreeSync.IsFlying(owner.photonView == null ? 0 : owner.photonView.OwnerActorNr);
        }
    }

    /// <summary>After the game's character sync, a flying remote ghost is put back at its last sent pose.</summary>
    [HarmonyPatch(typeof(CharacterSyncer), "Update")]
    public static class CharacterSyncVanillaGhostPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(CharacterSyncer __instance)
        {
            Character character = __instance == null ? null : __instance.GetComponent<Character>();
            if (character != null && character.data != null && character.data.dead) GhostFreeSync.ApplyRemotePose(character);
        }
    }
}
