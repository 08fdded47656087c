// Stand-in for BepInEx.Paths: the game's folders as the loader sees them (the launcher sets the root).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths() { SetGameRoot(Directory.GetCurrentDirectory()); }

        /// <summary>Points every path at gameRoot/BepInEx/...</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
