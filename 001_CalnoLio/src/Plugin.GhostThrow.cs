/*
 * Host-authoritative handling of items held by dead players' ghosts: throwing them, dropping an
 * old reward when a new one replaces it, and marking team eggs on the ground. A throw starts in
 * RequestGhostThrow. The host applies it directly; a client sends it to the master, where
 * ReceiveGhostThrow passes the sender's actor number to ApplyGhostThrow. The host checks the
 * request with ValidGhostThrow and against its own reward pose, releases the item, then broadcasts
 * "ghost-thrown" so ReceiveGhostThrown can check it again and replay it on each other client.
 * Replacement drops follow the same host-first, broadcast-after pattern, and both paths end by
 * resetting the ghost's reward selection.
 */
namespace CalnoLio;
using BepInEx; using ExitGames.Client.Photon; using UnityEngine; using Photon.Pun; using Photon.Realtime;

public sealed partial class Plugin
{
    /// <summary>
    /// Host only. Every failure throws InvalidOperationException with a retry message instead of
    /// returning. An empty hand returns quietly with nothing dropped.
    /// </summary>
    private void DropOldGhostReward(Character c)
    {
        if (!Host || c == null || c.player == null || c.player.tempFullSlot == null)
            throw new System.InvalidOperationException("Не удалось проверить руку призрака.");
        if (c.player.tempFullSlot.IsEmpty()) return;
        if (c.player.tempFullSlot.prefab == null)
            throw new System.InvalidOperationException("Предыдущий предмет ещё не загружен. Повторите выбор.");
        string oldGuid = GuidOf(c.player.tempFullSlot.data);
        Vector3 position; Quaternion rotation;
        // The GUID must parse in the 32-hex-digit "N" format. The pose comes from GhostAdapter on
        // the host and must be finite before anything is dropped.
        if (!System.Guid.TryParseExact(oldGuid, "N", out _) ||
            !GhostAdapter.Instance.RewardPose(c, out position, out rotation) ||
            !FinitePose(position, rotation))
            throw new System.InvalidOperationException("Положение призрака ещё не синхронизировано. Повторите выбор.");
        // The drop happens locally before the broadcast. If RaiseEvent then fails, the item is
        // already dropped here while other clients have not seen it, and the exception message
        // says so.
        if (!GhostAdapter.Instance.DropReplacement(c, oldGuid, position, rotation, true))
            throw new System.InvalidOperationException("Предыдущий предмет ещё не синхронизирован. Повторите выбор.");
        // Wire layout: tag, kind, epoch, actor, guid, position, rotation. That is seven elements,
        // matching the checks in ReceiveGhostReplacement.
        object[] body = { ActionTag, "replacement-drop", State.Epoch,
            Actor(c), oldGuid, position, rotation };
        var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        if (!PhotonNetwork.RaiseEvent(ActionEvent, body, options,
            SendOptions.SendReliable))
            throw new System.InvalidOperationException("Старый предмет сброшен, но сеть недоступна. Повторите выбор после восстановления связи.");
        // The selection resets only after the broadcast was queued, so a thrown exception leaves
        // it in place for a retry.
        GhostAdapter.Instance.ResetRewardSelection(c);
        Logger.LogInfo("Ghost reward replaced actor=" + Actor(c) +
            "; old item dropped at flying ghost.");
    }

    /// <summary>
    /// Runs on clients only and accepts the event only from the current master client in the same
    /// armed Ghost epoch. Anything malformed is ignored silently.
    /// </summary>
    private void ReceiveGhostReplacement(EventData data, object[] p)
    {
        if (data.Sender != PhotonNetwork.MasterClient.ActorNumber || Host ||
            !InRun || LoadingScreenHandler.loading || State.Mode != Mode.Ghost ||
            !State.Armed || p.Length != 7 || !(p[2] is int) ||
            (int)p[2] != State.Epoch || !(p[3] is int) || !(p[4] is string) ||
            !(p[5] is Vector3) || !(p[6] is Quaternion)) return;
        int actor = (int)p[3]; string guid = (string)p[4];
        // A zero result from GhostRules.Partner rejects the actor, and the GUID and pose get the
        // same format checks the host applied.
        if (GhostRules.Partner(State, actor) == 0 ||
            !System.Guid.TryParseExact(guid, "N", out _) ||
            !FinitePose((Vector3)p[5], (Quaternion)p[6])) return;
        Character owner = CharacterFor(actor);
        // The false flag marks this as a replay of the host's drop. The selection is reset only if
        // the local drop succeeded.
        if (GhostAdapter.Instance.DropReplacement(owner, guid,
            (Vector3)p[5], (Quaternion)p[6], false))
            GhostAdapter.Instance.ResetRewardSelection(owner);
    }

    /// <summary>
    /// True only when the held item's prefab name is classed as a frisbee. ValidGhostThrow uses
    /// this to choose which velocity limits apply.
    /// </summary>
    internal static bool GhostFrisbee(Character c)
    {
        return c != null && c.player != null && c.player.tempFullSlot != null &&
            c.player.tempFullSlot.prefab != null &&
            GhostThrowRules.IsFrisbee(c.player.tempFullSlot.prefab.name);
    }

    internal bool GhostInputBlocked { get { return menuOpen || choiceOpen; } }

    /// <summary>
    /// Host calls go straight to ApplyGhostThrow with the local actor. Clients send only epoch,
    /// guid and pose to the master, and the actor is never in the body.
    /// </summary>
    internal void RequestGhostThrow(string guid, Vector3 position,
        Quaternion rotation, Vector3 velocity)
    {
        if (!ready || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
        if (Host)
        {
            ApplyGhostThrow(Actor(Character.localCharacter), State.Epoch,
                guid, position, rotation, velocity);
            return;
        }
        var options = new RaiseEventOptions
        {
            TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber }
        };
        object[] body = { ActionTag, "ghost-throw", State.Epoch, guid,
            position, rotation, velocity };
        PhotonNetwork.RaiseEvent(ActionEvent, body, options, SendOptions.SendReliable);
    }

    /// <summary>
    /// The actor comes from data.Sender, not the payload, so a client can only ask to throw its own
    /// ghost's item.
    /// </summary>
    private void ReceiveGhostThrow(EventData data, object[] p)
    {
        if (!Host || p.Length != 7 || !(p[2] is int) || !(p[3] is string) ||
            !(p[4] is Vector3) || !(p[5] is Quaternion) || !(p[6] is Vector3)) return;
        ApplyGhostThrow(data.Sender, (int)p[2], (string)p[3],
            (Vector3)p[4], (Quaternion)p[5], (Vector3)p[6]);
    }

    /// <summary>
    /// Shared by the host and by receiving clients, so both sides run the same test. It needs an
    /// armed Ghost run in the same epoch, a positive partner who is alive, an actor who is not an
    /// observer, an "N"-format GUID, a finite pose, and a velocity within the frisbee or normal
    /// limits.
    /// </summary>
    private bool ValidGhostThrow(int actor, int epoch, string guid,
        Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        return ready && InRun && !LoadingScreenHandler.loading &&
            State.Mode == Mode.Ghost && State.Armed && State.Epoch == epoch &&
            GhostRules.Partner(State, actor) > 0 && !ObserverOnNetwork(actor) &&
            Living(CharacterFor(GhostRules.Partner(State, actor))) &&
            System.Guid.TryParseExact(guid, "N", out _) && FinitePose(position, rotation) &&
            GhostThrowRules.ValidVelocity(velocity.x, velocity.y,
                velocity.z, GhostFrisbee(CharacterFor(actor)));
    }

    private void ApplyGhostThrow(int actor, int epoch, string guid,
        Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        if (!Host || !ValidGhostThrow(actor, epoch, guid,
            position, rotation, velocity)) return;
        Character owner = CharacterFor(actor);
        Vector3 trustedPosition; Quaternion trustedRotation;
        // The owner must be dead, and the claimed position must lie within 8 m of the pose the
        // host computes itself. Squared distances are compared with 64: an offset of (6,5,0) gives
        // 61 and passes, while (6,6,0) gives 72 and is rejected.
        if (owner == null || owner.data == null || !owner.data.dead ||
            !GhostAdapter.Instance.RewardPose(owner, out trustedPosition, out trustedRotation) ||
            !FinitePose(trustedPosition, trustedRotation) ||
            (trustedPosition - position).sqrMagnitude > 8f * 8f) return;
        // Any exception from the release, the broadcast or the cleanup is only logged as a
        // warning. Nothing is re-thrown.
        try
        {
            if (!GhostAdapter.Instance.ReleaseGhostItem(owner, guid, position,
                rotation, velocity, true)) return;
            // Eight elements, with the actor inserted at index 3 because receivers cannot take it
            // from data.Sender, which is the host here.
            object[] body = { ActionTag, "ghost-thrown", epoch, actor, guid,
                position, rotation, velocity };
            PhotonNetwork.RaiseEvent(ActionEvent, body,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
            FinishGhostThrow(owner, guid);
            Logger.LogInfo("Ghost throw actor=" + actor + " speed=" +
                velocity.magnitude + " guid=" + guid);
        }
        catch (System.Exception reason)
        {
            Logger.LogWarning("Ghost throw failed actor=" + actor +
                ": " + reason);
        }
    }

    /// <summary>
    /// Clients accept this only from the master client and run ValidGhostThrow again on their own
    /// state. If that state differs, for example after an epoch change, the throw is skipped here.
    /// </summary>
    private void ReceiveGhostThrown(EventData data, object[] p)
    {
        if (Host || PhotonNetwork.MasterClient == null ||
            data.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            p.Length != 8 || !(p[2] is int) || !(p[3] is int) ||
            !(p[4] is string) || !(p[5] is Vector3) || !(p[6] is Quaternion) ||
            !(p[7] is Vector3)) return;
        int actor = (int)p[3]; string guid = (string)p[4];
        if (!ValidGhostThrow(actor, (int)p[2], guid, (Vector3)p[5],
            (Quaternion)p[6], (Vector3)p[7])) return;
        Character owner = CharacterFor(actor);
        if (GhostAdapter.Instance.ReleaseGhostItem(owner, guid,
            (Vector3)p[5], (Quaternion)p[6], (Vector3)p[7], false))
            FinishGhostThrow(owner, guid);
    }
    /// <summary>
    /// pendingEquip is cleared only for the local character and only when it names this same item,
    /// so a different pending reward stays queued.
    /// </summary>
    private void FinishGhostThrow(Character c, string guid)
    {
        GhostAdapter.Instance.ResetRewardSelection(c);
        if (c == Character.localCharacter && pendingEquip == guid)
            pendingEquip = "";
    }

    /// <summary>
    /// Draws a marker only for an active egg lying on the ground whose GUID matches some pair's
    /// Egg. The pair index picks the marker's team colour.
    /// </summary>
    internal void DrawGroundEggMarker(Item egg)
    {
        if (egg == null || !egg.gameObject.activeInHierarchy ||
            egg.itemState != ItemState.Ground) return;

        string guid = GuidOf(egg.data);
        int pairIndex = System.Array.FindIndex(State.Pairs,
            pair => pair.Egg == guid && guid != "");
        if (pairIndex < 0) return;

        // Prefers the game's main camera component, then Camera.main, and skips drawing when
        // neither exists.
        Camera cam = MainCamera.instance != null
            ? MainCamera.instance.GetComponent<Camera>()
            : Camera.main;
        if (cam == null) cam = Camera.main;
        if (cam == null) return;

        // The anchor sits 0.35 m above the egg so the marker floats over it.
        Vector3 screen = cam.WorldToScreenPoint(
            egg.transform.position + Vector3.up * 0.35f);
        // A non-positive z means the point is behind the camera, where the projected screen
        // position is meaningless.
        if (screen.z <= 0f) return;
        eggWorldHud.Marker(guid, pairIndex, TeamColor(pairIndex),
            new Vector2(screen.x, screen.y));
    }
}
