using UnityEngine;

namespace CalnoLio {
// Behavior-free selection and smoothstep ramp for the gameplay wall highlight.
internal static class BoundaryProximityRules {
  internal const float Distance = 10f;
  internal const float CellSize = 1.5f;
  // Unity's Default layer.
  internal const int VisualLayer = 0;

  // Zero value and zero slope at the outer edge; full strength within 2 m.
  internal static float Alpha(float distance) {
    // NaN and infinite distances give 0, so a NaN never reaches the vertex colours.
    if (float.IsNaN(distance) || float.IsInfinity(distance) || distance >= Distance) {
      return 0f;
    }
    // The ramp spans 8 m. At 6 m, linear = 0.5 and alpha = 0.7 * 0.25 * 2 = 0.35. At 2 m or
    // closer, alpha is 0.7.
    float linear = System.Math.Max(0f,
        System.Math.Min(1f, (Distance - distance) / 8f));
    return 0.7f * linear * linear * (3f - 2f * linear);
  }

  // Index of the smallest of the three widths.
  internal static int ThinAxis(float x, float y, float z) {
    // Ties go to the earlier axis: x before y, y before z.
    return x <= y && x <= z ? 0 : y <= z ? 1 : 2;
  }

  internal static bool Wall(string parent, string name) {
    // Both names must match exactly, case-sensitive.
    return string.Equals(parent, "EdgeWalls", System.StringComparison.Ordinal) &&
        string.Equals(name, "EdgeWall", System.StringComparison.Ordinal);
  }
}
}
