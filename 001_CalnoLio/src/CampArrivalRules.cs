using System.Collections.Generic;

namespace CalnoLio {
// Behavior-free record of actors that reach the current segment's camp.
internal sealed class CampArrivalRules {
  private readonly HashSet<int> reached = new HashSet<int>();
  /// <summary>
  /// -1 means no segment yet. The first UpdateSegment with any other value records it.
  /// </summary>
  private int segment = -1;

  internal void Reset() {
    reached.Clear();
    segment = -1;
  }

  // Any changed value clears; equal value leaves state.
  internal void UpdateSegment(int current) {
    if (segment != current) {
      reached.Clear();
      segment = current;
    }
  }

  internal void Reach(int actor) {
    // Non-positive actors are never recorded, so Protected is false for them. Repeat arrivals
    // change nothing.
    if (actor > 0) reached.Add(actor);
  }

  internal bool Protected(int actor) { return reached.Contains(actor); }
}
}
