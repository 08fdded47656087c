using System;
using HarmonyLib;
using UnityEngine;

namespace CalnoLio {
// Behavior-free exact gates for the Caldera volcano boundary.
internal static class CalderaBoundaryRules {
  internal static bool Active(bool running, bool loading, bool mapReady,
      bool calderaSegment, bool volcanoBiome) {
    // All five gates must hold. Any single false deactivates the boundary.
    return running && !loading && mapReady && calderaSegment && volcanoBiome;
  }

  // Only the Caldera FogWall objects named Fogwall_Prev or Fogwall_Next match.
  internal static bool Surface(string origin, string objectName, string shader) {
    // Origin and object names ignore case. The shader name must match exactly.
    return string.Equals(origin, "Caldera", StringComparison.OrdinalIgnoreCase) &&
        shader == "FogWall" && (string.Equals(objectName, "Fogwall_Prev",
            StringComparison.OrdinalIgnoreCase) ||
        string.Equals(objectName, "Fogwall_Next", StringComparison.OrdinalIgnoreCase));
  }
}
}
