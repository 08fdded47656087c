/*
 * Live host settings, a shared countdown timer and the shared rounds of ghost action offers, all
 * synchronised through Photon room custom properties and ActionEvent events. UpdateLiveControls
 * runs every frame: it keeps OnActionEvent subscribed to the current networking client and resets
 * all room state when the room or master changes. Every 0.2 s it reads the host's options wire,
 * runs TickHostOffers on the host to publish offers, and reads the local player's offer. A
 * player's choice travels from SendChoice to HandleChoice on the host, which executes the action,
 * republishes offers and sends a notice back. OnActionEvent is the single dispatcher for every
 * event kind, including the ghost throw and drop events.
 */
namespace CalnoLio;
using System; using System.Collections.Generic; using System.Linq; using System.Globalization; using System.IO; using System.Text;
using System.Reflection;
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration;
using HarmonyLib; using UnityEngine; using UnityEngine.UI; using UnityEngine.SceneManagement;
using TMPro;
using Photon.Pun; using Photon.Realtime; using ExitGames.Client.Photon;

public sealed partial class Plugin
{
    /// <summary>
    /// Binds every live config entry. This must run before ConfigOptions, which reads their values,
    /// and it ends by seeding Options from config.
    /// </summary>
    private void InitializeLiveControls()
    {
        InitializeSharedTimer();
            ghostRadius = LiveFloat("Призрак", "Дальность полёта",
                        20f, 5f, 200f, "Метры от напарника. Изменения хост применяет в общем меню.");
            ghostSpeed = LiveFloat("Призрак", "Скорость полёта", 12f, 1f,
                        40f, "Скорость призрака.");
            ghostInterval = LiveFloat("Призрак", "Интервал выбора", 180f, 15f,
                        900f, "Общий интервал раундов: старый выбор заменяется новым у всех одновременно. Изменение интервала действует после следующей границы раунда.");
            ghostChoiceDuration = LiveFloat("Призрак", "Время на выбор действия", 20f, 5f, 120f,
                        "Сколько секунд открыто окно выбора. Без выбора ничего не происходит. Новое значение действует со следующего раунда; окно не дольше интервала раундов.");
            campProtectionRadius = LiveFloat("Призрак", "Радиус достижения костра", 8f, 2f, 30f,
                        "С этого расстояния до текущего костра игрок защищён от действий соперников до следующего биома.");
            ghostOpponents = Config.Bind("Призрак",
                        "Взаимодействие с соперниками", true,
                        "Применение еды/лечения также на живых участников других пар. " +
                        "Не на наблюдателей.");
            ghostDynamite = Config.Bind("Призрак", "Динамит", true,
                        "Разрешить брать, зажигать и бросать динамит. " +
                        "Другие предметы бросать нельзя.");
            lanternRange = LiveFloat("Pitch Black", "Дальность фонаря", 30f, 5f,
                        80f, "Радиус света в метрах, в руках и на поясе. Только в Pitch Black.");
            lanternPower = LiveFloat("Pitch Black", "Яркость фонаря", 2.5f,
                        0.25f, 10f,
                        "Множитель яркости от штатного фонаря. Только в Pitch Black.");
            Options = ConfigOptions();
    }

    /// <summary>
    /// Attaches the min and max as an AcceptableValueRange on the bound float entry.
    /// </summary>
    private ConfigEntry<float> LiveFloat(string section, string key, float value, float min, float max, string description)
    {
        return Config.Bind(section, key, value,
            new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Takes a snapshot of current config values. ghostChoiceDuration and campProtectionRadius are
    /// not part of it; TickHostOffers reads the choice duration directly, so it never travels in
    /// the options wire.
    /// </summary>
    private LiveOptions ConfigOptions()
    {
        return new LiveOptions
        {
            Radius = ghostRadius.Value,
            Speed = ghostSpeed.Value,
            Interval = ghostInterval.Value,
            Opponents = ghostOpponents.Value,
            Dynamite = ghostDynamite.Value,
            LanternRange = lanternRange.Value,
            LanternPower = lanternPower.Value,
            Warnings = false
        };
    }

    /// <summary>
    /// Host only. Invalid ranges leave Options unchanged and only set a message. Otherwise the
    /// config is saved and the encoded options are published under OptionsKey, tagged with the
    /// host's actor number so clients can check the author with TryRead.
    /// </summary>
    private void ApplyLiveSettings()
    {
        if (!Host) return;
        var next = ConfigOptions();
        if (!next.Valid())
        {
            message = "Проверьте диапазоны настроек.";
            return;
        }
        Options = next;
        Config.Save();
        var room = PhotonNetwork.CurrentRoom;
        var properties = new Hashtable();
        properties[OptionsKey] =
            Options.Encode(PhotonNetwork.LocalPlayer.ActorNumber);
        room.SetCustomProperties(properties);
        Logger.LogInfo("Live host settings applied: " +
            Options.Encode(PhotonNetwork.LocalPlayer.ActorNumber));
        message = "Настройки применены у всех. Текущие таймеры выбора не обнулены.";
    }
    /// <summary>
    /// Accepts 1 to 3600 seconds, and only after StartTimerNight succeeds. The property holds host
    /// actor, scene name, start PhotonNetwork.Time and duration. ReadSharedTimer later passes
    /// liveHost, the current scene and the current time to SharedCountdown.Caption.
    /// </summary>
    public bool StartSharedTimer(int seconds)
    {
        if (!ready || !Host || !InRun || LoadingScreenHandler.loading ||
            seconds < 1 || seconds > 3600) return false;
        if (!StartTimerNight()) return false;
        var body = new object[]
            { PhotonNetwork.LocalPlayer.ActorNumber, SceneManager.GetActiveScene().name,
              PhotonNetwork.Time, seconds };
        var properties = new Hashtable();
        properties[TimerKey] = body;
        return PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
    }

    /// <summary>
    /// Looks up another plugin by its fixed GUID in Chainloader.PluginInfos and invokes its
    /// parameterless public EnableNightForTimer by reflection. A missing plugin, a missing method
    /// or any exception gives false.
    /// </summary>
    private bool StartTimerNight()
    {
        PluginInfo director;
        if (!Chainloader.PluginInfos.TryGetValue("melreren.PEAKDirector", out director)
            || director.Instance == null) return false;
        var method = director.Instance.GetType()
            .GetMethod("EnableNightForTimer");
        if (method == null) return false;
        try
        {
            return (bool)method.Invoke(director.Instance, new object[0]);
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Timer night failed: " + exception);
            return false;
        }
    }

    /// <summary>
    /// Photon deletes a room property whose value is set to null, after which ReadSharedTimer
    /// returns an empty caption.
    /// </summary>
    public bool StopSharedTimer()
    {
        if (!Host) return false;
        var properties = new Hashtable();
        properties[TimerKey] = null;
        return PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
    }

    private void UpdateLiveControls()
    {
        // Moves the handler whenever PhotonNetwork.NetworkingClient is replaced, so exactly one
        // subscription stays on the live client.
        if (!ReferenceEquals(actionClient, PhotonNetwork.NetworkingClient))
        {
            if (actionClient != null)
                actionClient.EventReceived -= OnActionEvent;
            actionClient = PhotonNetwork.NetworkingClient;
            if (actionClient != null)
                actionClient.EventReceived += OnActionEvent;
        }
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            ResetLiveRoom();
            liveHud.Update("", "");
            return;
        }
        var hostActor = PhotonNetwork.MasterClient.ActorNumber;
        // Joining a new room or a host migration resets all live state. A new host republishes its
        // own config and reloads actions. A client falls back to default LiveOptions until it
        // reads the host's wire.
        if (!ReferenceEquals(liveRoom, PhotonNetwork.CurrentRoom) ||
            liveHost != hostActor)
        {
            ResetLiveRoom();
            liveRoom = PhotonNetwork.CurrentRoom;
            liveHost = hostActor;
            Options = Host ? ConfigOptions() : new LiveOptions();
            if (Host)
            {
                ApplyLiveSettings();
                ReloadGhostActions();
            }
        }
        // These three run every frame. The work below is throttled to once every 0.2 s of unscaled
        // time.
        TickPetrify();
        TryEquipGhostReward();
        DrawLiveHud();
        if (Time.unscaledTime < nextLivePoll) return;
        nextLivePoll = Time.unscaledTime + 0.2f;
        object value;
        // Parses only when the wire string differs from the last accepted one. optionsWire is
        // updated only on a successful read, so a rejected wire is tried again on every poll.
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
            OptionsKey, out value) && value as string != optionsWire)
        {
            string wire = value as string;
            LiveOptions received;
            if (LiveOptions.TryRead(wire, hostActor, out received))
            {
                Options = received; optionsWire = wire;
            }
        }
        if (Host)
        {
            UpdateCampArrivals();
            TickHostOffers();
        }
        ReadLocalOffer();
        DrawLiveHud();
        liveHud.Update(ReadSharedTimer(), "");
    }

    /// <summary>
    /// offerEpoch -1 matches no real epoch, so the next TickHostOffers clears and republishes the
    /// offers. A null offersWire forces that publish.
    /// </summary>
    private void ResetLiveRoom()
    {
        ResetPetrify();
        ResetGhostReport();
        liveRoom = null;
        liveHost = 0;
            offerEpoch = -1;
        optionsWire = offersWire = null;
            actionOffers.Clear();
            localOffer = null;
        popupSerial = requestSerial = 0;
            sharedRounds.Reset();
        campArrivals.Reset();
        ghostTargets.Sync(false, -1);
        pendingEquip = "";
        SetChoiceOpen(false);
    }

    private string ReadSharedTimer()
    {
        object value;
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                TimerKey, out value)) return "";
        return SharedCountdown.Caption(value, liveHost,
            SceneManager.GetActiveScene().name, PhotonNetwork.Time);
    }

    private void TickHostOffers()
        {
        bool matchActive = InRun && !LoadingScreenHandler.loading &&
            State.Mode == Mode.Ghost && State.Armed;
            ghostTargets.Sync(State.Mode == Mode.Ghost && State.Armed, State.Epoch);
        // When the match stops or the epoch changes, all offers, rounds and reports are cleared
        // and an empty offer set is published before returning or starting over.
        if (!matchActive || offerEpoch != State.Epoch)
        {
                actionOffers.Clear(); offerEpoch = matchActive ? State.Epoch : -1;
                sharedRounds.Reset(); ResetGhostReport(); PublishOffers();
            if (!matchActive) return;
        }
            var actors = ActiveGhostActors();
            // Dropping offers of ghosts that are no longer active counts as a change, just like
            // expired offers.
            int beforeCount = actionOffers.All.Count();
        actionOffers.RemoveExcept(actors);
                bool changed = beforeCount != actionOffers.All.Count();
                changed |= actionOffers.Expire(PhotonNetwork.Time);
            if (actors.Length == 0)
            {
                if (changed) PublishOffers();
                PublishGhostReport();
                return;
            }
        sharedRounds.Start(PhotonNetwork.Time, Options.Interval);
        foreach (int actor in actors)
        {
            if (actionOffers.Find(actor) == null) changed = true;
            // Each active ghost is tracked until the next shared round, with at least 0.01 s:
            // NextDue 100.000 at time 100.005 gives 0.01, not a negative duration.
            actionOffers.Track(actor, PhotonNetwork.Time,
                Math.Max(0.01, sharedRounds.NextDue - PhotonNetwork.Time));
        }
        // When a round is due, pending choices are cancelled and one left/right pair is drawn for
        // everyone. ForPair can adapt each action to the actor's pair, and a single choice
        // deadline is computed from ghostChoiceDuration and NextDue.
        if (sharedRounds.Due(PhotonNetwork.Time))
        {
            changed |= actionOffers.CancelPending();
            ActionDefinition left;
            ActionDefinition right;
            if (sharedRounds.Advance(actionCatalog, offerRandom,
                action => true, PhotonNetwork.Time, Options.Interval, out left, out right))
            {
                actionOffers.StartRound(actors, ++offerSerial,
                    actor => sharedRounds.ForPair(State, actor, false, left),
                    actor => sharedRounds.ForPair(State, actor, true, right),
                    sharedRounds.NextDue,
                    GhostChoiceWindow.Deadline(PhotonNetwork.Time,
                        ghostChoiceDuration.Value, sharedRounds.NextDue));
                changed = true;
                // StartRound gave every actor the same deadline, so reading it from the first
                // actor is enough.
                StartGhostReport(actors, left, right,
                    actionOffers.Find(actors[0]).ChoiceUntil,
                    sharedRounds.NextDue);
                Logger.LogInfo("Shared Ghost round=" + sharedRounds.Round +
                    " serial=" + offerSerial + " left=" + left.id +
                    " right=" + right.id + " ghosts=" + actors.Length);
            }
            else
            {
                // A failed Advance leaves the old offers in place and shows this notice instead.
                catalogNotice = "Следующий общий раунд недоступен: проверьте actions/offers, соперников, предметы и Director.";
            }
        }
        changed |= RefreshActionAvailability();
        if (changed || offersWire == null) PublishOffers();
        PublishGhostReport();
    }

    /// <summary>
    /// Host only. Skips SetCustomProperties when the encoded offers equal the last published
    /// string.
    /// </summary>
    private void PublishOffers()
    {
        if (!Host) return;
        string wire = actionOffers.Encode(liveHost, offerEpoch);
        if (wire == offersWire) return;
        offersWire = wire;
        var properties = new Hashtable(); properties[OffersKey] = wire;
        PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
    }

    /// <summary>
    /// Runs every poll. The choice window closes unless the local player is an active ghost in an
    /// armed Ghost run. TryRead keeps only the entry for this host, epoch and local actor.
    /// </summary>
    private void ReadLocalOffer()
    {
        localOffer = null;
            if (!InRun || LoadingScreenHandler.loading ||
                State.Mode != Mode.Ghost || !State.Armed ||
                !ActiveGhostActors().Contains(
                Actor(Character.localCharacter)))
        {
            SetChoiceOpen(false); return;
        }
        object value;
        string wire = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
            OffersKey, out value) ? value as string : null;
        ConfiguredOffers.TryRead(wire, liveHost, State.Epoch,
                PhotonNetwork.LocalPlayer.ActorNumber, out localOffer);
            if (localOffer == null || !localOffer.CanChoose(PhotonNetwork.Time))
        {
            requestSerial = 0; SetChoiceOpen(false); return;
        }
        // A new serial means a new round, so enemy selections, the pending request and the notice
        // are cleared once.
        if (popupSerial != localOffer.Serial)
        {
            popupSerial = localOffer.Serial; requestSerial = 0;
            selectedEnemy = selectedEnemy2 = 0; actionNotice = "";
        }
        SetChoiceOpen(true);
    }

    /// <summary>
    /// Shows the time left to choose while choosing is open, otherwise the time until Due as m:ss.
    /// For example, 125.3 s left rounds up to 126 and shows "2:06".
    /// </summary>
    internal string GhostChoiceStatus()
    {
            if (localOffer == null) return "";
            int seconds = (int)Math.Ceiling(Math.Max(0.0,
                localOffer.Due - PhotonNetwork.Time));
            if (!localOffer.CanChoose(PhotonNetwork.Time))
                return "Следующий выбор: " + seconds / 60 + ":" +
                    (seconds % 60).ToString("00");
            return "На выбор: " + (int)Math.Ceiling(Math.Max(0.0,
                localOffer.ChoiceUntil - PhotonNetwork.Time)) + " с";
    }

    private void OnActionEvent(EventData data)
    {
        // Every event shares the header: ActionTag at index 0 and the kind at index 1. The petrify
        // and task handlers get the first chance to consume it.
        if (data == null || data.Code != ActionEvent || !PhotonNetwork.InRoom)
            return;
        var body = data.CustomData as object[];
        if (body == null || body.Length < 3 || !(body[0] is string) ||
            (string)body[0] != ActionTag) return;
        if (HandlePetrifyEvent(data, body)) return;
        if (HandleTaskEvent(data, body)) return;
        if (Equals(body[1], "ghost-throw"))
        {
            ReceiveGhostThrow(data, body);
            return;
        }
        if (Equals(body[1], "ghost-thrown"))
        {
            ReceiveGhostThrown(data, body);
            return;
        }
        if (Equals(body[1], "replacement-drop"))
        {
            ReceiveGhostReplacement(data, body);
            return;
        }
        // Only the master client may queue a reward equip: four elements, with actor and GUID.
        if (body.Length == 4 && Equals(body[1], "equip") &&
            data.Sender == PhotonNetwork.MasterClient.ActorNumber &&
            body[2] is int && body[3] is string)
        {
            QueueGhostReward((int)body[2], (string)body[3]);
            return;
        }
        if (body.Length == 3 && Equals(body[1], "notice") &&
            data.Sender == PhotonNetwork.MasterClient.ActorNumber &&
            body[2] is string)
        {
            // The host's report is cut to at most 240 characters, and clearing requestSerial ends
            // the "in progress" state.
            actionNotice = ((string)body[2]).Substring(
                0, Math.Min(240, ((string)body[2]).Length));
            requestSerial = 0;
            return;
        }
        // Host only. A choice has six elements, or seven with a second target that defaults to 0.
        // Because && binds tighter than ||, the seventh element is checked only when the length is
        // 7.
        if (!Host || (body.Length != 6 && body.Length != 7 ||
            !Equals(body[1], "choose") || !(body[2] is int) ||
            !(body[3] is int) || !(body[4] is int) || !(body[5] is int) ||
            body.Length == 7 && !(body[6] is int))) return;
        HandleChoice(data.Sender, (int)body[2], (int)body[3],
            (int)body[4], (int)body[5], body.Length == 7 ? (int)body[6] : 0);
    }

    private void SendChoice(int choice)
    {
            // Choice 0 means the left action and any other value the right. The offer must still
            // be choosable, the choice available, its targets valid, and at least 1 s must have
            // passed since the last request.
            if (localOffer == null ||
                !localOffer.CanChoose(PhotonNetwork.Time) ||
                !localOffer.Available(choice) ||
                !ValidChoiceTargets(choice == 0 ? localOffer.Left : localOffer.Right,
                    localOffer) || Time.unscaledTime < nextRequest) return;
        nextRequest = Time.unscaledTime + 1f; requestSerial = localOffer.Serial;
        actionNotice = "Выполняется…";
        if (Host)
        {
            HandleChoice(PhotonNetwork.LocalPlayer.ActorNumber, State.Epoch,
                localOffer.Serial, choice, selectedEnemy, selectedEnemy2);
            return;
        }
        RaiseEventOptions options = new RaiseEventOptions
        {
            TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber }
        };
        var body = new object[] { ActionTag, "choose", State.Epoch,
            localOffer.Serial, choice, selectedEnemy, selectedEnemy2 };
        PhotonNetwork.RaiseEvent(ActionEvent, body, options,
            SendOptions.SendReliable);
    }

    /// <summary>
    /// Host only. The sender must be an active ghost in the current epoch and still in the player
    /// list. Camp arrivals and offers are refreshed first, so Begin checks the serial and choice
    /// against current state.
    /// </summary>
    private void HandleChoice(int sender, int epoch, int serial, int choice, int target, int target2)
    {
        if (!ready || !Host || !InRun || LoadingScreenHandler.loading ||
            State.Mode != Mode.Ghost || !State.Armed ||
            epoch != State.Epoch || !ActiveGhostActors().Contains(sender) ||
            !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == sender)) return;
        UpdateCampArrivals();
        TickHostOffers();
        ActionDefinition chosen;
        if (!actionOffers.Begin(sender, serial, choice, out chosen,
            PhotonNetwork.Time))
            return;
        bool success = false;
        string report = "Действие выполнено.";
        try
        {
            ExecuteGhostAction(sender, chosen, target, target2);
            // Targets are recorded only for enemy actions with exactly one target.
            if (chosen.IsEnemy && chosen.targetCount == 1)
                ghostTargets.Record(sender, target, target2, chosen.targetCount);
            success = true;
            RecordGhostDecision(sender, choice, chosen, target, target2);
        }
        catch (Exception exception)
        {
            // The exception message becomes the report sent to the chooser.
            report = exception.Message;
            Logger.LogWarning("Ghost action rejected actor=" + sender +
                " action=" + chosen.id + ": " + exception);
        }
        finally
        {
            // The offer is always finished, whether the action succeeded or failed, and the
            // refreshed offers and report are republished.
            actionOffers.Finish(sender, success, PhotonNetwork.Time,
                Options.Interval, true);
            RefreshActionAvailability();
            PublishOffers(); PublishGhostReport();
        }
        Logger.LogInfo("Ghost action actor=" + sender + " serial=" + serial +
            " action=" + chosen.id + " target=" + target +
            " target2=" + target2 + " success=" + success);
        // The host's own choice gets its notice set directly. Any other sender gets a targeted
        // "notice" event.
        if (sender == PhotonNetwork.LocalPlayer.ActorNumber)
        { actionNotice = report; requestSerial = 0; }
        else
        {
            var notice = new object[] { ActionTag, "notice", report };
            PhotonNetwork.RaiseEvent(ActionEvent, notice,
                new RaiseEventOptions { TargetActors = new[] { sender } },
                SendOptions.SendReliable);
        }
    }
}
