/*
 * Turns a countdown payload of host, scene, start time and length in seconds into a caption. Any
 * payload from another host or scene, or of the wrong shape, gives an empty string.
 */
using System;

namespace CalnoLio
{
    static class SharedCountdown
    {
        internal static string Caption(object raw, int host, string scene, double now)
        {
            object[] data = raw as object[];
            if (data == null || data.Length != 4 || !(data[0] is int) || (int)data[0] != host || host <= 0 ||
                !(data[1] is string) || (string)data[1] != scene || string.IsNullOrEmpty(scene) || !(data[2] is double) || !(data[3] is int)) return "";
            double elapsed = now - (double)data[2]; int seconds = (int)data[3];
            // Start times in the future, lengths outside 1 to 3600 seconds, and countdowns more
            // than five seconds past their end give an empty string.
            if (!GhostOffers.Finite(elapsed) || elapsed < 0 || seconds < 1 || seconds > 3600 || elapsed > seconds + 5) return "";
            // Seconds round up, so a length of 90 with 0.2 elapsed leaves 90, shown as 01:30. Zero
            // remaining shows the fixed expiry text.
            int remaining = Math.Max(0, (int)Math.Ceiling(seconds - elapsed));
            return remaining == 0 ? "ВРЕМЯ ВЫШЛО" : "ОСТАЛОСЬ: " + (remaining / 60).ToString("00") + ":" + (remaining % 60).ToString("00");
        }
    }
}
