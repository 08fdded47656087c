/*
 * Takes over a separately loaded ghost plugin and re-routes its features so that only a paired
 * local ghost or a network observer can use them. TakeControl runs once: it unpatches the plugin's
 * own Harmony id, disables its behaviours, checks its assembly against Hash, and installs
 * permanent guard patches. Start applies config overrides and the plugin's runtime patch classes.
 * Tick is driven from the replaced controller Update; it enters the ghost role on its first armed
 * pass and keeps the camera on the partner every frame. Stop revives the local ghost, removes the
 * runtime patches and restores the config. State shared across these calls includes the synthetic
 * actor set, a master-owned pickup cooldown mirrored through a room property, and thread-static
 * markers that let the revive and drop hooks recognise calls made by this class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace CalnoLio {
    /// <summary>
    /// Holds a single static Instance that the static Harmony hooks below read, so TakeControl must
    /// run before any of those hooks fire.
    /// </summary>
    internal sealed class GhostAdapter {
        /// <summary>
        /// Id is the key into Chainloader.PluginInfos. Hash is passed with the loaded assembly to
        /// PinnedDependencies.Verify, which runs before any guard is installed.
        /// </summary>
        internal const string Id="com.youxia173.SymbioticGhost", Hash="9D4334164EE6414BB21CD93090B3DD472F13E5C2B7C2ACE87B12AB15B1F5BFEF";
        /// <summary>
        /// Room custom-property key. The master writes the encoded cooldown under it after each
        /// accepted pickup, and other clients decode it in ReadPickupCooldown.
        /// </summary>
        private const string PickupCooldownKey="calnolio.ghost.pickup.v1";
        /// <summary>
        /// Applied to the guards Harmony during TakeControl, so these classes stay patched across
        /// Start and Stop. The Roots classes go on the runtime Harmony and are removed again in
        /// Stop.
        /// </summary>
        private static readonly string[] FlightRoots=new[]{"FreeCamPatches","PlayerGhostFreeFlyPatch","CharacterSyncVanillaGhostPatch"};
        private static readonly string[] Roots=new[]{"GhostBackpackPatches","GhostFeedPatches","GhostSpectateHudUpdateItemsPatch","GhostPingPatches"};
        /// <summary>
        /// Behaviour type names that SetComponents turns on while the mode runs. All other
        /// behaviours from the plugin assembly stay off, apart from the observer exception handled
        /// there.
        /// </summary>
        private static readonly string[] Components=new[]{"HostBond","GhostFreeSync","SoulLinkVisual","GhostHeldVisualProxy","GhostItemHaul","GhostHeldItemHud"};
        /// <summary>
        /// A separate Harmony id lets Stop call UnpatchSelf without touching the guards.
        /// RequireInstalled checks that each prefix it looks for is owned by this id.
        /// </summary>
        private readonly Harmony runtime=new Harmony("melreren.calnolio.ghost");
        /// <summary>
        /// configs and values are parallel lists: index i holds a config entry and the value it had
        /// before Override. Stop writes them back in the same order and then clears both lists.
        /// synthetic holds actors treated as ghost players for revive and end-game checks.
        /// </summary>
        private readonly List<BepInEx.Configuration.ConfigEntryBase> configs=new List<BepInEx.Configuration.ConfigEntryBase>(); private readonly List<object> values=new List<object>(); private readonly HashSet<int> synthetic=new HashSet<int>(); private GhostPickupCooldown pickupCooldown=new GhostPickupCooldown(); private readonly GhostFlightDiagnostics flightDiagnostics=new GhostFlightDiagnostics(); private string cooldownWire; private bool begun, running, stopping, observing, observerSupport, observerPositioned;
        /// <summary>
        /// localGhost, fallbackSpawn, statuses, stamina and extra are snapshots taken when the role
        /// or observer starts, and are read by Stop and RestoreLocal. The ThreadStatic markers are
        /// nonzero or non-null only around a revive or reward drop made by this class.
        /// </summary>
        internal static GhostAdapter Instance; internal Assembly Assembly; private BepInEx.BaseUnityPlugin plugin; private Character localGhost,localPartner; private Vector3 fallbackSpawn; private float[] statuses; private float stamina,extra; [ThreadStatic] private static int reviving,replacementActor; [ThreadStatic] private static string replacementGuid;
        /// <summary>
        /// The plugin is disabled and unpatched before verification, so none of its own hooks run
        /// unguarded. Every lookup below throws when a target type or method cannot be resolved,
        /// which stops setup here instead of failing on first use.
        /// </summary>
        internal void TakeControl(Harmony guards){
            Instance=this; plugin=BepInEx.Bootstrap.Chainloader.PluginInfos[Id].Instance; Assembly=plugin.GetType().Assembly;
            new Harmony(Id).UnpatchSelf(); plugin.enabled=false; SetComponents(false); PinnedDependencies.Verify(Assembly,Hash);
            GhostInteractionCompatibility.Validate();
            // Checks the exact seven-parameter signature, because NoScenarioDrop reads __args[1]
            // as a byte from a seven-element array and ReleaseGhostItem invokes DropItemRpc with
            // that argument layout.
            if(AccessTools.Method(typeof(CharacterItems),"DropItemRpc",new[]{typeof(float),typeof(byte),typeof(Vector3),typeof(Vector3),typeof(Quaternion),typeof(ItemInstanceData),typeof(bool)})==null) throw new MissingMethodException("CharacterItems.DropItemRpc replacement signature changed.");
            // Resolved now only so that Method throws during setup. RewardPose calls this method
            // through reflection later.
            Method("GhostBackpackPatches","TryGetGhostHoldPosePublic");
            guards.Patch(AccessTools.Method(typeof(Player),"EmptySlot"),new HarmonyMethod(typeof(GhostAdapter),nameof(ReplacementEmptySlot)));
            Patch(guards,"GhostBackpackPatches","ClearHeldInteract","ClearGhostHeldInteract",null);
            // The flight patch classes are bound permanently on the guards, and the
            // ScopeFlightGhost and ScopeFlightSync prefixes below gate them per character.
            foreach(var name in FlightRoots) PatchBinding.Apply(guards,Type(name));
            // ControllerUpdate returns false, so the controller's own Update never runs and
            // GhostAdapter.Tick takes its place every frame.
            Patch(guards,"FreeSpectatorController","Update","ControllerUpdate",null);
            Patch(guards,"HostBond","Tick","BondTick",null); Patch(guards,"HostBond","LockHostFromCurrentSpec","BondLock",null);
            // The plugin's manual and automatic revive paths are cut off entirely. Revival happens
            // only through Stop or vanilla revives that the RevivePrefix rules allow.
            Patch(guards,"GhostHostRevive","TryHandleLivingToggle","NoManualRevive",null); Patch(guards,"GhostHostRevive","TryExecuteRevive","NoRevive",null); Patch(guards,"HostBond","OnGUI","NoRevive",null);
            Patch(guards,"GhostBackpackPatches","get_GhostMode",null,"OnlyLocalGhost"); Patch(guards,"GhostBackpackPatches","get_GhostInteractionEnabled",null,"OnlyLocalGhost"); Patch(guards,"GhostFeedPatches","get_GhostCanFeed",null,"OnlyLocalGhost");
            Patch(guards,"GhostBackpackPatches","AddItemPrefix","ScopeGhostPickup",null); Patch(guards,"GhostBackpackPatches","TryFindHaulItemInteractable",null,"FindGhostLuggage");
            Patch(guards,"GhostFeedPatches","DoUsingPrefix","ScopeGhostUse",null);
            Patch(guards,"GhostFeedPatches","IsValidGhostFeedTarget",null,"FeedOnlyPartner");
            Patch(guards,"GhostItemHaul","DropHeldItem","DropGhostItem",null); Patch(guards,"GhostItemHaul","TryPickupLookedItem","RoleOnly",null);
            Patch(guards,"GhostItemHaul","IsHaulCandidate",null,"DynamiteCandidate"); Patch(guards,"GhostItemHaul","OnGUI","HideHaulHint",null);
            Patch(guards,"GhostHeldItemHud","LateUpdate","HeldSlotHud",null);
            Patch(guards,"PlayerGhostFreeFlyPatch","Prefix","ScopeFlightGhost",null); Patch(guards,"CharacterSyncVanillaGhostPatch","Postfix","ScopeFlightSync",null);
            Patch(guards,"SoulLinkVisual","DrawLocalLink","ScopeLocalLink",null); Patch(guards,"SoulLinkVisual","UpsertLine","ScopeLink",null);
            Patch(guards,"GhostBackpackPatches","TryFindSkeletonRevive","NoSkeletonRevive",null); Patch(guards,"GhostBookOfBonesConsume","ConsumeBeforeSkeletonRevive","NoRevive",null);
            // The transpiler redirects the pose send inside UpdateFreeCam to PublishBoundPose,
            // which clamps the pose. The postfix counts how many times UpdateFreeCam runs, for the
            // flight diagnostics.
            guards.Patch(Method("FreeSpectatorController","UpdateFreeCam"),postfix:new HarmonyMethod(typeof(GhostAdapter),nameof(FlightUpdated)),transpiler:new HarmonyMethod(typeof(GhostAdapter),nameof(BoundPoseTranspiler)));
            guards.Patch(AccessTools.PropertySetter(typeof(MainCameraMovement),nameof(MainCameraMovement.specCharacter)),new HarmonyMethod(typeof(GhostAdapter),nameof(PinSpectator)));
            guards.Patch(AccessTools.Method(typeof(MainCameraMovement),"HandleSpecSelection"),prefix:new HarmonyMethod(typeof(GhostAdapter),nameof(PinSelection)));
            // Priority.Last makes this prefix run after other prefixes on LateUpdate. That lets it
            // force isGodCam just before the camera update uses it.
            guards.Patch(AccessTools.Method(typeof(MainCameraMovement),"LateUpdate"),new HarmonyMethod(typeof(GhostAdapter),nameof(KeepFreeCamera)){priority=Priority.Last});
            guards.Patch(AccessTools.Method(typeof(CharacterItems),"EquipSlot"),new HarmonyMethod(typeof(GhostAdapter),nameof(InventorySelection)));
            guards.Patch(AccessTools.Method(typeof(CharacterItems),"DropAllItems"),new HarmonyMethod(typeof(GhostAdapter),nameof(KeepInventory)));
            // One prefix serves all three drop methods. It tells them apart with
            // __originalMethod.Name.
            foreach(var name in new[]{"DoDropping","DropItemRpc","DropItemFromSlotRPC"}) guards.Patch(AccessTools.Method(typeof(CharacterItems),name),new HarmonyMethod(typeof(GhostAdapter),nameof(NoScenarioDrop)));
            foreach(var name in new[]{"StartUsePrimary","ContinueUsePrimary"}) guards.Patch(AccessTools.Method(typeof(Item),name),new HarmonyMethod(typeof(GhostAdapter),nameof(NoGhostPrimaryUse)));
            guards.Patch(AccessTools.Method(typeof(Item),"CanUseSecondary"),postfix:new HarmonyMethod(typeof(GhostAdapter),nameof(SecondaryOnlyPartner)){priority=Priority.Last});
            guards.Patch(AccessTools.Method(typeof(Item),"SendFeedDataRPC"),new HarmonyMethod(typeof(GhostAdapter),nameof(ValidateFeedRpc)));
            // The finalizer clears reviving even when the revive RPC throws, so a failed revive
            // cannot leave KeepInventory and AllowRevive stuck on that actor.
            guards.Patch(AccessTools.Method(typeof(Character),"RPCA_ReviveAtPosition"),new HarmonyMethod(typeof(GhostAdapter),nameof(RevivePrefix)),new HarmonyMethod(typeof(GhostAdapter),nameof(RevivePostfix)),null,new HarmonyMethod(typeof(GhostAdapter),nameof(ReviveFinally)));
            guards.Patch(AccessTools.Method(typeof(Character),"ReviveCharacter"),new HarmonyMethod(typeof(GhostAdapter),nameof(AllowRevive)));
            guards.Patch(AccessTools.Method(typeof(Character),"CheckEndGame"),new HarmonyMethod(typeof(GhostAdapter),nameof(KeepScenarioRecoverable)));
            guards.Patch(AccessTools.Method(typeof(CharacterInteractible),"IsSecondaryInteractible"),postfix:new HarmonyMethod(typeof(GhostAdapter),nameof(AssistOnlyPartner)){priority=Priority.Last});
        }
        /// <summary>
        /// Passing true makes GetType throw when the name does not resolve, instead of returning
        /// null.
        /// </summary>
        private static Type Type(string name)=>Instance.Assembly.GetType("SymbioticGhost."+name,true);
        /// <summary>
        /// Throws MissingMethodException when AccessTools finds nothing, so every caller can use
        /// the result without a null check.
        /// </summary>
        private static MethodInfo Method(string type,string method) { var result=AccessTools.Method(Type(type),method); if(result==null) throw new MissingMethodException(type,method); return result; }
        /// <summary>
        /// Reads the static Instance property of a plugin type. The null target argument means it
        /// is read as a static property.
        /// </summary>
        private static object Singleton(string name)=>AccessTools.Property(Type(name),"Instance").GetValue(null,null);
        private static void Invoke(string type,string method,object instance,params object[] args)=>Method(type,method).Invoke(instance,args);
        /// <summary>
        /// A null prefix or postfix name installs no patch of that kind.
        /// </summary>
        private static void Patch(Harmony guards,string type,string method,string prefix,string postfix)=>guards.Patch(Method(type,method),prefix==null?null:new HarmonyMethod(typeof(GhostAdapter),prefix),postfix==null?null:new HarmonyMethod(typeof(GhostAdapter),postfix));
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects. The plugin object itself and
        /// ModPresence are never toggled. When disabling, it first destroys every SoulLinkVisual
        /// line and clears the map, and hides the held-item HUD. Because &amp;&amp; binds tighter
        /// than ||, a behaviour is enabled when enabled is true and its name is in Components, or
        /// when not stopping with observers present and it is HostBond or GhostFreeSync. Example:
        /// enabled=false with observers present leaves only those two on.
        /// </summary>
        private void SetComponents(bool enabled) { if(Assembly==null) return; foreach(var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>()) if(behaviour!=null&&behaviour.GetType().Assembly==Assembly&&!(behaviour is BepInEx.BaseUnityPlugin)&&behaviour.GetType().Name!="ModPresence") { if(!enabled&&behaviour.GetType().Name=="SoulLinkVisual") { var stale=(IDictionary)AccessTools.Field(Type("SoulLinkVisual"),"_lines").GetValue(behaviour); foreach(LineRenderer line in stale.Values) if(line!=null) UnityEngine.Object.Destroy(line.gameObject); stale.Clear(); } if(!enabled&&behaviour.GetType().Name=="GhostHeldItemHud") Invoke("GhostHeldItemHud","SetVisible",behaviour,false); behaviour.enabled=enabled&&Components.Contains(behaviour.GetType().Name)||(!stopping&&HasObservers&&(behaviour.GetType().Name=="HostBond"||behaviour.GetType().Name=="GhostFreeSync")); } }
        private static bool HasObservers=>Plugin.Instance!=null&&PhotonNetwork.InRoom&&Plugin.Instance.State.GhostObservers.Length>0;
        private static bool LocalObserver=>Plugin.Instance!=null&&PhotonNetwork.InRoom&&Plugin.Instance.IsGhostObserver(Character.localCharacter);
        /// <summary>
        /// Stores the entry and its prior boxed value before overwriting, so Stop can restore it.
        /// Start calls it only while SaveOnConfigSet is off, so the override is not written to the
        /// config file.
        /// </summary>
        private void Override(string key,object value) { var entry=(BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),key).GetValue(null); configs.Add(entry); values.Add(entry.BoxedValue); entry.BoxedValue=value; }
        /// <summary>
        /// Each Start resets the diagnostics, the cooldown and the synthetic set. It then seeds
        /// synthetic with every pair's B actor that is not a ghost observer.
        /// </summary>
        internal void Start() {
            running=true;
            flightDiagnostics.Reset();
            pickupCooldown.Clear(); cooldownWire=null; synthetic.Clear();
            foreach(var pair in Plugin.Instance.State.Pairs) if(!Plugin.Instance.State.IsGhostObserver(pair.B)) synthetic.Add(pair.B);
            // Saving on set is turned off for the overrides and restored in finally, even if one
            // Override throws.
            var persist=plugin.Config.SaveOnConfigSet; plugin.Config.SaveOnConfigSet=false;
            try {
                Override("ToggleKey",KeyCode.None);Override("LeashDistance",Plugin.Instance.Options.Radius);Override("MoveSpeed",Plugin.Instance.Options.Speed);
                Override("EnableGhostHaul",true);Override("MaxGhostHaulDisplayWeight",1000f);Override("EnableGhostPing",true); Override("EnableGhostBackpack",false);Override("EnableHostGhostRevive",false);
            } finally { plugin.Config.SaveOnConfigSet=persist; }
            // The runtime patches are applied first. The three RequireInstalled checks then throw
            // if any hook this adapter relies on did not end up as a runtime-owned prefix.
            foreach(var root in Roots) PatchBinding.Apply(runtime,Type(root));
            RequireInstalled(typeof(Interaction),"LateUpdate","GhostBackpackPatches","InteractionLateUpdatePrefix");
            RequireInstalled(typeof(Player),"AddItem","GhostBackpackPatches","AddItemPrefix");
            RequireInstalled(typeof(CharacterItems),"DoUsing","GhostFeedPatches","DoUsingPrefix");
            Plugin.Instance.LoggerForAdapter("Ghost interaction, host hand pickup and item use hooks installed.");
            Plugin.Instance.LoggerForAdapter("Ghost held-interaction compatibility enabled; flight diagnostics every 10s.");
            // The plugin is re-enabled last, only after every hook has been verified.
            Invoke("GhostHeldItemHud","Ensure",null); SetComponents(true); plugin.enabled=true;
        }
        private void RequireInstalled(Type target,string method,string container,string hook) {
            // Matches by the patch method's identity and its owner id, so a same-named prefix
            // installed by another Harmony id does not count.
            var info=Harmony.GetPatchInfo(AccessTools.Method(target,method)); var expected=Method(container,hook);
            if(info==null||!info.Prefixes.Any(patch=>patch.owner==runtime.Id&&patch.PatchMethod==expected)) throw new InvalidOperationException("Ghost required hook missing: "+container+"."+hook);
        }
        /// <summary>
        /// Returns at once while Stop is running. Observers take a separate path, and the role path
        /// needs running, Armed and a nonzero partner, with the partner's character alive.
        /// </summary>
        internal void Tick() {
            if(stopping||Plugin.Instance==null) return;
            // Component state is recomputed only when observer presence flips. plugin.enabled
            // stays true while either the mode runs or observers exist.
            if(HasObservers!=observerSupport) { observerSupport=HasObservers; SetComponents(running); plugin.enabled=running||observerSupport; }
            if(LocalObserver) { TickObserver(); return; }
            // GhostRules.Partner returning 0 means the local actor has no partner, and the tick
            // ends there.
            if(!running||!Plugin.Instance.State.Armed) return;ApplyLiveOptions();var state=Plugin.Instance.State;int targetActor=GhostRules.Partner(state,Plugin.Actor(Character.localCharacter));if(targetActor==0) return;
            var ghost=Character.localCharacter;var target=Plugin.CharacterFor(targetActor);if(ghost==null||target==null||target.data.dead) return;
            // Runs once per role: it needs a conscious living player. It clones the status array
            // so the snapshot stays fixed, keeps stamina, and adds every pair's B to synthetic,
            // observers included, unlike Start. It then stops climbing through a delegate to the
            // private method, unequips, and marks the character dead on all clients with
            // RPCA_SetDead.
            if(!begun) { if(ghost.data.dead||ghost.data.fullyPassedOut) throw new InvalidOperationException("Ghost role activation requires a conscious living player."); localGhost=ghost;localPartner=target;fallbackSpawn=ghost.Center;statuses=(float[])ghost.refs.afflictions.currentStatuses.Clone();stamina=ghost.data.currentStamina;extra=ghost.data.extraStamina; foreach(var pair in state.Pairs) synthetic.Add(pair.B); begun=true;((Action)AccessTools.Method(typeof(CharacterClimbing),"StopAnyClimbing").CreateDelegate(typeof(Action),ghost.refs.climbing))();ghost.refs.items.EquipSlot(Optionable<byte>.None);ghost.photonView.RPC("RPCA_SetDead",RpcTarget.All);var move=(BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"MoveSpeed").GetValue(null);var damping=(BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"MoveDamping").GetValue(null);Plugin.Instance.LoggerForAdapter("Ghost role started actor="+Plugin.Actor(ghost)+" partner="+targetActor+" moveSpeed="+move.BoxedValue+" damping="+damping.BoxedValue+" pause="+GUIManager.InPauseMenu); }
            // After the role begins, the ghost must stay dead. Any revive not made by Stop throws
            // here on the next tick.
            if(!ghost.data.dead) throw new InvalidOperationException("Scenario ghost was revived outside mode stop.");
            HandleGhostThrow(ghost);
            var spectator=Zorro.Core.Singleton<MainCameraMovement>.Instance;if(spectator==null) return;
            PinTarget(target);
            // Starts spectating only while no PlayerGhost exists for the local character.
            if(ghost.Ghost==null) { AccessTools.Method(typeof(MainCameraMovement),"StartSpectate").Invoke(spectator,null);AccessTools.Method(typeof(MainCameraMovement),"Spectate").Invoke(spectator,new object[]{true}); }
            // Only when the free controller is inactive does the camera jump to one unit above the
            // partner's Center, so an active flight keeps its position.
            var free=Singleton("FreeSpectatorController"); if(!(bool)AccessTools.Property(Type("FreeSpectatorController"),"IsActive").GetValue(free,null)) spectator.transform.position=target.Center+Vector3.up;
            Invoke("FreeSpectatorController","SetActive",free,true,false); BondTick(Singleton("HostBond")); ObserveFlight(ghost,spectator,free);
        }
        /// <summary>
        /// Sets the static specCharacter property. PinSpectator also patches that setter and may
        /// replace the value given here.
        /// </summary>
        private static void PinTarget(Character target)=>AccessTools.PropertySetter(typeof(MainCameraMovement),"specCharacter").Invoke(null,new object[]{target});
        /// <summary>
        /// The first call drops any held item, records the character as localGhost when none is
        /// set, and marks it dead once. statuses is set to null, so RestoreLocal does nothing for
        /// observers.
        /// </summary>
        private void TickObserver() {
            var me=Character.localCharacter; var spectator=Zorro.Core.Singleton<MainCameraMovement>.Instance; if(me==null||spectator==null) return;
            if(!observing) {
                if(me.data.currentItem!=null) Invoke("GhostItemHaul","DropHeldItem",null,me);
                if(localGhost==null){localGhost=me;fallbackSpawn=me.Center;statuses=null;}
                if(!me.data.dead) me.photonView.RPC("RPCA_SetDead",RpcTarget.All);
                observing=true;Plugin.Instance.LoggerForAdapter("Ghost observer started actor="+Plugin.Actor(me));
            }
            // Every call clears the spectate target. It also locks the bond host to Partner, which
            // is null here because an observer has no LocalRole.
            PinTarget(null);BondLock(Singleton("HostBond"));
            // Creates a networked PlayerGhost initialised with the observer's own view as both
            // arguments. Afterwards it only re-targets the ghost when its m_target has drifted
            // from the observer.
            if(me.Ghost==null) { AccessTools.Method(typeof(MainCameraMovement),"StartSpectate").Invoke(spectator,null); PlayerGhost observerGhost=PhotonNetwork.Instantiate("PlayerGhost",spectator.transform.position,spectator.transform.rotation,0).GetComponent<PlayerGhost>(); observerGhost.m_view.RPC("RPCA_InitGhost",RpcTarget.AllBuffered,me.refs.view,me.refs.view); }
            else if(me.Ghost.m_target!=me) me.Ghost.m_view.RPC("RPCA_SetTarget",RpcTarget.AllBuffered,me.refs.view);
            // Relocation is tried until it succeeds once, then observerPositioned blocks it. A
            // successful move is announced and its pose pushed right away.
            var free=Singleton("FreeSpectatorController");bool relocated=!observerPositioned&&PlaceObserverNearHost(me,spectator,free);
            Invoke("FreeSpectatorController","SetActive",free,true,false);
            if(relocated) { Invoke("GhostFreeSync","NotifyLocalFreeFlyStarted",null); Invoke("GhostFreeSync","TickLocalPose",null,spectator.transform.position,spectator.transform.rotation); }
            ObserveFlight(me,spectator,free);
        }
        /// <summary>
        /// Returns false, so the caller retries next tick, when the master client's character is
        /// not found, or when it is dead and has no ghost.
        /// </summary>
        private bool PlaceObserverNearHost(Character character,MainCameraMovement camera,object controller) {
            if(!LocalObserver||controller==null||!PhotonNetwork.InRoom) return false;
            var host=Plugin.CharacterFor(PhotonNetwork.MasterClient.ActorNumber);if(host==null||host.data==null) return false;
            Vector3 anchor; if(!host.data.dead) anchor=host.Center; else if(host.Ghost!=null) anchor=host.Ghost.transform.position; else return false;
            // Offsets 1.5 up and 1.25 to the side by actor parity. Example: actor 4 is even, so x
            // shifts by -1.25; actor 3 shifts by +1.25, which keeps two observers apart.
            anchor+=Vector3.up*1.5f+Vector3.right*(Plugin.Actor(character)%2==0?-1.25f:1.25f);
            camera.transform.position=anchor;if(MainCamera.instance!=null) MainCamera.instance.transform.position=anchor;if(character.Ghost!=null) character.Ghost.transform.position=anchor;
            // Zeroing _velocity stops the controller from carrying momentum from before the jump.
            AccessTools.Field(Type("FreeSpectatorController"),"_velocity").SetValue(controller,Vector3.zero);observerPositioned=true;
            Plugin.Instance.LoggerForAdapter("Ghost observer relocated actor="+Plugin.Actor(character)+" near host at="+anchor);return true;
        }
        /// <summary>
        /// Clears observer state and the synthetic set, deactivates the free controller, then
        /// re-applies component state for the current running flag.
        /// </summary>
        internal void ResetObservers() { observing=observerSupport=observerPositioned=false; flightDiagnostics.Reset(); synthetic.Clear(); if(Assembly==null||plugin==null) return; var free=Singleton("FreeSpectatorController"); if(free!=null) Invoke("FreeSpectatorController","SetActive",free,false,false); SetComponents(running); plugin.enabled=running; }
        /// <summary>
        /// A network observer is never synthetic. Otherwise an actor counts if it was recorded in
        /// synthetic, or, while running, if it is any pair's B.
        /// </summary>
        internal bool IsSynthetic(int actor)=>Plugin.Instance!=null&&!Plugin.Instance.ObserverOnNetwork(actor)&&(synthetic.Contains(actor)||(running&&Plugin.Instance.State.Pairs.Any(p=>p.B==actor)));
        /// <summary>
        /// Throw state is cleared on every call, even when nothing else is active.
        /// disabledHostDuringGhost covers a local pair member who died while the mode ran but never
        /// began the ghost role, so that player is still revived.
        /// </summary>
        internal void Stop() {
            throwHud.Clear(); chargedGuid=""; nextThrow=0; if(!running&&!begun&&!observing) return; stopping=true; var local=Character.localCharacter; bool disabledHostDuringGhost=running&&local!=null&&local.data.dead&&Plugin.Instance!=null&&Plugin.Instance.State.Pairs.Any(p=>p.Contains(Plugin.Actor(local)));
            if(disabledHostDuringGhost&&localGhost==null) { localGhost=local;fallbackSpawn=local.Center; }
            bool localGhostWasActive=begun||observing||disabledHostDuringGhost;
            // Each cleanup step runs through Attempt, so one failure does not skip the rest. The
            // collected exceptions are thrown together after finally has reset all state.
            var failures=new List<Exception>();
            try {
                if(localGhostWasActive&&localGhost!=null&&Character.localCharacter==localGhost) Attempt(failures,()=>Invoke("GhostItemHaul","DropHeldItem",null,localGhost));
                var free=Singleton("FreeSpectatorController");if(free!=null) Attempt(failures,()=>Invoke("FreeSpectatorController","SetActive",free,false,false));
                if(localGhostWasActive&&localGhost!=null&&Character.localCharacter==localGhost&&localGhost.data.dead) {
                    // Spawns beside the master client's character when in a room, otherwise beside
                    // the partner. fallbackSpawn is used only when neither is found.
                    Character host=PhotonNetwork.InRoom?Plugin.CharacterFor(PhotonNetwork.MasterClient.ActorNumber):null;Character spawnTarget=host != null?host:localPartner;Vector3 spawn=spawnTarget!=null
                        ?(Vector3)Method("GhostHostRevive","ResolveSpawnBesideHost").Invoke(null,new object[]{spawnTarget})
                        :fallbackSpawn;
                    // In a room, the revive is an RPC, and RevivePrefix/RevivePostfix handle
                    // restoration. Offline, ReviveCharacter is called directly with reviving set,
                    // so AllowRevive permits it and KeepInventory skips DropAllItems.
                    if(PhotonNetwork.InRoom) Attempt(failures,()=>localGhost.photonView.RPC("RPCA_ReviveAtPosition",RpcTarget.All,spawn,false,-1));
                    else { reviving=Plugin.Actor(localGhost);AccessTools.Method(typeof(Character),"ReviveCharacter").Invoke(localGhost,new object[]{false});RestoreLocal(localGhost);reviving=0; }
                }
                // Spectating is stopped only once localGhost is no longer dead.
                if(Zorro.Core.Singleton<MainCameraMovement>.Instance!=null&&localGhost!=null&&!localGhost.data.dead) Attempt(failures,()=>AccessTools.Method(typeof(MainCameraMovement),"StopSpectating").Invoke(Zorro.Core.Singleton<MainCameraMovement>.Instance,null));
            } finally { begun=false;running=false;observing=observerSupport=observerPositioned=false;flightDiagnostics.Reset();plugin.enabled=false;SetComponents(false);runtime.UnpatchSelf();var persist=plugin.Config.SaveOnConfigSet;plugin.Config.SaveOnConfigSet=false;try{for(int i=0;i<configs.Count;i++) configs[i].BoxedValue=values[i];}finally{plugin.Config.SaveOnConfigSet=persist;configs.Clear();values.Clear();stopping=false;} localGhost=null;localPartner=null;pickupCooldown.Clear();cooldownWire=null;synthetic.RemoveWhere(actor=>!PhotonNetwork.InRoom||Plugin.Instance.ObserverOnNetwork(actor)||Plugin.CharacterFor(actor)==null||!Plugin.CharacterFor(actor).data.dead); }
            if(failures.Count!=0) throw new AggregateException("Ghost return/cleanup failed",failures);
        }
        /// <summary>
        /// Swallows the exception into the list, so the caller decides when to throw.
        /// </summary>
        private static void Attempt(List<Exception> failures,Action action){ try{action();}catch(Exception exception){failures.Add(exception);} }
        /// <summary>
        /// LocalRole is true only while running, not stopping, with a nonzero partner for the local
        /// actor. Partner resolves that partner's character, or null otherwise.
        /// </summary>
        private static bool LocalRole=>Instance!=null&&Instance.running&&!Instance.stopping&&Plugin.Instance!=null&&GhostRules.Partner(Plugin.Instance.State,Plugin.Actor(Character.localCharacter))!=0;
        private static Character Partner=>LocalRole?Plugin.CharacterFor(GhostRules.Partner(Plugin.Instance.State,Plugin.Actor(Character.localCharacter))):null;
        private static bool ControllerUpdate() { if(Instance!=null) Instance.Tick(); return false; }
        /// <summary>
        /// For role players, the plugin's held-interaction clearing is replaced by the
        /// compatibility routine, fed with the current interact-pressed state.
        /// </summary>
        private static bool ClearGhostHeldInteract(Interaction interaction) { if(!LocalRole) return true; GhostInteractionCompatibility.ClearHeldInteract(interaction,Character.localCharacter.input.interactIsPressed); return false; }
        private static void FlightUpdated() { if(Instance!=null&&(LocalRole||LocalObserver)) Instance.flightDiagnostics.RecordUpdate(); }
        /// <summary>
        /// TrySample decides when a sample is due and reports the camera distance moved and the
        /// update count. Between samples, nothing is logged.
        /// </summary>
        private void ObserveFlight(Character character,MainCameraMovement camera,object controller) {
            Vector3 pose=camera.transform.position;float movedMeters;int updates;
            if(!flightDiagnostics.TrySample(Time.unscaledTime,pose.x,pose.y,pose.z,out movedMeters,out updates)) return;
            var velocity=(Vector3)AccessTools.Field(Type("FreeSpectatorController"),"_velocity").GetValue(controller);
            var move=((BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"MoveSpeed").GetValue(null)).BoxedValue;
            var damping=((BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"MoveDamping").GetValue(null)).BoxedValue;
            var keys=string.Join(",",new[]{KeyCode.W,KeyCode.A,KeyCode.S,KeyCode.D,KeyCode.Space,KeyCode.LeftControl,KeyCode.LeftShift,KeyCode.RightShift}.Where(Input.GetKey).Select(key=>key.ToString()));
            // InvariantCulture keeps decimals with a dot regardless of locale. partnerDistance
            // logs -1 when Partner is null, which covers observers.
            var partner=Partner;Plugin.Instance.LoggerForAdapter(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Ghost flight sample actor={0} observer={1} dead={2} active={3} godCam={4} pause={5} keys=[{6}] moveSpeed={7} damping={8} updates={9} cameraDelta={10:F2} velocity={11:F3} partnerDistance={12:F2} timeScale={13:F2} frameDt={14:F4}",
                Plugin.Actor(character),LocalObserver,character.data.dead,AccessTools.Property(Type("FreeSpectatorController"),"IsActive").GetValue(controller,null),AccessTools.Field(typeof(MainCameraMovement),"isGodCam").GetValue(camera),
                GUIManager.InPauseMenu,keys,move,damping,updates,movedMeters,velocity.magnitude,partner==null?-1f:Vector3.Distance(pose,partner.Center),Time.timeScale,Time.unscaledDeltaTime));
        }
        /// <summary>
        /// Forces isGodCam every LateUpdate for a dead role player or observer, so the camera stays
        /// free.
        /// </summary>
        private static void KeepFreeCamera(MainCameraMovement __instance) { var character=Character.localCharacter;if((LocalRole||LocalObserver)&&character!=null&&character.data.dead) AccessTools.Field(typeof(MainCameraMovement),"isGodCam").SetValue(__instance,true); }
        /// <summary>
        /// Replaces the HUD's LateUpdate. The slot is visible only for a dead role player who is
        /// not paused and whose EnsureUi returns true, and it then shows tempFullSlot.
        /// </summary>
        private static bool HeldSlotHud(object __instance) {
            Character me=Character.localCharacter;bool ready=LocalRole&&me!=null&&me.data.dead&&me.player!=null&&!GUIManager.InPauseMenu;
            if(ready) ready=(bool)Method("GhostHeldItemHud","EnsureUi").Invoke(__instance,null);
            Invoke("GhostHeldItemHud","SetVisible",__instance,ready);
            if(ready&&AccessTools.Field(Type("GhostHeldItemHud"),"_slotUi").GetValue(__instance) is InventoryItemUI slot&&slot!=null) slot.SetItem(me.player.tempFullSlot);
            return false;
        }
        /// <summary>
        /// Forces the bond's _host to Partner, which is null outside the role. Returning false
        /// skips the plugin's own host selection.
        /// </summary>
        private static bool BondLock(object __instance) { var host=Partner;if(__instance!=null) AccessTools.Field(Type("HostBond"),"_host").SetValue(__instance,host); return false; }
        /// <summary>
        /// Outside the role the bond does nothing, because the plugin's Tick is always skipped.
        /// </summary>
        private static bool BondTick(object __instance) { if(__instance!=null&&LocalRole) { BondLock(__instance); Invoke("HostBond","RefillTimer",__instance); } return false; }
        private static bool NoManualRevive(ref bool __result) { __result=false;return false; }
        private static bool NoRevive() => false;
        private static bool NoSkeletonRevive(ref IInteractible __0,ref bool __result) { __0=null;__result=false;return false; }
        /// <summary>
        /// Postfix that keeps the plugin's answer only for a local role player and forces false for
        /// everyone else.
        /// </summary>
        private static void OnlyLocalGhost(ref bool __result) => __result=__result&&LocalRole;
        /// <summary>
        /// Prefix on the plugin's AddItem prefix. Setting __result true lets that prefix allow the
        /// vanilla pickup for ordinary players. Observers always fail with a null slot. A
        /// restricted ghost is refused on non-master clients, while its cooldown remains, or for
        /// items it may not use. The master grants the item to the hands instead.
        /// </summary>
        private static bool ScopeGhostPickup(Player __0,ushort __1,ItemInstanceData __2,ref ItemSlot __3,ref bool __4,ref bool __result) {
            if(__0!=null&&Plugin.Instance.IsGhostObserver(__0.character)){__3=null;__4=false;__result=false;return false;}
            if(__0!=null&&RestrictedGhost(__0.character)) {
                __3=null;__4=false;__result=false;Item item;int actor=Plugin.Actor(__0.character);
                if(!PhotonNetwork.IsMasterClient||Instance.pickupCooldown.Remaining(actor,PhotonNetwork.Time)>0||!ItemDatabase.TryGetItem(__1,out item)||!UsableByGhost(item)) return false;
                // Items arriving without instance data get a fresh GUID-keyed entry, so GrantHands
                // and later GUID matches have data to work with.
                if(__2==null) { __2=new ItemInstanceData(Guid.NewGuid());ItemInstanceDataHandler.AddInstanceData(__2); }
                __4=EggCompatibility.GrantHands(__0,item,__2,out __3,false);
                // The cooldown is recorded only on success, then encoded with the state Epoch into
                // the room property, which ReadPickupCooldown decodes on other clients.
                if(__4) { Instance.pickupCooldown.RecordSuccess(actor,PhotonNetwork.Time);var properties=new ExitGames.Client.Photon.Hashtable();properties.Add(PickupCooldownKey,Instance.pickupCooldown.Encode(Plugin.Instance.State.Epoch));PhotonNetwork.CurrentRoom.SetCustomProperties(properties);Plugin.Instance.LoggerForAdapter("Ghost pickup accepted actor="+actor+"; next pickup in 180 seconds."); }
                return false;
            }
            __result=true;return false;
        }
        /// <summary>
        /// Only the nearest non-trigger hit is examined: every branch breaks. Example: a character
        /// or ghost standing in front of a suitcase blocks the find, and __result keeps the
        /// plugin's value.
        /// </summary>
        private static void FindGhostLuggage(ref IInteractible __0,ref bool __result) {
            if(!LocalRole||MainCamera.instance==null||Interaction.instance==null) return; var t=MainCamera.instance.transform;
            foreach(var hit in Physics.RaycastAll(t.position,t.forward,Interaction.instance.distance,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)) {
                if(hit.collider==null||hit.collider.GetComponentInParent<Character>()!=null||hit.collider.GetComponentInParent<PlayerGhost>()!=null) break;
                var luggage=hit.collider.GetComponentInParent<Luggage>();if(luggage==null||!luggage.IsInteractible(Character.localCharacter)) break;__0=luggage;__result=true;break;
            }
        }
        private static bool RoleOnly() => LocalRole;
        private static bool HideHaulHint() => false;
        /// <summary>
        /// Runs the plugin's flight prefix only for ghosts owned by observers or paired actors. For
        /// other ghosts, __result is set true and the plugin prefix is skipped, so the vanilla
        /// method runs.
        /// </summary>
        private static bool ScopeFlightGhost(PlayerGhost __0,ref bool __result) { int actor=__0==null?0:Plugin.Actor(__0.m_owner); if(Plugin.Instance!=null&&(Plugin.Instance.IsGhostObserver(__0==null?null:__0.m_owner)||GhostRules.Partner(Plugin.Instance.State,actor)!=0)) return true; __result=true;return false; }
        /// <summary>
        /// The plugin's sync postfix runs only for observer or paired characters.
        /// </summary>
        private static bool ScopeFlightSync(CharacterSyncer __0) { var character=__0==null?null:__0.GetComponent<Character>();return Plugin.Instance!=null&&(Plugin.Instance.IsGhostObserver(character)||GhostRules.Partner(Plugin.Instance.State,Plugin.Actor(character))!=0); }
        private static bool ScopeLocalLink(ref bool __result) { if(LocalRole) return true; __result=false;return false; }
                /// <summary>
                /// Lines for paired owners pass through. For any other view id, an existing line is
                /// destroyed and its entry removed, so unrelated ghosts never get a link.
                /// </summary>
                private static bool ScopeLink(object __instance,int __0) {
            var view=PhotonNetwork.GetPhotonView(__0);var ghost=view==null?null:view.GetComponent<PlayerGhost>();
            if(ghost!=null&&Plugin.Instance!=null&&GhostRules.Partner(Plugin.Instance.State,Plugin.Actor(ghost.m_owner))!=0) return true;
            var lines=(IDictionary)AccessTools.Field(Type("SoulLinkVisual"),"_lines").GetValue(__instance);
            LineRenderer line=lines.Contains(__0)?lines[__0] as LineRenderer:null; if(line!=null) { UnityEngine.Object.Destroy(line.gameObject); } lines.Remove(__0); return false;
        }
        private static bool ScopeGhostUse(ref bool __result) { if(!LocalObserver) return true; __result=false; return false; }
        private static bool UsableByGhost(Item item)=>Instance.Feedable(item)||AllowedDynamite(item)||(item!=null&&GhostGroundPickupRules.ExtraAllowed(item.name));
        /// <summary>
        /// Backpacks are never feedable, whatever the plugin's own check would return.
        /// </summary>
        internal bool Feedable(Item item)=>item!=null&&!(item is Backpack)&&(bool)Method("GhostFeedPatches","CanGhostFeedItem").Invoke(null,new object[]{item});
        /// <summary>
        /// Ordinary players may always pick up. A restricted ghost needs a usable item, an expired
        /// cooldown from the latest room data, and an empty tempFullSlot, so it holds one item at a
        /// time.
        /// </summary>
        internal bool CanPickup(Item item,Character character) {
            if(!RestrictedGhost(character)) return true;int actor=Plugin.Actor(character);ReadPickupCooldown();
            return UsableByGhost(item)&&pickupCooldown.Remaining(actor,PhotonNetwork.Time)<=0&&character.player!=null&&character.player.tempFullSlot!=null&&character.player.tempFullSlot.IsEmpty();
        }
        /// <summary>
        /// Empty outside the role. It adds one line when an item is held and another when the held
        /// item passes AllowedDynamite.
        /// </summary>
        internal string ItemStatus() {
            if(!LocalRole) return "";
            ReadPickupCooldown();double remaining=pickupCooldown.Remaining(Plugin.Actor(Character.localCharacter),PhotonNetwork.Time);
            return Plugin.Instance.GhostChoiceStatus()+"\n"+GameplayHudText.GhostPickup(remaining)+
                (Character.localCharacter.data.currentItem!=null?"\nQ — бросить · удерживать Q — сильнее":"")+
                (AllowedDynamite(Character.localCharacter.data.currentItem)?"\nДинамит: ЛКМ — зажечь":"");
        }
        /// <summary>
        /// The master keeps its own cooldown object. Clients decode only when the wire string
        /// changes, and they decode against the current Epoch.
        /// </summary>
        private void ReadPickupCooldown() { if(!PhotonNetwork.InRoom||PhotonNetwork.IsMasterClient) return; object raw; var wire=PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PickupCooldownKey,out raw)?raw as string:null; if(wire!=cooldownWire) { pickupCooldown=GhostPickupCooldown.Decode(wire,Plugin.Instance.State.Epoch);cooldownWire=wire; } }
        /// <summary>
        /// Applies to any character, not just the local one, and requires a partner number above
        /// zero.
        /// </summary>
        private static bool RestrictedGhost(Character character)=>Instance!=null&&Instance.running&&!Instance.stopping&&Plugin.Instance!=null&&character!=null&&GhostRules.Partner(Plugin.Instance.State,Plugin.Actor(character))>0;
        private static bool AllowedDynamite(Item item)=>Plugin.Instance!=null&&Plugin.Instance.Options.Dynamite&&item!=null&&item.GetComponent<Dynamite>()!=null;
        private static bool CanFeedTarget(int actor,int target)=>Plugin.Instance!=null&&LiveOptions.CanTarget(Plugin.Instance.State,actor,target,Plugin.Instance.Options.Opponents);
        private static bool DropGhostItem(Character __0)=>!RestrictedGhost(__0);
        /// <summary>
        /// Ordinary characters drop freely. For a restricted ghost, DropItemRpc with slot byte 250
        /// passes only inside ReleaseGhostItem's scope. DropItemFromSlotRPC reads its slot from
        /// args[0]. Any other method or argument shape is blocked, and a slot drop passes only when
        /// that slot's prefab is allowed dynamite.
        /// </summary>
        private static bool NoScenarioDrop(CharacterItems __instance,MethodBase __originalMethod,object[] __args) {
            var character=__instance.GetComponent<Character>();if(!RestrictedGhost(character)) return true;
            if(__originalMethod.Name=="DropItemRpc"&&ReplacementScope(character)&&__args.Length==7&&__args[1] is byte&&(byte)__args[1]==250) return true;
            int index=__originalMethod.Name=="DropItemRpc"?1:__originalMethod.Name=="DropItemFromSlotRPC"?0:-1;if(index<0||__args.Length<=index||!(__args[index] is byte)||character.player==null) return false;
            var slot=character.player.GetItemSlot((byte)__args[index]);return slot!=null&&AllowedDynamite(slot.prefab);
        }
        /// <summary>
        /// True only while ReleaseGhostItem is running on this thread, for the same actor, with the
        /// same GUID still in tempFullSlot.
        /// </summary>
        private static bool ReplacementScope(Character c)=>c!=null&&replacementActor>0&&Plugin.Actor(c)==replacementActor&&c.player!=null&&Plugin.GuidOf(c.player.tempFullSlot.data)==replacementGuid;
        /// <summary>
        /// Within that scope, emptying slot 250 has its boolean argument turned to false.
        /// </summary>
        private static void ReplacementEmptySlot(Player __instance,Optionable<byte> __0,ref bool __1) { if(__0.IsSome&&__0.Value==250&&ReplacementScope(__instance.character)) __1=false; }
        /// <summary>
        /// The reflected method writes its out values back into the args array, so they are read
        /// from indices 1 and 2 after Invoke.
        /// </summary>
        internal bool RewardPose(Character c,out Vector3 position,out Quaternion rotation) {
            var args=new object[]{c,Vector3.zero,Quaternion.identity};bool ok=(bool)Method("GhostBackpackPatches","TryGetGhostHoldPosePublic").Invoke(null,args);
            position=(Vector3)args[1];rotation=(Quaternion)args[2];return ok;
        }
        internal void EnsureRewardVisible(Item item) { if(item!=null&&LocalRole&&Character.localCharacter!=null&&Character.localCharacter.data.currentItem==item) Method("GhostBackpackPatches","EnsureGhostHeldItemVisible").Invoke(null,new object[]{item}); }
        internal bool DropReplacement(Character c,string guid,Vector3 position,Quaternion rotation,bool master) => ReleaseGhostItem(c,guid,position,rotation,Vector3.zero,master);
        /// <summary>
        /// The GUID must match both tempFullSlot and any held item, or nothing is dropped. With an
        /// item held, the drop goes through DropItemRpc. Without one, the master spawns a room item
        /// from the slot prefab and data, while other clients only empty the slot. The result is
        /// whether the slot ended up empty.
        /// </summary>
        internal bool ReleaseGhostItem(Character c,string guid,Vector3 position,Quaternion rotation,Vector3 velocity,bool master) {
            if(!RestrictedGhost(c)||c.refs==null||c.refs.items==null||c.player==null||c.player.tempFullSlot==null||c.player.tempFullSlot.IsEmpty()||Plugin.GuidOf(c.player.tempFullSlot.data)!=guid) return false;
            Item held=c.data.currentItem;if(held!=null&&Plugin.GuidOf(held.data)!=guid) return false;
            // Opens the thread-static scope that NoScenarioDrop and ReplacementEmptySlot check.
            // finally closes it on every path.
            replacementActor=Plugin.Actor(c);replacementGuid=guid;
            try {
                if(held!=null) AccessTools.Method(typeof(CharacterItems),"DropItemRpc").Invoke(c.refs.items,new object[]{0f,(byte)250,position,velocity,rotation,c.player.tempFullSlot.data,false});
                else if(master) {
                    var slot=c.player.tempFullSlot;if(slot.prefab==null||slot.data==null) return false;
                    var group=PhotonNetwork.InstantiateItemRoom(slot.GetPrefabName(),position,rotation,true);if(group==null) return false;
                    Item spawned;try {
                        spawned=group.GetComponent<Item>();if(spawned==null) throw new InvalidOperationException("Сброшенный объект не является предметом.");
                        spawned.photonView.RPC("SetItemInstanceDataRPC",RpcTarget.All,slot.data);spawned.SetKinematicNetworked(false,position,rotation);
                        if(spawned.rig!=null) spawned.rig.linearVelocity=velocity;
                    } catch { PhotonNetwork.Destroy(group);throw; }
                    c.player.EmptySlot(Optionable<byte>.Some(250),false);Plugin.Instance.LoggerForAdapter("Ghost reward: dropped authoritative occupied slot without a host-side held model; actor="+Plugin.Actor(c));
                } else c.player.EmptySlot(Optionable<byte>.Some(250),false);
                return c.player.tempFullSlot.IsEmpty();
            } finally { replacementActor=0;replacementGuid=null; }
        }
        /// <summary>
        /// Clears the selected slot only for the owning client with no held item and an empty
        /// tempFullSlot.
        /// </summary>
        internal void ResetRewardSelection(Character c) { if(c!=null&&c.photonView.IsMine&&c.data.currentItem==null&&c.player.tempFullSlot.IsEmpty()) c.refs.items.currentSelectedSlot=Optionable<byte>.None; }
        /// <summary>
        /// Restricted ghosts may use an item's primary action only on allowed dynamite.
        /// </summary>
        private static bool NoGhostPrimaryUse(Item __instance)=>!RestrictedGhost(__instance.holderCharacter)||AllowedDynamite(__instance);
        private static readonly FieldInfo bestCharacterField=AccessTools.Field(typeof(Interaction),"bestCharacter");
        /// <summary>
        /// For a restricted ghost, the plugin's feed-target answer is kept only when CanFeedTarget
        /// allows that target actor.
        /// </summary>
        private static void FeedOnlyPartner(CharacterInteractible __0,Character __1,ref bool __result) { if(RestrictedGhost(__1)) __result=__result&&__0!=null&&CanFeedTarget(Plugin.Actor(__1),Plugin.Actor(__0.character)); }
        /// <summary>
        /// The target comes from Interaction's private bestCharacter. It must be alive and allowed
        /// by CanFeedTarget, and the item must be usable by a ghost.
        /// </summary>
        private static void SecondaryOnlyPartner(Item __instance,ref bool __result) {
            var character=__instance.holderCharacter;if(!RestrictedGhost(character)) return;
            var target=Interaction.instance==null?null:bestCharacterField.GetValue(Interaction.instance) as CharacterInteractible;
            __result=__result&&UsableByGhost(__instance)&&target!=null&&target.character!=null&&!target.character.data.dead&&CanFeedTarget(Plugin.Actor(character),Plugin.Actor(target.character));
        }
        /// <summary>
        /// Checks the giver and target by photon view id, so a restricted ghost's feed RPC toward a
        /// dead or disallowed target is dropped before it is sent.
        /// </summary>
        private static bool ValidateFeedRpc(int __0,int __1) {
            var giverView=PhotonView.Find(__0);var targetView=PhotonView.Find(__1);Character character=giverView==null?null:giverView.GetComponent<Character>();if(!RestrictedGhost(character)) return true;
            Character target=targetView==null?null:targetView.GetComponent<Character>();return target!=null&&!target.data.dead&&CanFeedTarget(Plugin.Actor(character),Plugin.Actor(target));
        }
        /// <summary>
        /// Observers always get a null target. Role players always get their partner. Other players
        /// are left unchanged.
        /// </summary>
        private static void PinSpectator(ref Character __0) { if(LocalObserver) __0=null; else if(Partner!=null) __0=Partner; }
        /// <summary>
        /// Skips manual spectate switching. Observers get false. Role players are re-pinned to the
        /// partner, with the result true only when one exists.
        /// </summary>
        private static bool PinSelection(ref bool __result) { if(LocalObserver) { __result=false;return false; } if(!LocalRole) return true; PinTarget(Partner);__result=Partner!=null;return false; }
        /// <summary>
        /// Observers may only deselect. For the local role player, only slot 250 may be selected.
        /// Deselecting is refused only while dead with a non-empty tempFullSlot.
        /// </summary>
        private static bool InventorySelection(CharacterItems __instance,Optionable<byte> __0) { var character=__instance.GetComponent<Character>();if(Plugin.Instance!=null&&Plugin.Instance.IsGhostObserver(character))return !__0.IsSome;if(!LocalRole||character!=Character.localCharacter) return true; return __0.IsSome?__0.Value==250:!character.data.dead||character.player==null||character.player.tempFullSlot.IsEmpty(); }
        /// <summary>
        /// Blocks DropAllItems only for the actor being revived by this class, so the revive keeps
        /// the inventory.
        /// </summary>
        private static bool KeepInventory(CharacterItems __instance) => reviving==0||Plugin.Actor(__instance.GetComponent<Character>())!=reviving;
        /// <summary>
        /// Refuses a revive of a network observer while a ghost is wanted on the network. It also
        /// refuses a revive of a synthetic actor while running and not stopping, unless reviving is
        /// set.
        /// </summary>
        private static bool AllowRevive(Character __instance)=>(Plugin.Instance==null||!Plugin.Instance.GhostWantedOnNetwork()||!Plugin.Instance.ObserverOnNetwork(Plugin.Actor(__instance)))&&(Instance==null||!Instance.running||Instance.stopping||!Instance.IsSynthetic(Plugin.Actor(__instance))||reviving!=0);
        /// <summary>
        /// Skipping CheckEndGame while observers exist, or while synthetic ghosts are active, stops
        /// those dead players from ending the game.
        /// </summary>
        private static bool KeepScenarioRecoverable()=>!HasObservers&&(Instance==null||!Instance.running||Instance.synthetic.Count==0);
        /// <summary>
        /// Observer revives are blocked while a ghost is wanted and Stop is not running. Synthetic
        /// revives are blocked during a live mode. Any allowed revive of either marks reviving, so
        /// the postfix restores that actor.
        /// </summary>
        private static bool RevivePrefix(Character __instance) { int actor=Plugin.Actor(__instance);if(Plugin.Instance!=null&&Plugin.Instance.ObserverOnNetwork(actor)) { if(Plugin.Instance.GhostWantedOnNetwork()&&!Instance.stopping){return false;}reviving=actor;return true; } if(Instance==null||!Instance.IsSynthetic(actor)) return true; if(!Instance.stopping&&Instance.running&&Plugin.Instance.GhostWantedOnNetwork()) { return false; } reviving=actor;return true; }
        /// <summary>
        /// Runs the restore only for the actor the prefix marked, then drops that actor from
        /// synthetic.
        /// </summary>
        private static void RevivePostfix(Character __instance) { if(reviving==Plugin.Actor(__instance)&&reviving!=0) { Instance.RestoreLocal(__instance);Instance.synthetic.Remove(reviving);reviving=0; } }
        private static void ReviveFinally() => reviving=0;
        /// <summary>
        /// Acts only on the local localGhost with a snapshot. Observers have none.
        /// StatusChanges.Restore combines the current statuses with the saved array before they are
        /// applied and pushed.
        /// </summary>
        private void RestoreLocal(Character character) {
            if(!character.IsLocal||character!=localGhost||statuses==null) return;
            float[] restored=StatusChanges.Restore(character.refs.afflictions.currentStatuses,statuses);
            character.refs.afflictions.ApplyStatusesFromFloatArray(restored);character.data.currentStamina=stamina;character.data.extraStamina=extra;
            character.refs.afflictions.PushStatuses(null);
        }
        private static void AssistOnlyPartner(CharacterInteractible __instance,Character __0,ref bool __result) {
            if(Plugin.Instance!=null&&Plugin.Instance.IsGhostObserver(__0)){__result=false;return;}
            if(Instance==null||!Instance.running||Plugin.Instance==null) return;int actor=Plugin.Actor(__0);
            if(Instance.IsSynthetic(actor)&&!CanFeedTarget(actor,Plugin.Actor(__instance.GetComponent<Character>()))) __result=false;
        }
        /// <summary>
        /// Pulls a pose outside the leash back onto the sphere around the partner. Example: radius
        /// 10 and an offset of length 12.5 give scale 0.8, so the pose lands 10 from Center. The
        /// outward part of the velocity is then reduced by GhostRules.OutwardSpeed.
        /// </summary>
        private static void PublishBoundPose(Vector3 position,Quaternion rotation) {
            var target=Partner; if(target!=null) { var offset=position-target.Center;float maxRadius=Plugin.Instance.Options.Radius;float scale=offset.sqrMagnitude>maxRadius*maxRadius?maxRadius/offset.magnitude:1f;if(scale<1f) { position=target.Center+offset*scale;Zorro.Core.Singleton<MainCameraMovement>.Instance.transform.position=position;var free=Singleton("FreeSpectatorController");var velocityField=AccessTools.Field(Type("FreeSpectatorController"),"_velocity");var velocity=(Vector3)velocityField.GetValue(free);var outward=offset.normalized;velocity-=outward*GhostRules.OutwardSpeed(Vector3.Dot(velocity,outward));velocityField.SetValue(free,velocity); } }
            Invoke("GhostFreeSync","TickLocalPose",null,position,rotation);
        }
        /// <summary>
        /// Each armed tick copies the live Radius and Speed into the plugin config without saving.
        /// Stop still restores the values captured by Override.
        /// </summary>
        private void ApplyLiveOptions() {
            var persist=plugin.Config.SaveOnConfigSet;plugin.Config.SaveOnConfigSet=false;
            try {
                ((BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"LeashDistance").GetValue(null)).BoxedValue=Plugin.Instance.Options.Radius;
                ((BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(Type("Configuration"),"MoveSpeed").GetValue(null)).BoxedValue=Plugin.Instance.Options.Speed;
            } finally { plugin.Config.SaveOnConfigSet=persist; }
        }
        /// <summary>
        /// Postfix that also marks allowed dynamite or extra-allowed items as haul candidates for
        /// role players, while they lie on the ground and are not blocked.
        /// </summary>
        private static void DynamiteCandidate(Item __0,ref bool __result) { if(LocalRole&&__0!=null&&__0.itemState==ItemState.Ground&&!__0.blockInteraction&&(AllowedDynamite(__0)||GhostGroundPickupRules.ExtraAllowed(__0.name))) __result=true; }
        private readonly GhostThrowHud throwHud = new GhostThrowHud();
        /// <summary>
        /// An empty chargedGuid means no throw is charging. nextThrow is the earliest unscaled time
        /// a new charge may start.
        /// </summary>
        private string chargedGuid=""; private float chargeStarted,nextThrow;
        internal bool OwnsThrowHud { get { Character me=Character.localCharacter;return LocalRole&&me!=null&&me.data!=null&&me.data.dead; } }
        /// <summary>
        /// The charge shows only while the charged GUID still matches the item in tempFullSlot.
        /// </summary>
        internal void DrawThrowHud(GUIManager gui) {
            Character me=Character.localCharacter;bool show=OwnsThrowHud;
            bool ready=show&&!LoadingScreenHandler.loading&&!GUIManager.InPauseMenu&&!Plugin.Instance.GhostInputBlocked&&
                MainCamera.instance!=null&&me.player!=null&&me.player.tempFullSlot!=null&&!me.player.tempFullSlot.IsEmpty();
            bool charging=ready&&chargedGuid!=""&&chargedGuid==Plugin.GuidOf(me.player.tempFullSlot.data);
            float charge=charging?GhostThrowRules.Charge(Time.unscaledTime-chargeStarted):0;
            throwHud.Show(gui,show,ready,charging,charge);
        }
        /// <summary>
        /// Any blocked state, or an empty slot, cancels the charge. Example: Q pressed at t=5 and
        /// released at t=6.2 gives GhostThrowRules.Speed(1.2). The throw starts 0.65 in front of
        /// the camera with 0.25 added upward, is clamped to SpeedLimit, and nextThrow becomes t+1.
        /// </summary>
        private void HandleGhostThrow(Character c) {
            if(!LocalRole||LoadingScreenHandler.loading||GUIManager.InPauseMenu||Plugin.Instance.GhostInputBlocked||c.player==null||c.player.tempFullSlot==null||c.player.tempFullSlot.IsEmpty()) { chargedGuid=""; return; }
            var held=c.data.currentItem;if(held!=null&&AllowedDynamite(held)&&Input.GetMouseButtonDown(0)) held.GetComponent<Dynamite>().LightFlare();
            string guid=Plugin.GuidOf(c.player.tempFullSlot.data);
            if(Input.GetKeyDown(KeyCode.Q)&&Time.unscaledTime>=nextThrow) { chargedGuid=guid;chargeStarted=Time.unscaledTime; }
            // The throw is discarded when the slot's GUID changed between press and release.
            if(chargedGuid==""||!Input.GetKeyUp(KeyCode.Q)) return;string source=chargedGuid;chargedGuid="";if(source!=guid||MainCamera.instance==null) return;
            var camera=MainCamera.instance.transform;Vector3 origin=camera.position+camera.forward*0.65f;
            bool frisbee=Plugin.GhostFrisbee(c);Vector3 throwVelocity=camera.forward*GhostThrowRules.Speed(Time.unscaledTime-chargeStarted,frisbee)+Vector3.up*0.25f;
            throwVelocity=Vector3.ClampMagnitude(throwVelocity,GhostThrowRules.SpeedLimit(frisbee));
            nextThrow=Time.unscaledTime+1f;Plugin.Instance.RequestGhostThrow(source,origin,camera.rotation,throwVelocity);
        }
        /// <summary>
        /// Swaps the one static TickLocalPose call for PublishBoundPose, which takes the same
        /// Vector3 and Quaternion arguments, so the stack stays valid. Any other count throws, so a
        /// changed method body is rejected when it is patched.
        /// </summary>
        private static IEnumerable<CodeInstruction> BoundPoseTranspiler(IEnumerable<CodeInstruction> instructions) {
            int replaced=0;foreach(var instruction in instructions) { var method=instruction.operand as MethodInfo;
                if(method!=null&&method.DeclaringType.FullName=="SymbioticGhost.GhostFreeSync"&&method.Name=="TickLocalPose") { instruction.operand=AccessTools.Method(typeof(GhostAdapter),nameof(PublishBoundPose));replaced++; }
                yield return instruction; }
            if(replaced!=1) throw new InvalidOperationException("Symbiotic Ghost pose send shape changed.");
        }
    }
}
