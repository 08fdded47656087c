/*
 * Each test makes a fresh game folder, runs the launcher once with a short list of commands and
 * checks the printed log, chiefly the line listing the Harmony owners with patches, which Owners
 * extracts. The cases cover the startup helper parking other mods' automatic PatchAll, skipping
 * when the controller dll is gone, a takeover that fails on an unsupported dependency build and
 * leaves only startup patches, a missing helper leaving another mod its patches, and a takeover
 * behind the test patcher that makes the host ready.
 */
using System.IO;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 1: the startup helper. Job 2: the plugin start and takeover.</summary>
    public class StartupTests
    {
        [Fact]
        public void StartupHelperParksAutomaticPatchAllAndHoldsTheWarpRule()
        {
            string folder = GameRun.NewFolder();
            string log = GameRun.Run(folder, "Alice");
            Assert.Contains("WatchEgg and Chainbound automatic PatchAll parked; co-op startup guarded", log);
            Assert.Contains("Controller: " + Path.Combine(folder, "BepInEx", "plugins", "CalnoLio", "CalnoLio.dll"), log);
            // Owners is a comma-separated list; the checks below append "," to both sides so that
            // each id only matches a whole entry, not a longer id that begins with it.
            string owners = Owners(log);
            // The mods ran their own PatchAll in Awake, and the co-op mod asked for its warp rule there.
            foreach (string parked in new[] { "sapphire009.watchegg", "Sapphire009.StaminaFull", "patchnote.chainbound", "com.peak.coopmod.itemfix" })
                Assert.DoesNotContain(parked + ",", owners + ",");
            // The trailing dot lets any owner id under the co-op mod's prefix count as its warp
            // rule.
            Assert.Contains("com.peak.coopmod.", owners);
        }

        [Fact]
        public void StartupHelperSkipsWithoutController()
        {
            string folder = GameRun.NewFolder();
            // The first run must leave plugins/CalnoLio in the folder, since Directory.Delete
            // throws on a missing directory.
            GameRun.Run(folder, "Alice");
            Directory.Delete(Path.Combine(folder, "BepInEx", "plugins", "CalnoLio"), true);
            string log = GameRun.Run(folder, "Alice");
            Assert.Contains("No active CalnoLio.dll under plugins; startup guards skipped.", log);
            // Without the controller nothing parks the mods' own PatchAll, so watchegg keeps its
            // patches.
            Assert.Contains("sapphire009.watchegg", Owners(log));
        }

        [Fact]
        public void FailedTakeoverLeavesNoPatchesAndSaysSo()
        {
            // The folder has no pinned-build patcher, so the takeover is expected to fail.
            string log = GameRun.Run(GameRun.NewFolder(), "Alice", "key O", "screen");
            Assert.Contains("Engine adapter failed; do not use this profile for a run: System.InvalidOperationException: Unsupported dependency build: PitchBlack.", log);
            Assert.DoesNotContain("original dependencies parked", log);
            foreach (string owner in Owners(log).Split(", "))
                Assert.True(!owner.StartsWith("melreren.calnolio") || owner.StartsWith("melreren.calnolio.startup") || owner == "melreren.calnolio.coop-startup", owner);
            Assert.Contains("== window: CalnoLio ==", log);
            Assert.Contains("✗ проверка недоступна — ошибка запуска", log);
        }

        [Fact]
        public void AMissingStartupHelperLeavesPitchBlackItsPatches()
        {
            string folder = GameRun.NewFolder(passPinnedBuilds: true);
            File.Delete(Path.Combine(folder, "BepInEx", "patchers", "CalnoLio.Bootstrap.dll"));
            string log = GameRun.Run(folder, "Alice");
            Assert.Contains("CalnoLio startup helper missing.", log);
            Assert.Contains("tony4twentys.Pitch_Black_PEAK", Owners(log));
        }

        [Fact]
        public void TakeoverBehindThePinnedCheckMakesTheHostReady()
        {
            // Thirty frames let the scene load before key O opens the host menu.
            string log = GameRun.Run(GameRun.NewFolder(passPinnedBuilds: true), "Alice", "scene Level_0", "frames 30", "key O", "screen");
            Assert.Contains("CalnoLio 0.5.49: original dependencies parked; default NORMAL; host menu O", log);
            Assert.DoesNotContain("Engine adapter failed", log);
            Assert.Contains("✓ готов", log);
        }

        static string Owners(string log)
        {
            const string marker = "Harmony owners with patches: ";
            // Takes the first line that holds the marker; Trim also drops a trailing '\r' if the
            // log had CRLF line ends.
            foreach (string line in log.Split('\n')) if (line.Contains(marker)) return line.Substring(line.IndexOf(marker) + marker.Length).Trim();
            Assert.Fail("No line lists the Harmony owners");
            // Assert.Fail throws, so this return only satisfies the compiler.
            return null;
        }
    }
}
