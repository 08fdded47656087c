/*
 * Builds per-status delta arrays as fractions of a whole: one entry changed, a difference back to
 * a saved snapshot, or a heal spread over injury and poison.
 */
using System;
using HarmonyLib;

namespace CalnoLio {
    internal static class StatusChanges {
        internal static float[] Single(int count, int index, float percent, bool heal) {
            if (count < 1 || index < 0 || index >= count || !Finite(percent) || percent == 0 || percent < -100 || percent > 100 || (heal && percent < 0)) throw new ArgumentException("Invalid status change.");
            // Example: count 5, index 2, heal 30 gives values[2] = -0.3, and every other entry is
            // 0.
            var values = new float[count]; values[index] = (heal ? -percent : percent) / 100f; return values;
        }
        internal static float[] Restore(float[] current, float[] saved) {
            if (current == null || saved == null || current.Length == 0 || current.Length != saved.Length) throw new ArgumentException("Status snapshot size changed.");
            var values = new float[current.Length];
            for (int i = 0; i < values.Length; i++) {
                if (!Finite(current[i]) || !Finite(saved[i]) || current[i] < 0 || saved[i] < 0) throw new ArgumentException("Invalid status snapshot.");
                // The delta moves current back to saved. Example: saved 0.4 and current 0.7 give
                // -0.3.
                values[i] = saved[i] - current[i];
            }
            return values;
        }
        internal static float[] Heal(int count, int injury, int poison, float percent) {
            var values = Single(count, injury, percent, true);
            if (poison < 0 || poison >= count || poison == injury) throw new ArgumentException("Invalid poison status index.");
            // Poison is lowered by the same fraction as the injury.
            values[poison] = -percent / 100f; return values;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
