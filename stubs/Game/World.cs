// Stand-in for the game's world: map segments with campfires, day and night, interaction, loading and the airport kiosk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    string GetInteractionText();
    Vector3 Center();
}

/// <summary>An interactible that is held (cast) before it acts.</summary>
public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    void Interact_CastFinished(Character interactor);
}

/// <summary>The loading screen (kept across loads): the old scene stays while the next one loads for loadSeconds, then the new one replaces it.</summary>
public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;
    public static float loadSeconds = 1f;
    static LoadingScreenHandler instance;

    public static void Load(string sceneName)
    {
        if (instance == null) { var go = new GameObject("LoadingScreenHandler"); DontDestroyOnLoad(go); instance = go.AddComponent<LoadingScreenHandler>(); }
        instance.StartCoroutine(instance.Loading(sceneName));
    }

    IEnumerator Loading(string sceneName)
    {
        loading = true;
        Debug.Log("Loading screen: " + sceneName + " is loading.");
        yield return new WaitForSeconds(loadSeconds);
        try { SceneManager.LoadScene(sceneName); }
        finally { loading = false; }
        Debug.Log("Loading screen: arrived at " + sceneName + ".");
    }
}

public static class MainMenu
{
    public static bool isInMainMenu = true;
}

public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Mesa, Caldera, Volcano, Peak }
    public BiomeType biomeType;
}

/// <summary>The level's segments in climbing order; lighting a segment's campfire moves the run on to the next segment.</summary>
public class MapHandler : MonoBehaviour
{
    [Serializable]
    public class MapSegment
    {
        public Segment segment;
        public Biome.BiomeType biome;
        public Campfire campfire;
    }

    public static MapHandler Instance { get; private set; }
    public List<MapSegment> segments = new List<MapSegment>();
    public bool initialized;
    public int currentSegment;

    public static bool ExistsAndInitialized => Instance != null && Instance.initialized && Instance.segments.Count != 0;
    public static Segment CurrentSegmentNumber => Instance.segments[Instance.currentSegment].segment;
    public static Campfire CurrentCampfire => Instance.segments[Instance.currentSegment].campfire;

    void Awake() { Instance = this; }
    void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

    public Biome.BiomeType GetCurrentBiome() => segments[currentSegment].biome;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CampfireLit(Campfire fire)
    {
        if (currentSegment >= segments.Count || segments[currentSegment].campfire != fire || currentSegment + 1 >= segments.Count) return;
        currentSegment++;
        Debug.Log("Segment " + segments[currentSegment].segment + " begins.");
    }
}

/// <summary>A campfire at the end of a segment: holding interact lights it for everyone.</summary>
public class Campfire : MonoBehaviourPun, IInteractibleConstant
{
    public bool Lit { get; private set; }
    public Character lastInteractor;

    public Vector3 Center() => transform.position + Vector3.up * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => !Lit && interactor != null && !interactor.data.dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText() => Lit ? "" : "light the campfire";

    /// <summary>Starts lighting (the cast).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) { lastInteractor = interactor; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor) { if (!Lit) photonView.RPC("Light_Rpc", RpcTarget.All); }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc()
    {
        if (Lit) return;
        Lit = true;
        Debug.Log("Campfire " + gameObject.name + " lit.");
        if (MapHandler.Instance != null) MapHandler.Instance.CampfireLit(this);
    }
}

public class FogSphereOrigin : MonoBehaviour { }

/// <summary>The level's baked ambient light, handed to the shaders.</summary>
public class LightVolume : MonoBehaviour
{
    public float strength = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => SetShaderVars();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShaderVars() => Shader.SetGlobalFloat("_LightVolumeStrength", strength);
}

/// <summary>The glow of lava, handed to the shaders every frame.</summary>
public class LavaPost : MonoBehaviour
{
    public float glow = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() => Shader.SetGlobalFloat("_LavaGlow", glow);
}

[Serializable]
public class DayNightProfile
{
    public Gradient skyTopGradient = new Gradient(), skyMidGradient = new Gradient(), skyBottomGradient = new Gradient();
}

/// <summary>The clock of the run (hours 0..24); the master client's clock is the shared one.</summary>
public class DayNightManager : MonoBehaviourPun
{
    public static DayNightManager instance;
    public float timeOfDay = 9f;
    public float dayLengthMinutes = 20f;
    public DayNightProfile dayProfile = new DayNightProfile(), nightProfile = new DayNightProfile();
    public DayNightProfile currentProfile, newProfile;
    public float specialDaySkyBlend;
    public Color specialTopColor, specialMidColor, specialBottomColor;
    float profileBlend, nextSync;

    public float timeOfDayNormalized => timeOfDay / 24f;
    public bool isDay => timeOfDay >= 6f && timeOfDay < 20f;

    void Awake()
    {
        instance = this;
        dayProfile = new DayNightProfile();
        nightProfile = new DayNightProfile();
        dayProfile.skyTopGradient.start = dayProfile.skyTopGradient.end = new Color(0.35f, 0.6f, 1f);
        nightProfile.skyTopGradient.start = nightProfile.skyTopGradient.end = new Color(0.02f, 0.02f, 0.08f);
        currentProfile = dayProfile; newProfile = nightProfile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        timeOfDay = (timeOfDay + 24f * Time.deltaTime / (dayLengthMinutes * 60f)) % 24f;
        if (PhotonNetwork.IsMasterClient && photonView != null && photonView.ViewID != 0 && Time.unscaledTime >= nextSync)
        {
            nextSync = Time.unscaledTime + 5f;
            photonView.RPC("RPCA_SyncTime", RpcTarget.Others, timeOfDay);
        }
        UpdateCycle();
    }

    /// <summary>Day and night profiles blend over the hour around 6:00 and 20:00.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCycle()
    {
        currentProfile = isDay ? dayProfile : nightProfile;
        newProfile = isDay ? nightProfile : dayProfile;
        float toChange = isDay ? 20f - timeOfDay : (timeOfDay >= 20f ? 30f - timeOfDay : 6f - timeOfDay);
        profileBlend = Mathf.Clamp01(1f - toChange);
        RenderSettings.ambientIntensity = Mathf.Lerp(isDay ? 1f : 0.2f, isDay ? 0.2f : 1f, profileBlend);
    }

    /// <summary>Master client: sets the shared clock.</summary>
    public void SetTimeOfDay(float hours)
    {
        if (photonView != null && photonView.ViewID != 0 && PhotonNetwork.InRoom) photonView.RPC("RPCA_SyncTime", RpcTarget.All, hours);
        else RPCA_SyncTime(hours);
    }

    [PunRPC]
    void RPCA_SyncTime(float hours) { timeOfDay = ((hours % 24f) + 24f) % 24f; UpdateCycle(); }
}

/// <summary>Finds the nearest interactible in reach of the local character; E uses it (constant ones finish at once).</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public float distance = 3f;
    public IInteractible currentInteractible;
    public IInteractibleConstant currentHeldInteractible;
    public bool readyToInteract = true;
    CharacterInteractible bestCharacter;

    void Awake() { instance = this; }
    void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        Character local = Character.localCharacter;
        currentInteractible = local == null || local.data.dead ? null : FindBest(local);
        bestCharacter = currentInteractible as CharacterInteractible;
        DoInteraction(local);
    }

    IInteractible FindBest(Character local)
    {
        IInteractible best = null; float bestDistance = distance;
        foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(behaviour is IInteractible candidate) || !behaviour.enabled || ReferenceEquals(behaviour, local.refs.interactible)) continue;
            float d = Vector3.Distance(candidate.Center(), local.Center);
            if (d <= bestDistance && candidate.IsInteractible(local)) { best = candidate; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoInteraction(Character local)
    {
        IInteractible target = currentInteractible;
        if (local == null || target == null || !readyToInteract || !Input.GetKeyDown(KeyCode.E)) return;
        target.Interact(local);
        if (target is IInteractibleConstant held && held.IsConstantlyInteractable(local))
        {
            currentHeldInteractible = held;
            held.Interact_CastFinished(local);
            currentHeldInteractible = null;
        }
    }

    void CancelHeldInteract(IInteractibleConstant interactible)
    {
        if (ReferenceEquals(currentHeldInteractible, interactible)) currentHeldInteractible = null;
        readyToInteract = true;
    }
}

/// <summary>The airport check-in: the host's interaction takes everyone to the island.</summary>
public class AirportCheckInKiosk : MonoBehaviourPun, IInteractible
{
    public string islandScene = "Level_0";

    public Vector3 Center() => transform.position + Vector3.up;
    public string GetInteractionText() => PhotonNetwork.IsMasterClient ? "fly to the island" : "only the host checks in";
    public bool IsInteractible(Character interactor) => interactor != null;

    public void Interact(Character interactor)
    {
        if (PhotonNetwork.IsMasterClient) photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, islandScene, 0);
        else Debug.Log("Only the host can check in.");
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginIslandLoadRPC(string sceneName, int ascent)
    {
        // The master announces the island to the room as its load begins (room key "curScn"), as PhotonNetwork.LoadLevel does.
        if (PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PhotonNetwork.SceneKey, sceneName } });
        LoadingScreenHandler.Load(sceneName);
    }
}
