/*
 * Runs a relay and three launchers in one lobby and checks that the host menu lists all three as
 * ready, that a player who quits drops out of it, and that after the host quits the next actor
 * becomes master client and sees the host-change notice.
 */
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Several players in one lobby: a relay and three launchers behind the pinned-build check.</summary>
    public class LobbyTests
    {
        [Fact]
        public void ThreePlayersShareTheLobbyAndTheNextPlayerTakesOverAsHost()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var (alice, bob, carol) = (lobby[0], lobby[1], lobby[2]);

            foreach (var player in new[] { alice, bob, carol }) player.Send("scene Level_0", "wait 2");
            alice.Send("key O");
            // Screens are taken repeatedly until the ready mark appears three times, because joins
            // complete over several frames.
            string menu = lobby.ScreenUntil(alice, screen => Count(screen, "✓ готов") == 3);
            Assert.Equal(3, Count(menu, "✓ готов"));
            Assert.Contains("  Bob\n", menu);
            Assert.Contains("  Carol\n", menu);

            Assert.True(lobby.Quit(carol));
            lobby.Relay.WaitFor("actor 3 (Carol) left room calnolio");
            menu = lobby.ScreenUntil(alice, screen => !screen.Contains("  Carol\n"));
            Assert.DoesNotContain("  Carol\n", menu);
            Assert.Equal(2, Count(menu, "✓ готов"));

            Assert.True(lobby.Quit(alice));
            lobby.Relay.WaitFor("actor 2 is master client now");
            bob.Send("key O");
            Assert.Contains("Смена хоста: режим остановлен.", lobby.ScreenUntil(bob, screen => screen.Contains("Смена хоста")));
        }

        /// <summary>
        /// Splitting on the part gives one more piece than there are matches, e.g. "xAyA" split on
        /// "A" gives "x", "y" and "", so the count is 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
