/*
 * Runs the host side of ghost actions for a multiplayer run, plus the live controls around them. A
 * dead observer with a living partner picks an offered action. ExecuteGhostAction validates the
 * pair, the targets and availability, then grants an item, applies status changes over RPC, or
 * asks a separately loaded director plugin to spawn an enemy. A ghost's own item reward is
 * equipped over several frames by QueueGhostReward and TryEquipGhostReward on the owning client.
 * The class also draws the choice HUD and host settings with IMGUI, and tracks petrify requests
 * sent as Photon events by id until a result arrives or 8 seconds pass.
 */
namespace CalnoLio;
using System;using System.Collections.Generic;using System.Linq;
using BepInEx;using BepInEx.Bootstrap;using BepInEx.Configuration;using UnityEngine;using UnityEngine.SceneManagement;using Photon.Pun;using Photon.Realtime;using ExitGames.Client.Photon;using HarmonyLib;using Zorro.Core;
public sealed partial class Plugin {
    /// <summary>
    /// Each failed check throws InvalidOperationException carrying a player-facing message, so
    /// callers must catch it and show the text. The actor must be a dead observer whose partner is
    /// still living.
    /// </summary>
    private void ExecuteGhostAction(int actor, ActionDefinition action, int targetActor, int targetActor2) {
        int partner=GhostRules.Partner(State,actor);Character? observer=CharacterFor(actor);if(observer==null||observer.player==null||!observer.data.dead||!Living(CharacterFor(partner)))throw new InvalidOperationException("Пара больше не активна.");
        action.Validate();string unavailable=ActionUnavailable(actor,action);if(unavailable!="")throw new InvalidOperationException(unavailable);
        // A "ghost" target is the observer itself, "partner" is the partner, and anything else is
        // targetActor. Only non-ghost targets must be alive.
        Character? target=action.target=="ghost"?observer:CharacterFor(action.target=="partner"?partner:targetActor);if(action.target!="ghost"&&!Living(target))throw new InvalidOperationException("Цель больше не жива.");
        int[] enemies=EligibleEnemies(actor,action.targetCount);
        // Enemy actions need the opponents option on, a target that is not the partner,
        // LiveOptions.CanTarget approval, and a place in EligibleEnemies.
        if(action.IsEnemy&&(!Options.Opponents||targetActor==partner||!LiveOptions.CanTarget(State,actor,targetActor,true)||!enemies.Contains(targetActor)))throw new InvalidOperationException("Эта цель не является живым соперником.");
        Character[] targets=new Character[]{target};
        // A second target is checked only for two-target actions. For example, targetActor 5 and
        // targetActor2 5 is rejected because both picks are the same player.
        if(action.targetCount==2){if(targetActor2==targetActor||!enemies.Contains(targetActor2)||!Living(CharacterFor(targetActor2)))throw new InvalidOperationException("Выберите двух разных живых соперников вне защиты костра.");targets=new Character[]{target,CharacterFor(targetActor2)};}
        if(action.type=="item"){Item item;if(!ResolveActionItem(action.item,out item))throw new InvalidOperationException("Предмет недоступен в этой версии игры: "+action.item);
            // A living target receives the item directly. The hand-equip path below is only for
            // the ghost itself.
            if(action.target!="ghost"){GrantLivingActionItem(target,item);return;}
            // The previous ghost reward is dropped and a fresh instance guid is registered before
            // the item is placed in the observer's hands.
            if(!GhostRewardSupported(item))throw new InvalidOperationException("Предмет для награды отсутствует в базе игры.");ItemSlot slot;ItemInstanceData data=new ItemInstanceData(Guid.NewGuid());DropOldGhostReward(observer);ItemInstanceDataHandler.AddInstanceData(data);if(!EggCompatibility.GrantHands(observer.player,item,data,out slot,false))throw new InvalidOperationException("Не удалось выдать предмет в руки.");
            // If this client owns the observer's view, the equip is queued locally. Otherwise only
            // that actor receives an "equip" event carrying the epoch and the "N"-format guid,
            // which it needs to pass QueueGhostReward's checks.
            if(observer.photonView.IsMine)QueueGhostReward(State.Epoch,GuidOf(data));else PhotonNetwork.RaiseEvent(ActionEvent,new object[]{ActionTag,"equip",State.Epoch,GuidOf(data)},new RaiseEventOptions{TargetActors=new[]{actor}},SendOptions.SendReliable);
            return;}
        // A heal always resolves the "Injury" status. Each target's array is sized to that
        // target's own status count, and all arrays are built before any RPC is sent.
        if(action.type=="heal"||action.type=="status"){int status=(int)ResolveActionStatus(action.type=="heal"?"Injury":action.status);var amounts=new float[targets.Length][];for(int i=0;i<targets.Length;i++){int count=targets[i].refs.afflictions.currentStatuses.Length;amounts[i]=action.type=="heal"?StatusChanges.Heal(count,status,3,action.amount):StatusChanges.Single(count,status,action.amount,false);}
            for(int i=0;i<targets.Length;i++)targets[i].photonView.RPC("RPC_ApplyStatusesFromFloatArray",RpcTarget.All,amounts[i]);return;}
        // Any type other than item, heal or status falls through to an enemy spawn at the target's
        // actor. A false return becomes a retryable error.
        if(!SpawnGhostEnemy(action.enemy,Actor(target)))throw new InvalidOperationException("Director не смог вызвать врага. Можно повторить выбор.");
    }
/// <summary>
/// True only when the director plugin is loaded, has an instance, and exposes a public method named
/// SpawnForGhostAction.
/// </summary>
private static bool EnemyBridgeAvailable=>Chainloader.PluginInfos.TryGetValue("melreren.PEAKDirector",out var p)&&p.Instance!=null&&p.Instance.GetType().GetMethod("SpawnForGhostAction")!=null;
    /// <summary>
    /// Calls the director by reflection with (kind, actor) and casts the result to bool. A missing
    /// plugin or method yields false rather than an exception.
    /// </summary>
    private static bool SpawnGhostEnemy(string kind,int actor){if(!Chainloader.PluginInfos.TryGetValue("melreren.PEAKDirector",out var director)||director.Instance==null)return false;var m=director.Instance.GetType().GetMethod("SpawnForGhostAction");return m!=null&&(bool)m.Invoke(director.Instance,new object[]{kind,actor});}
    /// <summary>
    /// Ignores a stale epoch, a guid not in "N" format, or a local player without a partner
    /// (Partner returns 0). Re-queuing the same guid and epoch keeps the existing 10-second
    /// deadline instead of restarting it.
    /// </summary>
    private void QueueGhostReward(int epoch,string guid){if(epoch!=State.Epoch||!Guid.TryParseExact(guid,"N",out _)||GhostRules.Partner(State,Actor(Character.localCharacter))==0)return;if(pendingEquip==guid&&equipEpoch==epoch)return;pendingEquip=guid;equipEpoch=epoch;equipUntil=Time.unscaledTime+10f;equipRetry=0;}
    /// <summary>
    /// Polled each frame. The pending reward is dropped once the epoch changes or the local pair
    /// ends.
    /// </summary>
    private void TryEquipGhostReward(){if(pendingEquip=="")return;var c=Character.localCharacter;if(equipEpoch!=State.Epoch||GhostRules.Partner(State,Actor(c))==0){pendingEquip="";return;}
        // Compares guids, not object references, so the reward is recognised whether it sits in
        // the temporary full slot or in the hands.
        string temp=c!=null&&c.player!=null&&c.player.tempFullSlot!=null?GuidOf(c.player.tempFullSlot.data):"";var held=c==null||c.data==null?null:c.data.currentItem;
        var step=GhostRewardEquipRules.Decide(pendingEquip,temp,held!=null,held==null?"":GuidOf(held.data),Time.unscaledTime,equipUntil,equipRetry);
        if(step==RewardEquipStep.Timeout){Logger.LogWarning("Ghost reward equip timed out; actor="+Actor(c)+" expected="+pendingEquip+" slot="+temp+" held="+(held==null?"none":GuidOf(held.data)));pendingEquip="";return;}
        if(step==RewardEquipStep.Confirm){GhostAdapter.Instance.EnsureRewardVisible(held);Logger.LogInfo("Ghost reward equipped on owner; actor="+Actor(c)+" guid="+pendingEquip);pendingEquip="";return;}
        // Clears the selected slot before equipping slot 250 and sets the next retry 0.75 s ahead.
        // Decide receives equipRetry, so attempts are spaced out.
        if(step==RewardEquipStep.Equip&&c.refs!=null&&c.refs.items!=null){c.refs.items.currentSelectedSlot=Optionable<byte>.None;equipRetry=Time.unscaledTime+0.75f;c.refs.items.EquipSlot(Optionable<byte>.Some(250));}
    }
    /// <summary>
    /// Closing always hides the view, even when choiceOpen is already false. The cursor window is
    /// created once, survives scene loads, and is added to MenuWindow.AllActiveWindows only while
    /// open, so GUIManager.UpdateWindowStatus sees it.
    /// </summary>
    private void SetChoiceOpen(bool open){
        if(!open)ghostChoiceView.Hide();if(choiceOpen==open)return;choiceOpen=open;
        if(open&&choiceCursor==null){choiceCursorObject=new GameObject("CalnoLioChoiceCursor");UnityEngine.Object.DontDestroyOnLoad(choiceCursorObject);choiceCursor=choiceCursorObject.AddComponent<MenuWindow>();choiceCursorObject.SetActive(false);}
        if(choiceCursor!=null){choiceCursorObject.SetActive(open);if(open&&!MenuWindow.AllActiveWindows.Contains(choiceCursor))MenuWindow.AllActiveWindows.Add(choiceCursor);if(!open)MenuWindow.AllActiveWindows.Remove(choiceCursor);}
        if(GUIManager.instance!=null)GUIManager.instance.UpdateWindowStatus();
    }
    private void DrawLiveHud() {
        // Any failed condition closes the choice. This method never opens it; it only draws when
        // the choice is already open.
        if(!InRun||LoadingScreenHandler.loading||State.Mode!=Mode.Ghost||!State.Armed||!ActiveGhostActors().Contains(Actor(Character.localCharacter))||localOffer==null||!localOffer.CanChoose(PhotonNetwork.Time)) {
            SetChoiceOpen(false);return;}
        if(!choiceOpen)return;
        // Reset every frame so the game cannot relock the cursor while a choice is shown.
        Cursor.visible=true;Cursor.lockState=CursorLockMode.None;
        var enemies=localOffer.Enemies;bool needsTwoTargets=localOffer.Left.targetCount==2||localOffer.Right.targetCount==2;
        // Keeps selections valid as the enemy list changes. With enemies {3,7}, SingleExcluded 3
        // and no two-target action, a selection of 3 becomes 7. FirstOrDefault gives 0 when
        // nothing fits.
        if(!enemies.Contains(selectedEnemy)||(!needsTwoTargets&&selectedEnemy==localOffer.SingleExcluded))selectedEnemy=enemies.FirstOrDefault(a=>a!=localOffer.SingleExcluded);
        // Two-target offers may use the excluded actor, so they fall back to the first enemy. A
        // selection that is still invalid becomes 0, meaning none.
        if(selectedEnemy==0&&needsTwoTargets&&enemies.Length>0)selectedEnemy=enemies[0];if(!enemies.Contains(selectedEnemy))selectedEnemy=0;
        // The second pick must differ from the first. It becomes 0 if no other enemy exists.
        if(!enemies.Contains(selectedEnemy2)||selectedEnemy2==selectedEnemy)selectedEnemy2=enemies.FirstOrDefault(a=>a!=selectedEnemy);
        // A new offer serial is ready at once. A repeat request for the same serial waits until
        // nextRequest.
        bool timerReady=requestSerial!=localOffer.Serial||Time.unscaledTime>=nextRequest;
        ghostChoiceView.Show(localOffer,PhotonNetwork.Time,selectedEnemy,selectedEnemy2,timerReady&&localOffer.Available(0)&&ValidChoiceTargets(localOffer.Left,localOffer),timerReady&&localOffer.Available(1)&&ValidChoiceTargets(localOffer.Right,localOffer),actionNotice,Name,SendChoice,(actor)=>selectedEnemy=actor,(actor)=>selectedEnemy2=actor);
    }
    private string ActionName(ActionDefinition action){
        return action.label;
    }
    private bool ValidChoiceTargets(ActionDefinition action,ConfiguredOffer offer){return offer.TargetsValid(action,selectedEnemy,selectedEnemy2);}
    /// <summary>
    /// Sliders may change values every frame, so saving on set is turned off. The finally block
    /// restores the flag even if drawing throws.
    /// </summary>
    private void DrawLiveSettings(){
        bool wasSaveOnSet=Config.SaveOnConfigSet;Config.SaveOnConfigSet=false;
        try{
        GUILayout.BeginVertical(sectionPanel);
        if(GUILayout.Button(liveSettingsOpen?"НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ ▲":"НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ ▼",button))liveSettingsOpen=!liveSettingsOpen;
        if(liveSettingsOpen){
        LiveSlider("Призрак: дальность, м",ghostRadius,5f,200f);
        LiveSlider("Призрак: скорость",ghostSpeed,1f,40f);
        LiveSlider("Выбор действий: интервал, с",ghostInterval,15f,900f);
        LiveSlider("Время на решение, с",ghostChoiceDuration,5f,120f);
        LiveSlider("Достижение костра: радиус, м",campProtectionRadius,2f,30f);
        ghostOpponents.Value=GUILayout.Toggle(ghostOpponents.Value,"Можно применять предметы на соперниках");
        ghostDynamite.Value=GUILayout.Toggle(ghostDynamite.Value,"Можно подбирать и бросать динамит");
        LiveSlider("Фонарь: радиус света, м",lanternRange,5f,80f);
        LiveSlider("Фонарь: множитель яркости",lanternPower,0.25f,10f);
        if(GUILayout.Button("ПРИМЕНИТЬ У ВСЕХ",button,GUILayout.Height(40f)))ApplyLiveSettings();
        // Re-reads the config file before applying, then reloads the ghost action list.
        if(GUILayout.Button("ПЕРЕЧИТАТЬ КОНФИГ И ПРИМЕНИТЬ",button)){Config.Reload();ApplyLiveSettings();ReloadGhostActions();}
        if(GUILayout.Button("ПЕРЕЧИТАТЬ ДЕЙСТВИЯ ПРИЗРАКА",button))ReloadGhostActions();
        if(GUILayout.Button("СОХРАНИТЬ СПИСОК ПРЕДМЕТОВ",button))ExportActionItems();
        GUILayout.Label("Действия: CalnoLio.GhostActions.json · только конфиг хоста",label);
        GUILayout.Label(catalogNotice,label);
        GUILayout.Label("Настройки берутся из CalnoLio, не из оригинального Pitch Black. Текущий таймер выбора не сбрасывается.",label);
        }
        GUILayout.Label("ОБЩИЙ ТАЙМЕР",title);
        GUILayout.Label("Клавиша: "+sharedTimerKey.Value+" · длительность: "+SharedTimerRules.Duration(sharedTimerSeconds.Value),label);
        if(GUILayout.Button("ЗАПУСТИТЬ "+SharedTimerRules.Duration(sharedTimerSeconds.Value)+" У ВСЕХ",button,GUILayout.Height(42f)))StartConfiguredSharedTimer();
        if(GUILayout.Button("УБРАТЬ ТАЙМЕР",stopButton))StopSharedTimer();
        // DrawTaskSettings runs inside the try, so saving stays off for its controls too.
        GUILayout.EndVertical();DrawTaskSettings();
        }finally{Config.SaveOnConfigSet=wasSaveOnSet;}
    }
    /// <summary>
    /// Writes only when the slider moves more than 0.001, and rounds to two decimals. For example,
    /// 12.3456 is stored as 12.35. The label uses invariant culture so decimals always print with a
    /// dot.
    /// </summary>
    private void LiveSlider(string caption,ConfigEntry<float> entry,float min,float max){GUILayout.Label(caption+": "+entry.Value.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture),label);float value=GUILayout.HorizontalSlider(entry.Value,min,max);if(Mathf.Abs(value-entry.Value)>0.001f)entry.Value=(float)Math.Round(value,2);}
    /// <summary>
    /// Unsubscribes from events and destroys the cursor window. SetChoiceOpen(false) runs first so
    /// the window leaves AllActiveWindows before it is destroyed.
    /// </summary>
    private void DisposeLiveControls(){if(actionClient!=null)actionClient.EventReceived-=OnActionEvent;SetChoiceOpen(false);liveHud.Clear();ghostChoiceView.Clear();if(choiceCursorObject!=null)UnityEngine.Object.Destroy(choiceCursorObject);}

    /// <summary>
    /// Host-only. A remote target must pass PeerReady, and a second request to the same actor is
    /// refused while one under 8 seconds old is pending.
    /// </summary>
    internal void RequestPetrify(Character target) {
        if(!ready||!Host||LoadingScreenHandler.loading||target==null||target.data==null||target.data.dead
           ||target.photonView==null||target.photonView.Owner==null){PetrifyNotice("Petrify не отправлен: нужны хост и загруженный живой игрок.",true);return;}
        int actor=Actor(target);
        if(actor!=PhotonNetwork.LocalPlayer.ActorNumber&&!PeerReady(target.photonView.Owner)){PetrifyNotice("Petrify не отправлен: у игрока нужна та же версия CalnoLio.",true);return;}
        foreach(var pending in petrifyPending.Values)if(pending.Actor==actor&&PhotonNetwork.Time-pending.Sent<=8d){PetrifyNotice("Petrify уже отправлен этому игроку; ожидается подтверждение.",true);return;}
        // The host's own character is petrified directly with no network round trip.
        if(actor==PhotonNetwork.LocalPlayer.ActorNumber){string result;bool ok=ApplyOwnedPetrify(target,out result);PetrifyNotice("Petrify "+target.characterName+": "+result,!ok);return;}
        // The request is stored before sending so the result event can be matched by id.
        string id=Guid.NewGuid().ToString("N");var request=new PendingPetrify{Actor=actor,View=target.photonView.ViewID,Sent=PhotonNetwork.Time,Name=target.characterName};petrifyPending[id]=request;
        // Payload order (tag, kind, id, room, scene, actor, view, send time) is what
        // PetrifyRules.Accept checks on the receiver. It goes only to the target actor.
        bool sent=PhotonNetwork.RaiseEvent(ActionEvent,new object[]{ActionTag,"petrify",id,PhotonNetwork.CurrentRoom.Name,SceneManager.GetActiveScene().name,actor,request.View,request.Sent},new RaiseEventOptions{TargetActors=new[]{actor}},SendOptions.SendReliable);
        if(!sent)petrifyPending.Remove(id);PetrifyNotice(sent?"Petrify отправлен: "+request.Name+"; ожидается подтверждение.":"Petrify не отправлен: ошибка сетевой отправки.",!sent);
    }

    /// <summary>
    /// Applies only when this client owns the target's afflictions view. Success means
    /// petrifyAmount has reached 100 right after the RPC. Exceptions become a failure message
    /// instead of propagating.
    /// </summary>
    private static bool ApplyOwnedPetrify(Character target,out string result){
        result="игрок недоступен или уже мёртв";
        bool canApply=target!=null&&target.IsLocal&&target.data!=null&&!target.data.dead
            &&target.refs!=null&&target.refs.afflictions!=null&&target.refs.afflictions.photonView!=null
            &&target.refs.afflictions.photonView.IsMine;
        if(!canApply)return false;
        try{
            target.refs.afflictions.photonView.RPC("RPC_PetrifyInstantly",RpcTarget.All);
            bool confirmed=target.data.petrifyAmount>=100;result=confirmed?"выполнен; petrify="+target.data.petrifyAmount+", dead="+target.data.dead:"игра не подтвердила окаменение";
            return confirmed;
        }catch(Exception e){result="ошибка выполнения "+e.GetType().Name;return false;}
    }

    /// <summary>
    /// Returns true for both petrify kinds, even when rejected, and false for other events so the
    /// caller can try other handlers. A rejected request is dropped without reply.
    /// </summary>
    private bool HandlePetrifyEvent(EventData data,object[] p){
        if(Equals(p[1],"petrify")){
            var local=CharacterFor(PhotonNetwork.LocalPlayer.ActorNumber);
            // petrifyReplay.First must accept the id, so a repeated request id is not executed
            // twice.
            if(!ready||PhotonNetwork.MasterClient==null||local==null||local.photonView==null||!PetrifyRules.Accept(p,data.Sender,PhotonNetwork.MasterClient.ActorNumber,Actor(local),local.photonView.ViewID,PhotonNetwork.CurrentRoom.Name,SceneManager.GetActiveScene().name,PhotonNetwork.Time,LoadingScreenHandler.loading)||!petrifyReplay.First((string)p[2]))return true;
            string result;bool ok=ApplyOwnedPetrify(local,out result);
            // The reply goes only to the sender and echoes the id, actor and view for matching on
            // the host.
            PhotonNetwork.RaiseEvent(ActionEvent,new object[]{ActionTag,"petrify-result",p[2],Actor(local),local.photonView.ViewID,ok,result},new RaiseEventOptions{TargetActors=new[]{data.Sender}},SendOptions.SendReliable);
            Logger.LogInfo("Host petrify executed request="+p[2]+" success="+ok+" result="+result);return true;}
        if(!Equals(p[1],"petrify-result"))return false;
        // result carries (msgId, actor, view, success, detail).
        if(!Host||p.Length!=7||!(p[2] is string id)||!(p[3] is int actor)||!(p[4] is int view)||!(p[5] is bool success)||!(p[6] is string detail))
            return true;
        PendingPetrify pending;
        // A result counts only on the host, for a known id, when sender, payload actor and view
        // all match the stored request, and within 8 seconds. Anything else is ignored.
        if(!petrifyPending.TryGetValue(id,out pending)||pending.Actor!=data.Sender||pending.Actor!=actor||pending.View!=view||PhotonNetwork.Time-pending.Sent>8d)return true;
        // Detail text is cut to at most 160 characters before display.
        petrifyPending.Remove(id);PetrifyNotice("Petrify "+pending.Name+": "+detail.Substring(0,Math.Min(160,detail.Length)),!success);return true;
    }

    /// <summary>
    /// Expired ids go into a separate reusable list first, because removing from the dictionary
    /// while enumerating it throws.
    /// </summary>
    private void TickPetrify(){expiredPetrify.Clear();foreach(var pair in petrifyPending)if(PhotonNetwork.Time-pair.Value.Sent>8d)expiredPetrify.Add(pair.Key);
        foreach(var id in expiredPetrify){PetrifyNotice("Petrify: нет подтверждения от "+petrifyPending[id].Name+". Проверьте версию CalnoLio у игрока.",true);petrifyPending.Remove(id);}
    }
    private void ResetPetrify(){petrifyPending.Clear();petrifyReplay.Clear();}
    /// <summary>
    /// Sets both the action notice and the menu message for 5 seconds. Failures log as warnings.
    /// </summary>
    private void PetrifyNotice(string text,bool failed){actionNotice=message=text;noticeUntil=Time.unscaledTime+5f;if(failed)Logger.LogWarning(text);else Logger.LogInfo(text);}

    /// <summary>Lets other plugins append their own host controls while the run menu is open.</summary>
    public bool HostMenuOpen=>menuOpen&&Host;
    public float HostPanelWidth=>UiLayout.DirectorWidth(window.width);
    /// <summary>
    /// Never below 1, even for a short window.
    /// </summary>
    public float HostPanelHeight=>Math.Max(1f,window.height-120f);
    public bool RegisterHostPanel(Action draw)=>hostPanel.Register(draw);
    public void UnregisterHostPanel(Action draw)=>hostPanel.Unregister(draw);
    public void ToggleHostMenu(){
        // Toggles only for the host, and only when menuToggleGate accepts the current frame
        // number.
        if(Host&&menuToggleGate.Accept(Time.frameCount))SetMenu(!menuOpen);
    }

    internal bool HostOnlyCampfires=>ready;
    internal void SetPitchBlackFog(bool active){fogControl.SetPitchBlack(active);}

    /// <summary>
    /// Key binding and live controls run before engine setup, so they exist even if setup fails.
    /// </summary>
    private void Awake() {
        Instance=this;
        fogControl.Start();
        menuKey=Config.Bind("Управление","Кнопка меню",KeyCode.O,"Меню сценария, только у хоста.");
        rescueKey=Config.Bind("Управление","Экстренное восстановление",KeyCode.X,"Восстановить яйцо рядом с парой. Если пар несколько — открыть отдельный выбор пары.");
        InitializeLiveControls();
        try{
            engines.TakeControl(guards,this);
            guards.PatchAll(typeof(Plugin).Assembly);
            // Joins the plugin version with the module version ids of this assembly, the game
            // assembly and each engine assembly. The token changes whenever any of those builds
            // changes.
            readyToken=Version+"/"+typeof(Plugin).Assembly.ManifestModule.ModuleVersionId+"/"+typeof(Character).Assembly.ManifestModule.ModuleVersionId+"/"+engines.Egg.ManifestModule.ModuleVersionId+"/"+engines.Coop.ManifestModule.ModuleVersionId+"/"+engines.Chain.ManifestModule.ModuleVersionId+"/"+engines.Ghost.Assembly.ManifestModule.ModuleVersionId+"/"+engines.PitchBlack.Assembly.ManifestModule.ModuleVersionId;
            // ready becomes true only after patching and the token succeed. If
            // TargeterCompatibility.Install then throws, the catch resets it to false.
            ready=true;
            TargeterCompatibility.Install(guards);
            cursorObject=new GameObject("CalnoLioCursor");UnityEngine.Object.DontDestroyOnLoad(cursorObject);cursorProxy=cursorObject.AddComponent<MenuWindow>();cursorObject.SetActive(false);
            SceneManager.sceneLoaded+=SceneLoaded;
            Logger.LogInfo("CalnoLio "+Version+": original dependencies parked; default NORMAL; host menu "+menuKey.Value);
        }catch(Exception exception){
            ready=false;error="Не удалось подключить движки модов. Смотрите журнал.";
            Logger.LogError("Engine adapter failed; do not use this profile for a run: "+exception);
            // Engine cleanup errors are logged separately so the Harmony patches are still removed
            // afterwards.
            try{engines.Dispose();}catch(Exception cleanup){Logger.LogError(cleanup);}
            guards.UnpatchSelf();
        }
    }
    /// <summary>
    /// Returns 0 when the character, its view or its owner is missing. 0 stands for "no player" in
    /// checks such as Partner(...)==0.
    /// </summary>
    internal static int Actor(Character? character)=>character!=null&&character.photonView!=null&&character.photonView.Owner!=null
        ?character.photonView.Owner.ActorNumber:0;
    internal static Character? CharacterFor(int actor)=>PlayerHandler.TryGetCharacter(actor,out var character)?character:null;
    internal static string GuidOf(ItemInstanceData? data)=>data==null?"":data.guid.ToString("N");
    internal static bool IsEgg(Item? item)=>item!=null&&item.gameObject.name.StartsWith("NestEgg",StringComparison.Ordinal);
    /// <summary>
    /// Matches by instance guid. An item without data gives "" and is owned only if "" is in the
    /// set.
    /// </summary>
    internal bool Owns(Item? item)=>item!=null&&owned.Contains(GuidOf(item.data));
    /// <summary>
    /// Engine flags are recorded before the egg is made droppable and unpocketable.
    /// </summary>
    internal void PrepareEgg(Item? item){engines.RememberFlags(item);if(item!=null&&item.UIData!=null){item.UIData.canPocket=false;item.UIData.canDrop=true;}}
    /// <summary>
    /// Ghost characters never count as living, even when not marked dead.
    /// </summary>
    private static bool Living(Character? c)=>c!=null&&c.data!=null&&!c.data.dead&&!c.IsGhost;
    /// <summary>
    /// Observers never return. Others return when living or when the ghost engine marks their actor
    /// as synthetic.
    /// </summary>
    private bool ReadyToReturn(Character? c)=>c!=null&&!State.IsGhostObserver(Actor(c))&&(Living(c)||engines.Ghost.IsSynthetic(Actor(c)));
    /// <summary>Whether this player participates in ghost rules instead of acting as a normal gameplay hero.</summary>
    internal bool IsGhostObserver(Character? c)=>State.IsGhostObserver(Actor(c));
}
