/*
 * Suppresses fog in the global render values while the current master client's room property
 * disables it, and writes back the captured values once it no longer does. Start hooks Tick to the
 * start of every camera render, so the state is reapplied for each camera, and SetPitchBlack ticks
 * at once. Height fog and the built-in fog flag follow FogRules.Suppressed, while band fog and
 * haze follow the director flag directly. Dispose unhooks Tick and restores every captured value.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace Melreren.PeakHostUi
{
    // Captures whichever ordinary visual fog state is suppressed and restores that last non-neutral value.
    internal sealed class FogControl : IDisposable
    {
        bool subscribed;
        bool pitchBlack;

        // Trust only an assignment written by the current master client
        internal static bool DirectorDisabled=>PhotonNetwork.InRoom&&PhotonNetwork.CurrentRoom!=null&&PhotonNetwork.MasterClient!=null&&PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(FogRules.Key,out object raw)&&FogRules.Disabled(raw,PhotonNetwork.MasterClient.ActorNumber);
        internal static bool SetDirectorDisabled(bool disabled)
        {
            // Only the master may write. The stored actor number means a value written by an
            // earlier master stops counting once mastership moves.
            if(!PhotonNetwork.InRoom||!PhotonNetwork.IsMasterClient||PhotonNetwork.CurrentRoom==null)return false;
            Room room=PhotonNetwork.CurrentRoom;
            Hashtable properties=new Hashtable{{FogRules.Key,new object[]{PhotonNetwork.LocalPlayer.ActorNumber,disabled}}};
            return room.SetCustomProperties(properties);
        }

        internal void Start()
        {
            // The flag stops a second subscription, and Dispose clears it so that Start can
            // subscribe again.
            if(subscribed)return;
            subscribed=true;
            RenderPipelineManager.beginCameraRendering+=BeforeCamera;
        }
        internal void SetPitchBlack(bool active){pitchBlack=active;Tick();}
        internal void Tick()
        {
            bool directorDisabled=DirectorDisabled;
            if(FogRules.Suppressed(directorDisabled,pitchBlack&&PhotonNetwork.InRoom))
            {
                height.Apply(()=>Shader.GetGlobalFloat("HeightFogAmount"),value=>Shader.SetGlobalFloat("HeightFogAmount",value),0f);
                builtin.Apply(()=>RenderSettings.fog,value=>RenderSettings.fog=value,false);
            }else Restore();
            if(directorDisabled)
            {
                band.Apply(()=>Shader.GetGlobalFloat("BandFogAmount"),value=>Shader.SetGlobalFloat("BandFogAmount",value),0f);
                haze.Apply(()=>Shader.GetGlobalFloat("_GlobalHazeAmount"),value=>Shader.SetGlobalFloat("_GlobalHazeAmount",value),0f);
            }
            else
            {
                band.Restore(value=>Shader.SetGlobalFloat("BandFogAmount",value));
                haze.Restore(value=>Shader.SetGlobalFloat("_GlobalHazeAmount",value));
            }
        }
        void BeforeCamera(ScriptableRenderContext context,Camera camera){Tick();}
        void Restore()
        {
            height.Restore(value=>Shader.SetGlobalFloat("HeightFogAmount",value));
            builtin.Restore(value=>RenderSettings.fog=value);
            band.Restore(value=>Shader.SetGlobalFloat("BandFogAmount",value));
            haze.Restore(value=>Shader.SetGlobalFloat("_GlobalHazeAmount",value));
        }
        public void Dispose()
        {
            if(subscribed)RenderPipelineManager.beginCameraRendering-=BeforeCamera;
            subscribed=false;
            pitchBlack=false;
            Restore();
        }

        // Every game value has its own baseline. An external mid-suppression write becomes the new baseline
        // instead of being overwritten on restore.
        readonly FogVisualValue<float> height=new FogVisualValue<float>();
        readonly FogVisualValue<bool> builtin=new FogVisualValue<bool>();
        readonly FogVisualValue<float> band=new FogVisualValue<float>();
        readonly FogVisualValue<float> haze=new FogVisualValue<float>();
    }

    // Kept Unity-free; the renderer values are applied by FogControl above
    internal static class FogRules
    {
        internal const string Key="calnolio.director.fog.v1";
        internal static bool Disabled(object raw,int master)
        {
            // Accepts only a two-element array of an int actor and a true bool, where the actor is
            // the current master; [5, true] gives true with master 5 and false with master 6.
            return master>0&&raw is object[] value&&value.Length==2&&value[0] is int actor&&actor==master&&value[1] is bool flag&&flag;
        }
        internal static bool Suppressed(bool director,bool pitchBlack){return director;}
    }

    /// <summary>
    /// Holds one render value's baseline from before suppression, plus whether a baseline is
    /// currently captured.
    /// </summary>
    internal sealed class FogVisualValue<T>
    {
        bool captured;T baseline;
        internal void Apply(Func<T> read,Action<T> write,T forced)
        {
            T observed=read();
            // Example: height fog 0.7 is captured and forced to 0, then a game write of 0.4 is
            // read on the next tick, so Restore writes 0.4. A game write equal to the forced value
            // leaves the earlier baseline in place.
            if(!captured||!EqualityComparer<T>.Default.Equals(observed,forced))baseline=observed;
            captured=true;write(forced);
        }
        internal void Restore(Action<T> write)
        {
            // Without a capture, nothing is written, so restoring on every unsuppressed tick
            // leaves the game's own values alone.
            if(!captured)return;
            write(baseline);captured=false;
        }
    }
}
