// Stand-in for the SymbioticGhost mod: what a ghost does with items (haul, hand slot, feeding, held item HUD, pings).
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Zorro.Core;

namespace SymbioticGhost
{
    internal static class GhostLook
    {
        internal const float Reach = 5f, Cone = 12f;

        internal static bool LocalGhost(out Character local)
        {
            local = Character.localCharacter;
            return local != null && local.data != null && local.data.dead;
        }

        /// <summary>The transform the ghost looks through: the main camera, else the spectator camera.</summary>
        internal static Transform Eye()
        {
            if (MainCamera.instance != null) return MainCamera.instance.transform;
            var spectator = Singleton<MainCameraMovement>.Instance;
            return spectator == null ? null : spectator.transform;
        }

        /// <summary>The candidate nearest to the eye's forward line, within Reach metres and Cone degrees.</summary>
        internal static T Looked<T>(T[] candidates, Func<T, Vector3> position, Func<T, bool> allowed) where T : class
        {
            Transform eye = Eye(); if (eye == null) return null;
            T best = null; float bestAngle = Cone;
            foreach (T candidate in candidates)
            {
                if (candidate == null || !allowed(candidate)) continue;
                Vector3 to = position(candidate) - eye.position;
                if (to.magnitude > Reach) continue;
                float angle = Vector3.Angle(eye.forward, to);
                if (angle <= bestAngle) { bestAngle = angle; best = candidate; }
            }
            return best;
        }
    }

    /// <summary>A dead local player picks up (E) the item it looks at, drops (Q) or uses what it holds.</summary>
    public class GhostItemHaul : MonoBehaviour
    {
        private void Update()
        {
            if (!GhostLook.LocalGhost(out Character local)) return;
            if (Input.GetKeyDown(KeyCode.E)) TryPickupLookedItem();
            if (Input.GetKeyDown(KeyCode.Q)) DropHeldItem(local);
            // The game's own item input stops at death; the ghost's use goes through the same DoUsing.
            if (local.data.currentItem != null) AccessTools.Method(typeof(CharacterItems), "DoUsing").Invoke(local.refs.items, null);
        }

        /// <summary>E on a looked-at target: a skeleton revive with a Book of Bones, else the game's own pickup (or open) of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryPickupLookedItem()
        {
            if (!GhostBackpackPatches.GhostInteractionEnabled || !GhostLook.LocalGhost(out Character local)) return false;
            if (GhostBackpackPatches.TryFindSkeletonRevive(out IInteractible body) && GhostBookOfBonesConsume.ConsumeBeforeSkeletonRevive(local))
            {
                local.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, local.transform.position, true, -1);
                return true;
            }
            if (!GhostBackpackPatches.TryFindHaulItemInteractable(out IInteractible target)) return false;
            if (target is Item && (local.player == null || !local.player.tempFullSlot.IsEmpty())) return false;
            target.Interact(local);
            SymbioticGhostPlugin.Log?.LogInfo("Ghost haul: " + target.GetInteractionText());
            return true;
        }

        /// <summary>Pickups allowed for a ghost: ground items that are free, not too heavy, and backpacks only with EnableGhostBackpack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsHaulCandidate(Item item) =>
            Configuration.EnableGhostHaul.Value && item != null && item.itemState == ItemState.Ground && !item.blockInteraction
            && (!(item is Backpack) || Configuration.EnableGhostBackpack.Value)
            && (item.rig == null || item.rig.mass <= Configuration.MaxGhostHaulDisplayWeight.Value);

        /// <summary>Drops what the character holds (or has in its hand slot) where it holds it, for everyone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DropHeldItem(Character character)
        {
            if (character == null || character.player == null || character.refs == null || character.refs.items == null) return;
            if (!GhostBackpackPatches.TryGetGhostHoldPosePublic(character, out Vector3 position, out Quaternion rotation)) { position = character.HandPosition; rotation = character.transform.rotation; }
            CharacterItems items = character.refs.items;
            Item held = character.data.currentItem;
            if (held != null && items.currentSelectedSlot.IsSome)
            {
                ItemSlot slot = character.player.GetItemSlot(items.currentSelectedSlot.Value);
                if (slot == null || slot.IsEmpty()) return;
                items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, slot.itemSlotID, position, Vector3.zero, rotation, slot.data, false);
            }
            else if (!character.player.tempFullSlot.IsEmpty()) items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, character.player.tempFullSlot.itemSlotID, position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGUI()
        {
            if (!GhostLook.LocalGhost(out Character local) || !GhostBackpackPatches.GhostInteractionEnabled) return;
            if (GhostBackpackPatches.TryFindHaulItemInteractable(out IInteractible target)) GUILayout.Label("E — " + target.GetInteractionText());
            Item held = local.data.currentItem;
            if (held != null) GUILayout.Label("Q — бросить " + held.gameObject.name + (GhostFeedPatches.CanGhostFeedItem(held) ? " · ПКМ — накормить" : ""));
        }
    }

    /// <summary>Keeps the items that dead characters hold at their ghost's hold pose.</summary>
    public class GhostHeldVisualProxy : MonoBehaviour
    {
        private void LateUpdate()
        {
            foreach (Character c in Character.AllCharacters)
                if (c != null && c.data != null && c.data.dead && c.data.currentItem != null && GhostBackpackPatches.TryGetGhostHoldPosePublic(c, out Vector3 p, out Quaternion r))
                    c.data.currentItem.transform.SetPositionAndRotation(p, r);
        }
    }

    /// <summary>Shows the dead local player's hand slot: the game's slot widget plus a text line.</summary>
    public class GhostHeldItemHud : MonoBehaviour
    {
        public static GhostHeldItemHud Instance { get; private set; }
        private GameObject _root;
        private InventoryItemUI _slotUi;
        private TextMeshProUGUI _label;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Ensure()
        {
            if (Instance != null) return;
            var holder = new GameObject("GhostHeldItemHud");
            DontDestroyOnLoad(holder);
            Instance = holder.AddComponent<GhostHeldItemHud>();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EnsureUi()
        {
            if (_root != null) return true;
            _root = new GameObject("GhostHeldItem", typeof(RectTransform));
            _root.transform.SetParent(transform, false);
            _slotUi = _root.AddComponent<InventoryItemUI>();
            _label = new GameObject("GhostHeldItemText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            _label.transform.SetParent(_root.transform, false);
            _label.fontSize = 22f;
            _root.SetActive(false);
            return _slotUi != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool visible)
        {
            if (_root == null) return;
            _root.SetActive(visible);
            Character local = Character.localCharacter;
            if (visible && _label != null && local != null && local.player != null)
                _label.text = local.player.tempFullSlot.IsEmpty() ? "Руки призрака пусты" : "В руках призрака: " + local.player.tempFullSlot.GetPrefabName();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            bool ready = GhostLook.LocalGhost(out Character local) && local.player != null && !local.player.tempFullSlot.IsEmpty() && EnsureUi();
            SetVisible(ready);
            if (ready) _slotUi.SetItem(local.player.tempFullSlot);
        }
    }

    /// <summary>Ghost-side item rules: ghost state flags, the hand slot for received items, the look targets and the hold pose.</summary>
    [HarmonyPatch]
    public static class GhostBackpackPatches
    {
        public static bool GhostMode => GhostLook.LocalGhost(out _);
        public static bool GhostInteractionEnabled => GhostMode && Configuration.EnableGhostHaul.Value;

        /// <summary>A dead player's pickups go into the hand slot (one item at a time) and are synced to the others.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddItem")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddItemPrefix(Player __instance, ushort itemID, ItemInstanceData instanceData, ref ItemSlot slot, ref bool __result)
        {
            Character character = __instance.character;
            if (character == null || character.data == null || !character.data.dead) return true;
            slot = null; __result = false;
            if (!__instance.tempFullSlot.IsEmpty() || !ItemDatabase.TryGetItem(itemID, out Item prefab) || (prefab is Backpack && !Configuration.EnableGhostBackpack.Value)) return false;
            if (instanceData == null) instanceData = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(instanceData);
            __instance.tempFullSlot.SetItem(prefab, instanceData);
            __instance.SyncInventory(false);
            slot = __instance.tempFullSlot; __result = true;
            return false;
        }

        /// <summary>A ghost does not take part in the living players' interaction; a half-done held interaction is let go.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Interaction), "LateUpdate")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InteractionLateUpdatePrefix(Interaction __instance)
        {
            if (!GhostInteractionEnabled) return true;
            ClearHeldInteract(__instance);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearHeldInteract(Interaction interaction)
        {
            Character local = Character.localCharacter;
            if (interaction == null || (local != null && local.input != null && local.input.interactIsPressed)) return;
            interaction.readyToInteract = true;
            AccessTools.Method(typeof(Interaction), "CancelHeldInteract").Invoke(interaction, new object[] { interaction.currentHeldInteractible });
        }

        /// <summary>The haul candidate the local ghost looks at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindHaulItemInteractable(out IInteractible interactible)
        {
            interactible = GhostLook.Looked(UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => i.transform.position, GhostItemHaul.IsHaulCandidate);
            return interactible != null;
        }

        /// <summary>A ghost holding a Book of Bones that looks at its own body can revive there as a skeleton.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindSkeletonRevive(out IInteractible interactible)
        {
            interactible = null;
            if (!GhostLook.LocalGhost(out Character local) || !GhostBookOfBonesConsume.HoldsBook(local)) return false;
            Character body = GhostLook.Looked(new[] { local }, c => c.Center, c => true);
            interactible = body == null ? null : body.refs.interactible;
            return interactible != null;
        }

        /// <summary>Where a dead character's held item floats: in front of the local camera, or of the remote ghost.</summary>
        public static bool TryGetGhostHoldPosePublic(Character character, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero; rotation = Quaternion.identity;
            if (character == null || character.data == null || !character.data.dead) return false;
            Transform eye = character == Character.localCharacter ? GhostLook.Eye() : character.Ghost != null ? character.Ghost.transform : null;
            if (eye == null) return false;
            position = eye.position + eye.forward * 0.8f - Vector3.up * 0.25f; rotation = eye.rotation;
            return true;
        }

        /// <summary>Shows a held item that was hidden, at the ghost's hold pose.</summary>
        public static void EnsureGhostHeldItemVisible(Item item)
        {
            if (item == null) return;
            item.gameObject.SetActive(true);
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
            if (TryGetGhostHoldPosePublic(item.holderCharacter, out Vector3 p, out Quaternion r)) item.transform.SetPositionAndRotation(p, r);
        }
    }

    /// <summary>A ghost feeds (right mouse) the food or medicine it holds to the living character it looks at.</summary>
    [HarmonyPatch]
    public static class GhostFeedPatches
    {
        public static bool GhostCanFeed => GhostLook.LocalGhost(out Character local) && Configuration.EnableGhostHaul.Value && local.data.currentItem != null;

        [HarmonyPrefix, HarmonyPatch(typeof(CharacterItems), "DoUsing")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DoUsingPrefix(CharacterItems __instance)
        {
            Character feeder = __instance.character;
            if (feeder == null || feeder != Character.localCharacter || !feeder.data.dead) return true;
            if (!GhostCanFeed || !Input.GetMouseButtonDown(1)) return true;
            Item held = feeder.data.currentItem;
            CharacterInteractible target = GhostLook.Looked(UnityEngine.Object.FindObjectsByType<CharacterInteractible>(FindObjectsSortMode.None), c => c.character.Center, c => IsValidGhostFeedTarget(c, feeder));
            if (target != null && CanGhostFeedItem(held)) held.photonView.RPC("SendFeedDataRPC", RpcTarget.All, feeder.photonView.ViewID, target.character.photonView.ViewID);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidGhostFeedTarget(CharacterInteractible target, Character feeder) =>
            target != null && target.character != null && target.character != feeder && target.character.data != null && !target.character.data.dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanGhostFeedItem(Item item) => item != null && item.GetComponent<Action_ModifyStatus>() != null;
    }

    /// <summary>After the HUD's item update, a ghost's last item widget shows the ghost's own hand slot.</summary>
    [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
    public static class GhostSpectateHudUpdateItemsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(GUIManager __instance)
        {
            if (!GhostLook.LocalGhost(out Character local) || local.player == null || local.player.tempFullSlot.IsEmpty()) return;
            InventoryItemUI[] widgets = __instance.GetComponentsInChildren<InventoryItemUI>(true);
            if (widgets.Length != 0) widgets[widgets.Length - 1].SetItem(local.player.tempFullSlot);
        }
    }

    /// <summary>Ghosts ping where they look (or not at all without EnableGhostPing).</summary>
    [HarmonyPatch(typeof(PointPinger), "DoPing")]
    public static class GhostPingPatches
    {
        [HarmonyPrefix]
        public static bool Prefix(PointPinger __instance, ref Vector3 point)
        {
            Character character = __instance.character;
            if (character == null || character.data == null || !character.data.dead) return true;
            if (!Configuration.EnableGhostPing.Value) return false;
            Transform eye = character.IsLocal ? GhostLook.Eye() : null;
            if (eye != null) point = eye.position + eye.forward * 5f;
            return true;
        }
    }
}
