using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace CalnoLio
{
    // WatchEgg sets a 30-second debris lifetime; replace that one constant
    // with the 20-second ground despawn.
    internal static class EggDebrisCompatibility
    {
        /// <summary>
        /// Replaces the 30-second constant in WatchEgg's debris lifetime.
        /// </summary>
        internal const float GroundSeconds = 20f;
        internal const string TimerType = "Sapphire009.WatchEgg.WatchEggTimedDespawn";

        /// <summary>
        /// True only for an exact match on the WatchEgg timer's full type name.
        /// </summary>
        internal static bool KeepOnStop(string typeName)
        {
            return typeName == TimerType;
        }

        /// <summary>
        /// Exactly one 30f literal must exist. With none or several, this throws rather than patch
        /// the wrong constant.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Lifetime(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var found = list
                .Where(i => i.opcode == OpCodes.Ldc_R4 && i.operand is float value && value == 30f)
                .ToArray();
            if (found.Length != 1)
            {
                throw new System.InvalidOperationException(
                    "Unexpected WatchEgg debris lifetime method.");
            }
            found[0].operand = GroundSeconds;
            return list;
        }
    }
}
