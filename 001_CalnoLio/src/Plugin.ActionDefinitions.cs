/*
 * Defines prepared participant actions with strict validation and a text wire format, per-pair
 * action assignments, and part of the plugin's shared state with two host-side flows. Encode
 * writes an ActionDefinition as nine '~'-separated fields: seven Base64 UTF-8 strings, then the
 * amount and the target count. Decode reverses this, also accepts an eight-field form that means
 * one target, and validates the result before returning it. The Plugin part draws the host's task
 * panel with IMGUI and runs a coroutine that stops the current mode, waits for acknowledgements,
 * then publishes and arms a new scenario state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Melreren.PeakHostUi;
using UnityEngine;

namespace CalnoLio {
/// <summary>Составленное заранее задание для участника.</summary>
[System.Serializable]
internal sealed class ActionDefinition {
	public string id, label, type, target, status, item, enemy;
	public int targetCount = 1;
	public float amount;
	/// <summary>
	/// Every field is a string or a number, so this shallow copy shares nothing that can be changed
	/// in place.
	/// </summary>
	internal ActionDefinition Copy() { return (ActionDefinition)MemberwiseClone(); }
	/// <summary>amount — целая процентная точка: 35 означает 0.35 в прежней полосе состояния.</summary>
	internal float StatusValue(float current) {
		// Heal subtracts and status adds; the result is clamped to 0..1. Example: current 0.5 with
		// heal 35 gives 0.5 - 0.35 = 0.15, and status 80 gives 1.3, clamped to 1.
		return Math.Max(0f, Math.Min(1f, current + (type == "heal" ? -amount : amount) / 100f));
	}
	internal bool IsEnemy { get { return target == "enemy"; } }
	internal void Validate() {
		// && binds tighter than ||, so two targets are rejected unless target is enemy and type is
		// status or heal. This check runs before the id check, so its message may contain a null
		// or invalid id.
		if (targetCount < 1 || targetCount > 2 || targetCount == 2 && (target != "enemy" || type != "status" && type != "heal")) throw new System.ArgumentException(id + ": targetCount: 1 либо 2; две цели поддерживаются для status/heal с target: enemy.");
		// char.IsLetterOrDigit accepts Unicode letters, so non-Latin ids pass; '~' can never
		// appear.
		if (string.IsNullOrEmpty(id) || id.Length > 64 || id.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')) throw new System.ArgumentException("id: нужны буквы/цифры, '_' или '-', до 64 символов.");
		if (string.IsNullOrWhiteSpace(label) || label.Length > 120 || label.Any(char.IsControl)) throw new System.ArgumentException(id + ": label должен содержать название до 120 символов.");
		if (target != "partner" && target != "enemy" && target != "ghost") throw new System.ArgumentException(id + ": target: partner, enemy или ghost.");
		if (type != "status" && type != "heal" && type != "item" && type != "spawn") throw new System.ArgumentException(id + ": type: status, heal, item или spawn.");
		// Only item actions may go to a ghost; status, heal and spawn need a living player.
		if (type != "item" && target == "ghost") throw new System.ArgumentException(id + ": эффекты и враги предназначены живому игроку, не призраку.");
		if (type == "status" || type == "heal") {
			// The NaN test is required because every comparison with NaN is false, so NaN would
			// slip past the range checks.
			if (float.IsNaN(amount) || float.IsInfinity(amount) || amount == 0f || amount < -100f || amount > 100f || type == "heal" && amount < 0f) throw new System.ArgumentException(id + ": amount должен быть от -100 до 100, не ноль; для heal положительный.");
			if (type == "status" && (string.IsNullOrWhiteSpace(status) || status.Length > 40)) throw new System.ArgumentException(id + ": укажите status.");
		}
		if (type == "item" && (string.IsNullOrWhiteSpace(item) || item.Length > 100)) throw new System.ArgumentException(id + ": укажите item — название или числовой ID.");
		if (type == "spawn" && enemy != "Zombie" && enemy != "Bees") throw new System.ArgumentException(id + ": enemy: Zombie или Bees.");
	}
	/// <summary>
	/// Base64 keeps '~' and any other text out of the field separators; null is written as an empty
	/// string, so a decoded action has "" where the source had null.
	/// </summary>
	static string EncodeText(string value) { return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? "")); }
	/// <summary>
	/// The throwing UTF8Encoding rejects invalid byte sequences instead of replacing them, and bad
	/// Base64 also throws.
	/// </summary>
	static string DecodeText(string value) { return new System.Text.UTF8Encoding(false, true).GetString(System.Convert.FromBase64String(value)); }
	internal string Encode() {
		// The "R" format writes a float that parses back to the same value, and the invariant
		// culture keeps '.' as the decimal point on every machine.
		return string.Join("~", new [] { EncodeText(id), EncodeText(label), EncodeText(type), EncodeText(target), EncodeText(status), EncodeText(item), EncodeText(enemy), amount.ToString("R", CultureInfo.InvariantCulture), targetCount.ToString(CultureInfo.InvariantCulture) });
	}
	internal static ActionDefinition Decode(string wire) {
		// The length limit is applied before splitting, so oversized input is rejected without
		// further work.
		if (wire == null || wire.Length > 1800) throw new System.ArgumentException("Длинное описание действия.");
		var fields = wire.Split('~');
		if (fields.Length != 8 && fields.Length != 9) throw new System.ArgumentException("Неверное описание действия.");
		// NumberStyles.None rejects signs, spaces and decimals, so "2" passes and "+2" fails. An
		// eight-field wire keeps the default of one target.
		int targets = 1; if (fields.Length == 9 && !int.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out targets)) throw new System.ArgumentException("Неверное количество целей.");
		float amount; if (!float.TryParse(fields[7], NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount)) throw new System.ArgumentException("Неверный процент.");
		var result = new ActionDefinition { id = DecodeText(fields[0]), label = DecodeText(fields[1]), type = DecodeText(fields[2]), target = DecodeText(fields[3]), status = DecodeText(fields[4]), item = DecodeText(fields[5]), enemy = DecodeText(fields[6]), amount = amount, targetCount = targets };
		// Decoded actions go through the same Validate rules as local ones, so a well-formed wire
		// with bad values still throws.
		result.Validate(); return result;
	}
}
/// <summary>Только явное переопределение конкретной пары через pair.</summary>
[System.Serializable]
internal sealed class PairActionOverride {
	public int pair;
	public string left = "", right = "";
}
[System.Serializable]
internal sealed class ActionPair {
	public string left = "", right = "";
	public PairActionOverride[] pairs;
	/// <summary>
	/// The override array is rebuilt element by element, so editing the copy's overrides leaves the
	/// source unchanged; a null array stays null.
	/// </summary>
	internal ActionPair Copy() {
		return new ActionPair { left = left, right = right,
			pairs = pairs == null ? null : pairs.Select(p => new PairActionOverride { pair = p.pair, left = p.left, right = p.right }).ToArray() };
	}
}
public sealed partial class Plugin : BaseUnityPlugin {
	readonly Harmony guards = new Harmony(Id);
	internal LiveOptions Options = new LiveOptions();
	readonly GhostChoiceView ghostChoiceView = new GhostChoiceView();
	readonly SharedGhostRounds sharedRounds = new SharedGhostRounds();
	readonly System.Random offerRandom = new System.Random();
	readonly LiveHud liveHud = new LiveHud();
	int offerEpoch = -1;
	string catalogNotice = "Набор действий ещё не загружен.";
	string actionNotice = "";
	string pendingEquip = "";
	readonly Dictionary<string, PendingPetrify> petrifyPending = new Dictionary<string, PendingPetrify>();
	readonly PetrifyReplay petrifyReplay = new PetrifyReplay();
	readonly List<string> expiredPetrify = new List<string>();
	/// <summary>
	/// Records one outstanding petrify request: the actor, the view, the time it was sent and a
	/// name.
	/// </summary>
	sealed class PendingPetrify { public int Actor; public int View; public double Sent; public string Name; }
	readonly HostPanel hostPanel = new HostPanel();
	readonly MenuToggleGate menuToggleGate = new MenuToggleGate();
	internal ScenarioState State = new ScenarioState();
	int observedReportEpoch = -1;
	readonly Engines engines = new Engines();
	readonly HashSet<string> owned = new HashSet<string>(), counted = new HashSet<string>();
	readonly Dictionary<string, float> brokenRecovery = new Dictionary<string, float>(), missingEggs = new Dictionary<string, float>();
	readonly Dictionary<string, string> recoveryBlocks = new Dictionary<string, string>();
	readonly ModeHud modeHud = new ModeHud();
	readonly EggWorldHud eggWorldHud = new EggWorldHud();
	readonly FogControl fogControl = new FogControl();
	readonly List<LineRenderer> lines = new List<LineRenderer>();
	/// <summary>
	/// Checkpoint distances are compared as squared magnitudes, which avoids a square root.
	/// </summary>
	readonly PairEggCheckpoints<Vector3> checkpoints = new PairEggCheckpoints<Vector3>((a, b) => (a - b).sqrMagnitude);
	readonly List<Pair> draft = new List<Pair>();
	readonly HashSet<int> observers = new HashSet<int>();
	Item[] visibleEggs = new Item[0];
	int appliedEpoch = -1, blockedEpoch = -1;
	string lastWire = "", error = "", message = "Готово. Выберите пары и режим.";
	int recoveryPair = -1;
	string recoveryGuid = "";
	Rect window = new Rect(70, 55, 960, 700);
	int choosingPair = -1;
	readonly TaskSession tasks = new TaskSession();
	readonly TaskHud taskHud = new TaskHud();
	string taskScene = "", taskNotice = "", selectedTaskId = "";
	string taskGeneration = "";
	string taskRequest = "";
	static bool NotControl(char c) { return !char.IsControl(c); }
	/// <summary>
	/// A pair counts as fallen if either member has no living character.
	/// </summary>
	static bool HasFallenMember(Pair p) { return !Living(CharacterFor(p.A)) || !Living(CharacterFor(p.B)); }
	static int ActorOf(Photon.Realtime.Player p) { return p.ActorNumber; }
	void DrawTaskSettings() {
		GUILayout.BeginVertical(sectionPanel);
		GUILayout.Label("ЗАДАНИЯ УЧАСТНИКАМ", title);
		bool wasEnabled = GUI.enabled;
		// The previous GUI.enabled value is kept and restored at the end, so a panel that is
		// already disabled stays disabled.
		GUI.enabled = wasEnabled && ready && Host && InRun && !LoadingScreenHandler.loading;
		bool show = GUILayout.Toggle(tasks.Current.Enabled, "Показывать задания у всех");
		// A change to the toggle takes effect at once and is broadcast immediately, not on the
		// next send.
		if (show != tasks.Current.Enabled) { tasks.SetEnabled(show); BroadcastTask(); }
		GUILayout.Label("Сейчас: " + (tasks.Current.Enabled && tasks.Current.Title != "" ? tasks.Current.Title : "не показывается"), label);
		GUI.enabled = wasEnabled && Host;
		if (GUILayout.Button("ПЕРЕЧИТАТЬ ЗАДАНИЯ", button)) ReloadTasks();
		if (taskCatalog != null) {
			var task = taskCatalog.tasks[selectedTask];
			if (GUILayout.Button((taskListOpen ? "▲ " : "▼ ") + task.title, button)) taskListOpen = !taskListOpen;
			if (taskListOpen) {
				taskListScroll = GUILayout.BeginScrollView(taskListScroll, GUILayout.Height(150f));
				for (int index = 0; index < taskCatalog.tasks.Length; index++)
					if (GUILayout.Button((index == selectedTask ? "✓ " : "") + taskCatalog.tasks[index].title, index == selectedTask ? modePanel : button)) { selectedTask = index; selectedTaskId = taskCatalog.tasks[index].id; taskListOpen = false; }
				GUILayout.EndScrollView();
			}
			if (!task.Paired) GUILayout.Label(task.text, label);
			else {
				if (task.left != null) GUILayout.Label("ПО УМОЛЧАНИЮ\nСЛЕВА: " + task.left.title + "\n" + task.left.text + "\nСПРАВА: " + task.right.title + "\n" + task.right.text, label);
				if (task.pairs != null) foreach (var pairTask in task.pairs.OrderBy(p => p.pair)) GUILayout.Label("ПАРА №" + pairTask.pair + "\nСЛЕВА: " + pairTask.left.title + "\n" + pairTask.left.text + "\nСПРАВА: " + pairTask.right.title + "\n" + pairTask.right.text, label);
				GUILayout.Label("Номера пар — сверху вниз в меню. Без пары задание не показывается. Новая отправка заменяет предыдущее.", label);
			}
			// Sending also requires tasks to be visible.
			GUI.enabled = wasEnabled && ready && Host && InRun && !LoadingScreenHandler.loading && tasks.Current.Enabled;
			if (GUILayout.Button(task.Paired ? "ОТПРАВИТЬ ПАРУ ЗАДАНИЙ" : "ОТПРАВИТЬ ЗАДАНИЕ ВСЕМ", button, GUILayout.Height(42f))) {
				try {
					if (task.Paired) {
						// Every draft pair must have both members still in the room and neither
						// marked as an observer. An empty draft passes this check. A failure
						// throws, and the catch below shows the message.
						if (draft.Any(pair => observers.Contains(pair.A) || observers.Contains(pair.B) || !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == pair.A) || !PhotonNetwork.PlayerList.Any(p => p.ActorNumber == pair.B))) throw new ArgumentException("Проверьте пары: игрок вышел или отмечен наблюдателем.");
						tasks.SendPaired(task, draft.Select(pair => new [] { pair.A, pair.B }).ToArray());
					} else tasks.Send(task);
					// The broadcast happens only after a successful send; on an exception only
					// taskNotice changes.
					BroadcastTask();
				} catch (Exception ex) { taskNotice = "Ошибка отправки: " + ex.Message; Logger.LogWarning(taskNotice); }
			}
		}
		// Clearing is offered only while a task title is active.
		GUI.enabled = wasEnabled && ready && Host && InRun && !LoadingScreenHandler.loading && tasks.Current.Title != "";
		if (GUILayout.Button("УБРАТЬ ТЕКУЩЕЕ ЗАДАНИЕ", stopButton)) { tasks.Clear(); BroadcastTask(); }
		GUI.enabled = wasEnabled;
		GUILayout.Label(taskNotice, label);
		if (!InRun) GUILayout.Label("Список можно подготовить в аэропорту. Отправка — в прохождении.", label);
		GUILayout.EndVertical();
	}
	/// <summary>
	/// A yield return cannot sit inside a try block that has a catch, so each MoveNext is run in
	/// the try and the item is yielded outside it. On an exception busy is cleared and Fail reports
	/// it, which ends the routine.
	/// </summary>
	IEnumerator SafeSwitch(IEnumerator routine) { while (true) { bool next; object item; try { next = routine.MoveNext(); item = next ? routine.Current : null; } catch (Exception ex) { busy = false; Fail(ex); yield break; } if (!next) break; yield return item; } }
	/// <summary>
	/// Switching first publishes normal play and waits up to 12 seconds of unscaled time for every
	/// acknowledgement of that epoch.
	/// </summary>
	IEnumerator Switch(Mode mode, Pair[] selected, string stopReason) { busy = true; message = stopReason ?? "Остановка прежнего режима…"; int stoppedEpoch = PublishNormal(); float stopUntil = Time.unscaledTime + 12f;
		while (!Acked(stoppedEpoch) && Time.unscaledTime < stopUntil) yield return null;
		// A switch to Normal ends here after the stop phase. An unacknowledged stop aborts the
		// switch, so no new mode starts on top of an old one.
		if (mode == Mode.Normal || !Acked(stoppedEpoch)) { message = mode == Mode.Normal ? stopReason ?? "Обычная игра. Правила сценария выключены." : "Не все подтвердили остановку. Новый режим НЕ запущен."; busy = false; yield break; }
		yield return null;
		// The lobby is checked again after a frame, because players may have left, died or lost
		// readiness while the stop phase ran.
		if (!Host || !EveryoneReady() || !InRun || selected.Any(HasFallenMember)) { busy = false; message = "Лобби изменилось: запуск отменён."; yield break; }
		// Counters are reset, and egg mode gives each pair a fresh 32-hex-digit id without dashes.
		foreach (var p in selected) { p.Broken = 0; p.Blocked = 0; p.Egg = mode == Mode.Egg ? Guid.NewGuid().ToString("N") : ""; }
		// The observer array is cloned, so the new state does not share it with the old one.
		var next = new ScenarioState { Host = PhotonNetwork.LocalPlayer.ActorNumber, Epoch = NextEpoch(), Mode = mode, Pairs = selected, GhostObservers = (int[])State.GhostObservers.Clone() };
		// The state is first published unarmed and must be acknowledged within 12 seconds;
		// otherwise the host falls back to normal play.
		Publish(next); float until = Time.unscaledTime + 12f; while (!Acked(next.Epoch) && Time.unscaledTime < until) yield return null;
		if (!Acked(next.Epoch) || !Host || !EveryoneReady()) { if (Host) PublishNormal(); message = "Ошибка подтверждения. Возвращаем обычную игру."; busy = false; yield break; }
		// Arming is a second publish of the same epoch, sent only after everyone has accepted the
		// pairs.
		next.Armed = true; Publish(next);
		lastRoster = Roster();
		// Each pair's egg goes to member A, and the ground point found near the pair becomes that
		// pair's first checkpoint. The first failure stops delivery and reverts to normal play.
		if (mode == Mode.Egg) { bool delivered = true; foreach (var p in selected) { var ch = CharacterFor(p.A); Vector3 pos; int ring; if (ch == null || !GroundNearPair(p, out pos, out ring) || !engines.GiveEgg(ch.player, p.Egg)) { delivered = false; break; } checkpoints.TrySave(p.A, pos, true); Logger.LogInfo("Initial egg checkpoint pair=" + p.A + "/" + p.B + " at=" + pos); } if (!delivered) { PublishNormal(); message = "Яйцо не удалось выдать. Режим отменён без очистки обычных предметов."; busy = false; yield break; } }
		// Players are handled in actor-number order, and only living characters receive a lantern.
		if (mode == Mode.PitchBlack) foreach (var p in PhotonNetwork.PlayerList.OrderBy(q => q.ActorNumber)) { var ch = CharacterFor(p.ActorNumber); if (Living(ch)) { var destination = engines.PitchBlack.GiveLantern(ch); Logger.LogInfo("Pitch Black lantern actor=" + p.ActorNumber + " destination=" + destination); } }
		message = "Включён режим: " + ModeName(mode) + "."; busy = false;
	}
}
}
