using System;
using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 15: AfflictionTargeter's instant petrify through the host. Job 16: the gameplay guards.</summary>
    public class PetrifyGuardTests
    {
        static readonly string[] None = new string[0];
        // A step sideways and three back put the other player (Alice at x 0, Bob at x 1.5) in front of the camera.
        static readonly string[] AimAtBob = { "key D", "key S", "key S", "key S" }, AimAtAlice = { "key A", "key S", "key S", "key S" };

        [Fact]
        public void TheHostsTargeterPetrifiesTheClientsCharacterThroughItsOwnerAndAClientsTargeterIsRefused()
        {
            using var lobby = new Lobby();
            var (alice, bob) = (lobby.Alice, lobby.Bob);
            string refused = TaskTests.Play(1, (alice, None), (bob, AimAtAlice.Append("key F8").ToArray()))[1];
            Assert.Contains("Affliction Targeter: only the current host can issue character commands.", refused);
            Assert.DoesNotContain("died", refused);

            string[] logs = TaskTests.Play(2, (alice, AimAtBob.Append("key F8").ToArray()), (bob, None));
            Assert.Contains("Petrify отправлен: Bob; ожидается подтверждение.", logs[0]);
            Assert.Contains("Host petrify executed request=", logs[1]);
            foreach (string log in logs) Assert.Contains("Bob died.", log);
            alice.Send("key O");
            Assert.Contains("Petrify Bob: выполнен; petrify=100, dead=True", alice.Screen());
        }

        [Fact]
        public void AnUnansweredPetrifyBlocksARepeatAndExpiresAndTheLateRequestIsNotCarriedOut()
        {
            using var lobby = new Lobby();
            var (alice, bob) = (lobby.Alice, lobby.Bob);
            // Bob runs no frames meanwhile, so he does not answer.
            string host = TaskTests.Play(9, (alice, AimAtBob.Concat(new[] { "key F8", "wait 1", "key F8" }).ToArray()))[0];
            Assert.Contains("Petrify отправлен: Bob; ожидается подтверждение.", host);
            Assert.Contains("Petrify уже отправлен этому игроку; ожидается подтверждение.", host);
            Assert.Contains("Petrify: нет подтверждения от Bob. Проверьте версию CalnoLio у игрока.", host);
            string late = TaskTests.Play(2, (alice, None), (bob, None))[1];
            Assert.DoesNotContain("Host petrify executed", late);
            Assert.DoesNotContain("Bob died.", late);
        }

        [Fact]
        public void AClientLoadingTheHostsIslandDefersTheSceneUpdateAndOnlyTheHostLightsACampfire()
        {
            using var lobby = new Lobby("Airport");
            var (alice, bob) = (lobby.Alice, lobby.Bob);
            // Alice checks in at the kiosk (6 m ahead): everyone loads the island behind the loading screen.
            string[] load = TaskTests.Play(5, (alice, new[] { "key W", "key W", "key W", "key W", "key W", "key E" }), (bob, None));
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
            string tried = TaskTests.Play(1, (alice, None), (bob, Repeat("key W", 11).Append("key E").ToArray()))[1];
            Assert.DoesNotContain("Campfire Campfire Beach lit.", tried);
            string[] lit = TaskTests.Play(2, (alice, Repeat("key W", 11).Append("key E").ToArray()), (bob, None));
            foreach (string log in lit) Assert.Contains("Campfire Campfire Beach lit.", log);
        }

        static string[] Repeat(string command, int count) => Enumerable.Repeat(command, count).ToArray();

        /// <summary>A relay with Alice (host) and Bob, both in the host's scene.</summary>
        sealed class Lobby : IDisposable
        {
            readonly GameRun.Running relay;
            public readonly GameRun.Running Alice, Bob;

            public Lobby(string scene = "Level_0")
            {
                string relayAddress = "127.0.0.1:" + GameRun.FreePort();
                relay = GameRun.Start("serve", relayAddress.Split(':')[1]);
                relay.WaitFor("[Relay] listening on " + relayAddress);
                Alice = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Alice", relayAddress, "create");
                Alice.WaitInRoom();
                Bob = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Bob", relayAddress, "join");
                Bob.WaitInRoom();
                TaskTests.Play(4, (Alice, new[] { "scene " + scene }), (Bob, None));
            }

            public void Dispose() { Bob.Dispose(); Alice.Dispose(); relay.Dispose(); }
        }
    }
}
