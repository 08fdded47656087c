/*
 * Draws the host's IMGUI menu and runs the host-side shared timer hotkey and the task catalog with
 * its network sync. DrawCalnoLioContent lays out a scrolling column (participants, pair draft,
 * mode notes, live settings, egg recovery) beside a column of mode buttons, and the participant
 * and pair editors both edit the shared observers set and draft list. Controls that change state
 * are disabled through GUI.enabled while ready is false or busy is set, and each section restores
 * the previous value afterwards. Tasks flow from the JSON file read by ReloadTasks on the host,
 * out through BroadcastTask or replies to task-request events, to clients that accept a task-state
 * snapshot only when its generation and request id pass TaskHandshake.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace CalnoLio {
public sealed partial class Plugin:BaseUnityPlugin {
    /// <summary>
    /// A non-empty error replaces the status message. The right column's width comes from UiLayout,
    /// using the window width and whether the host panel is present.
    /// </summary>
    void DrawCalnoLioContent(){
        GUILayout.BeginVertical(modePanel);
        GUILayout.Label("Сейчас: "+ModeName(State.Mode)+(busy?" — переключаем…":""),title);
        GUILayout.EndVertical();
        GUILayout.Label(error!=""?error:message,label);
        GUILayout.Space(5);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        scroll=GUILayout.BeginScrollView(scroll);
        DrawParticipants();
        GUILayout.Space(8);
        GUILayout.BeginVertical(sectionPanel);
        GUILayout.Label("Разбиение на пары",title);
        // The previous GUI.enabled value is kept so it can be restored after the pair editor;
        // otherwise the disabled state would leak into every control drawn later.
        bool old=GUI.enabled;GUI.enabled=ready&&!busy;
        DrawPairs();
        GUI.enabled=old;
        GUILayout.EndVertical();
        GUILayout.Space(8);
        GUILayout.BeginVertical(sectionPanel);
        GUILayout.Label("О режимах",title);
        GUILayout.Label("Coop: справа ходит и несёт левого на спине.\nЯйцо: сначала у левого. Ghost: слева живой, справа призрак.\nGhost: выбор одного из двух действий по таймеру; один предмет в руках. Динамит можно зажечь и бросить.",label);
        GUILayout.Label("Pitch Black: для всего лобби, без выбора пар. По фонарю каждому живому игроку; при полном инвентаре — рядом. Бесконечность только до остановки режима.",label);
        GUILayout.EndVertical();
        // Live settings are drawn with the restored enabled state, not the ready/busy gate used
        // for pairs and egg recovery.
        DrawLiveSettings();
        GUI.enabled=ready&&!busy;
        DrawEggRecovery();
        GUI.enabled=old;
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        GUILayout.Space(10);
        GUILayout.BeginVertical(sectionPanel,GUILayout.Width(UiLayout.ActionsWidth(UiLayout.IdealWidth(window.width,hostPanel.Present))));
        DrawModeButtons();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Rows are sorted by ActorNumber so their order stays stable between frames.
    /// </summary>
    void DrawParticipants(){
        GUILayout.BeginVertical(sectionPanel);
        GUILayout.Label("Участники",title);
        if(PhotonNetwork.InRoom)foreach(Photon.Realtime.Player player in PhotonNetwork.PlayerList.OrderBy(p=>p.ActorNumber)){
            bool peerReady=PeerReady(player);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(player.NickName,label);
            // A player who has ReadyKey set but fails PeerReady is reported as a mismatched build;
            // a player without the key is reported as lacking the mod.
            GUILayout.Label(!ready?"✗ проверка недоступна — ошибка запуска":peerReady?"✓ готов":player.CustomProperties.ContainsKey(ReadyKey)?"✗ другая сборка игры / модов":"✗ нет CalnoLio",peerReady?goodLabel:badLabel);
            GUILayout.EndVertical();
            // Players already out as ghost observers count as observing, but their button is
            // disabled so they cannot be put back.
            bool was=GUI.enabled,isOut=State.IsGhostObserver(player.ActorNumber);
            GUI.enabled=ready&&!busy&&!isOut;
            bool observing=isOut||observers.Contains(player.ActorNumber);
            // The else belongs to the inner if(observing): a click removes an observer, or adds a
            // player who is not one yet.
            if(GUILayout.Button(isOut?"ВЫБЫЛ · НАБЛЮДАТЕЛЬ":observing?"✓ НАБЛЮДАТЕЛЬ":"В наблюдатели",button,GUILayout.Width(190),GUILayout.Height(44)))
                if(observing)observers.Remove(player.ActorNumber);
            else{
                // A new observer is cleared from every draft slot it held, setting that slot to 0,
                // so it does not stay in a pair.
                observers.Add(player.ActorNumber);
                foreach(Pair p in draft){
                    if(p.A==player.ActorNumber)p.A=0;
                    if(p.B==player.ActorNumber)p.B=0;
                }
            }
            GUI.enabled=was;
            GUILayout.EndHorizontal();
            GUILayout.Space(3);
        }
        if(State.GhostObservers.Length>0)GUILayout.Label("Выбыли (только свободный полёт): "+string.Join(", ",State.GhostObservers.Select(Name).ToArray()),label);
        GUILayout.EndVertical();
    }
    void DrawPairs(){
        for(int i=0;i<draft.Count;i++){
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пара "+(i+1),pairLabels[i],GUILayout.Width(64));
            if(GUILayout.Button(Name(draft[i].A),button,GUILayout.Height(40))){choosingPair=i;choosingB=false;}
            if(GUILayout.Button(Name(draft[i].B),button,GUILayout.Height(40))){choosingPair=i;choosingB=true;}
            if(GUILayout.Button("↔",button,GUILayout.Width(45),GUILayout.Height(40))){int o=draft[i].A;draft[i].A=draft[i].B;draft[i].B=o;}
            // The horizontal group is closed before break because the loop's own EndHorizontal is
            // skipped; this keeps Begin/End calls balanced.
            if(GUILayout.Button("×",button,GUILayout.Width(40),GUILayout.Height(40))){draft.RemoveAt(i);choosingPair=-1;GUILayout.EndHorizontal();break;}
            GUILayout.EndHorizontal();
        }
        // The range check guards against a stale index, because the order-based rebuild and the
        // Coop swap clear draft without resetting choosingPair.
        if(choosingPair>=0&&choosingPair<draft.Count){
            GUILayout.BeginVertical(choicePanel);
            GUILayout.Label("Выберите участника пары "+(choosingPair+1)+":",label);
            foreach(Photon.Realtime.Player player in PhotonNetwork.PlayerList.OrderBy(p=>p.ActorNumber)){
                // Observers and ghost observers are not offered as pair members.
                if(observers.Contains(player.ActorNumber)||State.IsGhostObserver(player.ActorNumber))continue;
                if(GUILayout.Button(player.NickName,button,GUILayout.Height(34))){
                    if(choosingB)draft[choosingPair].B=player.ActorNumber;else draft[choosingPair].A=player.ActorNumber;
                    choosingPair=-1;
                    // Choosing a player closes the chooser, so the remaining buttons are not drawn
                    // this frame.
                    break;
                }
            }
            GUILayout.EndVertical();
        }
        GUILayout.BeginHorizontal();
        // This button only adds pairs while the draft has fewer than 8.
        if(draft.Count<8&&GUILayout.Button("+ Пара",button,GUILayout.Height(36)))draft.Add(new Pair());
        // The draft is rebuilt from every actor in the room, with both manual observers and ghost
        // observers passed to MakePairs as the second argument.
        if(GUILayout.Button("Разбить по порядку",button,GUILayout.Height(36))){draft.Clear();draft.AddRange(ScenarioState.MakePairs(PhotonNetwork.PlayerList.Select(p=>p.ActorNumber),observers.Concat(State.GhostObservers)));}
        GUILayout.EndHorizontal();
    }
    void DrawModeButtons(){
        GUILayout.Label("Режимы",title);
        bool old=GUI.enabled;GUI.enabled=ready&&!busy;
        // For example, a window 600 high gives (600-230)/7 ≈ 52.9, clamped to 48, and a window 400
        // high gives about 24.3, clamped to 30.
        float buttonHeight=Mathf.Clamp((window.height-230)/7,30,48);
        if(GUILayout.Button("ЗАПУСТИТЬ Яйцо",button,GUILayout.Height(buttonHeight)))Request(Mode.Egg);
        GUILayout.Space(4);
        if(GUILayout.Button("ЗАПУСТИТЬ Chained",button,GUILayout.Height(buttonHeight)))Request(Mode.Chains);
        GUILayout.Space(4);
        if(GUILayout.Button("ЗАПУСТИТЬ Coop",button,GUILayout.Height(buttonHeight)))Request(Mode.Coop);
        GUILayout.Space(4);
        if(GUILayout.Button("ЗАПУСТИТЬ Ghost",button,GUILayout.Height(buttonHeight)))Request(Mode.Ghost);
        GUILayout.Space(4);
        if(GUILayout.Button("ЗАПУСТИТЬ Pitch Black",button,GUILayout.Height(buttonHeight)))Request(Mode.PitchBlack);
        GUILayout.Space(12);
        if(GUILayout.Button("ОСТАНОВИТЬ\nОбычная игра",stopButton,GUILayout.Height(buttonHeight+10)))Request(Mode.Normal);
        GUILayout.Space(12);
        // Swapping roles is only enabled while Coop is the active mode.
        GUI.enabled=ready&&!busy&&State.Mode==Mode.Coop;
        // The draft is rebuilt from the live pairs with A and B exchanged, which discards unsaved
        // draft edits, and Coop is then requested again.
        if(GUILayout.Button("Coop: поменять\nвсе роли местами",button,GUILayout.Height(buttonHeight+4))){
            draft.Clear();
            foreach(Pair p in State.Pairs)draft.Add(new Pair{A=p.B,B=p.A});
            Request(Mode.Coop);
        }
        GUI.enabled=old;
        GUILayout.FlexibleSpace();
    }
    /// <summary>
    /// Shown only while Egg mode is armed. Each pair gets a checkpoint option and an emergency
    /// option, and the choice goes through a second confirmation step.
    /// </summary>
    void DrawEggRecovery(){
        if(State.Mode!=Mode.Egg||!State.Armed)return;
        GUILayout.Label("ВОССТАНОВЛЕНИЕ ЯЙЦА — ВЫБЕРИТЕ ПАРУ ("+rescueKey.Value+")",title);
        for(int i=0;i<State.Pairs.Length;i++){
            GUILayout.Label(PairTitle(i),pairLabels[i]);
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("У точки сохранения",button,GUILayout.Height(40)))AskRecovery(i,true);
            if(GUILayout.Button("ЭКСТРЕННО РЯДОМ С ПАРОЙ",button,GUILayout.Height(40)))AskRecovery(i,false);
            GUILayout.EndHorizontal();
        }
        // Bounds are checked because State.Pairs can shrink while a confirmation is pending.
        if(recoveryPair>=0&&recoveryPair<State.Pairs.Length){
            GUILayout.Label("ПОДТВЕРДИТЬ: "+PairTitle(recoveryPair)+"\nСтарое наземное яйцо только этой пары будет удалено. Если оно у игрока, замена отменится.",pairLabels[recoveryPair]);
            GUILayout.BeginHorizontal();
            // A ConfirmRecovery exception goes to Fail instead of escaping the GUI callback.
            if(GUILayout.Button(recoveryCheckpoint?"ДА — У ТОЧКИ":"ДА — РЯДОМ С ИХ ИГРОКОМ",button,GUILayout.Height(45)))
                try{ConfirmRecovery();}catch(Exception e){Fail(e);}
            if(GUILayout.Button("Отмена",button,GUILayout.Height(45)))recoveryPair=-1;
            GUILayout.EndHorizontal();
        }
    }
    /// <summary>
    /// Teardown clears the HUDs, detaches sceneLoaded so no callback reaches the destroyed plugin,
    /// and unpatches before releasing textures and clearing Instance.
    /// </summary>
    void OnDestroy(){
        hostPanel.Clear();
        DisposeLiveControls();
        ghostObserverHud.Clear();
        taskHud.Clear();
        eggWorldHud.Clear();
        SceneManager.sceneLoaded -= SceneLoaded;
        // These steps are wrapped separately so a failure while resetting cannot skip engine
        // disposal or unpatching.
        try{LocalReset();ResetGhostObservers();}catch(Exception e){Logger.LogError(e);}
        try{engines.Dispose();}catch(Exception e){Logger.LogError(e);}
        fogControl.Dispose();
        modeHud.Clear();
        SetMenu(false);
        // Removes the patches applied through the guards Harmony instance.
        guards.UnpatchSelf();
        if(cursorObject!=null)Destroy(cursorObject);
        if(background!=null)Destroy(background);
        if(buttonBackground!=null)Destroy(buttonBackground);
        if(buttonHover!=null)Destroy(buttonHover);
        if(buttonActive!=null)Destroy(buttonActive);
        // Textures created at runtime are not freed with the component, so each one is destroyed
        // explicitly.
        foreach(Texture2D texture in new[]{sectionBackground,modeBackground,stopBackground,stopHover,stopActive})
            if(texture!=null)Destroy(texture);
        Instance=null;
    }
    void InitializeSharedTimer(){
        sharedTimerKey=Config.Bind("Управление","Запуск/остановка таймера",KeyCode.F12,"Общий таймер у всех: повторное нажатие убирает его. Только текущий хост, только в прохождении. None отключает горячую клавишу.");
        // AcceptableValueRange makes BepInEx keep the configured duration within 1 to 3600
        // seconds.
        sharedTimerSeconds=Config.Bind("Общий таймер","Длительность, секунды",240,new ConfigDescription("Длительность нового общего таймера: от 1 до 3600 секунд. Запуск включает ночь через PEAKDirector; остановка таймера не меняет время суток. После изменения файла нажмите ПЕРЕЧИТАТЬ КОНФИГ И ПРИМЕНИТЬ в меню хоста. Уже запущенный таймер не меняется.",new AcceptableValueRange<int>(1,3600)));
    }
    bool StartConfiguredSharedTimer(){
        bool ok=StartSharedTimer(sharedTimerSeconds.Value);
        // The status message reports either the started duration or the reason the start failed.
        message=ok?"Общий таймер "+SharedTimerRules.Duration(sharedTimerSeconds.Value)+" запущен, включена ночь.":"Нужны прохождение и обновлённый PEAKDirector у хоста.";
        return ok;
    }
    /// <summary>
    /// The hotkey fires only when the rules allow it, a key is bound, and the 0.3 s debounce on
    /// unscaled time has passed.
    /// </summary>
    void UpdateSharedTimerHotkey(){
        if(!SharedTimerRules.Allowed(ready,Host,InRun,LoadingScreenHandler.loading)
            ||sharedTimerKey.Value==KeyCode.None||Time.unscaledTime<nextSharedTimerToggle
            ||!Input.GetKeyDown(sharedTimerKey.Value))return;
        nextSharedTimerToggle=Time.unscaledTime+.3f;
        bool ok;
        // A non-empty timer value means a timer is running, so the key stops it; otherwise it
        // starts one with the configured duration.
        if(!string.IsNullOrEmpty(ReadSharedTimer())){
            ok=StopSharedTimer();
            message=ok?"Общий таймер убран.":"Не удалось убрать таймер.";
        }
        else ok=StartConfiguredSharedTimer();
        // Success sets noticeUntil to 0; a failure keeps the notice until 3 seconds of unscaled
        // time have passed.
        noticeUntil=ok?0:Time.unscaledTime+3;
    }
static string TasksPath{get{return Path.Combine(BepInEx.Paths.ConfigPath,"CalnoLio.Tasks.json");}}
    /// <summary>
    /// Clears the task state and sync markers; a blank generation and request id leave nothing to
    /// match until UpdateTaskControls sets new ones.
    /// </summary>
    void ResetTaskScene(){
        tasks.Reset();
        taskScene="";taskSynced=false;
        taskGeneration=taskRequest="";
        taskHud.Clear();
    }
    /// <summary>
    /// Host only. The catalog is swapped in only after it parses and validates, so any exception
    /// leaves the previous catalog in use.
    /// </summary>
    void ReloadTasks(){
        if(!Host)return;
        try{
            if(!File.Exists(TasksPath)){
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                // CreateNew writes the default sample only when no file exists, using UTF-8
                // without a BOM; if the file appears in between, the exception is caught below.
                using(FileStream file=new FileStream(TasksPath,FileMode.CreateNew,FileAccess.Write))
                using(StreamWriter sample=new StreamWriter(file,new UTF8Encoding(false)))
                    sample.Write(ConfigJson.Write(TaskCatalog.Defaults()));
            }
            // Files over 262144 bytes (256 KB) are rejected before reading.
            if(new FileInfo(TasksPath).Length>262144L)throw new ArgumentException("Файл заданий больше 256 КБ.");
            // The strict UTF8Encoding throws on invalid byte sequences instead of replacing them.
            TaskCatalog catalog=ConfigJson.Read<TaskCatalog>(File.ReadAllText(TasksPath,new UTF8Encoding(false,true)));
            if(catalog==null)throw new ArgumentException("Пустой JSON заданий.");
            catalog.Validate();
            taskCatalog=catalog;
            // The previous selection is kept by id if it still exists; otherwise index 0 is used.
            // For example, with tasks a and b and b selected, the index becomes 1, and if b is
            // removed it falls back to a.
            selectedTask=Array.FindIndex(catalog.tasks,t=>t.id==selectedTaskId);
            if(selectedTask<0)selectedTask=0;
            selectedTaskId=catalog.tasks[selectedTask].id;
            taskNotice="Загружено заданий: "+catalog.tasks.Length+". Выберите и отправьте вручную.";
            Logger.LogInfo("Host task catalog loaded: "+TasksPath+"; tasks="+catalog.tasks.Length);
        }catch(Exception e){
            taskNotice="Ошибка заданий: "+e.Message+(taskCatalog==null?"":". Прежний список сохранён.");
            Logger.LogWarning(taskNotice);
        }
    }
    void UpdateTaskControls(){
        // Leaving the room or losing the master client drops all task state.
        if(!PhotonNetwork.InRoom||PhotonNetwork.CurrentRoom==null||PhotonNetwork.MasterClient==null){
            tasks.Reset();taskRoom=null;taskHost=0;taskScene="";taskSynced=false;taskHud.Clear();return;
        }
        int host=PhotonNetwork.MasterClient.ActorNumber;
        string scene=SceneManager.GetActiveScene().name;
        bool sameRoom=taskRoom==PhotonNetwork.CurrentRoom && taskHost==host;
        // A new room object, a new master client or a new scene restarts sync. The host counts as
        // synced and creates a new generation; a client clears its generation and creates a new
        // request id.
        if(!sameRoom || taskScene!=scene){
            tasks.Reset();
            taskSynced=Host;
            nextTaskRequest=0;
            taskGeneration=Host?Guid.NewGuid().ToString("N"):"";
            taskRequest=Guid.NewGuid().ToString("N");
            taskRoom=PhotonNetwork.CurrentRoom;taskHost=host;taskScene=scene;
            // The host reloads the catalog on a room or host change, but not on a scene change.
            if(!sameRoom && Host)ReloadTasks();
        }
        // Clients that are not yet synced ask the master for the current task, at most once every
        // 2 seconds and only during a run outside loading.
        if(!InRun||LoadingScreenHandler.loading||Host||taskSynced || Time.unscaledTime<nextTaskRequest)return;
        nextTaskRequest=Time.unscaledTime+2;
        PhotonNetwork.RaiseEvent(ActionEvent,new object[]{ActionTag,"task-request",scene,taskRequest},
            new RaiseEventOptions{TargetActors=new[]{host}},SendOptions.SendReliable);
    }
    /// <summary>
    /// Returns true when the event is a task event and has been handled, even if dropped, and false
    /// so the caller can try other handlers.
    /// </summary>
    bool HandleTaskEvent(EventData data,object[] p){
        if((Equals(p[1],"task-state")||Equals(p[1],"task-request"))
            &&(PhotonNetwork.CurrentRoom==null||PhotonNetwork.MasterClient==null))return true;
        if(Equals(p[1],"task-state")){
            if(!ready||Host||!InRun||LoadingScreenHandler.loading)return true;
            TaskSnapshot snapshot;string generation,requestId;
            // A snapshot counts only if it comes from the master for the current scene, passes the
            // generation and request-id handshake, and tasks accepts it; then the client adopts
            // the host's generation.
            if(TaskSnapshot.TryRead(p,data.Sender,PhotonNetwork.MasterClient.ActorNumber,SceneManager.GetActiveScene().name,out snapshot,out generation,out requestId)
                &&TaskHandshake.Accept(taskSynced,taskGeneration,generation,taskRequest,requestId)
                &&tasks.Accept(snapshot)){
                taskSynced=true;
                taskGeneration=generation;
            }
            return true;
        }
        if(!Equals(p[1],"task-request"))return false;
        // The host answers only well-formed requests: exactly four elements, string scene and
        // request id, an id in 32-digit Guid "N" format, a matching scene, and a sender still in
        // the room.
        if(!ready||!Host||!InRun||LoadingScreenHandler.loading||p.Length!=4
            ||!(p[2] is string)||!(p[3] is string)||!Guid.TryParseExact((string)p[3],"N",out _)
            ||(string)p[2]!=SceneManager.GetActiveScene().name
            ||!PhotonNetwork.PlayerList.Any(player=>player.ActorNumber==data.Sender))return true;
        // The reply is built for the requesting actor and echoes its request id, which lets the
        // client's handshake match it.
        object current=tasks.ForActor(data.Sender).Payload(taskScene,taskGeneration,(string)p[3]);
        PhotonNetwork.RaiseEvent(ActionEvent,current,new RaiseEventOptions{TargetActors=new[]{data.Sender}},SendOptions.SendReliable);
        return true;
    }
    /// <summary>
    /// Each other player receives its own per-actor payload with an empty request id. sent is
    /// combined with &amp;= so a single failed RaiseEvent reports the network as unavailable.
    /// </summary>
    void BroadcastTask(){
        if(!ready||!Host||!InRun||LoadingScreenHandler.loading)return;
        bool sent=true;
        foreach(Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            if(player.ActorNumber!=PhotonNetwork.LocalPlayer.ActorNumber)
                sent&=PhotonNetwork.RaiseEvent(ActionEvent,tasks.ForActor(player.ActorNumber).Payload(taskScene,taskGeneration,""),
                    new RaiseEventOptions{TargetActors=new[]{player.ActorNumber}},SendOptions.SendReliable);
        taskNotice=sent?"Обновление задания отправлено всем участникам.":"Сеть недоступна. Повторите отправку.";
        Logger.LogInfo("Task broadcast revision="+tasks.Current.Revision+" enabled="+tasks.Current.Enabled+" sent="+sent);
    }
}
}
