// Stand-in for the Pitch Black mod's hip lanterns: a stowed lantern hangs lit or unlit on its owner's belt, shared over the network.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Pitch_Black_PEAK
{
    /// <summary>On a character: shows the lantern from its inventory on the belt, lit as the slot (or its owner's broadcast) says.</summary>
    public class HipLanternHolster : MonoBehaviour
    {
        internal static readonly HashSet<Light> Lights = new HashSet<Light>();
        Character _character;
        GameObject _visual;
        Light _hipLight;
        ParticleSystem _hipLightParticle;

        void Awake() { _character = GetComponent<Character>(); }
        void Update() { UpdateHolsterLight(); }
        void OnDisable() { ClearVisual(); }
        void OnDestroy() { ClearVisual(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateHolsterLight()
        {
            ItemSlot slot = Shown() ? HipLanternInventory.ResolveLanternSlot(_character) : null;
            if (slot == null || (_visual == null && !BuildVisualFromPrefab(slot.prefab.gameObject))) { ClearVisual(); return; }
            int view = _character.photonView != null ? _character.photonView.ViewID : 0;
            bool lit = !_character.IsLocal && HipLanternNet.TryGetRemoteLit(view, out bool remote) ? remote : HipLanternInventory.ReadSlotLit(slot);
            ApplyLitColor(lit, HipLanternInventory.ReadColor(slot.data));
        }

        /// <summary>Logs how the belt lantern shines (its light as this frame's updates left it) whenever that changes.</summary>
        void LateUpdate()
        {
            string shine = _hipLight == null ? null : _hipLight.enabled
                ? "lit: range " + _hipLight.range.ToString("0.##", CultureInfo.InvariantCulture) + " m, intensity " + _hipLight.intensity.ToString("0.##", CultureInfo.InvariantCulture)
                : "unlit";
            if (shine != null && shine != told) Log.LogInfo("Hip lantern on " + _character.characterName + " " + shine + ".");
            told = shine;
        }
        static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Pitch Black");
        string told;

        bool Shown()
        {
            return _character != null && _character.data != null && !_character.data.dead && PluginSettings.HipLanternEnabled && PitchBlackRuntime.ShouldApplyModEffects()
                && (PluginSettings.ScoutmasterHipLantern || !_character.name.Contains("Scoutmaster"));
        }

        /// <summary>Clones the lantern prefab as a plain visual: its behaviours are stripped, its light and glow kept.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool BuildVisualFromPrefab(GameObject prefab)
        {
            if (prefab == null) return false;
            GameObject clone = Object.Instantiate<GameObject>(prefab);
            if (clone == null) return false;
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
            clone.name = "PitchBlack hip lantern";
            clone.transform.SetParent(transform, false);
            clone.transform.localPosition = new Vector3(0.25f, 0.9f, 0f);
            _hipLight = clone.GetComponentInChildren<Light>(true);
            if (_hipLight == null) { _hipLight = new GameObject("Hip light").AddComponent<Light>(); _hipLight.transform.SetParent(clone.transform, false); }
            _hipLight.type = LightType.Point;
            _hipLightParticle = clone.GetComponentInChildren<ParticleSystem>(true);
            if (_hipLightParticle == null) { _hipLightParticle = new GameObject("Hip glow").AddComponent<ParticleSystem>(); _hipLightParticle.transform.SetParent(clone.transform, false); }
            if (_hipLightParticle.GetComponent<ParticleSystemRenderer>() == null) _hipLightParticle.gameObject.AddComponent<ParticleSystemRenderer>();
            Lights.Add(_hipLight);
            clone.SetActive(true);
            _visual = clone;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ApplyLitColor(bool lit, Color color)
        {
            _hipLight.enabled = lit;
            _hipLight.color = color;
            _hipLight.intensity = PluginSettings.LanternIntensity;
            if (lit) _hipLightParticle.Play(); else _hipLightParticle.Stop();
            _hipLightParticle.GetComponent<ParticleSystemRenderer>().enabled = lit;
        }

        void ClearVisual()
        {
            if (_hipLight != null) Lights.Remove(_hipLight);
            if (_visual != null) Destroy(_visual);
            _visual = null; _hipLight = null; _hipLightParticle = null;
        }
    }

    /// <summary>Lantern state kept with the item's instance data, so it survives stowing.</summary>
    public static class HipLanternInventory
    {
        sealed class LanternState { public bool lit; public Color color = PluginSettings.LanternColor; public float fuel = 1f; }
        static readonly ConditionalWeakTable<ItemInstanceData, LanternState> states = new ConditionalWeakTable<ItemInstanceData, LanternState>();
        internal static bool Stashing;

        static LanternState State(ItemInstanceData data) { return states.GetValue(data, _ => new LanternState()); }
        static bool IsLantern(ItemSlot slot) { return slot != null && !slot.IsEmpty() && slot.prefab.GetComponent<Lantern>() != null; }

        /// <summary>A lantern slot in the hotbar that is not the item in the character's hand.</summary>
        public static ItemSlot ResolveLanternSlot(Character character)
        {
            if (character == null || character.player == null || character.player.itemSlots == null) return null;
            Item held = character.data != null ? character.data.currentItem : null;
            return character.player.itemSlots.FirstOrDefault(s => IsLantern(s) && s.data != null && (held == null || held.data == null || held.data.guid != s.data.guid));
        }

        public static bool ReadSlotLit(ItemSlot slot) { return slot != null && slot.data != null && State(slot.data).lit; }
        public static void SetSlotLit(ItemSlot slot, bool lit) { if (slot != null && slot.data != null) State(slot.data).lit = lit; }
        internal static Color ReadColor(ItemInstanceData data) { return data == null ? PluginSettings.LanternColor : State(data).color; }

        /// <summary>The live lantern whose item carries this data, if one exists.</summary>
        static Lantern Live(ItemInstanceData data)
        {
            return Object.FindObjectsByType<Lantern>(FindObjectsSortMode.None).FirstOrDefault(l => { Item item = l.GetComponent<Item>(); return item != null && item.data == data; });
        }

        public static void CopyColor(ItemInstanceData from, ItemInstanceData to)
        {
            if (from == null || to == null) return;
            Lantern live = Live(from);
            State(to).color = live != null && live.lanternLight != null ? live.lanternLight.color : State(from).color;
        }

        public static void CopyFuel(ItemInstanceData from, ItemInstanceData to)
        {
            if (from == null || to == null) return;
            Lantern live = Live(from);
            State(to).fuel = live != null ? live.fuel : State(from).fuel;
        }

        /// <summary>Before a lantern is stowed: its lit state, colour and fuel go to the owner's first lantern slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PreserveHolsterState(Item item, Character owner)
        {
            Lantern lantern = item == null ? null : item.GetComponent<Lantern>();
            if (lantern == null || owner == null || owner.player == null || owner.player.itemSlots == null) return;
            ItemSlot slot = owner.player.itemSlots.FirstOrDefault(IsLantern);
            if (slot == null || slot.data == null) return;
            SetSlotLit(slot, lantern.lit);
            CopyColor(item.data, slot.data);
            CopyFuel(item.data, slot.data);
            if (owner.IsLocal) HipLanternNet.BroadcastLit(owner, lantern.lit);
        }

        /// <summary>After a held lantern is lit or snuffed: the owner's lantern slot follows.</summary>
        internal static void SyncHeld(Lantern lantern, bool lit)
        {
            Item item = lantern.GetComponent<Item>();
            Character owner = item != null ? item.holderCharacter : null;
            if (owner == null || owner.player == null || owner.player.itemSlots == null) return;
            ItemSlot slot = owner.player.itemSlots.FirstOrDefault(s => IsLantern(s) && item.data != null && s.data != null && s.data.guid == item.data.guid)
                ?? owner.player.itemSlots.FirstOrDefault(IsLantern);
            if (slot == null) return;
            SetSlotLit(slot, lit);
            if (owner.IsLocal) HipLanternNet.BroadcastLit(owner, lit);
        }
    }

    /// <summary>Event 147 carries a character's hip lantern state: {204, (byte)RpcTarget.AllBuffered, view id, lit}.</summary>
    public static class HipLanternNet
    {
        public const byte EventCode = 147;
        const int Tag = 204;
        static readonly Dictionary<int, bool> remote = new Dictionary<int, bool>();

        public static void BroadcastLit(Character character, bool lit)
        {
            if (!PhotonNetwork.InRoom || character == null || character.photonView == null || !character.photonView.IsMine) return;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, (byte)RpcTarget.AllBuffered, character.photonView.ViewID, lit }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        public static void ApplyRemoteLit(int view, bool lit) { remote[view] = lit; }
        public static void ClearRemoteState() { remote.Clear(); }
        internal static bool TryGetRemoteLit(int view, out bool lit) { return remote.TryGetValue(view, out lit); }

        internal static bool TryRead(EventData data, out int view, out bool lit)
        {
            view = 0; lit = false;
            object[] payload = data == null ? null : data.CustomData as object[];
            if (data == null || data.Code != EventCode || payload == null || payload.Length != 4 || !(payload[0] is int tag) || tag != Tag || !(payload[2] is int id) || !(payload[3] is bool on)) return false;
            view = id; lit = on;
            return view > 0;
        }
    }

    /// <summary>Receives other players' hip lantern states; a player may only set its own character's.</summary>
    public class PitchBlackNetProxy : MonoBehaviour
    {
        LoadBalancingClient client;

        void OnEnable() { client = PhotonNetwork.NetworkingClient; client.EventReceived += OnEvent; }
        void OnDisable() { if (client != null) client.EventReceived -= OnEvent; client = null; }

        void OnEvent(EventData data)
        {
            if (!HipLanternNet.TryRead(data, out int view, out bool lit)) return;
            PhotonView photonView = PhotonView.Find(view);
            if (photonView != null && photonView.OwnerActorNr == data.Sender && photonView.GetComponent<Character>() != null) HipLanternNet.ApplyRemoteLit(view, lit);
        }
    }
}
