using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 11: Pitch Black for the whole lobby, in a lobby of two.</summary>
    public class PitchBlackTests
    {
        [Fact]
        public void PitchBlackDarkensTheLobbyLightsEveryLanternWithTheHostsRangeAndStopRestoresIt()
        {
            using var lobby = new Lobby();
            string aliceFolder = GameRun.NewFolder(passPinnedBuilds: true);
            // The host's lantern settings: 45 m and twice the Pitch Black lantern's own intensity (12).
            File.WriteAllText(Path.Combine(aliceFolder, "BepInEx", "config", "melreren.calnolio.cfg"), "[Pitch Black]\nДальность фонаря = 45\nЯркость фонаря = 2\n");
            var alice = lobby.Join(aliceFolder, "Alice");
            var bob = lobby.Join(GameRun.NewFolder(passPinnedBuilds: true), "Bob");
            lobby.EnterLevel(4);

            string[] start = lobby.Play(4, "key O", "click ЗАПУСТИТЬ Pitch Black", "key O");
            Assert.Contains("Pitch Black lantern actor=1 destination=inventory slot 0", start[0]);
            Assert.Contains("Pitch Black lantern actor=2 destination=inventory slot 0", start[0]);
            foreach (string log in start) Assert.Contains("[Info   :Pitch Black] Darkness FullDark: 0% of the light kept", log);
            Match before = Regex.Match(start[1], @"Darkness FullDark: 0% of the light kept \(ambient intensity (\S+) -> 0, reflections (\S+) -> 0, ambient (RGBA\([^)]*\)) -> RGBA\([^)]*\), fog colour (RGBA\([^)]*\))");
            Assert.True(before.Success, start[1]);

            // Each takes the lantern out and lights it: Bob's own process tunes it with the options the host published.
            string[] lit = lobby.PlayEach(2, (alice, new[] { "key Alpha1", "key Mouse0" }), (bob, new[] { "key Alpha1", "key Mouse0" }));
            Assert.Contains("Alice's lantern shines: range 45 m, intensity 24.", lit[0]);
            Assert.Contains("Bob's lantern shines: range 45 m, intensity 24.", lit[1]);
            // Bob puts his lit lantern away: it hangs lit on his belt, for Alice too (his hip lantern message).
            string[] belt = lobby.PlayEach(2, (bob, new[] { "key Alpha1" }));
            foreach (string log in belt) Assert.Contains("Hip lantern on Bob lit: range 45 m, intensity 24.", log);

            // An additive scene load re-applies the mode on that player.
            string added = lobby.PlayEach(2, (bob, new[] { "scene Level_0 additive" }))[1];
            Assert.Matches("(?s)Pitch Black stopped;.*Pitch Black enabled;.*Darkness FullDark: 0% of the light kept", added);

            string[] stop = lobby.Play(3, "key O", "click ОСТАНОВИТЬ", "key O");
            string restored = "Darkness lifted: ambient intensity " + before.Groups[1].Value + ", reflections " + before.Groups[2].Value +
                ", ambient " + before.Groups[3].Value + ", fog colour " + before.Groups[4].Value + " restored.";
            foreach (string log in stop)
            {
                Assert.Contains(restored, log);
                Assert.Contains("Pitch Black stopped; environment restored", log);
            }
            // Alice still holds her lit lantern: it shines as the game's own lantern again.
            Assert.Contains("Alice's lantern shines: range 10 m, intensity 1.", stop[0]);
        }
    }
}
