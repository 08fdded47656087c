/*
 * Pure rules for Ghost mode: an actor's partner, whether it may assist a target, and how strongly
 * movement beyond a 20-unit radius is scaled back.
 */
using System.Linq;
using UnityEngine;

namespace CalnoLio
{
    public static class GhostRules
    {
        public const float Radius=20f;

        public static int Partner(ScenarioState state,int actor)
        {
            if(state==null||state.Mode!=Mode.Ghost||!state.Armed||state.IsGhostObserver(actor))return 0;
            // The actor is matched only against B of each pair, so an actor that appears only as A
            // gets 0.
            var pair=state.Pairs.FirstOrDefault(p=>p.B==actor);
            return pair==null?0:pair.A;
        }

        public static bool CanAssist(ScenarioState state,int actor,int target)
        {
            return Partner(state,actor)==target&&target>0;
        }

        public static float BoundScale(float squaredDistance)
        {
            // Inside or on the radius the scale is 1; at squared distance 1600 (distance 40) it is
            // 20/40 = 0.5. The negated comparison also yields 1 for NaN.
            return !(squaredDistance>Radius*Radius)?1:Radius/Mathf.Sqrt(squaredDistance);
        }

        public static float OutwardSpeed(float radialSpeed){return Mathf.Max(0,radialSpeed);}
    }
}
