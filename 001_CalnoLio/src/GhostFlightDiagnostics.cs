using UnityEngine;

namespace CalnoLio
{
    // Samples flight displacement and update counts over fixed 10-second windows.
    internal sealed class GhostFlightDiagnostics
    {
        internal const float Interval = 10f;
        bool started;
        float previousTime, x, y, z;
        int updates;

        internal void RecordUpdate()
        {
            // Saturates instead of wrapping to a negative count.
            if (updates < int.MaxValue) updates++;
        }

        /// <summary>
        /// Clearing started makes the next TrySample set a fresh baseline.
        /// </summary>
        internal void Reset()
        {
            started = false;
            updates = 0;
        }

        internal bool TrySample(float now, float px, float py, float pz,
            out float displacement, out int completedUpdates)
        {
            displacement = 0;
            completedUpdates = 0;
            if (!started || now < previousTime)
            {
                // A flight ended or time was reset. The next Update establishes
                // a new baseline; never report movement across that boundary.
                started = true;
                previousTime = now;
                x = px;
                y = py;
                z = pz;
                updates = 0;
                return false;
            }
            var elapsed = now - previousTime;
            // Elapsed may exceed the interval, and the displacement covers all of it, unscaled.
            if (elapsed < Interval) return false;
            var dx = px - x;
            var dy = py - y;
            var dz = pz - z;
            // Straight-line distance between the window's endpoints, not the path length.
            displacement = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            completedUpdates = updates;
            previousTime = now;
            x = px;
            y = py;
            z = pz;
            updates = 0;
            return true;
        }
    }
}
