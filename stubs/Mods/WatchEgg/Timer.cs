// Stand-in for the WatchEgg mod: the egg's countdown, its sound, marker and HUD.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Sapphire009.WatchEgg
{
    /// <summary>
    /// Counts down while the egg is held; at zero the egg drops from the holder's hands (AutoDrop) and
    /// the timer restarts. The time left is kept per egg guid, so a dropped and picked-up egg goes on
    /// where it stopped.
    /// </summary>
    public class Timer : MonoBehaviour
    {
        public static int Expired;
        static readonly Dictionary<Guid, float> left = new Dictionary<Guid, float>();
        public float Duration { get; private set; }
        public float RemainingTime { get; private set; }
        Item item; bool loaded;

        void Awake() { item = GetComponent<Item>(); Duration = Math.Max(1f, WatchEggPlugin.TimerSeconds); RemainingTime = Duration; }

        void Update()
        {
            if (item == null) return;
            if (!loaded && item.data != null) { loaded = true; if (left.TryGetValue(item.data.guid, out float saved)) RemainingTime = saved; }
            Character holder = item.holderCharacter;
            if (holder == null || holder.data.dead) return;
            RemainingTime = Math.Max(0f, RemainingTime - Time.deltaTime);
            if (loaded) left[item.data.guid] = RemainingTime;
            if (RemainingTime > 0f) return;
            Expired++;
            RemainingTime = Duration;
            if (loaded) left[item.data.guid] = RemainingTime;
            if (holder.IsLocal) AutoDrop.Drop(holder);
        }
    }

    /// <summary>Ticks once a second through the last five seconds of the local holder's egg.</summary>
    public class TimerSound : MonoBehaviour
    {
        public int Ticks { get; private set; }
        Timer timer; Item item; int last = -1;

        void Update()
        {
            if (timer == null) { timer = GetComponent<Timer>(); item = GetComponent<Item>(); }
            if (timer == null || item == null) return;
            int second = (int)Math.Ceiling(timer.RemainingTime);
            if (second <= 5 && second != last && item.holderCharacter != null && item.holderCharacter.IsLocal && !item.holderCharacter.data.dead) { Ticks++; Debug.Log("[WatchEgg] tick " + second); }
            last = second;
        }
    }

    /// <summary>Glows brighter as the time runs out and marks the egg on screen.</summary>
    public class BrighteningEgg : MonoBehaviour
    {
        public float Brightness { get; private set; }
        Timer timer;

        void Update()
        {
            if (timer == null) timer = GetComponent<Timer>();
            Brightness = timer == null ? 0f : 1f - timer.RemainingTime / timer.Duration;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnGUI()
        {
            Camera camera = Camera.main;
            if (camera == null) return;
            Vector3 point = camera.WorldToScreenPoint(transform.position + Vector3.up * 0.5f);
            if (point.z <= 0f) return;
            GUI.Label(new Rect(point.x - 60f, Screen.height - point.y - 12f, 120f, 24f), "EGG " + (int)(Brightness * 100f) + "%");
        }
    }

    /// <summary>The rules' driver: gives every egg its components and shows the local holder's time.</summary>
    public class TimerUI : MonoBehaviour
    {
        static TimerUI instance;

        public static void EnsureTimerUIExists()
        {
            if (instance != null) return;
            var host = new GameObject("WatchEggTimerUI");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<TimerUI>();
            host.AddComponent<CountUI>();
        }

        void Update()
        {
            foreach (Item item in FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                if (!WatchEggPlugin.IsEgg(item)) continue;
                if (item.GetComponent<Timer>() == null) { item.gameObject.AddComponent<Timer>(); item.gameObject.AddComponent<TimerSound>(); item.gameObject.AddComponent<BrighteningEgg>(); }
                NoInventory.Keep(item);
                if (item.itemState == ItemState.Ground) NoEat.TryMarkSpawnedItem(item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnGUI()
        {
            Character local = Character.localCharacter;
            Timer timer = WatchEggPlugin.HoldsEgg(local) ? local.data.currentItem.GetComponent<Timer>() : null;
            if (timer != null) GUI.Label(new Rect(20f, 20f, 240f, 30f), "Egg timer: " + TimeSpan.FromSeconds(Math.Ceiling(timer.RemainingTime)).ToString(@"m\:ss"));
        }

        void OnDestroy() { if (gameObject != null) Destroy(gameObject); }
    }

    /// <summary>Shows how many eggs are in play and how many timers ran out.</summary>
    public class CountUI : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnGUI() => GUI.Label(new Rect(20f, 50f, 240f, 30f), "Eggs: " + FindObjectsByType<Timer>(FindObjectsSortMode.None).Length + "  Timeouts: " + Timer.Expired);
    }
}
