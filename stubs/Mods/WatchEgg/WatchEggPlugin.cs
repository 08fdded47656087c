// Stand-in for the WatchEgg mod (sapphire009.watchegg): the plugin, its setting and the egg test.
using BepInEx;
using HarmonyLib;

namespace Sapphire009.WatchEgg
{
    [BepInPlugin("sapphire009.watchegg", "WatchEgg", "1.0.0")]
    public class WatchEggPlugin : BaseUnityPlugin
    {
        /// <summary>Seconds an egg may be held before its timer runs out.</summary>
        public static float TimerSeconds = 20f;

        void Awake()
        {
            TimerSeconds = Config.Bind("Egg", "TimerSeconds", 20f, "Seconds an egg may be held before its timer runs out.").Value;
            new Harmony("sapphire009.watchegg").PatchAll();
        }

        // The rules start with the first frame, so a controller that disables this plugin in its
        // own Awake keeps them off until it starts them itself.
        void Start() => TimerUI.EnsureTimerUIExists();

        public static bool IsEgg(Item item) => item != null && item.gameObject.name.StartsWith("NestEgg", System.StringComparison.Ordinal);

        public static bool HoldsEgg(Character character) => character != null && character.data != null && IsEgg(character.data.currentItem);
    }
}
