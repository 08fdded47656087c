/*
 * Decides which ghosts may act now and whether rotation history lets a ghost target a player.
 */
using System.Linq;

namespace CalnoLio
{
    internal static class GhostActionRoster
    {
        internal static int[] ActiveGhosts(ScenarioState state, System.Func<int,bool> livingPartner)
        {
            if (state == null || state.Mode != Mode.Ghost || !state.Armed) return new int[0];
            // Returns each pair's B side once, only in armed ghost mode. A must not be an observer
            // and must pass the livingPartner callback, and B must have a partner.
            return state.Pairs.Where(p => !state.IsGhostObserver(p.A) &&
                GhostRules.Partner(state, p.B) != 0 && livingPartner(p.A)).Select(p => p.B).Distinct().ToArray();
        }
        internal static bool Allowed(GhostTargetRotation history, int ghost, int target,
            int count, int activePairs)
        {
            // With two or fewer active pairs the rotation history is bypassed.
            return (count == 1 || count == 2) && ghost > 0 && target > 0 &&
                (activePairs <= 2 || history.Allowed(ghost, target, count));
        }
        internal static int Excluded(GhostTargetRotation history, int ghost, int activePairs)
        {
            return activePairs <= 2 ? 0 : history.Excluded(ghost);
        }
    }
}
