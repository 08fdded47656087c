/*
 * Egg-mode item hooks, fed by pickup, drop and break events, which track each pair's egg by its
 * GUID in State. Dropped records the dropping pair member in Blocked, and Picked, on the host,
 * resets it to 0. Broken counts each GUID once and queues a recovery one second later, which
 * RecoverBrokenEggs retries every three seconds. Each change sets metadataDirty so Poll
 * republishes State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace CalnoLio;

public sealed partial class Plugin
{
    /// <summary>
    /// Outside Egg mode, or for a non-egg item, only the observer and ghost-engine checks apply.
    /// </summary>
    internal bool CanPickup(Item item, Character character) =>
        !IsGhostObserver(character) &&
        engines.Ghost.CanPickup(item, character) &&
        (State.Mode != Mode.Egg || !IsEgg(item) || State.CanPickup(GuidOf(item.data), Actor(character)));

    internal void Picked(ItemInstanceData data)
    {
        if (!Host || State.Mode != Mode.Egg) return;
        var pair = State.EggPair(GuidOf(data));
        if (pair != null) { pair.Blocked = 0; metadataDirty = true; Logger.LogInfo("Egg pickup accepted guid=" + pair.Egg); }
    }

    internal void Dropped(CharacterItems items, byte slotId, ItemInstanceData data)
    {
        if (State.Mode != Mode.Egg) return;
        var pair = State.EggPair(GuidOf(data));
        if (pair == null) return;
        int actor = Actor(items.GetComponent<Character>());
        if (!pair.Contains(actor)) return;  // stale input must not let A ransom B
        pair.Blocked = actor;
        if (Host) metadataDirty = true;
    }

    internal void Broken(Item item)
    {
        if (!Host || State.Mode != Mode.Egg || !State.Armed || item == null) return;
        string guid = GuidOf(item.data);
        var pair = State.EggPair(guid);
        // counted.Add is false for a GUID already counted, so repeated breaks of one egg raise
        // Broken only once.
        if (pair != null && counted.Add(guid))
        {
            pair.Broken += 1; metadataDirty = true;
            brokenRecovery[guid] = Time.unscaledTime + 1f;
            Logger.LogInfo($"Broken egg pair={pair.A}/{pair.B} count={pair.Broken}; recovery queued.");
        }
    }

    private void RecoverBrokenEggs()
    {
        foreach (string guid in brokenRecovery.Keys.ToArray())
        {
            int index = Array.FindIndex(State.Pairs, p => p.Egg == guid);
            if (index < 0) { brokenRecovery.Remove(guid); continue; }
            if (Time.unscaledTime < brokenRecovery[guid]) continue;
            brokenRecovery[guid] = Time.unscaledTime + 3f;
            Recover(index, true);
            // If the pair still holds the same GUID after Recover, the entry stays and is retried
            // three seconds later.
            if (State.Pairs[index].Egg != guid) brokenRecovery.Remove(guid);
        }
    }
}
