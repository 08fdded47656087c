/*
 * Runs the shared scenario lifecycle over Photon properties. Update handles hotkeys and HUD each
 * frame and calls Poll about ten times a second. Poll publishes this player's loaded and ready
 * tokens, reads the host's encoded ScenarioState from the room, and applies snapshots with a newer
 * epoch. As host it stops the mode when the roster, readiness, pairs or peer errors change. The
 * host writes snapshots with rising epochs, and each client acknowledges the applied epoch and any
 * error. Failures, host changes and scene loads revert locally to Normal, and the host then
 * publishes a Normal snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace CalnoLio;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Room snapshots count only when their Host is the current master client, so one left by a
    /// previous host is ignored.
    /// </summary>
    internal bool ObserverOnNetwork(int actor) =>
        State.IsGhostObserver(actor) ||
        (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null &&
         Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out object raw) &&
         ScenarioState.TryDecode(raw as string, out ScenarioState s) && s.Host == Photon.Pun.PhotonNetwork.MasterClient.ActorNumber &&
         s.IsGhostObserver(actor));
    internal void LoggerForAdapter(string text) => Logger.LogInfo(text);
    /// <summary>
    /// Same room checks as ObserverOnNetwork, but true only when the published state is Ghost and
    /// Armed.
    /// </summary>
    internal bool GhostWantedOnNetwork() =>
        Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null &&
        Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out object raw) &&
        ScenarioState.TryDecode(raw as string, out ScenarioState s) &&
        s.Host == Photon.Pun.PhotonNetwork.MasterClient.ActorNumber && s.Mode == Mode.Ghost && s.Armed;

    private void Update()
    {
        fogControl.Tick();

        if (!Host && menuOpen)
            SetMenu(false);

        // Until ready, the host can still open the menu, but live controls, HUD and polling do not
        // run.
        if (!ready)
        {
            if (Host && Input.GetKeyDown(menuKey.Value)) ToggleHostMenu();
            return;
        }
        if (Host && Input.GetKeyDown(menuKey.Value)) ToggleHostMenu();
        UpdateLiveControls();
        UpdateSharedTimerHotkey();
        UpdateTaskControls();
        if (Host && State.Mode == Mode.Egg && State.Armed && Input.GetKeyDown(rescueKey.Value))
        {
            // With one pair the egg is recovered at once and a notice is shown for five seconds; a
            // thrown error goes to Fail. With more pairs the rescue picker opens instead.
            if (State.Pairs.Length == 1) { try { Recover(0, false); noticeUntil = Time.unscaledTime + 5f; } catch (Exception ex) { Fail(ex); } }
            else { rescueOpen = true; SetMenu(true); message = "Выберите пару для восстановления яйца."; }
        }
        UpdateGameplayHud();
        if (!Host && menuOpen) SetMenu(false);
        // Set every frame while the menu is open, since other code may lock or hide the cursor
        // again.
        if (menuOpen) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
        // Unscaled time keeps the 0.1 s poll rate independent of Time.timeScale.
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + .10f;
        try { Poll(); }
        catch (Exception ex) { Fail(ex); }
    }

    private void UpdateGameplayHud()
    {
        // The HUD shows only during a run with an armed mode other than Normal.
        bool show = ready && InRun && State.Mode != Mode.Normal && State.Armed;
        string status = "";
        float? eggTimer = null;
        if (show)
        {
            var localCharacter = Character.localCharacter;
            if (IsGhostObserver(localCharacter))
            {
                status = GameplayHudText.Observer;
            }
            else if (State.Mode == Mode.Ghost) status = engines.Ghost.ItemStatus();
            // This is not an else branch, so in Egg mode the counters replace the observer text as
            // well.
            if (State.Mode == Mode.Egg)
            {
                status = GameplayHudText.EggCounters(
                    State.Pairs.Select(pair => pair.Broken).ToArray());
                // The timer shows only when the local character holds an owned egg and the engine
                // reports its time.
                if (localCharacter != null && localCharacter.data != null &&
                    Owns(localCharacter.data.currentItem) &&
                    engines.TryEggTime(localCharacter.data.currentItem, out float seconds))
                    eggTimer = seconds;
            }
        }
        modeHud.Update(show ? ModeName(State.Mode) : "", status, eggTimer);
        float taskOffset = modeHud.TaskOffset;
        TaskSnapshot localTask = tasks.ForActor(Actor(Character.localCharacter));
        taskHud.Update(localTask, InRun && !LoadingScreenHandler.loading, taskOffset);
        // Observer cards sit above the task strip.
        UpdateGhostObserverHud(taskOffset - taskHud.Space);
        DrawEggLabels();
    }

    private void Poll()
    {
        // Out of a room, anything still active is reset once. The tracking values are then
        // cleared, so any epoch is accepted after rejoining.
        if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.CurrentRoom == null)
        {
            if (appliedEpoch >= 0 || State.Mode != Mode.Normal || State.GhostObservers.Length != 0)
            {
                LocalReset();
                ResetGhostObservers();
            }
            lastWire = ""; lastHost = 0; appliedEpoch = -1;
            blockedEpoch = -1;
            return;
        }
        var me = Photon.Pun.PhotonNetwork.LocalPlayer;
        string loadedToken = LoadedRoster();
        // The property is written only when its value changed, which avoids a network write on
        // every poll.
        if (!me.CustomProperties.TryGetValue(LoadedKey, out object rawLoaded) || !Equals(rawLoaded, loadedToken))
            me.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { LoadedKey, loadedToken } });
        if (!me.CustomProperties.ContainsKey(ReadyKey) || (string)me.CustomProperties[ReadyKey] != readyToken)
            me.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { ReadyKey, readyToken } });

        int host = Photon.Pun.PhotonNetwork.MasterClient.ActorNumber;
        // On a master change, every epoch up to the current one is blocked. For example, with
        // State.Epoch 7 only epoch 8 or higher is accepted, which the new host's PublishNormal
        // supplies.
        if (lastHost != 0 && lastHost != host)
        {
            blockedEpoch = System.Math.Max(blockedEpoch, State.Epoch);
            LocalReset(); lastWire = "";
            if (Host) PublishNormal();
            message = "Смена хоста: режим остановлен.";
        }
        lastHost = host;

        if (Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out object raw))
        {
            string wire = raw as string;
            // A snapshot is used only if its text changed, it decodes, its author is the current
            // master, and its epoch is above blockedEpoch.
            if (wire != lastWire && ScenarioState.TryDecode(wire, out ScenarioState incoming) && incoming.Host == host &&
                incoming.Epoch > blockedEpoch)
            {
                // A node must not accept an older snapshot after learning a newer one.
                if (incoming.Epoch < appliedEpoch) return;
                // A new epoch goes through Apply, which tears down and starts engines. The same
                // epoch only replaces metadata such as Broken and Blocked and adds egg GUIDs to
                // owned, so engines keep running.
                if (incoming.Epoch != appliedEpoch) Apply(incoming);
                else
                {
                    State = incoming;
                    foreach (var pair in incoming.Pairs) if (pair.Egg != "") owned.Add(pair.Egg);
                }
                lastWire = wire;
            }
        }
        else if (Host && !busy) PublishNormal();

        engines.RefreshChain(); engines.Ghost.Tick();
        // A mode still set outside a run makes the host request Normal. Clients just skip the rest
        // of the poll.
        if (State.Mode != Mode.Normal && !InRun)
        {
            if (Host && !busy) Request(Mode.Normal);
            return;
        }

        // Linking runs once per applied state because Apply and LocalReset clear linked. A missing
        // member throws, and Update's catch passes the error to Fail.
        if (State.Mode == Mode.Coop && State.Armed && !linked)
        {
            foreach (var pair in State.Pairs)
            {
                var carrier = CharacterFor(pair.CoopCarrier); var rider = CharacterFor(pair.CoopRider);
                if (!Living(carrier) || !Living(rider)) throw new InvalidOperationException("Co-op pair disappeared during activation.");
                engines.Link(carrier, rider);
            }
            linked = true;
        }

        if (Host && State.Mode != Mode.Normal && !busy)
        {
            int roster = Roster();
            // A roster hash differing from lastRoster, or any player whose ready token does not
            // match, stops the mode.
            if (roster != lastRoster || !EveryoneReady())
            {
                Request(Mode.Normal, "Состав лобби изменился: режим остановлен.");
                return;
            }
            if (State.Pairs.Any(p => CharacterFor(p.A) == null || CharacterFor(p.B) == null))
            {
                Request(Mode.Normal, "Участник пары исчез: режим остановлен.");
                return;
            }
            RecordGhostDeaths();
            // Any peer with a non-empty ErrorKey, as written by Fail through Ack, stops the mode
            // for everyone.
            if (Photon.Pun.PhotonNetwork.PlayerList.Any(p =>
                    p.CustomProperties.ContainsKey(ErrorKey) && (string)p.CustomProperties[ErrorKey] != ""))
            {
                Request(Mode.Normal, "У участника ошибка режима: остановлено. Смотрите журналы.");
                return;
            }
            if (State.Mode == Mode.Egg && State.Armed)
            {
                TrackCheckpoints();
                WatchMissingEggs();
                RecoverBrokenEggs();
            }
        }
        // Metadata changes are batched into one publish per poll. Publish keeps State.Epoch, so
        // clients take the same-epoch path instead of restarting.
        if (Host && metadataDirty && !busy) { metadataDirty = false; Publish(State); }

        // Scanning the scene for items is throttled to every 0.4 s, and the result is cached in
        // visibleEggs.
        if (State.Mode == Mode.Egg && State.Armed && Time.unscaledTime >= nextEggScan)
        {
            nextEggScan = Time.unscaledTime + .40f;
            visibleEggs = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
        }
    }

    private void Apply(ScenarioState incoming)
    {
        // Old and new egg GUIDs both go into owned before cleanup, so the cleanup routines
        // recognise eggs from either state.
        foreach (var p in State.Pairs.Concat(incoming.Pairs)) if (p.Egg != "") owned.Add(p.Egg);
        engines.Stop(); ClearLines(); linked = false; recoveryPair = -1; visibleEggs = new Item[0];
        brokenRecovery.Clear();
        recoveryBlocks.Clear();
        missingEggs.Clear();
        rescueOpen = false;
        CleanupLocalEgg(); if (Host) CleanupWorldEggs(null);
        State = incoming; appliedEpoch = incoming.Epoch; error = "";
        // Only a switch to Normal clears checkpoints and counted, so break counts carry over
        // between epochs of an active mode.
        if (incoming.Mode == Mode.Normal) { CleanupHostInventory(); checkpoints.Clear(); counted.Clear(); }
        else
        {
            // The exception reaches Update's catch and then Fail, which acknowledges the error
            // type instead of success.
            if (!InRun) throw new InvalidOperationException("Mode activation outside gameplay scene.");
            if (incoming.Mode == Mode.Egg) engines.StartEgg();
            if (incoming.Mode == Mode.Coop) engines.StartCoop();
            if (incoming.Mode == Mode.Ghost) engines.Ghost.Start();
            if (incoming.Mode == Mode.PitchBlack) engines.PitchBlack.Start();
        }
        Logger.LogInfo($"Applied epoch={incoming.Epoch} mode={incoming.Mode} pairs={incoming.Pairs.Length}");
        // An empty failure marks appliedEpoch as applied successfully. Acked(epoch) needs this
        // from every player.
        Ack("");
    }

    private void Ack(string failure)
    {
        if (Photon.Pun.PhotonNetwork.InRoom)
            Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                { { AckKey, appliedEpoch }, { ErrorKey, failure } });
    }

    private void Fail(Exception exception)
    {
        // Besides logging and the local reset, the exception type name goes into ErrorKey. The
        // host's Poll sees it and stops the mode for everyone.
        Logger.LogError($"Scenario failed, reverting local engine: {exception}");
        error = "Ошибка режима. Возвращено обычное управление; смотрите журнал.";
        try { LocalReset(); } catch (Exception cleanup) { Logger.LogError($"Cleanup failed: {cleanup}"); }
        Ack(exception.GetType().Name);
        if (Host && !busy) PublishNormal();
    }

    private void LocalReset()
    {
        ghostObserverHud.Clear();
        eggWorldHud.Clear();
        engines.Stop(); ClearLines(); CleanupLocalEgg(); CleanupHostInventory(); if (Host) CleanupWorldEggs(null);
        // Only Mode and Armed change. Epoch and owned stay, so later epoch comparisons and egg
        // cleanup still work.
        State.Mode = Mode.Normal; State.Armed = false; linked = false;
        brokenRecovery.Clear(); recoveryBlocks.Clear(); recoveryPair = -1; visibleEggs = new Item[0];
    }

    private void RecordGhostDeaths()
    {
        if (!Host || State.Mode != Mode.Ghost || !State.Armed) return;
        for (int i = 0; i < State.Pairs.Length; i++)
        {
            var pair = State.Pairs[i]; var character = CharacterFor(pair.A);
            // Only the death of member A ends a pair. Observers and absent characters are skipped.
            if (State.IsGhostObserver(pair.A) || character == null || !character.data.dead) continue;
            // EliminateGhostPair returns a new state, and the loop goes on over its Pairs at the
            // next index.
            State = State.EliminateGhostPair(i);
            choosingPair = -1;
            message = $"Пара {i + 1} выбыла: оба теперь только наблюдают. Остальные продолжают Ghost.";
            Logger.LogInfo($"Ghost pair eliminated actors={pair.A}/{pair.B} epoch={State.Epoch}");
            metadataDirty = true;
        }
    }


    internal void GhostDeathObserved(Character character)
    {
        // Filters to deaths of a pair's member A. Errors here are only logged, not passed to Fail,
        // so the mode keeps running.
        if (!Host || State.Mode != Mode.Ghost || !State.Armed ||
            !State.Pairs.Any(p => p.A == Actor(character))) return;
        try { RecordGhostDeaths(); }
        catch (Exception exception) { Logger.LogError($"Ghost elimination failed: {exception}"); }
    }

    private void ResetGhostObservers()
    {
        State.GhostObservers = new int[0];
        engines.Ghost.ResetObservers();
    }

    private void Publish(ScenarioState snapshot)
    {
        if (!Host) throw new InvalidOperationException("Only the current host can publish a scenario.");
        // Stamps the host actor so clients' check against MasterClient accepts the snapshot. A
        // rejected write throws.
        snapshot.Host = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        var room = Photon.Pun.PhotonNetwork.CurrentRoom;
        var properties = new ExitGames.Client.Photon.Hashtable { { StateKey, snapshot.Encode() } };
        if (!room.SetCustomProperties(properties)) throw new InvalidOperationException("Room properties write rejected.");
    }

    private int NextEpoch()
    {
        // The next epoch exceeds every known one: local, applied, visible in the room, and
        // blocked. Example: State 4, applied 4, room 6, blocked 5 gives 7.
        int current = Math.Max(State.Epoch, appliedEpoch);
        if (Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out object raw) &&
            ScenarioState.TryDecode(raw as string, out ScenarioState visible)) current = Math.Max(current, visible.Epoch);
        return Math.Max(current, blockedEpoch) + 1;
    }
    private int PublishNormal()
    {
        var normal = State.Ordinary(NextEpoch());
        Publish(normal);
        return normal.Epoch;
    }

    internal bool PeerReady(Photon.Realtime.Player player)
    {
        // With a null readyToken no peer counts as ready.
        return player != null && readyToken != null && player.CustomProperties.ContainsKey(ReadyKey) &&
            (string)player.CustomProperties[ReadyKey] == readyToken;
    }
    private bool EveryoneReady() => Photon.Pun.PhotonNetwork.PlayerList.All(PeerReady);

    private string LoadedRoster()
    {
        // Returns an empty string until every player has a character in the active scene with a
        // valid view and a matching actor. Otherwise it returns the scene name and sorted actors,
        // e.g. "SceneName/1,2,5".
        if (!InRun || LoadingScreenHandler.loading || Character.localCharacter == null) return "";
        var actors = Photon.Pun.PhotonNetwork.PlayerList.Select(player => player.ActorNumber).OrderBy(a => a).ToArray();
        foreach (int actor in actors)
        {
            var character = CharacterFor(actor);
            if (character == null || character.photonView == null || character.photonView.ViewID <= 0 ||
                Actor(character) != actor || character.gameObject.scene != SceneManager.GetActiveScene()) return "";
        }
        return SceneManager.GetActiveScene().name + "/" + string.Join(",", actors.Select(a => a.ToString()).ToArray());
    }
    private bool EveryoneLoaded()
    {
        string expected = LoadedRoster();
        // Every player must have published exactly the local token. An empty local token makes
        // this false.
        return expected != "" && Photon.Pun.PhotonNetwork.PlayerList.All(player =>
            player.CustomProperties.ContainsKey(LoadedKey) && Equals(player.CustomProperties[LoadedKey], expected));
    }
    private static int Roster()
    {
        // Every member must compute the same value.
        return Photon.Pun.PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).Aggregate(17, (hash, p) => unchecked(hash * 31 + p.ActorNumber));
    }
    /// <summary>
    /// True only when every player acknowledges exactly this epoch with an empty error.
    /// </summary>
    private bool Acked(int epoch) => Photon.Pun.PhotonNetwork.PlayerList.All(p =>
        p.CustomProperties.ContainsKey(AckKey) && (int)p.CustomProperties[AckKey] == epoch && p.CustomProperties.ContainsKey(ErrorKey) && (string)p.CustomProperties[ErrorKey] == "");

    private void Request(Mode mode, string stopReason = null)
    {
        if (!Host || busy) return;
        // Ghost deaths are recorded first, so the observer check below sees pairs eliminated just
        // now.
        RecordGhostDeaths();
        // PitchBlack uses no pairs. Other modes send Copy() results of the draft pairs.
        Pair[] outgoing = mode == Mode.PitchBlack ? new Pair[0] : draft.Select(pair => pair.Copy()).ToArray();
        string validationReason = "";
        // Normal skips the run, ready and loaded checks, so a stop request is not held up by them.
        if (mode != Mode.Normal)
        {
            if (!InRun) { message = "Пары можно выбрать в аэропорту; запуск — после высадки."; return; }
            if (!EveryoneReady()) { message = "У всех нужны одинаковые CalnoLio, игра и пять оригинальных модов. Сверьте профиль."; return; }
            if (!EveryoneLoaded()) { message = "Ожидаем обычную загрузку: каждый игрок должен видеть персонажей всего лобби. Режим ещё не запущен."; return; }
        }
        switch (mode)
        {
            case Mode.Normal:
            case Mode.PitchBlack:
                break;
            default:
                if (outgoing.Length == 0 || !ScenarioState.ValidatePairs(outgoing, out validationReason))
                { message = outgoing.Length == 0 ? "Добавьте хотя бы одну пару." : validationReason; return; }
                if (outgoing.Any(p => observers.Contains(p.A) || observers.Contains(p.B) ||
                    State.IsGhostObserver(p.A) || State.IsGhostObserver(p.B)))
                { message = "Наблюдатели не должны входить в пары. Снимите отметку или исправьте список."; return; }
                if (outgoing.Any(p => !ReadyToReturn(CharacterFor(p.A)) || !ReadyToReturn(CharacterFor(p.B))))
                { message = "Перед запуском все выбранные участники должны быть живы."; return; }
                // Egg mode needs member A's temporary hand slot empty before the egg can be given.
                if (mode == Mode.Egg &&
                    outgoing.Any(p => CharacterFor(p.A).player == null || !CharacterFor(p.A).player.tempFullSlot.IsEmpty()))
                { message = "Для выдачи яйца первый участник каждой пары должен освободить временный слот рук."; return; }
                break;
        }
        // The switch itself runs as a coroutine wrapped by SafeSwitch.
        StartCoroutine(SafeSwitch(Switch(mode, outgoing, stopReason)));
    }

    private void SceneLoaded(Scene scene, LoadSceneMode loadMode)
    {
        if (!ready) return;
        // Additive loads only notify the PitchBlack engine. A full scene load resets everything
        // below.
        if (loadMode == LoadSceneMode.Additive)
        {
            try { engines.PitchBlack.SceneAdded(); }
            catch (Exception exception) { Fail(exception); }
            return;
        }
        // StopAllCoroutines can end a running switch, so busy is cleared here by hand.
        StopAllCoroutines(); busy = false;
        ResetTaskScene();
        campArrivals.Reset();
        SetChoiceOpen(false);
        pendingEquip = "";
        localOffer = null;
        actionOffers.Clear();
        offerEpoch = -1;
        sharedRounds.Reset();
        if (Host) StopSharedTimer();
        // Blocking up to appliedEpoch makes snapshots from the previous scene unusable. Reset
        // errors are only logged.
        blockedEpoch = Math.Max(blockedEpoch, appliedEpoch);
        try { LocalReset(); ResetGhostObservers(); if (Host) PublishNormal(); }
        catch (Exception ex) { Logger.LogError(ex); }
        lastWire = ""; message = "Новая сцена: режим остановлен. Можно выбрать следующий.";
    }

    private void CleanupLocalEgg()
    {
        var c = Character.localCharacter;
        if (c == null || c.refs == null || c.refs.items == null || c.player == null) return;
        // A held egg is destroyed through an RPC and the equipped slot is cleared before the
        // inventory slots are checked.
        if (Owns(c.data.currentItem)) { c.refs.items.DestroyHeldItemRpc(); c.refs.items.EquipSlot(Optionable<byte>.None); }
        // The same four slot ids are checked in CleanupHostInventory.
        foreach (byte id in new byte[] { 0, 1, 2, 250 })
        {
            var slot = c.player.GetItemSlot(id);
            if (slot != null && !slot.IsEmpty() && owned.Contains(GuidOf(slot.data))) c.player.EmptySlot(Optionable<byte>.Some(id), true);
        }
    }
    private void CleanupHostInventory()
    {
        // Only the host empties other players' slots; each client clears its own in
        // CleanupLocalEgg.
        if (!Host) return;
        foreach (var p in Photon.Pun.PhotonNetwork.PlayerList)
        {
            var c = CharacterFor(p.ActorNumber);
            if (c == null || c.player == null) continue;
            foreach (byte id in new byte[] { 0, 1, 2, 250 })
            {
                var slot = c.player.GetItemSlot(id);
                if (slot != null && !slot.IsEmpty() && owned.Contains(GuidOf(slot.data))) c.player.EmptySlot(Optionable<byte>.Some(id), true);
            }
        }
    }
    private void CleanupWorldEggs(string onlyGuid)
    {
        if (!Host) return;
        foreach (var item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            string guid = GuidOf(item.data);
            // A null onlyGuid means every owned egg. Otherwise only that GUID is touched.
            if (!owned.Contains(guid) || (onlyGuid != null && guid != onlyGuid)) continue;
            // Only eggs lying on the ground with a network view ID above zero are passed to
            // PhotonNetwork.Destroy.
            if (item.itemState == ItemState.Ground && item.photonView != null && item.photonView.ViewID > 0)
                Photon.Pun.PhotonNetwork.Destroy(item.gameObject);
        }
    }
}
