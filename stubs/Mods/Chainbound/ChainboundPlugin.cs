// Stand-in for the Chainbound mod (patchnote.chainbound): the host's room settings group players into chains, drawn as lines between them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Chainbound
{
    using Player = Photon.Realtime.Player;

    [BepInPlugin(Guid, "Chainbound", Version)]
    public partial class ChainboundPlugin : BaseUnityPlugin
    {
        public const string Guid = "patchnote.chainbound", Version = "1.0.0";
        const string SettingsKey = "chainbound.settings", OrderKey = "chainbound.order", VersionKey = "chainbound.version", OptInKey = "chainbound.optin";
        internal static ChainboundPlugin Instance;

        ConfigEntry<bool> hostEnabled, joinChains, shuffleAtCampfire;
        ConfigEntry<int> hostGroupSize;
        ConfigEntry<float> fallMinSpeed, fallMaxSpeed, fallMultiplier;
        ConfigEntry<KeyCode> shuffleKey;

        // Room settings as the host published them (RefreshRoomSettings).
        bool _roomEnabled, _roomHasChainboundHost;
        int _roomMaxGroupSize = 2;
        float _roomFallDamageMinSpeed = 8f, _roomFallDamageMaxSpeed = 25f, _roomFallDamageMultiplier = 1f;
        // A partner holding on (grounded) catches a fall; until these times landing damage is suppressed.
        float _chainFallProtectedUntil, _chainClimbDamageProtectedUntil;

        readonly Dictionary<string, LineRenderer> _chainLines = new Dictionary<string, LineRenderer>();
        readonly List<Character> _proxyChain = new List<Character>();
        readonly List<int[]> _apiGroups = new List<int[]>();
        readonly Dictionary<Character, float[]> _downSpeeds = new Dictionary<Character, float[]>();
        int _lastSegment = -1;
        string _publishedFor;

        void Awake()
        {
            Instance = this;
            hostEnabled = Config.Bind("Host", "Enabled", true, "Chain the players of rooms you host.");
            hostGroupSize = Config.Bind("Host", "Max group size", 2, new ConfigDescription("Players per chain.", new AcceptableValueRange<int>(2, 8)));
            shuffleAtCampfire = Config.Bind("Host", "Shuffle at campfire", false, "Reshuffle the chains when a new segment begins.");
            shuffleKey = Config.Bind("Host", "Shuffle key", KeyCode.F6, "Host key that reshuffles the chains.");
            fallMinSpeed = Config.Bind("Fall damage", "Min speed", 8f, "Downward speed where chained fall damage starts.");
            fallMaxSpeed = Config.Bind("Fall damage", "Max speed", 25f, "Downward speed of full chained fall damage.");
            fallMultiplier = Config.Bind("Fall damage", "Multiplier", 1f, "Scale of chained fall damage.");
            joinChains = Config.Bind("Player", "Join chains", true, "Take part in chains.");
            new Harmony(Guid).PatchAll();
        }

        void Update()
        {
            if (!PhotonNetwork.InRoom) { _publishedFor = null; ClearChainLines(); ClearProxyChain(); ClearApiGroups(); return; }
            PublishLocalState();
            if (PhotonNetwork.IsMasterClient) PublishHostSettings();
            RefreshRoomSettings();
            UpdateHostShuffleInput();
            MaintainHostChainOrderIfNeeded();
            int segment = MapHandler.ExistsAndInitialized ? (int)MapHandler.CurrentSegmentNumber : -1;
            if (segment > _lastSegment && _lastSegment >= 0) HandleCampfireSegmentAdvanced();
            _lastSegment = segment;
            TrackFalls();
        }

        void LateUpdate() { UpdateChains(); PullLocalCharacter(); }

        void OnGUI()
        {
            if (!PhotonNetwork.InRoom) return;
            if (PhotonNetwork.IsMasterClient && hostEnabled.Value)
            {
                string[] missing = PhotonNetwork.PlayerList.Where(p => !HasInstalledCompatibleMod(p, out _)).Select(p => p.NickName).ToArray();
                if (missing.Length > 0) DrawStatusOverlay("Chainbound Lobby Check", "Without Chainbound: " + string.Join(", ", missing));
            }
            int[][] chains = _apiGroups.Where(g => g.Length > 1).ToArray();
            if (ShouldRunHostEnabledGameplay() && chains.Length > 0) DrawStatusOverlay("Chainbound", "Chains: " + string.Join(" | ", chains.Select(g => string.Join("-", g))));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void DrawStatusOverlay(string label, string text) { GUI.Label(new Rect(10f, 10f, 600f, 24f), label + ": " + text); }

        /// <summary>Each player publishes its mod version and opt-in once per room.</summary>
        void PublishLocalState()
        {
            string room = PhotonNetwork.CurrentRoom.Name + "#" + PhotonNetwork.LocalPlayer.ActorNumber;
            if (_publishedFor == room) return;
            _publishedFor = room;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { VersionKey, Version }, { OptInKey, joinChains.Value } });
        }

        /// <summary>The host writes its settings into the room when they differ from the room's.</summary>
        void PublishHostSettings()
        {
            object[] wanted = { hostEnabled.Value, Mathf.Clamp(hostGroupSize.Value, 2, 8), fallMinSpeed.Value, fallMaxSpeed.Value, fallMultiplier.Value };
            object[] current = PhotonNetwork.CurrentRoom.CustomProperties[SettingsKey] as object[];
            if (current == null || !current.SequenceEqual(wanted)) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { SettingsKey, wanted } });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshRoomSettings()
        {
            object[] settings = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.CustomProperties[SettingsKey] as object[] : null;
            _roomHasChainboundHost = settings != null && settings.Length == 5 && settings[0] is bool && settings[1] is int && settings[2] is float && settings[3] is float && settings[4] is float;
            if (!_roomHasChainboundHost) { _roomEnabled = false; return; }
            _roomEnabled = (bool)settings[0];
            _roomMaxGroupSize = Mathf.Max(2, (int)settings[1]);
            _roomFallDamageMinSpeed = (float)settings[2];
            _roomFallDamageMaxSpeed = (float)settings[3];
            _roomFallDamageMultiplier = (float)settings[4];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ShouldRunHostEnabledGameplay() { return PhotonNetwork.InRoom && _roomHasChainboundHost && _roomEnabled; }

        /// <summary>Other mods read the chain groups only while this is true.</summary>
        public bool ApiEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get { return ShouldRunHostEnabledGameplay(); } }

        /// <summary>Actor numbers of each chain group, for other mods.</summary>
        public IReadOnlyList<int[]> GetChainGroups() { return ApiEnabled ? _apiGroups.ToArray() : new int[0][]; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool IsPlayerOptedIntoChain(Player player) { return player != null && !(player.CustomProperties[OptInKey] is bool opted && !opted); }

        /// <summary>True when the player published a Chainbound version; outdated when it differs from this one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool HasInstalledCompatibleMod(Player player, out bool outdated)
        {
            string version = player?.CustomProperties[VersionKey] as string;
            outdated = version != null && version != Version;
            return version != null;
        }

        /// <summary>A key that names the player across rejoins (its nickname), made unique within <paramref name="used"/>.</summary>
        static string GetUniquePlayerStableKey(Player player, HashSet<string> used)
        {
            string root = string.IsNullOrWhiteSpace(player.NickName) ? "actor" + player.ActorNumber : player.NickName.Trim().ToLowerInvariant();
            string key = root;
            for (int n = 2; !used.Add(key); n++) key = root + "#" + n;
            return key;
        }

        Dictionary<string, Player> MemberKeys()
        {
            var used = new HashSet<string>();
            var keys = new Dictionary<string, Player>();
            foreach (Player player in CollectActiveChainMembers().OrderBy(p => p.ActorNumber)) keys[GetUniquePlayerStableKey(player, used)] = player;
            return keys;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        List<string> GetPublishedChainOrder()
        {
            string[] order = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.CustomProperties[OrderKey] as string[] : null;
            return order == null ? new List<string>() : order.ToList();
        }

        /// <summary>The published order restricted to current members, then members it lacks in actor order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        List<string> GetEffectiveChainOrder()
        {
            List<string> members = MemberKeys().Keys.ToList();
            List<string> order = GetPublishedChainOrder().Where(members.Contains).Distinct().ToList();
            order.AddRange(members.Where(k => !order.Contains(k)));
            return order;
        }

        void Publish(List<string> order) { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { OrderKey, order.ToArray() } }); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void MaintainHostChainOrderIfNeeded()
        {
            if (!PhotonNetwork.IsMasterClient || !ShouldRunHostEnabledGameplay()) return;
            List<string> order = GetEffectiveChainOrder();
            if (!order.SequenceEqual(GetPublishedChainOrder())) Publish(order);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShuffleChainOrder()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            List<string> order = GetEffectiveChainOrder();
            for (int i = order.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); string swap = order[i]; order[i] = order[j]; order[j] = swap; }
            Publish(order);
            Logger.LogInfo("Chain order shuffled: " + string.Join(", ", order));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateHostShuffleInput() { if (PhotonNetwork.IsMasterClient && shuffleKey.Value != KeyCode.None && Input.GetKeyDown(shuffleKey.Value)) ShuffleChainOrder(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleCampfireSegmentAdvanced() { if (shuffleAtCampfire.Value) ShuffleChainOrder(); }

        /// <summary>Only living, distinct characters are chained together.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool CanLinkConnect(Character a, Character b) { return a != null && b != null && a != b && a.data != null && b.data != null && !a.data.dead && !b.data.dead; }

        /// <summary>Splits the effective order into groups of the room's size and links neighbours in each group.</summary>
        void UpdateChains()
        {
            ClearProxyChain(); ClearApiGroups();
            if (!ShouldRunHostEnabledGameplay()) { ClearChainLines(); return; }
            Dictionary<string, Player> keys = MemberKeys();
            List<string> order = GetEffectiveChainOrder();
            int size = Mathf.Max(2, _roomMaxGroupSize);
            var live = new HashSet<string>();
            for (int start = 0; start < order.Count; start += size)
            {
                Player[] group = order.Skip(start).Take(size).Select(k => keys.TryGetValue(k, out Player p) ? p : null).ToArray();
                _apiGroups.Add(group.Where(p => p != null).Select(p => p.ActorNumber).ToArray());
                for (int i = 0; i + 1 < group.Length; i++)
                {
                    Character a = CharacterOf(group[i]), b = CharacterOf(group[i + 1]);
                    if (!CanLinkConnect(a, b)) continue;
                    if (!_proxyChain.Contains(a)) _proxyChain.Add(a);
                    if (!_proxyChain.Contains(b)) _proxyChain.Add(b);
                    string id = group[i].ActorNumber + "-" + group[i + 1].ActorNumber;
                    live.Add(id);
                    if (!_chainLines.ContainsKey(id)) Logger.LogInfo("Chain line " + id + ": " + group[i].NickName + " - " + group[i + 1].NickName);
                    DrawLine(id, a.Center, b.Center);
                }
            }
            foreach (string id in _chainLines.Keys.Where(k => !live.Contains(k)).ToArray()) { if (_chainLines[id] != null) Destroy(_chainLines[id].gameObject); _chainLines.Remove(id); Logger.LogInfo("Chain line " + id + " removed"); }
        }

        static Character CharacterOf(Player player) { return player != null && PlayerHandler.TryGetCharacter(player.ActorNumber, out Character character) ? character : null; }

        void DrawLine(string id, Vector3 from, Vector3 to)
        {
            if (!_chainLines.TryGetValue(id, out LineRenderer line) || line == null)
            {
                line = new GameObject("Chainbound chain " + id).AddComponent<LineRenderer>();
                line.positionCount = 2; line.startWidth = line.endWidth = 0.05f;
                line.startColor = line.endColor = new Color(0.45f, 0.45f, 0.5f);
                _chainLines[id] = line;
            }
            line.SetPosition(0, from); line.SetPosition(1, to);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ClearChainLines()
        {
            if (_chainLines.Count > 0) Logger.LogInfo("Chain lines cleared: " + string.Join(", ", _chainLines.Keys));
            foreach (LineRenderer line in _chainLines.Values) if (line != null) Destroy(line.gameObject);
            _chainLines.Clear();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ClearProxyChain() { _proxyChain.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ClearApiGroups() { _apiGroups.Clear(); }

        internal bool IsChained(Character character) { return character != null && _proxyChain.Contains(character); }

        Character PartnerOf(Character character)
        {
            int index = _proxyChain.IndexOf(character);
            if (index < 0) return null;
            if (index + 1 < _proxyChain.Count && CanLinkConnect(character, _proxyChain[index + 1])) return _proxyChain[index + 1];
            return index > 0 ? _proxyChain[index - 1] : null;
        }

        /// <summary>Tracks each chained character's downward speed; a grounded partner protects a falling local character.</summary>
        void TrackFalls()
        {
            foreach (Character character in _downSpeeds.Keys.Where(c => c == null || !_proxyChain.Contains(c)).ToArray()) _downSpeeds.Remove(character);
            foreach (Character character in _proxyChain)
            {
                float y = character.Center.y;
                if (_downSpeeds.TryGetValue(character, out float[] track) && Time.time > track[1])
                {
                    float speed = (track[0] - y) / (Time.time - track[1]);
                    if (speed > track[2] || Time.time - track[3] > 0.5f) { track[2] = Mathf.Max(0f, speed); track[3] = Time.time; }
                    track[0] = y; track[1] = Time.time;
                }
                else if (track == null) _downSpeeds[character] = new[] { y, Time.time, 0f, Time.time };
                if (!character.IsLocal || character.data == null) continue;
                Character partner = PartnerOf(character);
                if (partner == null || partner.data == null) continue;
                if (!character.data.isGrounded && partner.data.isGrounded && TryGetRecentCenterDownSpeed(character, out float down) && down >= _roomFallDamageMinSpeed) _chainFallProtectedUntil = Time.time + 1.5f;
                if (character.data.isClimbing && partner.data.isClimbing) _chainClimbDamageProtectedUntil = Time.time + 0.5f;
            }
        }

        bool TryGetRecentCenterDownSpeed(Character character, out float speed)
        {
            speed = 0f;
            if (character == null || !_downSpeeds.TryGetValue(character, out float[] track) || Time.time - track[3] > 0.5f) return false;
            speed = track[2];
            return true;
        }

        bool ShouldSuppressProtectedLandingDamage(Character character, float amount, float speed, string source)
        {
            return character != null && amount > 0f && Time.time < (source == "climbing" ? _chainClimbDamageProtectedUntil : _chainFallProtectedUntil);
        }

        /// <summary>The chain's own landing damage: grows with downward speed between the room's min and max speed.</summary>
        void ApplySpeedBasedFallDamage(Character character, float extraSpeed, string source)
        {
            if (character == null || !character.IsLocal || character.refs == null || character.refs.afflictions == null) return;
            float speed = Mathf.Max(extraSpeed, TryGetRecentCenterDownSpeed(character, out float tracked) ? tracked : 0f);
            float amount = Mathf.Clamp01(Mathf.InverseLerp(_roomFallDamageMinSpeed, _roomFallDamageMaxSpeed, speed)) * _roomFallDamageMultiplier;
            if (amount <= 0f || ShouldSuppressProtectedLandingDamage(character, amount, speed, source)) return;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, amount, false, true, true, false, false);
        }

        internal bool InFallProtection { get { return Time.time < _chainFallProtectedUntil; } }
        internal void ProtectClimb(float seconds) { _chainClimbDamageProtectedUntil = Mathf.Max(_chainClimbDamageProtectedUntil, Time.time + seconds); }

        // Placeholder member slots: they keep the compiler's name for the member filter lambda below at
        // <CollectActiveChainMembers>b__257_0, the name CalnoLio's takeover looks up.
        byte _slot000, _slot001, _slot002, _slot003, _slot004, _slot005, _slot006, _slot007, _slot008, _slot009, _slot010, _slot011, _slot012, _slot013, _slot014, _slot015, _slot016, _slot017, _slot018, _slot019, _slot020;
        byte _slot021, _slot022, _slot023, _slot024, _slot025, _slot026, _slot027, _slot028, _slot029, _slot030, _slot031, _slot032, _slot033, _slot034, _slot035, _slot036, _slot037, _slot038, _slot039, _slot040, _slot041;
        byte _slot042, _slot043, _slot044, _slot045, _slot046, _slot047, _slot048, _slot049, _slot050, _slot051, _slot052, _slot053, _slot054, _slot055, _slot056, _slot057, _slot058, _slot059, _slot060, _slot061, _slot062;
        byte _slot063, _slot064, _slot065, _slot066, _slot067, _slot068, _slot069, _slot070, _slot071, _slot072, _slot073, _slot074, _slot075, _slot076, _slot077, _slot078, _slot079, _slot080, _slot081, _slot082, _slot083;
        byte _slot084, _slot085, _slot086, _slot087, _slot088, _slot089, _slot090, _slot091, _slot092, _slot093, _slot094, _slot095, _slot096, _slot097, _slot098, _slot099, _slot100, _slot101, _slot102, _slot103, _slot104;
        byte _slot105, _slot106, _slot107, _slot108, _slot109, _slot110, _slot111, _slot112, _slot113, _slot114, _slot115, _slot116, _slot117, _slot118, _slot119, _slot120, _slot121, _slot122, _slot123, _slot124, _slot125;
        byte _slot126, _slot127, _slot128, _slot129, _slot130, _slot131, _slot132, _slot133, _slot134, _slot135, _slot136, _slot137, _slot138, _slot139, _slot140, _slot141, _slot142, _slot143, _slot144, _slot145, _slot146;
        byte _slot147, _slot148, _slot149, _slot150, _slot151, _slot152, _slot153, _slot154, _slot155, _slot156, _slot157, _slot158, _slot159, _slot160, _slot161, _slot162, _slot163, _slot164, _slot165, _slot166, _slot167;
        byte _slot168, _slot169, _slot170, _slot171, _slot172, _slot173, _slot174, _slot175, _slot176, _slot177, _slot178, _slot179, _slot180, _slot181, _slot182, _slot183, _slot184, _slot185, _slot186, _slot187, _slot188;

        /// <summary>Players that take part: opted in and running Chainbound.</summary>
        List<Player> CollectActiveChainMembers() { return PhotonNetwork.PlayerList.Where(p => IsPlayerOptedIntoChain(p) && HasInstalledCompatibleMod(p, out _)).ToList(); }

        // Members below the placeholder slots keep the lambda name above unchanged.
        // The chain's slack, and how hard a taut chain pulls: m/s² per metre past the slack, capped.
        const float Slack = 5f, PullPerMetre = 25f, MaxPull = 350f;
        float _pullSpeed;

        /// <summary>A taut chain pulls the local chained character back toward its partner, harder the further past the slack it is.</summary>
        void PullLocalCharacter()
        {
            Character local = Character.localCharacter;
            Character partner = local != null && local.data != null && !local.data.dead && IsChained(local) ? PartnerOf(local) : null;
            float distance = partner == null ? 0f : Vector3.Distance(local.Center, partner.Center);
            if (distance <= Slack) { _pullSpeed = 0f; return; }
            if (_pullSpeed == 0f) Logger.LogInfo("Chain pulls " + local.characterName + " toward " + partner.characterName + " (" + distance.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m apart)");
            _pullSpeed += Mathf.Min(MaxPull, (distance - Slack) * PullPerMetre) * Time.deltaTime;
            local.transform.position += (partner.Center - local.Center).normalized * Mathf.Min(_pullSpeed * Time.deltaTime, distance - Slack);
        }
    }
}
