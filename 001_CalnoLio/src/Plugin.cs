/*
 * Host-side ghost-round logic for a Photon multiplayer BepInEx plugin. The host loads a JSON
 * catalog of ghost actions from the config folder, checks it against the game's status and item
 * tables, and then decides for each pending offer which actions and enemy targets are currently
 * usable. Players near the current campfire are recorded per segment and shielded from being
 * targeted. Item rewards go into the first three inventory slots or are dropped at the recipient's
 * feet. Each round's choices are gathered into a report, published as a room custom property, and
 * parsed back by observers for a HUD.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Linq;
using UnityEngine;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace CalnoLio
{
    [BepInIncompatibility("melreren.pairmodes")]
    [BepInDependency("Sapphire009.StaminaFull", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("tony4twentys.Pitch_Black_PEAK", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("melreren.AfflictionTargeter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.youxia173.SymbioticGhost", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("melreren.idlpro")]
    [BepInPlugin(Id, "CalnoLio", Version)]
    [BepInDependency("sapphire009.watchegg", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("patchnote.chainbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("com.github.Quaree.Chained")]
    [BepInIncompatibility("melreren.watchegg.rescue")]
    [BepInDependency("com.peak.coopmod", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Room custom property holding the encoded round report; a null value clears it for every
        /// client.
        /// </summary>
        const string GhostReportKey = "calnolio.ghostreport.v1";
        const string OptionsKey = "calnolio.options.v1"; const string OffersKey = "calnolio.offers.v4"; const string TimerKey = "calnolio.timer.v1"; const byte ActionEvent = 182; internal const string ActionTag = "CalnoLio.actions.v1";
        public const string Id = "melreren.calnolio", Version = "0.5.49";
        public const int HostPanelApiVersion = 1;
        // The current host writes the whole scenario in one room property.
        const string StateKey = "calnolio.state.v1", ReadyKey = "calnolio.version", AckKey = "calnolio.ack", ErrorKey = "calnolio.error", LoadedKey = "calnolio.loaded.v1";
        ConfigEntry<bool> ghostOpponents; ConfigEntry<bool> ghostDynamite;
        /// <summary>
        /// The wire strings cache the last published or parsed encoding, so unchanged reports are
        /// neither resent nor parsed again.
        /// </summary>
        ActionCatalog actionCatalog; GhostRoundReport hostGhostReport, observedGhostReport; string ghostReportWire, observedReportWire; int observedReportHost;
        ConfigEntry<float> ghostRadius, ghostSpeed, ghostInterval, ghostChoiceDuration, lanternRange, lanternPower, campProtectionRadius;
        LoadBalancingClient actionClient;
        object liveRoom; int liveHost;
        int offerSerial, popupSerial, requestSerial; int selectedEnemy, selectedEnemy2;
        float nextLivePoll, nextRequest;
        string optionsWire, offersWire;
        GameObject choiceCursorObject; MenuWindow choiceCursor;
        ConfiguredOffer localOffer;
        bool choiceOpen; int equipEpoch; float equipUntil, equipRetry;
        bool liveSettingsOpen;
        internal static Plugin Instance;
        private bool rescueOpen;
        ConfigEntry<KeyCode> menuKey, rescueKey;
        bool ready, menuOpen, busy, linked, metadataDirty;
        int lastHost, lastRoster; string readyToken;
        float nextPoll, nextCheckpoint, nextEggScan, nextMissingScan, noticeUntil; int recoveryEpoch; bool recoveryCheckpoint;
        Vector2 scroll;
        readonly CampArrivalRules campArrivals = new CampArrivalRules();
        readonly GhostTargetRotation ghostTargets = new GhostTargetRotation();
        bool choosingB; GUIStyle label, button, title, panel, choicePanel, sectionPanel, modePanel, goodLabel, badLabel, stopButton; GUIStyle[] pairLabels;
        Texture2D background, buttonBackground, buttonHover, buttonActive, sectionBackground, modeBackground, stopBackground, stopHover, stopActive;
        GameObject cursorObject;
        MenuWindow cursorProxy;
        ConfigEntry<KeyCode> sharedTimerKey;
        ConfigEntry<int> sharedTimerSeconds;
        float nextSharedTimerToggle;
        TaskCatalog taskCatalog; object taskRoom; int taskHost, selectedTask; bool taskSynced, taskListOpen; Vector2 taskListScroll; float nextTaskRequest;
        readonly GhostObserverHud ghostObserverHud = new GhostObserverHud();
        readonly ConfiguredOffers actionOffers = new ConfiguredOffers();

        /// <summary>
        /// True only while connected and acting as master client; host-only methods return early or
        /// throw when this is false.
        /// </summary>
        bool Host => PhotonNetwork.IsConnected && PhotonNetwork.IsMasterClient;
        bool InRun => !MainMenu.isInMainMenu && MapHandler.ExistsAndInitialized && Character.localCharacter != null;

        /// <summary>
        /// Ghost actors from the shared state, filtered to those whose character is currently
        /// alive.
        /// </summary>
        int[] ActiveGhostActors() => GhostActionRoster.ActiveGhosts(State, actor => Living(CharacterFor(actor)));

        void UpdateCampArrivals()
        {
            // Only the host tracks arrivals, and only during a loaded run with an initialised map.
            if (!Host || !InRun || LoadingScreenHandler.loading || !MapHandler.ExistsAndInitialized) return;
            campArrivals.UpdateSegment((int)MapHandler.CurrentSegmentNumber);
            // Reading the current campfire can throw NullReferenceException during transitions;
            // that is treated as "no campfire yet" and skips this update.
            Campfire fire; try { fire = MapHandler.CurrentCampfire; } catch (NullReferenceException) { return; } if (fire == null) return;
            // Compares squared distance against the squared radius to avoid a square root, so
            // radius 10 means squared distances up to 100 count as reached.
            float radius = campProtectionRadius.Value; foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList) { Character character = CharacterFor(player.ActorNumber); if (Living(character) && (character.Center - fire.Center()).sqrMagnitude <= radius * radius) campArrivals.Reach(player.ActorNumber); }
        }

        int[] EligibleEnemies(int actor, int targetCount = 1)
        {
            // An actor with no partner, an actor who is not an active ghost, or a disabled
            // opponents option all yield an empty array rather than null.
            int partner = GhostRules.Partner(State, actor); int[] active = ActiveGhostActors();
            if (partner == 0 || !active.Contains(actor) || !Options.Opponents) return new int[0];
            // Candidates are the A side of pairs whose ghost is active, excluding the actor's own
            // partner, dead players, camp-protected players and targets the rotation forbids; the
            // ascending sort keeps the order stable so SequenceEqual in RefreshActionAvailability
            // only reports real changes.
            return State.Pairs.Where(p => active.Contains(p.B)).Select(p => p.A).Distinct().Where(a => a != partner && Living(CharacterFor(a)) && !campArrivals.Protected(a) && GhostActionRoster.Allowed(ghostTargets, actor, a, targetCount, active.Length)).OrderBy(a => a).ToArray();
        }

        /// <summary>
        /// Returns an empty string when the action can be offered, otherwise a player-facing
        /// reason; the first failing check wins.
        /// </summary>
        string ActionUnavailable(int actor, ActionDefinition action)
        {
            if (!ActiveGhostActors().Contains(actor)) return "Пара больше не активна.";
            if (action.IsEnemy)
            {
                if (!Options.Opponents) return "Взаимодействие с соперниками выключено.";
                // The wording depends on the action's target count and on whether more than two
                // ghosts are active, since only then can the rotation rule be the cause.
                if (EligibleEnemies(actor, action.targetCount).Length < action.targetCount) return action.targetCount == 2 ? "Нужны 2 живых соперника, ещё не достигших костра." : ActiveGhostActors().Length > 2 ? "Нет доступных соперников: живых, до костра, не выбранных уже дважды подряд." : "Нет живого соперника, ещё не достигшего костра.";
            }
            if (action.type == "spawn" && !EnemyBridgeAvailable) return "У хоста недоступен PEAKDirector.";
            if (action.type == "item") { Item item; if (!ResolveActionItem(action.item, out item)) return "Предмет недоступен в текущей игре."; if (action.target == "ghost" && !GhostRewardSupported(item)) return "Предмет для награды отсутствует в базе игры."; }
            return "";
        }

        /// <summary>
        /// Recomputes reasons, two-target enemy lists and the rotation exclusion for every pending
        /// offer, writes them back, and returns whether any stored value differed.
        /// </summary>
        bool RefreshActionAvailability()
        {
            bool changed = false;
            foreach (var o in actionOffers.All.Where(o => o.Pending))
            {
                string left = ActionUnavailable(o.Actor, o.Left), right = ActionUnavailable(o.Actor, o.Right);
                int[] enemies = EligibleEnemies(o.Actor, 2);
                // Called with the active ghost count, matching the count that EligibleEnemies
                // passes to the rotation check.
                int exclusion = GhostActionRoster.Excluded(ghostTargets, o.Actor, ActiveGhostActors().Length);
                if (o.LeftUnavailable != left || o.RightUnavailable != right || !o.Enemies.SequenceEqual(enemies) || o.SingleExcluded != exclusion) changed = true;
                o.LeftUnavailable = left; o.RightUnavailable = right; o.Enemies = enemies; o.SingleExcluded = exclusion;
            }
            return changed;
        }

        static string GhostActionsPath
        { get { return Path.Combine(Paths.ConfigPath, "CalnoLio.GhostActions.json"); } }
        void ReloadGhostActions()
        {
            if (!Host) return;
            try
            {
                // A missing file is created with the default catalog; CreateNew throws if the file
                // appears in the meantime, and that lands in the catch below.
                if (!File.Exists(GhostActionsPath))
                {
                    Directory.CreateDirectory(Paths.ConfigPath);
                    using (var file = new FileStream(GhostActionsPath, FileMode.CreateNew, FileAccess.Write))
                    using (var writer = new StreamWriter(file, new UTF8Encoding(false))) writer.Write(ConfigJson.Write(ActionCatalog.Defaults()));
                }
                // Caps the file at 262144 bytes (256 KiB) before reading it.
                if (new FileInfo(GhostActionsPath).Length > 262144L) throw new ArgumentException("Файл действий слишком большой (максимум 256 КБ).");
                // The throwing UTF-8 decoder turns invalid byte sequences into an exception
                // instead of silently replacing them.
                string text = File.ReadAllText(GhostActionsPath, new UTF8Encoding(false, true));
                ActionCatalog catalog = ConfigJson.Read<ActionCatalog>(text);
                if (catalog == null) throw new ArgumentException("Пустой JSON.");
                catalog.Validate();
                foreach (ActionDefinition action in catalog.actions)
                {
                    // Called only so that an unknown status name throws and rejects the whole
                    // catalog.
                    if (action.type == "status") ResolveActionStatus(action.status);
                    // Item names are checked only once the item database is loaded and non-empty;
                    // before that, item actions pass and are checked again in ActionUnavailable.
                    if (action.type == "item" && Zorro.Core.SingletonAsset<ItemDatabase>.Instance != null && Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup != null && Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Count > 0)
                    {
                        Item item;
                        if (!ResolveActionItem(action.item, out item)) throw new ArgumentException(action.id + ": неизвестный предмет " + action.item);
                        if (action.target == "ghost" && !GhostRewardSupported(item)) throw new ArgumentException(action.id + ": предмет для награды отсутствует в базе игры.");
                    }
                }
                // The catalog is replaced only after every check has passed, so a failed reload
                // leaves the previous catalog in use.
                actionCatalog = catalog;
                catalogNotice = "Действий: " + catalog.actions.Length + ". Режим: " + catalog.selectionMode + ". Общие раунды; новые правила — со следующего раунда.";
                Logger.LogInfo("Host action catalog loaded: " + GhostActionsPath + "; actions=" + catalog.actions.Length + "; fixedPairs=" + catalog.offers.Length); message = catalogNotice;
            }
            catch (Exception ex)
            {
                // The message says whether an earlier catalog is still active or whether action
                // choice is unavailable until the file is fixed.
                catalogNotice = "Ошибка файла действий: " + ex.Message + (actionCatalog == null ? ". Выбор действий недоступен до исправления файла." : ". Предыдущий набор сохранён.");
                message = catalogNotice;
                Logger.LogWarning(catalogNotice);
            }
        }

        bool GhostRewardSupported(Item prefab) { return prefab != null; }
        /// <summary>
        /// Maps a few localized aliases to enum names, then matches enum names case-insensitively;
        /// for example " POISON " trims and matches Poison, while null or an unknown name throws
        /// ArgumentException.
        /// </summary>
        static CharacterAfflictions.STATUSTYPE ResolveActionStatus(string value)
        {
            string name = (value ?? "").Trim();
            switch (name.ToLowerInvariant())
            {
                case "голод": name = "Hunger"; break;
                case "отравление": case "яд": name = "Poison"; break;
                case "травма": name = "Injury"; break;
                case "холод": name = "Cold"; break;
                case "жара": name = "Hot"; break;
                case "сонливость": name = "Drowsy"; break;
                case "проклятие": name = "Curse"; break;
            }
            string exact = System.Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (exact == null) throw new ArgumentException("Неизвестный статус: " + value);
            return (CharacterAfflictions.STATUSTYPE)System.Enum.Parse(typeof(CharacterAfflictions.STATUSTYPE), exact);
        }
        static bool ResolveActionItem(string value, out Item prefab)
        {
            prefab = null;
            if (Zorro.Core.SingletonAsset<ItemDatabase>.Instance == null || Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup == null) return false;
            ushort id;
            // A value that parses as ushort is looked up by numeric ID; anything else, including
            // numbers above 65535, is looked up by name.
            return ushort.TryParse(value, out id) ? ItemDatabase.TryGetItem(id, out prefab) : ItemDatabase.TryGetItem(value, out prefab);
        }
        /// <summary>
        /// Reports failure by throwing InvalidOperationException rather than by return value.
        /// </summary>
        void GrantLivingActionItem(Character target, Item prefab)
        {
            if (!Host || !Living(target) || target.player == null) throw new InvalidOperationException("Получатель предмета недоступен.");
            // Inventory delivery is attempted only if one of the first three slots is empty.
            if (target.player.itemSlots != null && target.player.itemSlots.Take(3).Any(s => s != null && s.IsEmpty()))
            {
                ItemSlot slot;
                // A result landing in slot index 3 or higher counts as a rejection, as does a
                // failed AddItem or a null slot.
                if (!target.player.AddItem(prefab.itemID, null, out slot) || slot == null || slot.itemSlotID >= 3) throw new InvalidOperationException("Выдача в инвентарь отклонена.");
                return;
            }
            // Defaults to 0.2 above the character's center; a downward ray from 0.5 above it, up
            // to 3 units against Terrain and Default and ignoring triggers, moves the drop to 0.3
            // above the ground it hits.
            Vector3 position = target.Center + Vector3.up * 0.2f; RaycastHit hit; if (Physics.Raycast(target.Center + Vector3.up * .5f, Vector3.down, out hit, 3f, LayerMask.GetMask("Terrain", "Default"), QueryTriggerInteraction.Ignore)) position = hit.point + Vector3.up * 0.3f;
            // Spawned as a room object by prefab name, so it is created over the network rather
            // than only locally.
            GameObject created = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, position, Quaternion.identity, true);
            if (created == null) throw new InvalidOperationException("Не удалось создать предмет рядом с получателем.");
            Item item = created.GetComponent<Item>();
            // A spawned object without an Item component is destroyed over the network before
            // throwing, so nothing is left behind.
            if (item == null) { PhotonNetwork.Destroy(created); throw new InvalidOperationException("Созданный объект не является предметом."); }
            item.SetKinematicNetworked(false, position, Quaternion.identity);
        }

        void ExportActionItems()
        {
            if (!Host || Zorro.Core.SingletonAsset<ItemDatabase>.Instance == null || Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup == null) return;
            // Writes a header line, then one tab-separated line of ID and prefab name per non-null
            // entry, sorted by ID.
            try { var rows = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Where(p => p.Value != null).OrderBy(p => p.Key).Select(p => p.Key + "\t" + p.Value.gameObject.name); File.WriteAllLines(Path.Combine(Paths.ConfigPath, "CalnoLio.Items.txt"), new[] { "ID\titem (exact prefab name)" }.Concat(rows), new UTF8Encoding(false)); message = "Список ID и названий сохранён: BepInEx/config/CalnoLio.Items.txt"; }
            catch (Exception ex) { message = "Не удалось сохранить список: " + ex.Message; }
        }

        /// <summary>
        /// Binds the report to the current host, state epoch and offer serial; RecordGhostDecision
        /// ignores decisions that do not match these.
        /// </summary>
        void StartGhostReport(int[] actors, ActionDefinition left, ActionDefinition right, double until, double next)
        {
            if (!Host) return;
            hostGhostReport = GhostRoundReport.Start(liveHost, State.Epoch, offerSerial, left.label, right.label, until, next, actors);
            // Each row is filled with the labels from that actor's own offer, which may differ
            // from the left and right labels passed in.
            foreach (var row in hostGhostReport.Rows) { ConfiguredOffer offer = actionOffers.Find(row.Actor); row.Left = offer.Left.label; row.Right = offer.Right.label; }
        }
        void RecordGhostDecision(int actor, int choice, ActionDefinition action, int target, int target2)
        {
            // Decisions for a report from an earlier epoch or offer serial are ignored.
            if (!Host || hostGhostReport == null || hostGhostReport.Epoch != State.Epoch || hostGhostReport.Serial != offerSerial) return;
            // The recorded target is the ghost itself, its partner or the chosen enemy, depending
            // on the action's target kind; a second target is kept only for two-target actions and
            // is 0 otherwise.
            int resolved = action.target == "ghost" ? actor : action.target == "partner" ? GhostRules.Partner(State, actor) : target;
            hostGhostReport.Decide(actor, choice, resolved, action.targetCount == 2 ? target2 : 0);
        }
        void PublishGhostReport()
        {
            if (!Host) return;
            if (hostGhostReport != null)
            {
                // The report is dropped when the round is no longer an armed ghost round of the
                // same epoch; otherwise a row stays active only while its actor still has a
                // partner and is still in the room.
                if (State.Mode != Mode.Ghost || !State.Armed || hostGhostReport.Epoch != State.Epoch) { hostGhostReport = null; }
                else foreach (var row in hostGhostReport.Rows) row.Active = GhostRules.Partner(State, row.Actor) != 0 && PhotonNetwork.PlayerList.Any(p => p.ActorNumber == row.Actor);
            }
            // A null report encodes as a null wire, which clears the room property.
            string wire = hostGhostReport == null ? null : hostGhostReport.Encode(); if (wire == ghostReportWire) return;
            // The cache is updated only when SetCustomProperties returns true, so a refused write
            // is retried on the next call.
            Room room = PhotonNetwork.CurrentRoom; var value = new Hashtable { { GhostReportKey, wire } }; if (room.SetCustomProperties(value)) ghostReportWire = wire;
        }
        void ResetGhostReport()
        {
            // Clears both the host's own report and the observer cache, including the HUD.
            bool had = hostGhostReport != null || ghostReportWire != null; hostGhostReport = observedGhostReport = null; observedReportWire = null; observedReportHost = 0; observedReportEpoch = -1; ghostObserverHud.Clear();
            // The host clears the room property when it had a report or when the room still holds
            // a non-null value, for example one left by a previous host.
            if (Host && PhotonNetwork.CurrentRoom != null && (had || PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GhostReportKey, out object old) && old != null)) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { GhostReportKey, null } });
            ghostReportWire = null;
        }
        void UpdateGhostObserverHud(float offset)
        {
            int local = PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
            // Shown only to players that GhostRoundReport.Observer accepts for the current state,
            // and only in a loaded run inside a room.
            bool visible = ready && InRun && !LoadingScreenHandler.loading && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.MasterClient != null && GhostRoundReport.Observer(State, local);
            if (!visible) { ghostObserverHud.Hide(); return; }
            int host = PhotonNetwork.MasterClient.ActorNumber; string wire = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GhostReportKey, out object raw) ? raw as string : null;
            // The wire is parsed again only when the wire, the master client or the epoch changes.
            if (wire != observedReportWire || host != observedReportHost || State.Epoch != observedReportEpoch) { observedReportWire = wire; observedReportHost = host; observedReportEpoch = State.Epoch; GhostRoundReport.TryRead(wire, host, State.Epoch, out observedGhostReport); }
            // The host shows its live in-memory report; other clients show the parsed copy.
            GhostRoundReport report = Host ? hostGhostReport : observedGhostReport;
            // Hidden when the report belongs to another host or epoch, or when any row's actor is
            // no longer a ghost in the current pairs.
            if (report == null || report.Host != host || report.Epoch != State.Epoch || report.Rows.Any(row => !State.Pairs.Any(p => p.B == row.Actor))) { ghostObserverHud.Hide(); return; }
            // Ghosts are labelled by their 1-based position in the pair list.
            ghostObserverHud.Show(report, PhotonNetwork.Time, offset, GhostObserverName, ghost => Array.FindIndex(State.Pairs, p => p.B == ghost) + 1);
        }
        static string GhostObserverName(int actor)
        {
            Photon.Realtime.Player player = PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == actor);
            string nickname = player == null || string.IsNullOrWhiteSpace(player.NickName) ? "Игрок #" + actor : player.NickName;
            // Control characters are removed so a nickname cannot break the HUD layout.
            nickname = new string(nickname.Where(ch => !char.IsControl(ch)).ToArray());
            // Names longer than 36 characters become 35 characters plus an ellipsis; a
            // 40-character name is shown as 36 characters.
            return nickname.Length <= 36 ? nickname : nickname.Substring(0, 35) + "…";
        }
        /// <summary>
        /// Requires every component to be finite and the quaternion's squared length to lie
        /// strictly between 0.5 and 1.5, so identity (length 1) passes and an all-zero rotation
        /// fails.
        /// </summary>
        static bool FinitePose(Vector3 p, Quaternion q) { return GhostOffers.Finite(p.x) && GhostOffers.Finite(p.y) && GhostOffers.Finite(p.z) && GhostOffers.Finite(q.x) && GhostOffers.Finite(q.y) && GhostOffers.Finite(q.z) && GhostOffers.Finite(q.w) && q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w > 0.5f && q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w < 1.5f; }
    }
}
