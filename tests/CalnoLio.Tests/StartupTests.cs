using System.IO;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 1: the startup helper. Job 2: the plugin start and takeover.</summary>
    public class StartupTests
    {
        [Fact]
        public void StartupHelperParksPatchAllAndNamesTheController()
        {
            string folder = GameRun.NewFolder();
            string log = GameRun.Run(folder, "Alice");
            Assert.Contains("WatchEgg and Chainbound automatic PatchAll parked; co-op startup guarded", log);
            Assert.Contains("Controller: " + Path.Combine(folder, "BepInEx", "plugins", "CalnoLio", "CalnoLio.dll"), log);
        }

        [Fact]
        public void StartupHelperSkipsWithoutController()
        {
            string folder = GameRun.NewFolder();
            GameRun.Run(folder, "Alice");
            Directory.Delete(Path.Combine(folder, "BepInEx", "plugins", "CalnoLio"), true);
            string log = GameRun.Run(folder, "Alice");
            Assert.Contains("No active CalnoLio.dll under plugins; startup guards skipped.", log);
            Assert.DoesNotContain("automatic PatchAll parked", log);
        }

        [Fact]
        public void FailedTakeoverLeavesNoPatchesAndSaysSo()
        {
            string log = GameRun.Run(GameRun.NewFolder(), "Alice", "key O", "screen");
            Assert.Contains("Engine adapter failed; do not use this profile for a run:", log);
            Assert.DoesNotContain("original dependencies parked", log);
            string owners = Line(log, "Harmony owners with patches:");
            Assert.DoesNotContain("melreren.calnolio,", owners + ",");
            Assert.DoesNotContain("melreren.calnolio.egg", owners);
            Assert.DoesNotContain("melreren.calnolio.pitchblack", owners);
            Assert.Contains("== window: CalnoLio ==", log);
            Assert.Contains("✗ проверка недоступна — ошибка запуска", log);
        }

        static string Line(string log, string marker)
        {
            foreach (string line in log.Split('\n')) if (line.Contains(marker)) return line.Substring(line.IndexOf(marker) + marker.Length);
            Assert.Fail("No line holds " + marker);
            return null;
        }
    }
}
