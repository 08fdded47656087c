using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 6: Egg mode for a pair drafted in the host menu, with an outsider in the lobby.</summary>
    public class EggTests
    {
        [Fact]
        public void TheEggGoesToAPassesOnlyWithinThePairBreaksAreCountedAndTheEggIsRecovered()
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
            var all = new[] { alice, bob, carol };
            Play(all, 3, new[] { alice }, "scene Level_0", "key O");
            for (int i = 0; i < 40 && alice.Screen().Split("✓ готов").Length != 4; i++) Play(all, 0.5, new[] { alice });

            // Pair 1 = Alice + Bob through the menu; Alice gets the egg in her hands.
            string[] start = Play(all, 5, new[] { alice }, "click + Пара", "click — выбрать —", "click Alice", "click — выбрать —", "click Bob", "click ЗАПУСТИТЬ Яйцо", "key O");
            Assert.Contains("Initial egg checkpoint pair=1/2", start[0]);
            foreach (string log in start) Assert.Contains("mode=Egg pairs=1", log);
            string screen = alice.Screen();
            Assert.Contains("CalnoLioModeCaption: Режим: Яйцо", screen);
            Assert.Contains("CalnoLioModeDetail: Разбито яиц: 0", screen);
            Assert.Contains("CalnoLioEggCountdown: До сброса яйца:", screen);
            Assert.DoesNotContain("CalnoLioEggCountdown", bob.Screen());
            // While Alice holds it, the rescue key refuses to replace it.
            Play(all, 1, new[] { alice }, "key X");
            Assert.Contains("Это яйцо у игрока", alice.Screen());

            // Alice drops it; neither she (blocked) nor the outsider Carol can take it; Bob can.
            Assert.Contains("NestEgg landed at (0.00, 0.00, 1.30)", Play(all, 2, new[] { alice }, "key Q")[0]);
            Play(all, 1, new[] { carol }, "key A");
            string[] tries = Play(all, 2, new[] { alice, carol }, "key E");
            Assert.DoesNotContain("Egg pickup accepted", tries[0]);
            Assert.Contains("EggPairTitle: ЯЙЦО · ПАРА 1 · СИНЯЯ", screen = alice.Screen());
            Assert.DoesNotContain("CalnoLioEggCountdown", screen);
            Assert.DoesNotContain("CalnoLioEggCountdown", carol.Screen());
            Assert.Contains("Egg pickup accepted guid=", Play(all, 2, new[] { bob }, "key E")[0]);
            Assert.Contains("CalnoLioEggCountdown: До сброса яйца:", bob.Screen());

            // Bob throws it: it breaks, is counted once and a new egg appears at the checkpoint.
            string[] broken = Play(all, 3, new[] { bob }, "key Mouse1");
            Assert.Contains("NestEgg broke.", broken[1]);
            Assert.Single(broken[0].Split('\n').Where(line => line.Contains("Broken egg pair=1/2 count=1; recovery queued.")));
            Assert.Contains("destination=checkpoint", broken[0]);
            Assert.Contains("CalnoLioModeDetail: Разбито яиц: 1", screen = bob.Screen());
            Assert.Contains("EggMarker: ● | ЯЙЦО · 1", screen);

            // X with one pair brings the egg next to the pair at once.
            Assert.Contains("destination=emergency-near-pair anchor=1 removed=1", Play(all, 2, new[] { alice }, "key X")[0]);
            Assert.Contains("Яйцо пары 1 восстановлено рядом с Alice.", alice.Screen());
        }

        /// <summary>Types the commands on the actors, lets every player run for `seconds` meanwhile, returns what each printed.</summary>
        static string[] Play(GameRun.Running[] players, double seconds, GameRun.Running[] actors, params string[] commands)
        {
            int[] from = players.Select(player => player.Output.Length).ToArray();
            foreach (var player in players)
                player.Send((actors.Contains(player) ? commands : new string[0]).Append("wait " + seconds.ToString(CultureInfo.InvariantCulture)).Append("frames 0").ToArray());
            return players.Select((player, i) => player.WaitFor("> frames 0", from[i])).ToArray();
        }
    }
}
