// Stand-in for the game's networked player character: character, data, afflictions, inventory (Player), items in hand, carrying, ghosts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public enum BodypartType { Hip, Torso, Head }

public static class Ascents
{
    public static float fallDamageMultiplier { get; set; } = 1f;
    public static float etcDamageMultiplier { get; set; } = 1f;
}

[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterRagdoll ragdoll;
    public CharacterClimbing climbing;
    public CharacterCarrying carrying;
    public CharacterInteractible interactible;
    public CharacterSyncer syncer;
    public CharacterMovement movement;
    public PointPinger pinger;
}

/// <summary>One player's character; the owner's copy decides, the others follow by RPC.</summary>
public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs;
    public Player player;
    public CharacterInput input;
    public string characterName = "";
    public PlayerGhost Ghost { get; internal set; }

    public bool IsGhost => Ghost != null;
    public bool IsLocal => photonView != null && photonView.IsMine;
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 HandPosition => Center + transform.forward * 0.5f;

    void Awake()
    {
        data = GetComponent<CharacterData>();
        player = GetComponent<Player>();
        input = GetComponent<CharacterInput>();
        refs = new CharacterRefs
        {
            view = photonView, items = GetComponent<CharacterItems>(), afflictions = GetComponent<CharacterAfflictions>(),
            ragdoll = GetComponent<CharacterRagdoll>(), climbing = GetComponent<CharacterClimbing>(), carrying = GetComponent<CharacterCarrying>(),
            interactible = GetComponent<CharacterInteractible>(), syncer = GetComponent<CharacterSyncer>(), movement = GetComponent<CharacterMovement>(),
            pinger = GetComponent<PointPinger>(),
        };
        Photon.Realtime.Player owner = photonView.Owner;
        characterName = owner != null ? owner.NickName : "Player";
        gameObject.name = "Character [" + characterName + "]";
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = observedCharacter = this;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
        if (ReferenceEquals(observedCharacter, this)) observedCharacter = localCharacter;
        if (Ghost != null && Ghost.photonView.IsMine) PhotonNetwork.Destroy(Ghost.gameObject);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetDead()
    {
        if (data.dead) return;
        data.dead = true;
        data.fullyPassedOut = true;
        Debug.Log(characterName + " died.");
        if (PhotonNetwork.IsMasterClient) CheckEndGame();
    }

    /// <summary>Master client: the run is lost once every character is dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckEndGame()
    {
        if (AllCharacters.Count != 0 && AllCharacters.All(c => c.data.dead)) Debug.Log("Everyone is dead: the run is over.");
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int spawnIndex)
    {
        ReviveCharacter(applyStatus);
        WarpPlayerRPC(position, false);
    }

    /// <summary>Brings a dead character back: its dropped inventory stays at the body, statuses are cleared (or a revive injury applied).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReviveCharacter(bool applyStatus)
    {
        if (IsLocal) refs.items.DropAllItems(true);
        data.dead = false;
        data.fullyPassedOut = false;
        data.petrifyAmount = 0f;
        float[] statuses = refs.afflictions.currentStatuses;
        for (int i = 0; i < statuses.Length; i++) statuses[i] = 0f;
        if (applyStatus) statuses[(int)CharacterAfflictions.STATUSTYPE.Injury] = 0.25f;
        if (IsLocal && Ghost != null) PhotonNetwork.Destroy(Ghost.gameObject);
        Debug.Log(characterName + " revived.");
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        data.groundedFor = 0f;
    }

    /// <summary>Knocks the character over for the given seconds.</summary>
    [PunRPC]
    public void RPCA_Fall(float seconds)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.isGrounded = false;
    }
}

public class CharacterData : MonoBehaviour
{
    public bool dead, fullyPassedOut, isGrounded = true, isClimbing, isRopeClimbing, isVineClimbing, isCarried;
    public Item currentItem;
    public Character carrier;
    public float groundedFor, currentStamina = 1f, extraStamina, petrifyAmount, fallSeconds;
    public Vector3 avarageVelocity;
    Vector3 lastPosition;

    void Awake() { lastPosition = transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (fallSeconds > 0f) { fallSeconds -= Time.deltaTime; if (fallSeconds <= 0f) { fallSeconds = 0f; isGrounded = true; } }
        bool standing = isGrounded && !isClimbing && !isRopeClimbing && !isVineClimbing && !dead;
        groundedFor = standing ? groundedFor + Time.deltaTime : 0f;
        if (Time.deltaTime > 0f) avarageVelocity = Vector3.Lerp(avarageVelocity, (transform.position - lastPosition) / Time.deltaTime, 0.2f);
        lastPosition = transform.position;
    }
}

/// <summary>Status bars (fractions 0..1); their sum reaching 1 kills the character.</summary>
public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Curse, Drowsy, Hot }

    public Character character;
    public float[] currentStatuses;
    public int thorns;

    void Awake()
    {
        character = GetComponent<Character>();
        currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
        thorns = 0;
    }

    public float statusSum => currentStatuses.Sum();
    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    void Update()
    {
        if (character.IsLocal && !character.data.dead && statusSum >= 1f) character.photonView.RPC("RPCA_SetDead", RpcTarget.All);
    }

    /// <summary>
    /// Adds amount to one status on the owner (others are asked over the network unless fromRPC); sync pushes the result to
    /// the other clients; ignoreCap lets the status pass 1; allowWhileDead applies it to a dead character.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool sync = true, bool ignoreCap = false, bool allowWhileDead = false)
    {
        if (character.data.dead && !allowWhileDead) return false;
        if (!fromRPC && !character.IsLocal) { photonView.RPC("RPC_AddStatus", photonView.Owner, (int)statusType, amount); return true; }
        int index = (int)statusType;
        currentStatuses[index] = Mathf.Clamp(currentStatuses[index] + amount, 0f, ignoreCap ? float.MaxValue : 1f);
        if (playEffects && amount != 0f) Debug.Log(character.characterName + ": " + statusType + (amount > 0f ? " +" : " ") + Mathf.RoundToInt(amount * 100f) + "%");
        if (sync && character.IsLocal) PushStatuses(null);
        return true;
    }

    [PunRPC]
    void RPC_AddStatus(int statusType, float amount) => AddStatus((STATUSTYPE)statusType, amount, true, true, true, false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddThorn(Vector3 position, int count) => AddThorn(count, (ushort)0, false);

    /// <summary>Thorns stuck in the character; each one hurts a little.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddThorn(int count, ushort thornID, bool fromRPC)
    {
        thorns += count;
        AddStatus(STATUSTYPE.Injury, 0.025f * count, fromRPC, true, true, false, false);
    }

    /// <summary>Adds each delta to the status with the same index (negative heals), clamped to 0..1.</summary>
    public void ApplyStatusesFromFloatArray(float[] deltas)
    {
        var changes = new List<string>();
        for (int i = 0; i < currentStatuses.Length && i < deltas.Length; i++)
        {
            float before = currentStatuses[i];
            currentStatuses[i] = Mathf.Clamp01(before + deltas[i]);
            if (currentStatuses[i] != before) changes.Add((STATUSTYPE)i + " " + Mathf.RoundToInt(before * 100f) + "% -> " + Mathf.RoundToInt(currentStatuses[i] * 100f) + "%");
        }
        if (changes.Count != 0) Debug.Log(character.characterName + ": " + string.Join(", ", changes));
    }

    [PunRPC]
    public void RPC_ApplyStatusesFromFloatArray(float[] deltas) => ApplyStatusesFromFloatArray(deltas);

    /// <summary>Sends the owner's statuses to target, or to everyone else when target is null.</summary>
    public void PushStatuses(Photon.Realtime.Player target = null)
    {
        float[] copy = (float[])currentStatuses.Clone();
        if (target == null) photonView.RPC("RPC_SyncStatuses", RpcTarget.Others, copy);
        else photonView.RPC("RPC_SyncStatuses", target, copy);
    }

    [PunRPC]
    void RPC_SyncStatuses(float[] values) { for (int i = 0; i < currentStatuses.Length && i < values.Length; i++) currentStatuses[i] = values[i]; }

    /// <summary>Turns the character to stone at once: fully petrified characters die.</summary>
    [PunRPC]
    public void RPC_PetrifyInstantly()
    {
        character.data.petrifyAmount = 100f;
        if (character.IsLocal && !character.data.dead) character.photonView.RPC("RPCA_SetDead", RpcTarget.All);
    }
}

/// <summary>The item in hand: the owner spawns it from the selected slot; drops go through DropItemRpc to everyone.</summary>
public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    void Awake() { character = GetComponent<Character>(); currentSelectedSlot = Optionable<byte>.None; }

    void Update()
    {
        if (!photonView.IsMine || character.data.dead) return;
        for (int i = 0; i < 3; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) EquipSlot(currentSelectedSlot.IsSome && currentSelectedSlot.Value == i ? Optionable<byte>.None : Optionable<byte>.Some((byte)i));
        if (Input.GetKeyDown(KeyCode.Alpha4)) EquipSlot(Optionable<byte>.Some(250));
        DoUsing();
        DoDropping();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoUsing()
    {
        Item item = character.data.currentItem;
        if (item == null) return;
        if (Input.GetMouseButtonDown(0)) item.StartUsePrimary();
        else if (Input.GetMouseButton(0)) item.ContinueUsePrimary();
    }

    /// <summary>Q drops the held item in front of the character; Mouse1 throws it with full charge (forward and up).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoDropping()
    {
        Item item = character.data.currentItem;
        bool toss = Input.GetMouseButtonDown(1);
        if (!(Input.GetKeyDown(KeyCode.Q) || toss) || item == null || currentSelectedSlot.IsNone || !item.UIData.canDrop) return;
        byte slotID = currentSelectedSlot.Value;
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Vector3 position = transform.position + transform.forward * 0.8f + Vector3.up * 0.3f;
        Vector3 velocity = toss ? transform.forward * 5f + Vector3.up * 2.5f : transform.forward * 2f;
        photonView.RPC("DropItemRpc", RpcTarget.All, toss ? 1f : 0f, slotID, position, velocity, transform.rotation, slot.data, false);
    }

    /// <summary>Owner: puts the held item away and takes the item of slotID (None: empty hands) in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        if (!photonView.IsMine) return;
        Item held = character.data.currentItem;
        if (held != null) { held.OnStash(); DestroyHeldItem(); }
        currentSelectedSlot = slotID;
        if (slotID.IsNone) return;
        ItemSlot slot = character.player.GetItemSlot(slotID.Value);
        if (slot == null || slot.IsEmpty()) return;
        if (slot.data == null) { slot.data = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(slot.data); }
        PhotonNetwork.Instantiate(slot.GetPrefabName(), character.HandPosition, transform.rotation, 0,
            new object[] { photonView.ViewID, slotID.Value, slot.data.guid.ToString("N") });
    }

    /// <summary>The master client gave this player an item in slotID: take it in hand.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID) => EquipSlot(Optionable<byte>.Some(slotID));

    /// <summary>Owner: removes the item object in hand (the slot keeps the item).</summary>
    [PunRPC]
    public void DestroyHeldItemRpc() => DestroyHeldItem();

    void DestroyHeldItem()
    {
        Item held = character.data.currentItem;
        if (held == null) return;
        character.data.currentItem = null;
        if (held.photonView.IsMine) PhotonNetwork.Destroy(held.gameObject);
    }

    /// <summary>Owner: the held item is used up (eaten, exploded, broken).</summary>
    public void ConsumeHeldItem()
    {
        if (!photonView.IsMine) return;
        if (currentSelectedSlot.IsSome) character.player.EmptySlot(currentSelectedSlot, true);
        DestroyHeldItem();
    }

    /// <summary>A slot was emptied: the owner lets go of the item object taken from it.</summary>
    internal void OnSlotEmptied(byte slotID)
    {
        if (!photonView.IsMine || currentSelectedSlot.IsNone || currentSelectedSlot.Value != slotID) return;
        DestroyHeldItem();
        currentSelectedSlot = Optionable<byte>.None;
    }

    /// <summary>Owner after an inventory sync: the item in hand must match the selected slot.</summary>
    internal void AfterInventorySync(bool reequip)
    {
        if (!photonView.IsMine || currentSelectedSlot.IsNone) return;
        ItemSlot slot = character.player.GetItemSlot(currentSelectedSlot.Value);
        Item held = character.data.currentItem;
        if (slot == null || slot.IsEmpty()) { DestroyHeldItem(); currentSelectedSlot = Optionable<byte>.None; }
        else if (reequip || held == null || held.data == null || slot.data == null || held.data.guid != slot.data.guid) EquipSlot(currentSelectedSlot);
    }

    Item PrefabFor(ItemSlot slot)
    {
        if (slot != null && !slot.IsEmpty()) return slot.prefab;
        Item held = character.data.currentItem;
        return held != null && ItemDatabase.TryGetItem(held.itemID, out Item prefab) ? prefab : null;
    }

    /// <summary>Everyone: the item of slotID leaves the inventory; the master client puts it on the ground.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPosition, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool kinematic)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        Item prefab = PrefabFor(slot);
        if (slot != null && !slot.IsEmpty()) character.player.EmptySlot(Optionable<byte>.Some(slotID), false);
        else OnSlotEmptied(slotID);
        if (PhotonNetwork.IsMasterClient && prefab != null)
            Item.SpawnOnGround(prefab, itemInstanceData, spawnPosition, rotation, velocity * (1f + throwCharge), kinematic);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Item prefab = slot.prefab;
        ItemInstanceData instanceData = slot.data;
        character.player.EmptySlot(Optionable<byte>.Some(slotID), false);
        if (PhotonNetwork.IsMasterClient) Item.SpawnOnGround(prefab, instanceData, spawnPosition, Quaternion.identity, Vector3.zero, false);
    }

    /// <summary>Owner: drops every item around the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(bool includeBackpack)
    {
        if (!photonView.IsMine) return;
        int index = 0;
        foreach (byte id in new byte[] { 0, 1, 2, 3, 250 })
        {
            if (id == 3 && !includeBackpack) continue;
            ItemSlot slot = character.player.GetItemSlot(id);
            if (slot == null || slot.IsEmpty()) continue;
            Vector3 position = transform.position + Quaternion.Euler(0, 72 * index++, 0) * Vector3.forward * 0.7f + Vector3.up * 0.3f;
            photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, id, position);
        }
    }
}

/// <summary>The inventory: three hotbar slots, the backpack slot (3) and the temporary hand slot (250).</summary>
public class Player : MonoBehaviourPun
{
    public static Player localPlayer;
    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    public Character character;

    void Awake()
    {
        itemSlots = new[] { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
        backpackSlot = new BackpackSlot(3);
        tempFullSlot = new ItemSlot(250);
        character = GetComponent<Character>();
        if (photonView.IsMine) localPlayer = this;
    }

    void OnDestroy() { if (ReferenceEquals(localPlayer, this)) localPlayer = null; }

    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : slotID == backpackSlot.itemSlotID ? backpackSlot : slotID == tempFullSlot.itemSlotID ? tempFullSlot : null;

    /// <summary>Puts one item into the first free hotbar slot (else the hand slot) and tells the other clients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        if (prefab is Backpack) slot = backpackSlot.IsEmpty() ? backpackSlot : null;
        else if (prefab.UIData.canPocket) slot = itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null && tempFullSlot.IsEmpty()) slot = tempFullSlot;
        if (slot == null) return false;
        if (instanceData == null) instanceData = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(instanceData);
        slot.SetItem(prefab, instanceData);
        SyncInventory(false);
        return true;
    }

    /// <summary>Empties one slot; sync also tells the other clients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmptySlot(Optionable<byte> slotID, bool sync)
    {
        if (slotID.IsNone) return;
        ItemSlot slot = GetItemSlot(slotID.Value);
        if (slot == null) return;
        slot.EmptyOut();
        character.refs.items.OnSlotEmptied(slotID.Value);
        if (sync) SyncInventory(false);
    }

    public void SyncInventory(bool forceSync)
    {
        byte[] payload = IBinarySerializable.ToManagedArray(new InventorySyncData(itemSlots, backpackSlot, tempFullSlot));
        photonView.RPC("SyncInventoryRPC", RpcTarget.Others, payload, forceSync);
    }

    /// <summary>Replaces this copy of the inventory; forceSync makes the owner take the selected slot's item in hand again.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        var sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        for (int i = 0; i < itemSlots.Length && i < sync.slots.Length; i++) InventorySyncData.Apply(sync.slots[i], itemSlots[i]);
        InventorySyncData.Apply(sync.backpack, backpackSlot);
        InventorySyncData.Apply(sync.temp, tempFullSlot);
        character.refs.items.AfterInventorySync(forceSync);
    }
}

public static class PlayerHandler
{
    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        character = Character.AllCharacters.FirstOrDefault(c => c != null && c.photonView != null && c.photonView.OwnerActorNr == actorNumber);
        return character != null;
    }

    public static Character GetPlayerCharacter(Photon.Realtime.Player player) => player != null && TryGetCharacter(player.ActorNumber, out Character c) ? c : null;
}

/// <summary>Local input: W/A/S/D step the character one metre per frame held (world axes, W = +z).</summary>
public class CharacterMovement : MonoBehaviourPun
{
    public float stepMetres = 1f;
    Character character;

    void Awake() { character = GetComponent<Character>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!character.IsLocal || character.data.dead || character.data.isCarried || character.data.fallSeconds > 0f) return;
        Vector3 direction = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) direction += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) direction += Vector3.back;
        if (Input.GetKey(KeyCode.A)) direction += Vector3.left;
        if (Input.GetKey(KeyCode.D)) direction += Vector3.right;
        if (direction == Vector3.zero) return;
        transform.rotation = Quaternion.LookRotation(direction);
        transform.position += direction.normalized * stepMetres;
    }
}

public class CharacterInput : MonoBehaviourPun
{
    public bool interactIsPressed;
    void Update() { interactIsPressed = photonView.IsMine && Input.GetKey(KeyCode.E); }
}

/// <summary>The owner sends its pose to the others (on change, and every two seconds for late joiners).</summary>
public class CharacterSyncer : MonoBehaviourPun
{
    public float interval = 0.1f;
    float next, lastSent;
    Vector3 sentPosition;
    Quaternion sentRotation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!photonView.IsMine || !PhotonNetwork.InRoom || Time.unscaledTime < next) return;
        next = Time.unscaledTime + interval;
        if (transform.position == sentPosition && Quaternion.Angle(transform.rotation, sentRotation) < 0.01f && Time.unscaledTime - lastSent < 2f) return;
        sentPosition = transform.position; sentRotation = transform.rotation; lastSent = Time.unscaledTime;
        photonView.RPC("RPCA_SyncPose", RpcTarget.Others, sentPosition, sentRotation);
    }

    [PunRPC]
    void RPCA_SyncPose(Vector3 position, Quaternion rotation) { transform.position = position; transform.rotation = rotation; }
}

public class CharacterClimbing : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAnyClimbing()
    {
        CharacterData data = GetComponent<CharacterData>();
        data.isClimbing = data.isRopeClimbing = data.isVineClimbing = false;
    }
}

/// <summary>A carrier holds its rider on its back; the rider's owner keeps the rider there.</summary>
public class CharacterCarrying : MonoBehaviourPun
{
    public Character character, carriedPlayer;

    void Awake() { character = GetComponent<Character>(); carriedPlayer = null; }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartCarry(PhotonView target)
    {
        Character rider = target == null ? null : target.GetComponent<Character>();
        if (rider == null || rider == character) return;
        carriedPlayer = rider;
        rider.data.carrier = character;
        rider.data.isCarried = true;
        Debug.Log(character.characterName + " carries " + rider.characterName + ".");
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Drop()
    {
        if (carriedPlayer != null) { carriedPlayer.data.carrier = null; carriedPlayer.data.isCarried = false; Debug.Log(character.characterName + " puts " + carriedPlayer.characterName + " down."); }
        carriedPlayer = null;
    }

    void LateUpdate()
    {
        if (carriedPlayer != null && carriedPlayer.IsLocal) carriedPlayer.transform.position = transform.position - transform.forward * 0.4f + Vector3.up * 0.6f;
        // A rider whose carrier is gone (its player left) is let go where it is.
        if (character.data.isCarried && character.data.carrier == null) { character.data.isCarried = false; character.data.carrier = null; Debug.Log(character.characterName + " is let go: the carrier is gone."); }
    }
}

/// <summary>Interacting with another character while holding food or a medkit feeds it to them.</summary>
public class CharacterInteractible : MonoBehaviourPun, IInteractibleConstant
{
    public Character character;
    public Character lastInteractor;

    void Awake() { character = GetComponent<Character>(); }

    public Vector3 Center() => character.Center;
    public string GetInteractionText() => "feed " + character.characterName;
    public bool IsInteractible(Character interactor) => interactor != character && IsSecondaryInteractible(interactor);
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSecondaryInteractible(Character interactor)
    {
        Item held = interactor == null ? null : interactor.data.currentItem;
        return held != null && held.CanUseSecondary() && !character.data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) { lastInteractor = interactor; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        Item held = interactor == null ? null : interactor.data.currentItem;
        if (held == null || !IsSecondaryInteractible(interactor)) return;
        held.photonView.RPC("SendFeedDataRPC", RpcTarget.All, interactor.photonView.ViewID, character.photonView.ViewID);
    }
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    void Awake()
    {
        partDict = new Dictionary<BodypartType, Bodypart>();
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true)) partDict[part.partType] = part;
    }
}

/// <summary>Middle mouse pings a point in front of the character for everyone.</summary>
public class PointPinger : MonoBehaviourPun
{
    public Character character;
    public Vector3 lastPing;

    void Awake() { character = GetComponent<Character>(); }

    void Update() { if (character.IsLocal && Input.GetKeyDown(KeyCode.Mouse2)) DoPing(character.Center + character.transform.forward * 5f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoPing(Vector3 point) => photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, point);

    [PunRPC]
    void ReceivePoint_Rpc(Vector3 point) { lastPing = point; Debug.Log(character.characterName + " pinged " + point); }
}

/// <summary>The visible ghost of a dead player; it watches a target character.</summary>
public class PlayerGhost : MonoBehaviourPun
{
    public PhotonView m_view;
    public Character m_owner, m_target;

    public float hoverHeight = 2f;

    void Awake() { m_view = photonView; }

    /// <summary>The ghost hovers above the character it watches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_target != null) transform.position = m_target.Center + Vector3.up * hoverHeight;
    }

    [PunRPC]
    public void RPCA_InitGhost(PhotonView owner, PhotonView target)
    {
        m_owner = owner == null ? null : owner.GetComponent<Character>();
        if (m_owner != null) m_owner.Ghost = this;
        RPCA_SetTarget(target);
    }

    [PunRPC]
    public void RPCA_SetTarget(PhotonView target) { m_target = target == null ? null : target.GetComponent<Character>(); }

    void OnDestroy() { if (m_owner != null && ReferenceEquals(m_owner.Ghost, this)) m_owner.Ghost = null; }
}
