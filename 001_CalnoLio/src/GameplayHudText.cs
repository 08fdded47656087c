/*
 * Builds the Russian HUD strings for the ghost pickup cooldown, the observer state, the egg
 * countdown and urgency, and the broken-egg counters. All numbers use invariant formatting, and
 * the egg countdown swaps the decimal point for a comma.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CalnoLio
{
    // Kept separate from Unity/Photon
    internal static class GameplayHudText
    {
        internal const float EggHoldSeconds=20f;
        internal static string ModeCaption(string mode){return string.IsNullOrEmpty(mode)?"":"Режим: "+mode;}
        internal static string GhostPickup(double seconds)
        {
            if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<=0d)
                return "Подбор предмета доступен";
            // Seconds round up and are capped at the cooldown length; for example, 61.2 becomes
            // 62, which prints as 1:02.
            int whole=(int)Math.Min(GhostPickupCooldown.Seconds,Math.Ceiling(seconds));
            return "Следующий предмет: "+(whole/60).ToString("0",CultureInfo.InvariantCulture)+":"+(whole%60).ToString("00",CultureInfo.InvariantCulture);
        }
        internal static string Observer{get{return "Вы наблюдатель";}}
        internal static float EggSeconds(float seconds)
        {
            // NaN and infinities become 0, and other values are clamped into 0 to 20.
            return float.IsNaN(seconds)||float.IsInfinity(seconds)?0f:Math.Max(0f,Math.Min(EggHoldSeconds,seconds));
        }
        internal static string EggCountdown(float seconds)
        {
            // For example, 3.14 formats as "3.1" and is shown as "3,1 с".
            return "До сброса яйца: "+EggSeconds(seconds).ToString("0.0",CultureInfo.InvariantCulture).Replace('.',',')+" с";
        }
        internal static int EggUrgency(float seconds)
        {
            seconds=EggSeconds(seconds);
            // Returns 2 at 2 seconds or less, 1 up to 5 seconds, and 0 otherwise; 4.0 gives 1.
            return seconds<=2f?2:seconds<=5f?1:0;
        }
        internal static string EggCounters(int[] counts)
        {
            if(counts==null||counts.Length==0)return "";
            if(counts.Length==1)return "Разбито яиц: "+Math.Max(0,counts[0]).ToString(CultureInfo.InvariantCulture);
            // With several pairs, each line is colored by PairIdentity.ColorRgb as six hex digits
            // and numbered from 1, and negative counts show as 0.
            return "Разбито яиц\n"+string.Join("\n",counts.Select((count,index)=>"<color=#"+PairIdentity.ColorRgb(index).ToString("X6",CultureInfo.InvariantCulture)+">Пара "+(index+1).ToString(CultureInfo.InvariantCulture)+": "+Math.Max(0,count).ToString(CultureInfo.InvariantCulture)+"</color>").ToArray());
        }
    }
}
