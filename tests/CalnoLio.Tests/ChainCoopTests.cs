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
            lobby.EnterLevel(6);
            var (alice, bob, carol) = (lobby[0], lobby[1], lobby[2]);
            // Alice and Carol: Chainbound's own grouping would chain Alice with Bob (1-2).
            string[] start = lobby.Play(5, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Carol", "click ЗАПУСТИТЬ Chained");
            foreach (string log in start)
            {
                Assert.Contains("mode=Chains pairs=1", log);
                Assert.Contains("[Info   :Chainbound] Chain line 1-3: Alice - Carol", log);
                Assert.DoesNotContain("Chain line 1-2", log);
                Assert.DoesNotContain("Chain line 2-3", log);
            }
            Assert.Contains("Chainbound: Chains: 1-3", carol.Screen());

            // Carol walks away: the chain pulls her back; Bob, unpaired, walks freely.
            string[] walk = lobby.PlayEach(2, (carol, Enumerable.Repeat("key W", 10).ToArray()));
            Assert.Contains("[Info   :Chainbound] Chain pulls Carol toward Alice", walk[2]);
            Assert.DoesNotContain("Chain pulls Bob", lobby.PlayEach(2, (bob, Enumerable.Repeat("key W", 10).ToArray()))[1]);

            string[] stop = lobby.Play(4, "click ОСТАНОВИТЬ");
            foreach (string log in stop) Assert.Contains("[Info   :Chainbound] Chain lines cleared: 1-3", log);
            Assert.DoesNotContain("Chainbound: Chains", carol.Screen());
        }

        [Fact]
        public void CoopCarrierCarriesItsRiderSwapGivesTheOtherCarrierAndStopSetsDown()
        {
            using var lobby = new Lobby("Alice", "Bob");
            lobby.EnterLevel(6);
            string[] start = lobby.Play(5, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Bob", "click ЗАПУСТИТЬ Coop");
            foreach (string log in start) Assert.Contains("[Unity] Bob carries Alice.", log);

            string[] swap = lobby.Play(5, "click поменять");
            foreach (string log in swap) Assert.Matches("(?s)Bob puts Alice down\\..*mode=Coop pairs=1.*Alice carries Bob\\.", log);

            // The host carries: Bob's own copy of the pair is set down too, not held by the co-op lock.
            string[] stop = lobby.Play(4, "click ОСТАНОВИТЬ");
            foreach (string log in stop) Assert.Contains("[Unity] Alice puts Bob down.", log);
        }

        [Fact]
        public void CarrierLeavingStopsCoopAndLetsTheRiderGo()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            lobby.EnterLevel(6);
            string[] start = lobby.Play(5, "key O", "click + Пара", "click выбрать", "click Alice", "click выбрать", "click Bob", "click ЗАПУСТИТЬ Coop");
            Assert.Contains("[Unity] Bob carries Alice.", start[0]);

            Assert.True(lobby.Quit(lobby[1])); // Bob
            string[] after = lobby.Play(4);
            foreach (string log in new[] { after[0], after[2] }) // Alice, Carol
                Assert.Matches("(?s)Alice is let go: the carrier is gone\\..*mode=Normal", log);
        }
    }
}
