/*
 * Takes over the egg, co-op and chain plugin assemblies so that their features run only when this
 * class starts them. TakeControl must run first. It checks the startup helper, disables the source
 * plugins, shuts down the co-op managers, verifies the assembly hashes and installs guard patches.
 * StartEgg and StartCoop then re-apply chosen patches under this class's own Harmony ids, and Link
 * records carrier-rider pairs. Stop undoes as much as it can and collects errors so that later
 * cleanup steps still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace CalnoLio
{
    sealed class Engines
    {
        internal readonly GhostAdapter Ghost = new GhostAdapter();
        internal readonly PitchBlackAdapter PitchBlack = new PitchBlackAdapter();
        /// <summary>
        /// Separate Harmony ids let Stop remove the re-applied egg and piggyback patches through
        /// UnpatchSelf without touching the guard patches passed into TakeControl.
        /// </summary>
        readonly Harmony eggHarmony = new Harmony("melreren.calnolio.egg");
        readonly Harmony piggyHarmony = new Harmony("melreren.calnolio.piggyback");
        readonly ChainAdapter chain = new ChainAdapter();
        /// <summary>
        /// Each entry is a two-element array with the carrier at index 0 and the rider at index 1.
        /// </summary>
        readonly List<Character[]> carried=new List<Character[]>();
        /// <summary>
        /// Stores the original canPocket at index 0 and canDrop at index 1, keyed by UI data, so
        /// that Stop can put them back.
        /// </summary>
        readonly Dictionary<Item.ItemUIData,bool[]> itemFlags=new Dictionary<Item.ItemUIData,bool[]>();
        internal Assembly Egg, Coop, Chain;
        BaseUnityPlugin coopPlugin;bool coopRunning;Type eggTimerType;PropertyInfo eggRemaining;
        /// <summary>
        /// Co-op manager types whose static Shutdown is called at takeover and on Stop; each must
        /// expose exactly one parameterless static Shutdown, or Require throws.
        /// </summary>
        static readonly string[] Modules={"ShareAlive","ShareDeath","ItemFix","ShareInventory","SeparateRole","Rolechanger","Latejoin","Piggyback","OnlyEven","ShareStamina","Freepass"};
        internal void TakeControl(Harmony guards, BaseUnityPlugin owner)
        {
            Assembly startupHelper=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="CalnoLio.Bootstrap");
            // Throws unless the bootstrap assembly is loaded and its static Patcher.Ready property
            // reads true; the message says which of the two checks failed.
            if(startupHelper==null||!(bool)startupHelper.GetType("CalnoLioStartup.Patcher",true).GetProperty("Ready").GetValue(null,null))throw new InvalidOperationException(startupHelper==null?"CalnoLio startup helper missing. Install the complete package, including BepInEx/patchers." : "CalnoLio startup helper loaded but did not activate. Check the controller DLL location and startup log.");
            PitchBlack.TakeControl(guards);
            // Indexing PluginInfos throws if any of the three plugins is absent, so takeover stops
            // before their patches are removed.
            Egg=Chainloader.PluginInfos["sapphire009.watchegg"].Instance.GetType().Assembly;coopPlugin=Chainloader.PluginInfos["com.peak.coopmod"].Instance;Coop=coopPlugin.GetType().Assembly;Chain=Chainloader.PluginInfos["patchnote.chainbound"].Instance.GetType().Assembly;
            // Removes every patch registered under the egg plugin's two Harmony ids; StartEgg
            // later re-applies a selected subset under eggHarmony.
            new Harmony("sapphire009.watchegg").UnpatchSelf();new Harmony("Sapphire009.StaminaFull").UnpatchSelf();
            foreach(string id in new[]{"sapphire009.watchegg","Sapphire009.StaminaFull","com.peak.coopmod"})Chainloader.PluginInfos[id].Instance.enabled=false;
            // Shutdown runs here even though coopRunning is still false; Stop repeats it only
            // after StartCoop has run.
            foreach(string manager in Modules)Call(Coop,manager,"Shutdown");
            chain.TakeControl(Chain,guards);
            // The overlapping component assemblies are pinned and hash-verified
            PinnedDependencies.Verify(Egg,"14AE4F3AF4C8FE8C34F95A87F19D07904CC1E8406DD1A604072667BEE0CD2852");
            PinnedDependencies.Verify(Coop,"02D0CFDE61FCD6C9D91DC66A8FBFF7ECB55B770EE2ABF9F38D5A79C873843C47");
            CoopCompatibility.Install(Coop,guards);
            PinnedDependencies.Verify(Chain,"793C8933E329D856121F3F689EB6E8A9C0FF06728D012E3183EEF89EC61779D4");
            Ghost.TakeControl(guards);
            // TryEggTime casts this property's value to float, so the check below demands a
            // readable float.
            eggTimerType=Egg.GetType("Sapphire009.WatchEgg.Timer",true);eggRemaining=AccessTools.Property(eggTimerType,"RemainingTime");
            if(eggRemaining==null||eggRemaining.PropertyType!=typeof(float)||!eggRemaining.CanRead)throw new MissingMemberException("WatchEgg timer RemainingTime");
            foreach(string hud in new[]{"TimerUI","CountUI"})guards.Patch(MethodLookup.Require(Egg.GetType("Sapphire009.WatchEgg."+hud,true),"OnGUI",0,false),prefix:new HarmonyMethod(typeof(EggCompatibility),"OriginalEggHud"));
            guards.Patch(MethodLookup.Require(Egg.GetType("Sapphire009.WatchEgg.BrighteningEgg",true),"OnGUI",0,false),prefix:new HarmonyMethod(typeof(EggCompatibility),"WorldMarker"));
            // These lookups run at takeover, so a missing or ambiguous method fails here rather
            // than later when Link, Stop or StartCoop reaches it through Call.
            Require(Coop,"Rolechanger","ApplyCarriedState",2);
            Require(Coop,"Rolechanger","ClearCarriedState",2);
            foreach(string manager in Modules)Require(Coop,manager,"Shutdown",0);
            foreach(string manager in new[]{"Freepass","SeparateRole","ShareStamina","ShareInventory","ItemFix","ShareDeath","ShareAlive"})Require(Coop,manager,"Initialize",1);
            guards.Patch(Egg.GetType("StaminaFull",true).GetMethod("CanApplyProtection",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,new[]{typeof(Character)},null),postfix:new HarmonyMethod(typeof(Guards),"Protection"));
            // EnsureTimedDespawn is looked up with two parameters and TryMarkSpawnedItem with one;
            // both get the same ProtectGroundEgg prefix.
            foreach(string method in new[]{"EnsureTimedDespawn","TryMarkSpawnedItem"})guards.Patch(Require(Egg,"Sapphire009.WatchEgg.NoEat",method,method=="EnsureTimedDespawn"?2:1),prefix:new HarmonyMethod(typeof(EggCompatibility),"ProtectGroundEgg"));
            // The debris timer's Update and its RemainingGroundTime getter get the Lifetime
            // transpiler, and so does TryMarkSpawnedItem on the next line.
            foreach(string method in new[]{"Update","get_RemainingGroundTime"})guards.Patch(MethodLookup.Require(Egg.GetType(EggDebrisCompatibility.TimerType,true),method,0,false),transpiler:new HarmonyMethod(typeof(EggDebrisCompatibility),"Lifetime"));
            guards.Patch(Require(Egg,"Sapphire009.WatchEgg.NoEat","TryMarkSpawnedItem",1),transpiler:new HarmonyMethod(typeof(EggDebrisCompatibility),"Lifetime"));
        }
        /// <summary>
        /// Re-applies the egg assembly's patch classes under eggHarmony, limited to the listed root
        /// types and their nested types, then creates the timer UI. The nest egg's flags are
        /// recorded first so that Stop can restore them.
        /// </summary>
        internal void StartEgg()
        {
            Item nest;if(ItemDatabase.TryGetItem("NestEgg",out nest))RememberFlags(nest);
            string[] eggTypes={"StaminaFull","Sapphire009.WatchEgg.AutoDrop","Sapphire009.WatchEgg.NoInventory","Sapphire009.WatchEgg.Timer","Sapphire009.WatchEgg.TimerSound","Sapphire009.WatchEgg.TimerUI","Sapphire009.WatchEgg.BrighteningEgg","Sapphire009.WatchEgg.NoBody","Sapphire009.WatchEgg.NoEat","Sapphire009.WatchEgg.Magma","Sapphire009.WatchEgg.MagmaLavaHitPlayerPatch","Sapphire009.WatchEgg.MagmaStaminaFullProtectionPatch"};
            foreach(Type type in Egg.GetTypes())
            {
                // A type matches when its full name equals a root or starts with the root plus
                // '+', so "Sapphire009.WatchEgg.TimerSound" is matched by its own entry and not as
                // a nested type of Timer.
                if(!eggTypes.Any(root=>type.FullName==root||type.FullName.StartsWith(root+"+",StringComparison.Ordinal)))continue;
                if(type.FullName=="Sapphire009.WatchEgg.NoInventory+EquipSlotPatch"||type.FullName=="Sapphire009.WatchEgg.NoInventory+SyncInventoryPatch"||type.FullName=="Sapphire009.WatchEgg.NoInventory+PickupAcceptedPatch")continue;
                // These three affliction patches are applied by hand to one chosen AddStatus or
                // AddThorn overload, picked by parameter types, instead of through their
                // attributes.
                if(type.FullName=="StaminaFull+CharacterAfflictionsAddStatusPatch"||type.FullName=="StaminaFull+CharacterAfflictionsAddThornPositionPatch"||type.FullName=="StaminaFull+CharacterAfflictionsAddThornIndexPatch"){
                    // AddStatusPatch targets the seven-parameter AddStatus, PositionPatch the
                    // (Vector3, int) AddThorn, and the remaining IndexPatch the (int, ushort,
                    // bool) AddThorn.
                    Type[] signature=type.FullName.EndsWith("AddStatusPatch",StringComparison.Ordinal)?new[]{typeof(CharacterAfflictions.STATUSTYPE),typeof(float),typeof(bool),typeof(bool),typeof(bool),typeof(bool),typeof(bool)}:type.FullName.EndsWith("PositionPatch",StringComparison.Ordinal)?new[]{typeof(Vector3),typeof(int)}:new[]{typeof(int),typeof(ushort),typeof(bool)};
                    string name=type.FullName.EndsWith("AddStatusPatch",StringComparison.Ordinal)?"AddStatus":"AddThorn";
                    MethodInfo target=typeof(CharacterAfflictions).GetMethod(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance,null,signature,null);
                    if(target==null)throw new MissingMethodException("CharacterAfflictions",name);
                    eggHarmony.Patch(target,prefix:new HarmonyMethod(type.GetMethod("Prefix",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)));
                    continue;
                }
                // Only types that carry a HarmonyPatch attribute directly are processed; the
                // others are skipped.
                if(type.GetCustomAttributes(typeof(HarmonyPatch),false).Length!=0)eggHarmony.CreateClassProcessor(type).Patch();
            }
            Call(Egg,"Sapphire009.WatchEgg.TimerUI","EnsureTimerUIExists");
        }
        /// <summary>
        /// Null items, null UI data and UI data already recorded are ignored, so the first snapshot
        /// taken for a key is the one that gets restored.
        /// </summary>
        internal void RememberFlags(Item item){if(item!=null&&item.UIData!=null&&!itemFlags.ContainsKey(item.UIData))itemFlags.Add(item.UIData,new[]{item.UIData.canPocket,item.UIData.canDrop});}
        /// <summary>
        /// Returns false with 0 seconds when the item is not an egg, when TakeControl has not
        /// resolved the timer, or when the item lacks a timer component; otherwise it returns the
        /// raw, unclamped RemainingTime.
        /// </summary>
        internal bool TryEggTime(Item item,out float seconds)
        {
            seconds=0f;
            if(!Plugin.IsEgg(item)||eggTimerType==null||eggRemaining==null)return false;
            Component timer=item.GetComponent(eggTimerType);
            if(timer==null)return false;
            seconds=(float)eggRemaining.GetValue(timer,null);
            return true;
        }
        internal void StartCoop()
        {
            // Set before anything else, so Stop still shuts the managers down if a later step here
            // throws.
            coopRunning=true;
            foreach(Type type in Coop.GetTypes())if(type.FullName.StartsWith("Piggyback+CharacterCarrying_",StringComparison.Ordinal))piggyHarmony.CreateClassProcessor(type).Patch();
            // Each Initialize receives the co-op plugin instance as its only argument.
            foreach(string manager in new[]{"Freepass","ShareStamina","SeparateRole","ShareInventory","ItemFix","ShareDeath","ShareAlive"})Call(Coop,manager,"Initialize",coopPlugin);
            Type safeDropPatch=Coop.GetType("ShareInventory+Campfire_LightRpc_SafeDrop_Patch",true);
            // Removes the safe-drop patch's Prefix and Postfix methods from every patched method
            // under the shareinventory Harmony id; ToArray takes a snapshot before unpatching
            // changes the set.
            foreach(MethodInfo method in safeDropPatch.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static))if(method.Name=="Prefix"||method.Name=="Postfix")foreach(MethodBase target in Harmony.GetAllPatchedMethods().ToArray())new Harmony("com.peak.coopmod.shareinventory").Unpatch(target,method);
        }
        /// <summary>
        /// A pair already linked in this order is ignored, but the reversed order counts as a new
        /// pair. The carried state is applied before the pair is recorded, so if ApplyCarriedState
        /// throws, nothing is added for Stop to clear.
        /// </summary>
        internal void Link(Character carrier,Character rider)
        {
            if(carried.Any(p=>p[0]==carrier&&p[1]==rider))return;
            if(carrier.IsLocal)carrier.refs.items.EquipSlot(Optionable<byte>.None);
            Call(Coop,"Rolechanger","ApplyCarriedState",carrier,rider);
            carried.Add(new[]{carrier,rider});
            Call(Coop,"Piggyback","RegisterLockedPair",carrier,rider);
            Call(Coop,"ShareDeath","RegisterPair",carrier,rider);
            Call(Coop,"ShareAlive","RegisterPair",carrier,rider);
        }
        internal void Stop()
        {
            List<Exception> errors=new List<Exception>();
            // Attempt every cleanup before reporting an unsafe stop
            try{PitchBlack.Stop();}catch(Exception exception){errors.Add(exception);}
            try{Ghost.Stop();}catch(Exception exception){errors.Add(exception);}
            // Not wrapped in try, so an exception here aborts the rest of Stop.
            chain.Clear();
            if(coopRunning)
            {
                foreach(string manager in Modules)try{Call(Coop,manager,"Shutdown");}catch(Exception exception){errors.Add(exception);}
                coopRunning=false;
            }
            piggyHarmony.UnpatchSelf();
            HashSet<string> coopIds=new HashSet<string>();
            // Collects every owner id with the co-op prefix across all patched methods, so co-op
            // patches under ids not named here are removed as well.
            foreach(MethodBase target in Harmony.GetAllPatchedMethods().ToArray()){Patches info=Harmony.GetPatchInfo(target);if(info!=null)foreach(string id in info.Owners)if(id.StartsWith("com.peak.coopmod.",StringComparison.Ordinal))coopIds.Add(id);}
            foreach(string id in coopIds)new Harmony(id).UnpatchSelf();
            // Pairs with a null side are skipped; Unity's != operator also treats destroyed
            // characters as null.
            foreach(Character[] pair in carried)if(pair[0]!=null&&pair[1]!=null)try{Call(Coop,"Rolechanger","ClearCarriedState",pair[0],pair[1]);}catch(Exception exception){errors.Add(exception);}
            carried.Clear();
            eggHarmony.UnpatchSelf();foreach(KeyValuePair<Item.ItemUIData,bool[]> pair in itemFlags){pair.Key.canPocket=pair.Value[0];pair.Key.canDrop=pair.Value[1];}itemFlags.Clear();
            // FindObjectsOfTypeAll includes inactive objects. Every egg-assembly component is
            // disabled and destroyed except plugin components and the types that KeepOnStop keeps.
            if(Egg!=null)foreach(MonoBehaviour component in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if(component!=null&&component.GetType().Assembly==Egg&&!(component is BaseUnityPlugin)&&!EggDebrisCompatibility.KeepOnStop(component.GetType().FullName)){component.enabled=false;UnityEngine.Object.Destroy(component);}
            // Errors from PitchBlack, Ghost, Shutdown and ClearCarriedState are thrown together,
            // and only after every later step has run.
            if(errors.Count!=0)throw new AggregateException("Engine cleanup failed",errors);
        }
        /// <summary>
        /// PitchBlack.Stop runs even when takeover never resolved both assemblies; when both are
        /// set, Stop calls it a second time.
        /// </summary>
        internal void Dispose(){PitchBlack.Stop();if(Egg!=null&&Coop!=null)Stop();chain.Dispose();}
        /// <summary>
        /// guid must be 32 hex digits without hyphens (the "N" format), or ParseExact throws. The
        /// instance data is registered before the hand-off, and the owner is sent OnPickupAccepted
        /// with the byte 250 only if the grant was accepted.
        /// </summary>
        internal bool GiveEgg(Player player,string guid)
        {
            Item nest;if(!ItemDatabase.TryGetItem("NestEgg",out nest))return false;
            ItemInstanceData data=new ItemInstanceData(Guid.ParseExact(guid,"N"));ItemInstanceDataHandler.AddInstanceData(data);
            ItemSlot slot;bool accepted=EggCompatibility.GrantHands(player,nest,data,out slot,true);
            if(accepted)player.character.refs.items.photonView.RPC("OnPickupAccepted",player.photonView.Owner,(byte)250);
            return accepted;
        }
        internal void RefreshChain(){chain.Refresh();}
        /// <summary>
        /// Exactly one static method with this name and parameter count must exist; zero matches or
        /// several overloads of the same arity throw MissingMethodException. GetType with true
        /// throws when the type is missing.
        /// </summary>
        internal static MethodInfo Require(Assembly assembly,string type,string name,int count)
        {
            MethodInfo[] methods=assembly.GetType(type,true).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Where(m=>m.Name==name&&m.GetParameters().Length==count).ToArray();
            if(methods.Length!=1)throw new MissingMethodException(type,name);return methods[0];
        }
        /// <summary>
        /// The parameter count comes from args.Length, so calling with no arguments selects the
        /// parameterless overload.
        /// </summary>
        internal static object Call(Assembly assembly,string type,string name,params object[] args){return Require(assembly,type,name,args.Length).Invoke(null,args);}
    }
}
