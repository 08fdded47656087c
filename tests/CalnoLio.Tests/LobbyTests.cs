using System;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Several players in one lobby: a relay and three launchers behind the pinned-build check.</summary>
    public class LobbyTests
    {
        [Fact]
        public void ThreePlayersShareTheLobbyAndTheNextPlayerTakesOverAsHost()
        {
            string relayAddress = "127.0.0.1:" + GameRun.FreePort();
            using var relay = GameRun.Start("serve", relayAddress.Split(':')[1]);
            relay.WaitFor("[Relay] listening on " + relayAddress);
            using var alice = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Alice", relayAddress, "create");
            alice.WaitFor("created room calnolio as actor 1 (master client)");
            using var bob = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Bob", relayAddress, "join");
            bob.WaitFor("joined room calnolio as actor 2");
            using var carol = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Carol", relayAddress, "join");
            carol.WaitFor("joined room calnolio as actor 3");

            foreach (var player in new[] { alice, bob, carol }) player.Send("scene Level_0", "wait 2");
            alice.Send("key O");
            string menu = Until(alice, screen => Count(screen, "✓ готов") == 3);
            Assert.Equal(3, Count(menu, "✓ готов"));
            Assert.Contains("  Bob\n", menu);
            Assert.Contains("  Carol\n", menu);

            Assert.True(carol.Quit());
            relay.WaitFor("actor 3 (Carol) left room calnolio");
            menu = Until(alice, screen => !screen.Contains("  Carol\n"));
            Assert.DoesNotContain("  Carol\n", menu);
            Assert.Equal(2, Count(menu, "✓ готов"));

            Assert.True(alice.Quit());
            relay.WaitFor("actor 2 is master client now");
            bob.Send("key O");
            Assert.Contains("Смена хоста: режим остановлен.", Until(bob, screen => screen.Contains("Смена хоста")));
        }

        /// <summary>The player's screen once it satisfies done, or after 40 tries the last one.</summary>
        static string Until(GameRun.Running player, Func<string, bool> done)
        {
            string screen = player.Screen();
            for (int i = 1; i < 40 && !done(screen); i++) screen = player.Screen();
            return screen;
        }

        static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
