using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Jobs 7 and 8: Chained links the selected pairs only; Coop has each pair's carrier (B) carry its rider (A).</summary>
    public class ChainCoopTests
    {
        [Fact]
        public void ChainedLinksOnlyTheSelectedPairAndStopTakesTheChainAway()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var (alice, bob, carol) = (lobby.Players[0], lobby.Players[1], lobby.Players[2]);
            // Alice and Carol: Chainbound's own grouping would chain Alice with Bob (1-2).
            string[] start = lobby.Play(5, alice, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Carol", "click ЗАПУСТИТЬ Chained");
            foreach (string log in start)
            {
                Assert.Contains("mode=Chains pairs=1", log);
                Assert.Contains("[Info   :Chainbound] Chain line 1-3: Alice - Carol", log);
                Assert.DoesNotContain("Chain line 1-2", log);
                Assert.DoesNotContain("Chain line 2-3", log);
            }
            Assert.Contains("Chainbound: Chains: 1-3", carol.Screen());

            // Carol walks away: the chain pulls her back; Bob, unpaired, walks freely.
            string[] walk = lobby.Play(2, carol, Enumerable.Repeat("key W", 10).ToArray());
            Assert.Contains("[Info   :Chainbound] Chain pulls Carol toward Alice", walk[2]);
            Assert.DoesNotContain("Chain pulls Bob", lobby.Play(2, bob, Enumerable.Repeat("key W", 10).ToArray())[1]);

            string[] stop = lobby.Play(4, alice, "click ОСТАНОВИТЬ");
            foreach (string log in stop) Assert.Contains("[Info   :Chainbound] Chain lines cleared: 1-3", log);
            Assert.DoesNotContain("Chainbound: Chains", carol.Screen());
        }

        [Fact]
        public void CoopCarrierCarriesItsRiderSwapGivesTheOtherCarrierAndStopSetsDown()
        {
            using var lobby = new Lobby("Alice", "Bob");
            var alice = lobby.Players[0];
            string[] start = lobby.Play(5, alice, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Bob", "click ЗАПУСТИТЬ Coop");
            foreach (string log in start) Assert.Contains("[Unity] Bob carries Alice.", log);

            string[] swap = lobby.Play(5, alice, "click поменять");
            foreach (string log in swap) Assert.Matches("(?s)Bob puts Alice down\\..*mode=Coop pairs=1.*Alice carries Bob\\.", log);

            // The host carries: Bob's own copy of the pair is set down too, not held by the co-op lock.
            string[] stop = lobby.Play(4, alice, "click ОСТАНОВИТЬ");
            foreach (string log in stop) Assert.Contains("[Unity] Alice puts Bob down.", log);
        }

        [Fact]
        public void CarrierLeavingStopsCoopAndLetsTheRiderGo()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var (alice, bob, carol) = (lobby.Players[0], lobby.Players[1], lobby.Players[2]);
            string[] start = lobby.Play(5, alice, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Bob", "click ЗАПУСТИТЬ Coop");
            Assert.Contains("[Unity] Bob carries Alice.", start[0]);

            Assert.True(bob.Quit());
            int from = alice.Output.Length, carolFrom = carol.Output.Length;
            alice.Send("wait 4", "frames 0");
            carol.Send("wait 4", "frames 0");
            foreach (var (player, at) in new[] { (alice, from), (carol, carolFrom) })
                Assert.Matches("(?s)Alice is let go: the carrier is gone\\..*mode=Normal", player.WaitFor("> frames 0", at));
        }

        /// <summary>A relay and one launcher per name (the first creates the room), all in Level_0.</summary>
        sealed class Lobby : IDisposable
        {
            readonly GameRun.Running relay;
            public readonly GameRun.Running[] Players;

            public Lobby(params string[] names)
            {
                string address = "127.0.0.1:" + GameRun.FreePort();
                relay = GameRun.Start("serve", address.Split(':')[1]);
                relay.WaitFor("[Relay] listening on " + address);
                Players = new GameRun.Running[names.Length];
                try
                {
                    // One at a time, so the actor numbers follow the names' order.
                    for (int i = 0; i < names.Length; i++)
                    {
                        Players[i] = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), names[i], address, i == 0 ? "create" : "join");
                        Players[i].WaitInRoom();
                    }
                    Play(6, Players[0], "scene Level_0");
                }
                catch { Dispose(); throw; }
            }

            /// <summary>Types the commands on one player, lets every player run for `seconds`, and returns what each printed.</summary>
            public string[] Play(double seconds, GameRun.Running actor, params string[] commands)
            {
                int[] from = Players.Select(p => p.Output.Length).ToArray();
                actor.Send(commands);
                foreach (var player in Players) player.Send("wait " + seconds.ToString(CultureInfo.InvariantCulture), "frames 0");
                return Players.Select((p, i) => p.WaitFor("> frames 0", from[i])).ToArray();
            }

            public void Dispose()
            {
                foreach (var player in Players) player?.Dispose();
                relay.Dispose();
            }
        }
    }
}
