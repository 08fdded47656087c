// Stand-in for the game's items: prefabs in the item database, instance data, slots, ground/held items and item behaviours.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public enum ItemState { Ground, Held, InBackpack }

/// <summary>Per-instance data of one item (survives pickup and drop); identified by its guid.</summary>
public class ItemInstanceData
{
    public Guid guid;
    /// <summary>Network time when a lit dynamite wick burns out (0: not lit); kept per client, set by the lighting RPC.</summary>
    public double wickBurnsOutAt;
    public ItemInstanceData(Guid guid) { this.guid = guid; }
    public override string ToString() => guid.ToString("N");
}

public static class ItemInstanceDataHandler
{
    static readonly Dictionary<Guid, ItemInstanceData> known = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData data) { if (data != null) known[data.guid] = data; }
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data) => known.TryGetValue(guid, out data);
    /// <summary>The registered data for guid, registering a new one when unknown.</summary>
    public static ItemInstanceData GetOrAdd(Guid guid)
    {
        if (!known.TryGetValue(guid, out ItemInstanceData data)) known[guid] = data = new ItemInstanceData(guid);
        return data;
    }
}

/// <summary>All item prefabs by id; names are the prefab (GameObject) names.</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = Instance == null ? null : Instance.itemLookup.Values.FirstOrDefault(i => i != null && i.gameObject.name == prefabName);
        return item != null;
    }
}

[Serializable]
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public ItemSlot(byte id) { itemSlotID = id; }
    public bool IsEmpty() => prefab == null;
    public void SetItem(Item itemPrefab, ItemInstanceData instanceData) { prefab = itemPrefab; data = itemPrefab == null ? null : instanceData; }
    public void EmptyOut() => SetItem(null, null);
    public string GetPrefabName() => prefab == null ? "" : prefab.gameObject.name;
    public override string ToString() => "slot " + itemSlotID + ": " + (IsEmpty() ? "empty" : GetPrefabName() + " " + data);
}

[Serializable]
public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte id) : base(id) { }
}

/// <summary>A player's whole inventory as sent in SyncInventoryRPC: item id (ushort.MaxValue = empty) and guid per slot.</summary>
public class InventorySyncData : IBinarySerializable
{
    public struct SlotData { public ushort itemID; public Guid guid; }
    public SlotData[] slots = new SlotData[0];
    public SlotData backpack, temp;

    public InventorySyncData() { }
    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        slots = itemSlots.Select(Read).ToArray();
        backpack = Read(backpackSlot);
        temp = Read(tempFullSlot);
    }

    static SlotData Read(ItemSlot slot) => slot == null || slot.IsEmpty()
        ? new SlotData { itemID = ushort.MaxValue }
        : new SlotData { itemID = slot.prefab.itemID, guid = slot.data == null ? Guid.Empty : slot.data.guid };

    /// <summary>Writes one slot back (unknown ids empty it).</summary>
    public static void Apply(SlotData source, ItemSlot slot)
    {
        if (slot == null) return;
        if (source.itemID == ushort.MaxValue || !ItemDatabase.TryGetItem(source.itemID, out Item prefab)) { slot.EmptyOut(); return; }
        slot.SetItem(prefab, source.guid == Guid.Empty ? null : ItemInstanceDataHandler.GetOrAdd(source.guid));
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteInt(slots.Length);
        foreach (SlotData slot in slots.Concat(new[] { backpack, temp })) { serializer.WriteUshort(slot.itemID); serializer.WriteBytes(slot.guid.ToByteArray()); }
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        int count = deserializer.ReadInt();
        var all = new SlotData[count + 2];
        for (int i = 0; i < all.Length; i++) all[i] = new SlotData { itemID = deserializer.ReadUShort(), guid = new Guid(deserializer.ReadBytes()) };
        slots = all.Take(count).ToArray(); backpack = all[count]; temp = all[count + 1];
    }
}

/// <summary>One item object: lying on the ground (a room object) or held in a character's hand (owned by the holder).</summary>
public class Item : MonoBehaviourPun, IInteractible
{
    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public bool canPocket = true;
        public bool canDrop = true;
        public bool canBackpack = true;
    }

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public ItemState itemState = ItemState.Ground;
    public Character holderCharacter;
    public Rigidbody rig;
    public bool blockInteraction;
    bool pickedUp, landed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        rig = GetComponent<Rigidbody>();
        pickedUp = false;
        data = null;
        SetState(ItemState.Ground);
        // Instantiation data [holder view id, slot id, guid "N"] marks an item spawned into a hand.
        object[] spawn = photonView == null ? null : photonView.InstantiationData;
        if (spawn != null && spawn.Length == 3 && spawn[0] is int holderView && spawn[2] is string guid && Guid.TryParseExact(guid, "N", out Guid id))
        {
            data = ItemInstanceDataHandler.GetOrAdd(id);
            Character holder = PhotonView.Find(holderView)?.GetComponent<Character>();
            if (holder != null) SetHeld(holder);
        }
    }

    void SetHeld(Character holder)
    {
        SetState(ItemState.Held, holder);
        holder.data.currentItem = this;
        transform.position = holder.HandPosition;
    }

    /// <summary>Sets where the item is: on the ground (physics on) or held by holder (kinematic).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState state, Character holder = null)
    {
        itemState = state;
        holderCharacter = state == ItemState.Held ? holder : null;
        if (rig != null) rig.isKinematic = state != ItemState.Ground;
    }

    void Update()
    {
        if (itemState != ItemState.Held) return;
        if (holderCharacter == null) { if (photonView.IsMine) PhotonNetwork.Destroy(gameObject); return; }
        transform.position = holderCharacter.HandPosition;
        transform.rotation = holderCharacter.transform.rotation;
    }

    /// <summary>
    /// A loose ground item falls (gravity, no drag) on its controller until it reaches the collider below it; then it rests
    /// there for everyone (RPC_Landed).
    /// </summary>
    void LateUpdate()
    {
        if (itemState != ItemState.Ground || rig == null || rig.isKinematic || landed || !photonView.IsMine) return;
        Vector3 from = transform.position, velocity = rig.linearVelocity + Physics.gravity * Time.deltaTime, to = from + velocity * Time.deltaTime;
        bool floor = Physics.Raycast(new Vector3(to.x, from.y + 0.01f, to.z), Vector3.down, out RaycastHit hit);
        if (floor && to.y > hit.point.y) { transform.position = to; rig.linearVelocity = velocity; return; }
        rig.linearVelocity = Vector3.zero;
        photonView.RPC("RPC_Landed", RpcTarget.All, floor ? hit.point : to, velocity.magnitude);
    }

    [PunRPC]
    void RPC_Landed(Vector3 position, float speed)
    {
        landed = true;
        transform.position = position;
        if (rig != null) rig.linearVelocity = Vector3.zero;
        Debug.Log(gameObject.name + " landed at " + position + " (" + speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m/s)");
        Breakable breakable = GetComponent<Breakable>();
        if (breakable != null && photonView.IsMine) breakable.Landed(speed);
    }

    void OnDestroy()
    {
        if (holderCharacter != null && holderCharacter.data != null && holderCharacter.data.currentItem == this) holderCharacter.data.currentItem = null;
    }

    public Vector3 Center() => transform.position;
    public string GetInteractionText() => "pick up " + (UIData.itemName != "" ? UIData.itemName : gameObject.name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => itemState == ItemState.Ground && !blockInteraction && !pickedUp && interactor != null && !interactor.data.dead;

    /// <summary>Asks the master client for the item; it answers with OnPickupAccepted or DenyPickupRPC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor == null || itemState != ItemState.Ground) return;
        photonView.RPC("RequestPickup", RpcTarget.MasterClient, interactor.photonView);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        Character character = characterView == null ? null : characterView.GetComponent<Character>();
        if (character == null || character.player == null || pickedUp || itemState != ItemState.Ground) return;
        if (character.player.AddItem(itemID, data, out ItemSlot slot) && slot != null)
        {
            pickedUp = true;
            character.refs.items.photonView.RPC("OnPickupAccepted", characterView.Owner, slot.itemSlotID);
            PhotonNetwork.Destroy(gameObject);
        }
        else photonView.RPC("DenyPickupRPC", characterView.Owner);
    }

    [PunRPC]
    public void DenyPickupRPC() => Debug.Log("Pickup of " + gameObject.name + " denied.");

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        ItemInstanceDataHandler.AddInstanceData(instanceData);
    }

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) => photonView.RPC("SetKinematicRPC", RpcTarget.All, value, position, rotation);

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        if (rig != null) rig.isKinematic = value;
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>Primary use (mouse 0) runs the item's actions for its holder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        if (holderCharacter == null) return;
        foreach (ItemActionBase action in GetComponents<ItemActionBase>()) action.RunAction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueUsePrimary()
    {
        if (holderCharacter == null) return;
        foreach (ItemActionBase action in GetComponents<ItemActionBase>()) action.RunHeld();
    }

    /// <summary>Secondary use feeds the item to another player (food, medkits).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseSecondary() => holderCharacter != null && GetComponent<Action_ModifyStatus>() != null;

    /// <summary>Gives this item's effect to the target; the giver's owner consumes the item.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void SendFeedDataRPC(int giverViewID, int targetViewID)
    {
        Character giver = PhotonView.Find(giverViewID)?.GetComponent<Character>();
        Character target = PhotonView.Find(targetViewID)?.GetComponent<Character>();
        if (target != null && target.IsLocal) foreach (Action_ModifyStatus effect in GetComponents<Action_ModifyStatus>()) effect.Apply(target);
        if (giver != null && giver.IsLocal && giver.data.currentItem == this) giver.refs.items.ConsumeHeldItem();
    }

    /// <summary>Called when the held item is put away into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStash()
    {
        Lantern lantern = GetComponent<Lantern>();
        if (lantern != null) lantern.SnuffLantern();
    }

    /// <summary>Removes this item for good: a held item leaves its holder's slot, a ground item is destroyed (by its controller).</summary>
    public void Consume()
    {
        if (itemState == ItemState.Held && holderCharacter != null) { if (holderCharacter.IsLocal) holderCharacter.refs.items.ConsumeHeldItem(); }
        else if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }

    /// <summary>Master client: spawns prefab on the ground as a room object carrying data.</summary>
    public static Item SpawnOnGround(Item prefab, ItemInstanceData instanceData, Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic)
    {
        GameObject created = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, position, rotation, true);
        Item item = created == null ? null : created.GetComponent<Item>();
        if (item == null) return null;
        if (instanceData != null) item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, instanceData);
        item.SetKinematicNetworked(kinematic, position, rotation);
        if (item.rig != null) item.rig.linearVelocity = velocity;
        return item;
    }
}

public class Backpack : Item { }

/// <summary>What using an item does; components on item prefabs.</summary>
public class ItemActionBase : MonoBehaviourPun
{
    protected Item item => GetComponent<Item>();
    public virtual void RunAction() { }
    public virtual void RunHeld() { }
}

/// <summary>Consumable effect: changes one status of the user (negative heals) and uses the item up.</summary>
public class Action_ModifyStatus : ItemActionBase
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float change;

    public void Apply(Character target) => target.refs.afflictions.AddStatus(statusType, change, false, true, true, false, false);

    public override void RunAction()
    {
        Character holder = item.holderCharacter;
        if (holder == null || !holder.IsLocal) return;
        Apply(holder);
        holder.refs.items.ConsumeHeldItem();
    }
}

public class Action_ToggleLantern : ItemActionBase
{
    public override void RunAction() { Lantern lantern = GetComponent<Lantern>(); if (lantern != null) photonView.RPC("LightLantern", RpcTarget.All, !lantern.lit); }
}

/// <summary>Would sync rigidbody poses; the stand-in has no physics to sync.</summary>
public class ItemPhysicsSyncer : MonoBehaviourPun { }

/// <summary>A lantern burns fuel while lit; its light follows the lit state.</summary>
public class Lantern : MonoBehaviourPun
{
    public bool activeByDefault;
    public Light lanternLight;
    public ParticleSystem lightParticle;
    public float fuel = 1f;
    public float secondsOfFuel = 600f;
    public float baseIntensity = 1f;
    public bool lit { get; private set; }

    void Awake()
    {
        lanternLight = GetComponentInChildren<Light>(true);
        lightParticle = GetComponentInChildren<ParticleSystem>(true);
        fuel = 1f;
        lit = activeByDefault;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        updated = true;
        if (lit) UpdateFuel();
        if (lanternLight != null) { lanternLight.enabled = lit; lanternLight.intensity = baseIntensity; }
        if (lightParticle != null) { if (lit) lightParticle.Play(); else lightParticle.Stop(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateFuel()
    {
        fuel = Mathf.Max(0f, fuel - Time.deltaTime / secondsOfFuel);
        if (fuel <= 0f) SnuffLantern();
    }

    /// <summary>Logs how the lantern shines (its light as this frame's updates left it) whenever that changes.</summary>
    void LateUpdate()
    {
        if (!updated) return;
        string shine = lit && lanternLight != null
            ? "shines: range " + lanternLight.range.ToString("0.##", CultureInfo.InvariantCulture) + " m, intensity " + lanternLight.intensity.ToString("0.##", CultureInfo.InvariantCulture)
            : "is dark";
        if (shine == told) return;
        if (told != null || lit) { Item item = GetComponent<Item>(); Debug.Log((item != null && item.holderCharacter != null ? item.holderCharacter.characterName + "'s lantern " : "Lantern on the ground ") + shine + "."); }
        told = shine;
    }
    string told;
    bool updated;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void LightLantern(bool value) { lit = value && fuel > 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnuffLantern() => LightLantern(false);
}

/// <summary>Dynamite: primary use lights the wick; it explodes when the fuse has burnt, hurting characters nearby.</summary>
public class Dynamite : ItemActionBase
{
    public float fuseSeconds = 5f, explosionRadius = 6f, maxInjury = 0.6f;
    public bool lit;
    public Vector3 sparkPosition;
    float fuse;

    public override void RunAction() => TestLightWick();

    /// <summary>Lights the wick at the local character's hip (where the lighter is).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestLightWick()
    {
        Character local = Character.localCharacter;
        Bodypart hip = local.refs.ragdoll.partDict[BodypartType.Hip];
        sparkPosition = hip.transform.position;
        if (!lit) LightFlare();
    }

    public void LightFlare() { if (!lit) photonView.RPC("RPC_LightWick", RpcTarget.All); }

    /// <summary>The wick's end is kept in the instance data too, so the stick burns on after a drop or throw (a new item object).</summary>
    [PunRPC]
    void RPC_LightWick()
    {
        lit = true; fuse = fuseSeconds;
        Item item = GetComponent<Item>();
        if (item.data != null) item.data.wickBurnsOutAt = PhotonNetwork.Time + fuseSeconds;
    }

    void Update()
    {
        Item item = GetComponent<Item>();
        if (!lit && item.data != null && item.data.wickBurnsOutAt > 0) { lit = true; fuse = (float)(item.data.wickBurnsOutAt - PhotonNetwork.Time); }
        if (!lit || !photonView.IsMine) return;
        fuse -= Time.deltaTime;
        if (fuse > 0f) return;
        lit = false;
        photonView.RPC("RPC_Explode", RpcTarget.All, transform.position);
        GetComponent<Item>().Consume();
    }

    [PunRPC]
    void RPC_Explode(Vector3 position)
    {
        Debug.Log("Dynamite exploded at " + position + ".");
        Character local = Character.localCharacter;
        if (local == null || local.data.dead) return;
        float distance = Vector3.Distance(local.Center, position);
        if (distance < explosionRadius) local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, maxInjury * (1f - distance / explosionRadius), false, true, true, false, false);
    }
}

/// <summary>Breaks (is destroyed) when it lands too fast, or when Break is called.</summary>
public class Breakable : MonoBehaviourPun
{
    public float breakSpeed = 8f;
    public bool broken;

    /// <summary>The item's controller: it hit the ground at speed.</summary>
    public void Landed(float speed) { if (speed >= breakSpeed) Break(); }

    public void Break() { if (!broken) photonView.RPC("RPC_BroadcastBreak", RpcTarget.All); }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_BroadcastBreak()
    {
        if (broken) return;
        broken = true;
        Debug.Log(gameObject.name + " broke.");
        GetComponent<Item>()?.Consume();
    }
}

/// <summary>Luggage opens once when interacted with: the master client spills its items on the ground in front of it.</summary>
public class Luggage : MonoBehaviourPun, IInteractible
{
    public bool opened;
    public string[] contents = { "Airplane Food", "FirstAidKit", "Dynamite" };
    public Vector3 Center() => transform.position;
    public string GetInteractionText() => "open";
    public bool IsInteractible(Character interactor) => !opened;
    public void Interact(Character interactor) { if (!opened) photonView.RPC("RPC_Open", RpcTarget.MasterClient); }

    [PunRPC]
    void RPC_Open()
    {
        if (opened) return;
        photonView.RPC("RPC_Opened", RpcTarget.All);
        for (int i = 0; i < contents.Length; i++)
            if (ItemDatabase.TryGetItem(contents[i], out Item prefab))
                Item.SpawnOnGround(prefab, null, transform.position + transform.right * ((i - (contents.Length - 1) / 2f) * 0.8f) + transform.forward * 0.7f + Vector3.up * 0.3f, transform.rotation, Vector3.zero, false);
    }

    [PunRPC]
    void RPC_Opened() { opened = true; Debug.Log(gameObject.name + " opened."); }
}
