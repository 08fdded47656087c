/*
 * Keeps one offer record per actor and tracks when each actor may next be offered a pair of
 * actions. It serializes those records into one text message, which receivers parse back for their
 * own actor. An offer moves through stages: Track registers an actor with a due time, and Offer or
 * StartRound fills Left and Right and sets Pending. Begin then marks the record Busy, and Finish
 * either clears it on success or leaves it pending. Expire and CancelPending skip Busy records, so
 * an action under way is never cleared from under its caller. Encode and TryRead share one
 * comma-separated row layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace CalnoLio
{
    internal sealed class ConfiguredOffer
    {
        /// <summary>
        /// Pending means a pair is on offer and Left and Right are set; Busy means Begin accepted a
        /// choice that still awaits Finish. An empty unavailability string marks that side as
        /// choosable, and any other text blocks it.
        /// </summary>
        internal int Actor; internal int Serial; internal ActionDefinition Left; internal ActionDefinition Right; internal double Due; internal double ChoiceUntil; internal bool Pending; internal bool Busy; internal string LeftUnavailable = ""; internal string RightUnavailable = ""; internal int[] Enemies = new int[0]; internal int SingleExcluded;
        internal bool TargetsValid(ActionDefinition action, int first, int second)
        {
            if (!action.IsEnemy) return true;
            if (!Enemies.Contains(first)) return false;
            // Non-enemy actions need no target check. Two targets must be distinct members of
            // Enemies. A single target must also differ from SingleExcluded, where 0 excludes
            // nobody because decoded Enemies hold only positive ids.
            return action.targetCount == 2 ? second != first && Enemies.Contains(second) : first != SingleExcluded;
        }
        internal bool Available(int choice) {
            return (choice == 0 ? LeftUnavailable : RightUnavailable) == "";
        }
        internal bool CanChoose(double now) { return GhostChoiceWindow.Open(Pending, ChoiceUntil, now); }
    }

    internal sealed class ConfiguredOffers
    {
        /// <summary>
        /// All orders records by actor, so Encode produces the same text for the same state.
        /// </summary>
        readonly Dictionary<int, ConfiguredOffer> offers = new Dictionary<int, ConfiguredOffer>(); internal IEnumerable<ConfiguredOffer> All { get { return offers.Values.OrderBy(o => o.Actor); } }
        internal ConfiguredOffer Find(int actor)
        {
            ConfiguredOffer offer;
            return offers.TryGetValue(actor, out offer) ? offer : null;
        }
        internal void Clear() { offers.Clear(); }
        internal void Track(int actor, double now, double interval)
        {
            // An actor is registered only once, and a tracked actor keeps its existing due time.
            // Non-positive ids and non-finite or non-positive times are ignored rather than
            // rejected.
            if (actor > 0 && GhostOffers.Finite(now) && GhostOffers.Finite(interval) &&
                interval > 0d && !offers.ContainsKey(actor))
                offers.Add(actor, new ConfiguredOffer { Actor = actor,
                    Due = now + interval });
        }
        internal void RemoveExcept(IEnumerable<int> actors)
        {
            HashSet<int> keep = new HashSet<int>(actors);
            foreach (int actor in offers.Keys.ToArray())
                if (!keep.Contains(actor)) offers.Remove(actor);
        }
        internal void StartRound(IEnumerable<int> actors, int serial, ActionDefinition a, ActionDefinition b, double nextDue, double choiceUntil = 0d)
        {
            StartRound(actors, serial, actor => a, actor => b, nextDue, choiceUntil);
        }
        internal void StartRound(IEnumerable<int> actors, int serial, Func<int, ActionDefinition> left, Func<int, ActionDefinition> right, double nextDue, double choiceUntil)
        {
            // The choice window must close no later than the time the next round is due.
            if (serial <= 0 || !GhostOffers.Finite(nextDue) || !GhostOffers.Finite(choiceUntil) || choiceUntil < 0d || choiceUntil > nextDue) throw new ArgumentException("Invalid shared round.");
            // The new set is built completely before the old one is cleared, so a null action or a
            // failing Validate leaves the current offers untouched. Actors not listed in this
            // round are dropped.
            var next = new Dictionary<int, ConfiguredOffer>();
            // Distinct keeps a repeated actor from making Add throw.
            foreach (int actor in actors.Where(x => x > 0).Distinct())
            {
                var a = left(actor); var b = right(actor);
                if (a == null || b == null) throw new ArgumentException("Invalid per-pair round.");
                a.Validate(); b.Validate();
                next.Add(actor, new ConfiguredOffer { Actor = actor, Serial = serial,
                    Left = a.Copy(), Right = b.Copy(), Due = nextDue, ChoiceUntil = choiceUntil, Pending = true });
            }
            offers.Clear();
            foreach (var entry in next) offers.Add(entry.Key, entry.Value);
        }
        internal bool Expire(double now)
        {
            if (!GhostOffers.Finite(now)) return false;
            bool changed = false;
            foreach (var offer in offers.Values)
                if (offer.Pending && !offer.Busy && !offer.CanChoose(now))
                {
                    // Left and Right are cleared along with Pending because Encode writes empty
                    // action fields for non-pending rows, and TryRead demands that.
                    offer.Pending = false; offer.Left = offer.Right = null; changed = true;
                }
            return changed;
        }
        internal bool CancelPending()
        {
            bool changed = false;
            foreach (var offer in offers.Values)
                if (offer.Pending && !offer.Busy)
                {
                    offer.Pending = false; offer.Left = offer.Right = null; changed = true;
                }
            return changed;
        }
        internal bool Offer(int actor, int serial, ActionDefinition a, ActionDefinition b, double now)
        {
            ConfiguredOffer offer = Find(actor);
            // A new offer is refused while one is showing or being carried out, and before the
            // actor's Due time.
            if (offer == null || offer.Pending || offer.Busy || !GhostOffers.Finite(now) ||
                now < offer.Due || serial <= 0 || a == null || b == null) return false;
            a.Validate(); b.Validate();
            offer.Left = a.Copy(); offer.Right = b.Copy(); offer.Serial = serial; offer.Pending = true;
            return true;
        }
        internal bool Begin(int sender, int serial, int choice, out ActionDefinition action, double now = 0d)
        {
            action = null; ConfiguredOffer offer = Find(sender);
            // The serial must equal the offer's current one, so a choice sent for an earlier offer
            // is refused. Choice 0 means Left and 1 means Right.
            if (offer == null || !offer.CanChoose(now) || offer.Busy ||
                offer.Serial != serial || (choice != 0 && choice != 1) || !offer.Available(choice)) return false;
            // Busy blocks a second Begin, and also Expire and CancelPending, until Finish runs.
            offer.Busy = true; action = (choice == 0 ? offer.Left : offer.Right).Copy(); return true;
        }
        internal void Finish(int actor, bool success, double now, double interval, bool shared = false)
        {
            ConfiguredOffer offer = Find(actor); if (offer == null || !offer.Busy) return;
            offer.Busy = false;
            // On failure the offer stays pending, so the actor can choose again. On success a
            // per-actor offer gets its next due time: now 100 with interval 30 gives Due 130.
            // Shared rounds keep the Due that StartRound set.
            if (success) { offer.Pending = false; offer.Left = offer.Right = null; if (!shared) offer.Due = now + interval; }
        }
        internal string Encode(int host, int epoch)
        {
            // Each row holds eleven fields in this order: actor, serial, due, pending flag, left
            // and right action, the two base64 unavailability texts, dot-joined enemies, choice
            // deadline and excluded target. Base64 keeps commas or semicolons in those texts from
            // splitting the row. The R format lets the doubles parse back to the same value.
            return host + "|" + epoch + "|" + string.Join(";",
                All.Select(o => o.Actor + "," + o.Serial + "," +
                    o.Due.ToString("R", CultureInfo.InvariantCulture) + "," +
                    (o.Pending ? "1" : "0") + "," +
                    (o.Pending ? o.Left.Encode() : "") + "," +
                    (o.Pending ? o.Right.Encode() : "") + "," +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(o.LeftUnavailable)) + "," +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(o.RightUnavailable)) + "," +
                    string.Join(".", o.Enemies.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToArray()) + "," +
                    o.ChoiceUntil.ToString("R", CultureInfo.InvariantCulture) + "," +
                    o.SingleExcluded.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
        internal static bool TryRead(string wire, int host, int epoch, int actor, out ConfiguredOffer result)
        {
            result = null;
            try {
                // The header must match the expected host and epoch exactly, or the whole message
                // is ignored.
                if (wire == null || wire.Length > 60000 || host <= 0 || actor <= 0 || epoch < 0) return false;
                string[] all = wire.Split('|');
                int sentHost, sentEpoch;
                if (all.Length != 3 || !int.TryParse(all[0], out sentHost) ||
                    sentHost != host || !int.TryParse(all[1], out sentEpoch) ||
                    sentEpoch != epoch) return false;
                // An empty body yields no rows, which then fails because the requested actor is
                // absent.
                string[] rows = all[2] == "" ? new string[0] : all[2].Split(';');
                if (rows.Length > 16) return false;
                HashSet<int> seen = new HashSet<int>(); ConfiguredOffer mine = null;
                foreach (string row in rows)
                {
                    string[] f = row.Split(',');
                    // Rows of 6, 9 or 10 fields are also accepted, and fields missing from a
                    // shorter row keep their defaults. Any bad row, including a repeated actor,
                    // rejects the whole message and not just that row.
                    if ((f.Length != 6 && f.Length != 9 && f.Length != 10 && f.Length != 11) ||
                        !int.TryParse(f[0], out int a) || a <= 0 || !seen.Add(a) ||
                        !int.TryParse(f[1], out int serial) || serial < 0 ||
                        !double.TryParse(f[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double due) ||
                        !GhostOffers.Finite(due) ||
                        !int.TryParse(f[3], out int pending) || (pending != 0 && pending != 1)) return false;
                    ConfiguredOffer decoded = new ConfiguredOffer { Actor = a,
                        Serial = serial, Due = due, Pending = pending == 1 };
                    if (f.Length >= 9) {
                        // The strict decoder throws on invalid UTF-8, and that exception is an
                        // ArgumentException, so the catch below turns it into false.
                        decoded.LeftUnavailable = new UTF8Encoding(false, true)
                            .GetString(Convert.FromBase64String(f[6]));
                        decoded.RightUnavailable = new UTF8Encoding(false, true)
                            .GetString(Convert.FromBase64String(f[7]));
                        if (decoded.LeftUnavailable.Length > 180 ||
                            decoded.RightUnavailable.Length > 180) return false;
                        if (f[8] != "") {
                            decoded.Enemies = f[8].Split('.').Select(s =>
                                int.Parse(s, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
                            // Enemy lists are limited to 16 distinct positive ids, and
                            // NumberStyles.None rejects signs and spaces in each id.
                            if (decoded.Enemies.Length > 16 || decoded.Enemies.Any(v => v <= 0) ||
                                decoded.Enemies.Distinct().Count() != decoded.Enemies.Length) return false;
                        }
                    }
                    if (f.Length >= 10) {
                        if (!double.TryParse(f[9], System.Globalization.NumberStyles.Float,
                                CultureInfo.InvariantCulture, out decoded.ChoiceUntil) ||
                            !GhostOffers.Finite(decoded.ChoiceUntil) ||
                            decoded.ChoiceUntil < 0d || decoded.ChoiceUntil > due) return false;
                    }
                    if (f.Length == 11) {
                        if (!int.TryParse(f[10], System.Globalization.NumberStyles.None,
                                CultureInfo.InvariantCulture, out decoded.SingleExcluded) ||
                            decoded.SingleExcluded < 0) return false;
                    }
                    if (decoded.Pending) {
                        // A pending row needs a positive serial, as Offer and StartRound require.
                        // A non-pending row must leave both action fields empty.
                        if (serial <= 0) return false;
                        decoded.Left = ActionDefinition.Decode(f[4]); decoded.Right = ActionDefinition.Decode(f[5]);
                    } else if (f[4] != "" || f[5] != "") return false;
                    // Every row is checked, but only the record for the requested actor is
                    // returned.
                    if (a == actor) mine = decoded;
                }
                result = mine;
                return mine != null;
            } catch (ArgumentException) { return false; } catch (FormatException) { return false; } catch (OverflowException) { return false; }
        }
    }
}
