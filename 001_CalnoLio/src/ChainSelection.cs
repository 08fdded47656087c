/*
 * Pure rules over ScenarioState pairs, used by ChainAdapter together with its released set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalnoLio;

internal static class ChainSelection
{
    /// <summary>
    /// A player is linked only in armed Chains mode, and only while some pair containing them is
    /// not released by its A actor.
    /// </summary>
    internal static bool IsLinked(ScenarioState state, int actor, ISet<int> released)
    {
        return state.Mode == Mode.Chains
            && state.Armed
            && state.Pairs.Any(p => p.Contains(actor) && !released.Contains(p.A));
    }
    /// <summary>
    /// A player never connects to itself, and the two actors must share one pair.
    /// </summary>
    internal static bool CanConnect(ScenarioState state, int a, int b, ISet<int> released)
    {
        return a != b
            && IsLinked(state, a, released)
            && state.Pairs.Any(p => p.Contains(a) && p.Contains(b));
    }
    /// <summary>
    /// Keys are emitted in pair order, A then B. An absent key becomes a placeholder that embeds
    /// the actor number, so every pair still fills two slots.
    /// </summary>
    internal static List<string> MakeOrder(
        ScenarioState state,
        IDictionary<int, string> keys
    )
    {
        var result = new List<string>();
        if (state.Mode != Mode.Chains || !state.Armed)
        {
            return result;
        }
        foreach (Pair pair in state.Pairs)
        {
            result.Add(
                keys.ContainsKey(pair.A) ? keys[pair.A] : $"calnolio.missing.{pair.A}"
            );
            result.Add(
                keys.ContainsKey(pair.B) ? keys[pair.B] : $"calnolio.missing.{pair.B}"
            );
        }
        return result;
    }
}
