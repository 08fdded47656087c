/*
 * Tracks one timed offer per actor number, moves each offer through a small state machine, and
 * serialises the set for a broadcast. Track creates an entry that becomes due one interval later.
 * Offer fills in a serial and two different GhostAction values once the due time has passed. Begin
 * locks the offer while the chosen action runs, and Finish releases it; on success Finish also
 * clears the offer and sets the next due time. TryRead checks a whole Encode string from the
 * expected host and epoch, but returns only the entry for the requested actor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalnoLio
{
    /// <summary>
    /// Pending means a choice was offered under Serial and has not yet completed successfully. Busy
    /// means a chosen action is running, which blocks both new offers and new Begin calls.
    /// </summary>
    sealed class GhostOffer
    {
        internal int Actor, Serial; internal GhostAction Left, Right; internal double Due;
        internal bool Pending, Busy;
    }

    sealed class GhostOffers
    {
        /// <summary>
        /// Keyed by actor number, so each actor has at most one offer. All orders the offers by
        /// actor, so equal contents always encode to the same string.
        /// </summary>
        readonly Dictionary<int, GhostOffer> offers = new Dictionary<int, GhostOffer>();
        internal IEnumerable<GhostOffer> All { get { return offers.Values.OrderBy(o => o.Actor); } }

        internal GhostOffer Find(int actor)
        {
            GhostOffer offer; return offers.TryGetValue(actor, out offer) ? offer : null;
        }

        internal void Clear() { offers.Clear(); }

        internal void Track(int actor, double now, double interval)
        {
            // Non-positive actors, NaN or infinite times, non-positive intervals and actors
            // already tracked are ignored, so tracking an actor again never resets its due time.
            if (actor <= 0 || !Finite(now) || !Finite(interval) || interval <= 0 || offers.ContainsKey(actor)) return;
            offers.Add(actor, new GhostOffer { Actor = actor, Due = now + interval });
        }

        internal void RemoveExcept(IEnumerable<int> actors)
        {
            var keep = new HashSet<int>(actors);
            // The keys are copied with ToArray first, because removing from a Dictionary while
            // enumerating it would throw.
            foreach (int actor in offers.Keys.ToArray()) if (!keep.Contains(actor)) offers.Remove(actor);
        }

        internal bool Offer(int actor, int serial, GhostAction a, GhostAction b, double now)
        {
            GhostOffer offer = Find(actor);
            // The offer is refused while one is already pending or running, or before Due, or when
            // the two actions are equal or not defined enum values. For example, with Due 100 a
            // call at now 99.5 returns false and leaves the offer unchanged.
            if (offer == null || offer.Pending || offer.Busy || !Finite(now) || now < offer.Due || serial <= 0 || a == b || !Defined(a) || !Defined(b))
                return false;
            offer.Serial = serial; offer.Left = a; offer.Right = b; offer.Pending = true;
            return true;
        }

        internal bool Begin(int sender, int serial, int choice, out GhostAction action)
        {
            // An out parameter must be assigned on every path, so action gets a placeholder even
            // when the method returns false; callers should ignore it then.
            action = GhostAction.Heal;
            GhostOffer offer = Find(sender);
            // The serial must match the one passed to Offer, so a reply to an older offer is
            // rejected. Choice 0 takes Left and choice 1 takes Right.
            if (offer == null || !offer.Pending || offer.Busy || offer.Serial != serial || (choice != 0 && choice != 1)) return false;
            offer.Busy = true; action = choice == 0 ? offer.Left : offer.Right;
            return true;
        }

        internal void Finish(int actor, bool success, double now, double interval)
        {
            GhostOffer offer = Find(actor);
            if (offer == null || !offer.Busy)
                return;
            offer.Busy = false;
            // A failed action only clears Busy and leaves the same offer pending, so the actor can
            // choose again under the same serial.
            if (success) { offer.Pending = false; offer.Due = now + interval; }
        }

        internal string Encode(int host, int epoch)
        {
            // The format is host|epoch|entries, with entries joined by ';' and each written as
            // actor,serial,due,pending,left,right. Due uses the round-trip "R" format with the
            // invariant culture, so TryRead parses back the same double.
            return host + "|" + epoch + "|" + string.Join(";", All.Select(o => o.Actor + "," + o.Serial + "," + o.Due.ToString("R", CultureInfo.InvariantCulture) + "," + (o.Pending ? 1 : 0) + "," + (int)o.Left + "," + (int)o.Right).ToArray());
        }

        internal static bool TryRead(string wire, int host, int epoch, int actor, out GhostOffer result)
        {
            result = null;
            // Input longer than 8192 characters, a non-positive host or actor, or a negative epoch
            // is rejected before any splitting.
            if (wire == null || wire.Length > 8192 || host <= 0 || epoch < 0 || actor <= 0) return false;
            var parts = wire.Split('|');
            int sender, sentEpoch;
            if (parts.Length != 3 || !int.TryParse(parts[0], out sender) || sender != host || !int.TryParse(parts[1], out sentEpoch) || sentEpoch != epoch) return false;
            // An empty entry list is allowed, but it then returns false because the requested
            // actor cannot be found.
            var entries = parts[2] == "" ? new string[0] : parts[2].Split(';');
            if (entries.Length > 16) return false;
            var seen = new HashSet<int>();
            GhostOffer mine = null;
            foreach (string entry in entries)
            {
                var f = entry.Split(',');
                int a, serial, pending, left, right;
                double due;
                // Every entry is checked, not only the requested one, so any malformed or
                // duplicate-actor entry rejects the whole message. Action codes must be 0 to 5,
                // and a pending entry needs a non-zero serial and two different actions.
                if (f.Length != 6 || !int.TryParse(f[0], out a) || a <= 0 || !seen.Add(a) || !int.TryParse(f[1], out serial) || serial < 0 ||
                    !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out due) || !Finite(due) ||
                    !int.TryParse(f[3], out pending) || (pending != 0 && pending != 1) || !int.TryParse(f[4], out left) || !int.TryParse(f[5], out right) ||
                    left < 0 || left > 5 || right < 0 || right > 5 || (pending == 1 && (serial == 0 || left == right))) return false;
                if (a == actor) mine = new GhostOffer { Actor = a, Serial = serial, Due = due, Pending = pending == 1, Left = (GhostAction)left, Right = (GhostAction)right };
            }
            result = mine;
            return result != null;
        }

        internal static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        static bool Defined(GhostAction action) { return Enum.IsDefined(typeof(GhostAction), action); }
    }
}
