/*
 * ScopedVisualValue remembers an original value on the first Apply and writes it back once on
 * Restore. SharedGhostRounds is a round clock. Start fixes the first due time once, and Advance
 * yields one left/right action pair per due round, either cycling catalog offers in order or
 * drawing two distinct random actions. ForPair then maps a carrier to the remembered ordered
 * offer. Reset is needed before Start can take effect again.
 */
using Photon.Pun;
using System.Linq;
using ExitGames.Client.Photon;

namespace CalnoLio {
internal sealed class ScopedVisualValue<T> {
    private bool captured;
    private T original;

    /// <summary>
    /// Later Apply calls keep the first captured original.
    /// </summary>
    internal void Apply(System.Func<T> read, System.Action<T> write, T value) {
        if (!captured) { original = read(); captured = true; }
        write(value);
    }

    /// <summary>
    /// After Restore, the next Apply captures afresh.
    /// </summary>
    internal void Restore(System.Action<T> write) {
        if (!captured) return;
        write(original);
        captured = false;
    }
}

internal sealed class SharedGhostRounds {
    internal double NextDue { get; private set; }
    internal int Round { get; private set; }
    private int orderedIndex;
    private string mode;
    private bool initialized;
    private ActionPair currentOffer;
    private ActionDefinition[] currentActions;

    internal void Reset() { initialized = false; NextDue = 0; Round = orderedIndex = 0; mode = null; currentOffer = null; currentActions = null; }
    internal ActionDefinition ForPair(ScenarioState state, int actor, bool right, ActionDefinition fallback) {
        if (currentOffer == null || currentOffer.pairs == null) return fallback.Copy();
        // Produces a 1-based pair number. FindIndex gives -1 when the actor is no pair's B, which
        // yields 0.
        var pair = System.Array.FindIndex(state.Pairs, p => p.B == actor) + 1;
        var selected = currentOffer.pairs.FirstOrDefault(p => p.pair == pair);
        var id = selected == null ? null : right ? selected.right : selected.left;
        // Uses the fallback in random mode, where no offer is stored, and also when no entry or id
        // matches.
        return string.IsNullOrEmpty(id) ? fallback.Copy() : currentActions.Single(a => a.id == id).Copy();
    }

    internal void Start(double now, double interval) {
        // Calls after the first are ignored until Reset.
        if (initialized) return;
        if (!GhostOffers.Finite(now) || !GhostOffers.Finite(interval) || interval <= 0) throw new System.ArgumentException("Invalid round clock.");
        NextDue = now + interval; initialized = true;
    }
    internal bool Due(double now) { return initialized && GhostOffers.Finite(now) && now >= NextDue; }
    /// <summary>Advance exactly one due round.</summary>
    internal bool Advance(ActionCatalog catalog, System.Random random, System.Func<ActionDefinition, bool> availableForEveryPair, double now, double interval, out ActionDefinition left, out ActionDefinition right) {
        left = right = null;
        if (!Due(now) || catalog == null || !GhostOffers.Finite(interval) || interval <= 0) return false;
        // Switching selection mode restarts the ordered cycle at its first offer.
        if (mode != catalog.selectionMode) { mode = catalog.selectionMode; orderedIndex = 0; }
        if (mode == "ordered") {
            if (catalog.offers.Length == 0) return false;
            // With three offers, rounds use indexes 0, 1, 2, 0 and so on.
            var pair = catalog.offers[orderedIndex % catalog.offers.Length];
            var a = catalog.actions.Single(x => x.id == pair.left); var b = catalog.actions.Single(x => x.id == pair.right);
            left = a.Copy(); right = b.Copy(); orderedIndex = (orderedIndex + 1) % catalog.offers.Length;
            // Snapshots the offer and actions so ForPair uses this round's copies.
            currentOffer = pair.Copy(); currentActions = catalog.actions.Select(x => x.Copy()).ToArray();
        } else if (mode == "random") {
            var allowed = catalog.actions.Where(availableForEveryPair).ToArray();
            if (allowed.Length < 2) return false;
            // j is drawn from n-1 values and shifted past i, so the two picks always differ.
            // Example: n=4, i=2, j=2 becomes j=3.
            int i = random.Next(allowed.Length), j = random.Next(allowed.Length - 1); if (j >= i) j++;
            left = allowed[i].Copy(); right = allowed[j].Copy(); currentOffer = null; currentActions = null;
        } else return false;
        // The next due time counts from now rather than from the previous due time, so a late call
        // advances one round only.
        Round++; NextDue = now + interval;
        return true;
    }
}

    internal static class SharedTimerRules {
        internal static bool Allowed(bool ready, bool host, bool inRun, bool loading) { return ready && host && inRun && !loading; }
        /// <summary>
        /// Example: 125 seconds gives "02:05".
        /// </summary>
        internal static string Duration(int seconds) { int minutes = seconds / 60; return minutes.ToString("00") + ":" + (seconds % 60).ToString("00"); }
    }
}
