// Stand-in for the game's HUD and camera: GUIManager, menu windows, ascent text, stamina bars, the main camera and spectating.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Any open menu window lists itself here; while one is listed the cursor is free.</summary>
public class MenuWindow : MonoBehaviour
{
    public static List<MenuWindow> AllActiveWindows = new List<MenuWindow>();
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    static bool pauseMenuOpen;
    public static bool InPauseMenu => instance != null && pauseMenuOpen;

    public bool windowShowing;
    public GameObject reticleDefault, reticleThrow, throwGO;
    public Image throwBar;
    public Gradient throwGradient = new Gradient();
    public GameObject currentReticle;

    void Awake() { instance = this; pauseMenuOpen = false; }
    void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) { pauseMenuOpen = !pauseMenuOpen; UpdateWindowStatus(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        UpdateReticle();
        UpdateThrow();
    }

    /// <summary>The default reticle shows while the local character is alive and no window is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReticle()
    {
        Character local = Character.localCharacter;
        SetReticle(local != null && !local.data.dead && !windowShowing ? reticleDefault : null);
    }

    /// <summary>Living characters drop instead of charging throws, so the throw bar stays hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateThrow()
    {
        if (throwGO != null) throwGO.SetActive(false);
    }

    void SetReticle(GameObject reticle)
    {
        currentReticle = reticle;
        foreach (GameObject candidate in new[] { reticleDefault, reticleThrow })
            if (candidate != null) candidate.SetActive(candidate == reticle);
    }

    public void UpdateWindowStatus()
    {
        MenuWindow.AllActiveWindows.RemoveAll(w => w == null);
        windowShowing = pauseMenuOpen || MenuWindow.AllActiveWindows.Count != 0;
        Cursor.visible = windowShowing;
        Cursor.lockState = windowShowing ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

/// <summary>The corner text of the HUD (the run's ascent).</summary>
public class AscentUI : MonoBehaviour
{
    public TextMeshProUGUI text;
}

public class UI_Stamina : MonoBehaviour
{
    public Image fill;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Character local = Character.localCharacter;
        if (fill != null && local != null) fill.fillAmount = Mathf.Clamp01(local.data.currentStamina);
    }
}

/// <summary>One status segment of the stamina bar.</summary>
public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public bool petrify;
    public float size;

    public void ChangeAffliction(StaminaBar bar)
    {
        Character c = bar.observed;
        size = c == null ? 0f : petrify ? c.data.petrifyAmount / 100f : c.refs.afflictions.GetCurrentStatus(statusType);
    }

    public void UpdateAffliction(StaminaBar bar)
    {
        RectTransform rect = transform as RectTransform;
        if (rect != null) rect.sizeDelta = new Vector2(size * 600f, rect.sizeDelta.y);
    }
}

/// <summary>The stamina bar of the observed character, with one segment per status.</summary>
public class StaminaBar : MonoBehaviour
{
    public BarAffliction[] afflictions = new BarAffliction[0];
    public BarAffliction petrifyAffliction;
    public RectTransform fullBar;
    public Character observed;

    public void ChangeBar()
    {
        observed = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
        foreach (BarAffliction affliction in afflictions) if (affliction != null) affliction.ChangeAffliction(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ChangeBar();
        foreach (BarAffliction affliction in afflictions) if (affliction != null) affliction.UpdateAffliction(this);
        if (fullBar != null && observed != null) fullBar.sizeDelta = new Vector2(600f * Mathf.Clamp01(1f - observed.refs.afflictions.statusSum), fullBar.sizeDelta.y);
    }
}

public class InventoryItemUI : MonoBehaviour
{
    public TextMeshProUGUI label;
    public ItemSlot shown;

    public void SetItem(ItemSlot slot)
    {
        shown = slot;
        if (label != null) label.text = slot == null || slot.IsEmpty() ? "" : slot.GetPrefabName();
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

/// <summary>The camera follows the local character; once it is dead it spectates a living one (or flies free as god cam).</summary>
public class MainCameraMovement : Zorro.Core.Singleton<MainCameraMovement>
{
    static Character spectated;
    public static Character specCharacter
    {
        get => spectated;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => spectated = value;
    }

    public bool spectating;
    bool isGodCam;
    public Vector3 followOffset = new Vector3(0f, 1.5f, -4f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        Character local = Character.localCharacter;
        if (local == null) return;
        if (local.data.dead && !spectating) StartSpectate();
        else if (!local.data.dead && spectating) StopSpectating();
        if (spectating) HandleSpecSelection();
        if (spectating && local.data.dead && local.Ghost == null) SpawnGhost(local);
        Character follow = spectating && specCharacter != null ? specCharacter : local;
        Character.observedCharacter = follow;
        if (isGodCam) return;
        transform.position = follow.Center + followOffset;
        transform.rotation = Quaternion.LookRotation(follow.Center - transform.position);
    }

    /// <summary>A dead local player shows to everyone as a ghost watching the spectated character.</summary>
    static void SpawnGhost(Character local)
    {
        GameObject go = Photon.Pun.PhotonNetwork.Instantiate("PlayerGhost", local.Center, Quaternion.identity);
        PlayerGhost ghost = go == null ? null : go.GetComponent<PlayerGhost>();
        Character target = specCharacter != null ? specCharacter : local;
        if (ghost != null) ghost.m_view.RPC("RPCA_InitGhost", Photon.Pun.RpcTarget.AllBuffered, local.refs.view, target.refs.view);
    }

    /// <summary>Keeps a living character to watch; mouse 0 switches to the next one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HandleSpecSelection()
    {
        List<Character> living = Character.AllCharacters.Where(c => c != null && !c.data.dead && c != Character.localCharacter).OrderBy(c => c.photonView.OwnerActorNr).ToList();
        if (living.Count == 0) { specCharacter = null; return false; }
        int index = living.IndexOf(specCharacter);
        if (index < 0) specCharacter = living[0];
        else if (Input.GetMouseButtonDown(0)) specCharacter = living[(index + 1) % living.Count];
        return specCharacter != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StartSpectate()
    {
        spectating = true;
        isGodCam = false;
        HandleSpecSelection();
    }

    /// <summary>Turns watching on or off without leaving the spectator state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Spectate(bool watch)
    {
        spectating = watch;
        if (watch) HandleSpecSelection();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StopSpectating()
    {
        spectating = false;
        isGodCam = false;
        specCharacter = null;
        Character.observedCharacter = Character.localCharacter;
    }
}
