// Stand-in for the game's own start-up: item database, network prefabs, joining the lobby and building the airport and level scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

/// <summary>
/// Called by the launcher before the chainloader. The airport ("Airport") and every "Level_*" scene spawn the local
/// player's networked character; Level scenes also hold the map (segments, campfires), the clock, the HUD and the camera.
/// </summary>
public static class GameRuntime
{
    public const string RoomName = "calnolio";
    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    static bool started, createRoom;
    internal static bool joinRequested;

    public static void Start(string nickname, string relay, bool create)
    {
        if (started) return;
        started = true;
        createRoom = create;
        BuildPrefabs();
        PhotonNetwork.PrefabPool = new GamePrefabPool();
        SceneManager.sceneLoaded += OnSceneLoaded;
        PhotonNetwork.AutomaticallySyncScene = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        MainMenu.isInMainMenu = true;
        var driver = new GameObject("GameRuntime");
        UnityEngine.Object.DontDestroyOnLoad(driver);
        driver.AddComponent<GameRuntimeDriver>();
        PhotonNetwork.NickName = string.IsNullOrEmpty(nickname) ? "Player" : nickname;
        // With a relay address the network stand-in connects through the relay; without one it plays locally.
        if (!string.IsNullOrEmpty(relay))
        {
            int colon = relay.LastIndexOf(':');
            PhotonNetwork.PhotonServerSettings.AppSettings.Server = colon < 0 ? relay : relay.Substring(0, colon);
            if (colon >= 0 && int.TryParse(relay.Substring(colon + 1), out int port)) PhotonNetwork.PhotonServerSettings.AppSettings.Port = port;
        }
        ExitGames.Client.Photon.PhotonPeer.RegisterType(typeof(ItemInstanceData), ItemDataTypeCode,
            value => ((ItemInstanceData)value).guid.ToByteArray(), bytes => ItemInstanceDataHandler.GetOrAdd(new Guid(bytes)));
        PhotonNetwork.ConnectUsingSettings();
        TryJoin();
    }

    /// <summary>Custom network type code of ItemInstanceData (it travels as its 16 guid bytes).</summary>
    public const byte ItemDataTypeCode = 101;

    internal static void TryJoin()
    {
        if (joinRequested || !PhotonNetwork.IsConnected || PhotonNetwork.InRoom) return;
        joinRequested = createRoom ? PhotonNetwork.CreateRoom(RoomName) : PhotonNetwork.JoinRoom(RoomName);
    }

    // ---- prefabs ----

    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        foreach (Type type in components) go.AddComponent(type);
        prefabs[name] = go;
        return go;
    }

    static T AddItem<T>(ushort id, string name, params Type[] extra) where T : Item
    {
        GameObject go = Prefab(name, new[] { typeof(PhotonView), typeof(Rigidbody) }.Concat(extra).ToArray());
        T item = go.AddComponent<T>();
        item.itemID = id;
        item.UIData.itemName = name;
        ItemDatabase.Instance.itemLookup[id] = item;
        return item;
    }

    static void BuildPrefabs()
    {
        ItemDatabase.Instance = new ItemDatabase { name = "ItemDatabase" };
        Item food = AddItem<Item>(1, "Airplane Food", typeof(Action_ModifyStatus));
        Set(food.GetComponent<Action_ModifyStatus>(), CharacterAfflictions.STATUSTYPE.Hunger, -0.4f);
        Item medkit = AddItem<Item>(2, "FirstAidKit", typeof(Action_ModifyStatus));
        Set(medkit.GetComponent<Action_ModifyStatus>(), CharacterAfflictions.STATUSTYPE.Injury, -0.5f);
        AddItem<Item>(3, "NestEgg", typeof(Breakable));
        AddItem<Item>(4, "Dynamite", typeof(Dynamite));
        Item lantern = AddItem<Item>(42, "Lantern", typeof(Lantern), typeof(Action_ToggleLantern));
        var glow = new GameObject("LanternLight", typeof(Light), typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        glow.transform.SetParent(lantern.transform, false);
        glow.GetComponent<Light>().enabled = false;

        GameObject character = Prefab("Character", typeof(PhotonView), typeof(CharacterData), typeof(CharacterAfflictions), typeof(Player),
            typeof(CharacterItems), typeof(CharacterRagdoll), typeof(CharacterClimbing), typeof(CharacterCarrying), typeof(CharacterInteractible),
            typeof(CharacterInput), typeof(CharacterMovement), typeof(CharacterSyncer), typeof(PointPinger), typeof(Character));
        var hip = new GameObject("Hip", typeof(Bodypart));
        hip.transform.SetParent(character.transform, false);
        hip.transform.localPosition = new Vector3(0f, 1f, 0f);
        hip.GetComponent<Bodypart>().partType = BodypartType.Hip;

        Prefab("PlayerGhost", typeof(PhotonView), typeof(PlayerGhost));
        Prefab("MushroomZombie", typeof(PhotonView), typeof(MushroomZombie));
        Prefab("BeeSwarm", typeof(PhotonView), typeof(BeeSwarm));
    }

    static void Set(Action_ModifyStatus action, CharacterAfflictions.STATUSTYPE status, float change) { action.statusType = status; action.change = change; }

    internal static GameObject PrefabNamed(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    // ---- scenes ----

    static bool HasCharacters(string scene) => scene.StartsWith("Level_", StringComparison.Ordinal) || scene == "Airport";

    /// <summary>Event sent by a client that has just spawned in a scene: the others in that scene spawn theirs again so it sees them.</summary>
    public const byte AnnounceEvent = 191;

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive) return;
        MainMenu.isInMainMenu = !HasCharacters(scene.name);
        // The host's scene is the lobby's scene: the others follow it (PhotonHandler, room key "curScn").
        if (PhotonNetwork.IsMasterClient && !Equals(PhotonNetwork.CurrentRoom.CustomProperties[PhotonNetwork.SceneKey], scene.name))
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PhotonNetwork.SceneKey, scene.name } });
        // The load removed every networked object here (NetworkRelease tells the others about the own ones).
        Character.localCharacter = null;
        if (!HasCharacters(scene.name)) return;
        BuildCommon();
        if (scene.name.StartsWith("Level_", StringComparison.Ordinal)) BuildLevel(); else BuildAirport();
        SpawnLocalCharacter();
    }

    /// <summary>Spawns the local character once in a room and in a scene with characters, and asks the others to show theirs.</summary>
    internal static void SpawnLocalCharacter()
    {
        string scene = SceneManager.GetActiveScene().name;
        if (Character.localCharacter != null || !PhotonNetwork.InRoom || !HasCharacters(scene)) return;
        int actor = PhotonNetwork.LocalPlayer.ActorNumber;
        if (Spawn(new Vector3(1.5f * (actor - 1), 0f, 0f), Quaternion.identity) == null) return;
        PhotonNetwork.RaiseEvent(AnnounceEvent, scene, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    static Character Spawn(Vector3 position, Quaternion rotation)
    {
        GameObject go = PhotonNetwork.Instantiate("Character", position, rotation);
        Character character = go == null ? null : go.GetComponent<Character>();
        if (character != null) Character.localCharacter = Character.observedCharacter = character;
        return character;
    }

    /// <summary>
    /// Another client entered this scene after the own character was made, so it never received it: the own character
    /// is spawned again where it stands, with its statuses, inventory, item in hand and death.
    /// </summary>
    internal static void OnEvent(ExitGames.Client.Photon.EventData e)
    {
        Character old = Character.localCharacter;
        if (e.Code != AnnounceEvent || !(e.CustomData is string scene) || scene != SceneManager.GetActiveScene().name || old == null) return;
        byte[] ids = { 0, 1, 2, 3, 250 };
        var slots = ids.Select(id => old.player.GetItemSlot(id)).Select(slot => (slot.prefab, slot.data)).ToArray();
        float[] statuses = (float[])old.refs.afflictions.currentStatuses.Clone();
        bool dead = old.data.dead;
        Optionable<byte> selected = old.refs.items.currentSelectedSlot;
        Vector3 position = old.transform.position; Quaternion rotation = old.transform.rotation;
        old.refs.items.DestroyHeldItemRpc();
        Character.AllCharacters.Remove(old);
        Character.localCharacter = null;
        PhotonNetwork.Destroy(old.gameObject);
        Character fresh = Spawn(position, rotation);
        if (fresh == null) return;
        for (int i = 0; i < ids.Length; i++) fresh.player.GetItemSlot(ids[i]).SetItem(slots[i].prefab, slots[i].data);
        Array.Copy(statuses, fresh.refs.afflictions.currentStatuses, statuses.Length);
        fresh.player.SyncInventory(false);
        fresh.refs.afflictions.PushStatuses(null);
        if (dead) fresh.photonView.RPC("RPCA_SetDead", RpcTarget.All);
        if (selected.IsSome) fresh.refs.items.EquipSlot(selected);
    }

    static GameObject Make(string name, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.position = position;
        return go;
    }

    static void BuildCommon()
    {
        var ground = Make("Ground", Vector3.zero, typeof(BoxCollider));
        ground.layer = LayerMask.NameToLayer("Terrain");
        BoxCollider box = ground.GetComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(2000f, 1f, 2000f);

        var camera = Make("MainCamera", new Vector3(0f, 2.5f, -4f), typeof(Camera), typeof(MainCamera), typeof(MainCameraMovement));
        camera.tag = "MainCamera";
        Make("Interaction", Vector3.zero, typeof(Interaction));
        BuildHud();
    }

    static void BuildHud()
    {
        var canvas = new GameObject("GAME", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        GameObject Child(string name, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(canvas.transform, false);
            return go;
        }
        var ascent = Child("AscentUI", typeof(TextMeshProUGUI), typeof(AscentUI));
        ascent.GetComponent<AscentUI>().text = ascent.GetComponent<TextMeshProUGUI>();
        // The game's HUD text comes with its font asset.
        ascent.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "HUD Font" };

        var gui = canvas.AddComponent<GUIManager>();
        gui.reticleDefault = Child("ReticleDefault", typeof(Image));
        // The crosshair: on the HUD while the player is alive and no menu window is showing (GUIManager.UpdateReticle).
        var crosshair = new GameObject("Crosshair", typeof(RectTransform), typeof(TextMeshProUGUI));
        crosshair.transform.SetParent(gui.reticleDefault.transform, false);
        crosshair.GetComponent<TextMeshProUGUI>().text = "+";
        gui.reticleThrow = Child("ReticleThrow", typeof(Image));
        gui.throwGO = Child("Throw");
        var bar = new GameObject("ThrowBar", typeof(RectTransform), typeof(Image));
        bar.transform.SetParent(gui.throwGO.transform, false);
        gui.throwBar = bar.GetComponent<Image>();
        gui.throwGO.SetActive(false);
        gui.reticleThrow.SetActive(false);

        var stamina = Child("Stamina", typeof(UI_Stamina), typeof(StaminaBar));
        var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(stamina.transform, false);
        stamina.GetComponent<UI_Stamina>().fill = fill.GetComponent<Image>();
        StaminaBar staminaBar = stamina.GetComponent<StaminaBar>();
        staminaBar.fullBar = (RectTransform)fill.transform;
        var segments = new List<BarAffliction>();
        foreach (CharacterAfflictions.STATUSTYPE status in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            var segment = new GameObject("Affliction " + status, typeof(RectTransform), typeof(BarAffliction));
            segment.transform.SetParent(stamina.transform, false);
            segment.GetComponent<BarAffliction>().statusType = status;
            segments.Add(segment.GetComponent<BarAffliction>());
        }
        staminaBar.afflictions = segments.ToArray();
        var petrify = new GameObject("Affliction Petrify", typeof(RectTransform), typeof(BarAffliction));
        petrify.transform.SetParent(stamina.transform, false);
        staminaBar.petrifyAffliction = petrify.GetComponent<BarAffliction>();
        staminaBar.petrifyAffliction.petrify = true;
    }

    static readonly (Segment segment, Biome.BiomeType biome, float z)[] Segments =
    {
        (Segment.Beach, Biome.BiomeType.Shore, 12f), (Segment.Tropics, Biome.BiomeType.Tropics, 40f),
        (Segment.Alpine, Biome.BiomeType.Alpine, 70f), (Segment.Caldera, Biome.BiomeType.Caldera, 100f),
    };

    static void BuildLevel()
    {
        var map = Make("Map", Vector3.zero, typeof(MapHandler));
        MapHandler handler = map.GetComponent<MapHandler>();
        for (int i = 0; i < Segments.Length; i++)
        {
            var fire = Make("Campfire " + Segments[i].segment, new Vector3(0f, 0f, Segments[i].z), typeof(PhotonView), typeof(Campfire));
            fire.GetComponent<PhotonView>().ViewID = 900 + i;
            handler.segments.Add(new MapHandler.MapSegment { segment = Segments[i].segment, biome = Segments[i].biome, campfire = fire.GetComponent<Campfire>() });
        }
        handler.initialized = true;

        // Luggage beside the spawn line (players spawn at x >= 0, z = 0), out of their 3 m reach.
        var luggage = Make("Luggage", new Vector3(-5.5f, 0f, 0f), typeof(PhotonView), typeof(BoxCollider), typeof(Luggage));
        luggage.GetComponent<PhotonView>().ViewID = 970;
        luggage.GetComponent<BoxCollider>().center = new Vector3(0f, 0.3f, 0f);
        luggage.GetComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 0.6f);

        Make("LightVolume", Vector3.zero, typeof(LightVolume));
        var clock = Make("DayNight", Vector3.zero, typeof(PhotonView), typeof(DayNightManager));
        clock.GetComponent<PhotonView>().ViewID = 950;

        // The caldera's edge: boundary walls and the fog wall surfaces at its two ends.
        var misc = Make("Misc", Vector3.zero);
        var walls = Make("EdgeWalls", Vector3.zero);
        walls.transform.SetParent(misc.transform, false);
        foreach (float x in new[] { -30f, 30f })
        {
            var wall = Make("EdgeWall", new Vector3(x, 10f, 100f), typeof(BoxCollider));
            wall.transform.SetParent(walls.transform, true);
            wall.GetComponent<BoxCollider>().size = new Vector3(1f, 20f, 60f);
        }
        Make("Lava", new Vector3(0f, -1f, 100f), typeof(LavaPost));
        var fog = Make("Caldera", new Vector3(0f, 0f, 100f), typeof(FogSphereOrigin));
        foreach (string side in new[] { "Fogwall_Prev", "Fogwall_Next" })
        {
            var surface = Make(side, new Vector3(0f, 10f, side == "Fogwall_Prev" ? 70f : 130f), typeof(MeshRenderer));
            surface.transform.SetParent(fog.transform, true);
            surface.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("FogWall"));
        }
    }

    static void BuildAirport()
    {
        var kiosk = Make("AirportCheckInKiosk", new Vector3(0f, 0f, 6f), typeof(PhotonView), typeof(AirportCheckInKiosk));
        kiosk.GetComponent<PhotonView>().ViewID = 960;
    }
}

/// <summary>The network's prefab pool: clones of the game's prefabs, returned inactive so the network can set their views first.</summary>
public sealed class GamePrefabPool : IPunPrefabPool
{
    internal static readonly HashSet<GameObject> releasing = new HashSet<GameObject>();

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = GameRuntime.PrefabNamed(prefabId);
        if (prefab == null) return null;
        GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
        clone.name = prefabId;
        clone.AddComponent<NetworkRelease>();
        return clone;
    }

    public void Destroy(GameObject gameObject)
    {
        if (gameObject == null) return;
        releasing.Add(gameObject);
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>
/// An own networked object that goes away without the network (a scene load destroys it) is removed for the others too,
/// so no client keeps a character or item that its owner no longer has.
/// </summary>
public sealed class NetworkRelease : MonoBehaviour
{
    PhotonView view;

    void Awake() { view = GetComponent<PhotonView>(); }

    void OnDestroy()
    {
        bool released = GamePrefabPool.releasing.Remove(gameObject);
        if (!released && view != null && view.ViewID != 0 && PhotonNetwork.InRoom && view.IsMine) PhotonNetwork.Transport?.Destroy(view.ViewID);
    }
}

/// <summary>Joins the lobby once connected (retrying while the room does not exist yet) and spawns the character once in it.</summary>
public sealed class GameRuntimeDriver : MonoBehaviourPunCallbacks
{
    float retryAt;

    void Update()
    {
        if (!PhotonNetwork.InRoom && Time.unscaledTime >= retryAt) GameRuntime.TryJoin();
        GameRuntime.SpawnLocalCharacter();
    }

    public override void OnJoinRoomFailed(short returnCode, string message) { GameRuntime.joinRequested = false; retryAt = Time.unscaledTime + 1f; }
    public override void OnCreateRoomFailed(short returnCode, string message) { GameRuntime.joinRequested = false; retryAt = Time.unscaledTime + 1f; }
    public override void OnLeftRoom() { GameRuntime.joinRequested = false; }
}
