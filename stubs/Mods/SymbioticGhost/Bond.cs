// Stand-in for the SymbioticGhost mod: the bond between a ghost and its living host, revive beside the host, soul-link lines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace SymbioticGhost
{
    /// <summary>Binds the dead local player to the living character it spectates; the bond is re-read when its timer runs out.</summary>
    public class HostBond : MonoBehaviour
    {
        public const float RelockSeconds = 5f;
        public static HostBond Instance { get; private set; }
        private Character _host;
        private float _timer;
        public Character Host => _host != null && _host.data != null && !_host.data.dead ? _host : null;
        public float TimerLeft => _timer;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            Character local = Character.localCharacter;
            if (local == null || local.data == null || !local.data.dead) { _host = null; return; }
            Tick();
            GhostHostRevive.TryHandleLivingToggle();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            _timer -= Time.unscaledDeltaTime;
            if (Host == null || _timer <= 0f) { LockHostFromCurrentSpec(); RefillTimer(); }
        }

        /// <summary>The host becomes the living character the camera spectates (the current one is kept otherwise).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LockHostFromCurrentSpec()
        {
            Character spec = MainCameraMovement.specCharacter;
            if (spec != null && spec != Character.localCharacter && spec.data != null && !spec.data.dead) _host = spec;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefillTimer() { _timer = RelockSeconds; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGUI()
        {
            Character local = Character.localCharacter;
            if (local == null || local.data == null || !local.data.dead || Host == null) return;
            GUILayout.Label("Призрак связан с " + Host.characterName);
            if (Configuration.EnableHostGhostRevive.Value) GUILayout.Label("R — возродиться рядом с " + Host.characterName);
        }
    }

    /// <summary>Revives the dead local player beside its living host.</summary>
    public static class GhostHostRevive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryHandleLivingToggle()
        {
            Character local = Character.localCharacter;
            if (!Configuration.EnableHostGhostRevive.Value || local == null || local.data == null || !local.data.dead || !Input.GetKeyDown(KeyCode.R)) return false;
            return TryExecuteRevive();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryExecuteRevive()
        {
            Character local = Character.localCharacter;
            Character host = HostBond.Instance != null ? HostBond.Instance.Host : null;
            if (local == null || host == null || !local.data.dead) return false;
            if (FreeSpectatorController.Instance != null) FreeSpectatorController.Instance.SetActive(false, false);
            local.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, ResolveSpawnBesideHost(host), false, -1);
            SymbioticGhostPlugin.Log?.LogInfo("Ghost revived beside " + host.characterName);
            return true;
        }

        /// <summary>1.5 m to the host's right, on the ground below that point when there is one.</summary>
        public static Vector3 ResolveSpawnBesideHost(Character host)
        {
            Vector3 beside = host.Center + Vector3.right * 1.5f;
            return Physics.Raycast(beside + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 20f) ? hit.point + Vector3.up * 0.5f : beside;
        }
    }

    /// <summary>A Book of Bones held by a ghost is used up by a skeleton revive.</summary>
    public static class GhostBookOfBonesConsume
    {
        internal static bool HoldsBook(Character ghost) =>
            ghost != null && ghost.player != null && ghost.player.tempFullSlot != null && !ghost.player.tempFullSlot.IsEmpty()
            && ghost.player.tempFullSlot.prefab != null && ghost.player.tempFullSlot.prefab.name.Contains("BookOfBones");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConsumeBeforeSkeletonRevive(Character ghost)
        {
            if (!HoldsBook(ghost)) return false;
            ghost.player.EmptySlot(Optionable<byte>.Some(250), true);
            return true;
        }
    }

    /// <summary>Draws a line from each ghost to the character it is bound to, and one from the local camera to the local host.</summary>
    public class SoulLinkVisual : MonoBehaviour
    {
        private readonly Dictionary<int, LineRenderer> _lines = new Dictionary<int, LineRenderer>();
        private LineRenderer _localLine;

        private void LateUpdate()
        {
            bool local = DrawLocalLink();
            if (!local && _localLine != null) _localLine.enabled = false;
            var seen = new HashSet<int>();
            foreach (PlayerGhost ghost in FindObjectsByType<PlayerGhost>(FindObjectsSortMode.None))
                if (ghost.m_view != null) { seen.Add(ghost.m_view.ViewID); UpsertLine(ghost.m_view.ViewID); }
            foreach (int id in new List<int>(_lines.Keys)) if (!seen.Contains(id)) Remove(id);
        }

        private void OnDisable() { foreach (int id in new List<int>(_lines.Keys)) Remove(id); if (_localLine != null) _localLine.enabled = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DrawLocalLink()
        {
            Character local = Character.localCharacter; var camera = Singleton<MainCameraMovement>.Instance;
            Character host = HostBond.Instance != null ? HostBond.Instance.Host : null;
            if (local == null || local.data == null || !local.data.dead || host == null || camera == null) return false;
            if (_localLine == null) _localLine = NewLine("SoulLinkLocal");
            _localLine.enabled = true; _localLine.SetPosition(0, camera.transform.position); _localLine.SetPosition(1, host.Center);
            return true;
        }

        /// <summary>Creates or moves the line of the ghost with this view id; a ghost without a target loses its line.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpsertLine(int viewId)
        {
            PhotonView view = PhotonNetwork.GetPhotonView(viewId);
            PlayerGhost ghost = view == null ? null : view.GetComponent<PlayerGhost>();
            if (ghost == null || ghost.m_target == null || ghost.m_target == ghost.m_owner) { Remove(viewId); return; }
            if (!_lines.TryGetValue(viewId, out LineRenderer line) || line == null) _lines[viewId] = line = NewLine("SoulLink" + viewId);
            line.SetPosition(0, ghost.transform.position); line.SetPosition(1, ghost.m_target.Center);
        }

        private void Remove(int viewId)
        {
            if (_lines.TryGetValue(viewId, out LineRenderer line) && line != null) Destroy(line.gameObject);
            _lines.Remove(viewId);
        }

        private static LineRenderer NewLine(string name)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.positionCount = 2; line.startWidth = line.endWidth = 0.05f; line.startColor = line.endColor = new Color(0.6f, 0.9f, 1f, 0.6f);
            return line;
        }
    }
}
