using System;
using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 15: AfflictionTargeter's instant petrify through the host. Job 16: the gameplay guards.</summary>
    public class PetrifyGuardTests
    {
        // A step sideways and three back put the other player (Alice at x 0, Bob at x 1.5) in front of the camera.
        static readonly string[] AimAtBob = { "key D", "key S", "key S", "key S" }, AimAtAlice = { "key A", "key S", "key S", "key S" };

        [Fact]
        public void TheHostsTargeterPetrifiesTheClientsCharacterThroughItsOwnerAndAClientsTargeterIsRefused()
        {
            using var lobby = new Lobby("Alice", "Bob");
            lobby.EnterLevel(4);
            var (alice, bob) = (lobby[0], lobby[1]);
            string refused = lobby.PlayEach(1, (bob, AimAtAlice.Append("key F8").ToArray()))[1];
            Assert.Contains("Affliction Targeter: only the current host can issue character commands.", refused);
            Assert.DoesNotContain("died", refused);

            string[] logs = lobby.Play(2, AimAtBob.Append("key F8").ToArray());
            Assert.Contains("Petrify отправлен: Bob; ожидается подтверждение.", logs[0]);
            Assert.Contains("Host petrify executed request=", logs[1]);
            foreach (string log in logs) Assert.Contains("Bob died.", log);
            alice.Send("key O");
            Assert.Contains("Petrify Bob: выполнен; petrify=100, dead=True", alice.Screen());
        }

        [Fact]
        public void AnUnansweredPetrifyBlocksARepeatAndExpiresAndTheLateRequestIsNotCarriedOut()
        {
            using var lobby = new Lobby("Alice", "Bob");
            lobby.EnterLevel(4);
            var alice = lobby[0];
            // Bob runs no frames meanwhile, so he does not answer.
            int from = alice.Output.Length;
            alice.Send(AimAtBob.Concat(new[] { "key F8", "wait 1", "key F8", "wait 9", "frames 0" }).ToArray());
            string host = alice.WaitFor("> frames 0", from);
            Assert.Contains("Petrify отправлен: Bob; ожидается подтверждение.", host);
            Assert.Contains("Petrify уже отправлен этому игроку; ожидается подтверждение.", host);
            Assert.Contains("Petrify: нет подтверждения от Bob. Проверьте версию CalnoLio у игрока.", host);
            string late = lobby.Play(2)[1];
            Assert.DoesNotContain("Host petrify executed", late);
            Assert.DoesNotContain("Bob died.", late);
        }

        [Fact]
        public void AClientLoadingTheHostsIslandDefersTheSceneUpdateAndOnlyTheHostLightsACampfire()
        {
            using var lobby = new Lobby("Alice", "Bob");
            lobby.Play(4, "scene Airport");
            var (alice, bob) = (lobby[0], lobby[1]);
            // Alice checks in at the kiosk (6 m ahead): everyone loads the island behind the loading screen.
            string[] load = lobby.Play(5, "key W", "key W", "key W", "key W", "key W", "key E");
            string arrival = load[1];
            Assert.Contains("Native island load observed: Level_0", arrival);
            int loading = arrival.IndexOf("Loading screen: Level_0 is loading.", StringComparison.Ordinal);
            int arrived = arrival.IndexOf("Loading screen: arrived at Level_0.", StringComparison.Ordinal);
            Assert.True(loading >= 0 && arrived > loading, arrival);
            // The host's scene update came while Bob was loading: it was held back, not loaded a second time.
            Assert.DoesNotContain("following the master client to scene Level_0", arrival);
            // He is in the room's scene and applies the state the host published for it.
            Assert.Contains("Applied epoch=", arrival.Substring(loading));
            alice.Send("key O");
            Assert.Equal(2, alice.Screen().Split("✓ готов").Length - 1);
            alice.Send("key O");

            // Bob walks up to the beach campfire (z = 12) and tries to light it: refused. Alice lights it.
            string tried = lobby.PlayEach(1, (bob, Repeat("key W", 11).Append("key E").ToArray()))[1];
            Assert.DoesNotContain("Campfire Campfire Beach lit.", tried);
            string[] lit = lobby.Play(2, Repeat("key W", 11).Append("key E").ToArray());
            foreach (string log in lit) Assert.Contains("Campfire Campfire Beach lit.", log);
        }

        static string[] Repeat(string command, int count) => Enumerable.Repeat(command, count).ToArray();
    }
}
