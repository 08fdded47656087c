/*
 * Holds host-set tuning values and flags, checks them against fixed ranges, and carries them in a
 * host|values|flags string. TryRead accepts a string only from the expected host, parses seven
 * floats with the invariant culture, and returns options only if Valid passes. CanTarget decides
 * whether a ghost may act on a target.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CalnoLio
{
    sealed class LiveOptions
    {
        internal float Radius = 20f, Speed = 12f, Interval = 180f, Heal = 20f, Poison = 30f, LanternRange = 30f, LanternPower = 2.5f;
        internal bool Opponents = true, Dynamite = true, Warnings = true;

        internal bool Valid()
        {
            return Range(Radius, 5f, 200f) && Range(Speed, 1f, 40f) && Range(Interval, 15f, 900f) &&
                Range(Heal, 1f, 100f) && Range(Poison, 1f, 100f) && Range(LanternRange, 5f, 80f) && Range(LanternPower, .25f, 10f);
        }
        /// <summary>
        /// NaN and infinities fail and the bounds are inclusive, so an Interval of 15 or 900 passes
        /// while 14.9 fails.
        /// </summary>
        static bool Range(float n, float min, float max) { return !float.IsNaN(n) && !float.IsInfinity(n) && n >= min && n <= max; }

        internal string Encode(int host)
        {
            // For example, the defaults with host 7 encode as 7|20,12,180,20,30,30,2.5|111. The
            // field order here must match the read[] indices in TryRead.
            return host + "|" + string.Join(",", new[] { Radius, Speed, Interval, Heal, Poison, LanternRange, LanternPower }.Select(n => n.ToString("R", CultureInfo.InvariantCulture)).ToArray()) +
                "|" + (Opponents ? "1" : "0") + (Dynamite ? "1" : "0") + (Warnings ? "1" : "0");
        }

        internal static bool TryRead(string wire, int host, out LiveOptions options)
        {
            options = null;
            if (wire == null || wire.Length > 256) return false;
            var parts = wire.Split('|');
            int sender;
            // The flag field must be exactly three characters, each 0 or 1, in the order
            // Opponents, Dynamite, Warnings.
            if (parts.Length != 3 || !int.TryParse(parts[0], out sender) || sender != host || host <= 0 || parts[2].Length != 3 || parts[2].Any(c => c != '0' && c != '1')) return false;
            var values = parts[1].Split(','); var read = new float[7];
            if (values.Length != 7) return false;
            for (int i = 0; i < 7; i++)
                if (!float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out read[i])) return false;
            var o = new LiveOptions
            {
                Radius = read[0], Speed = read[1], Interval = read[2], Heal = read[3], Poison = read[4], LanternRange = read[5], LanternPower = read[6],
                Opponents = parts[2][0] == '1', Dynamite = parts[2][1] == '1', Warnings = parts[2][2] == '1'
            };
            if (!o.Valid()) return false;
            options = o; return true;
        }

        internal static bool CanTarget(ScenarioState state, int ghost, int target, bool allowOpponents)
        {
            // A ghost whose Partner is 0 can target no one, and observers can never be targeted.
            // The partner is always allowed. Any other target is allowed only when allowOpponents
            // is set and the target is the A member of some pair.
            int live = GhostRules.Partner(state, ghost);
            if (live == 0 || target <= 0 || state.IsGhostObserver(target)) return false;
            if (target == live) return true;
            return allowOpponents && state.Pairs.Any(p => p.A == target);
        }
    }
}
