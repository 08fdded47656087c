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
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var (alice, bob, carol) = (lobby[0], lobby[1], lobby[2]);
            lobby.Play(3, "scene Level_0", "key O");
            lobby.ScreenUntil(alice, screen => screen.Split("✓ готов").Length == 4);

            // Pair 1 = Alice + Bob through the menu; Alice gets the egg in her hands.
            string[] start = lobby.Play(5, "click + Пара", "click — выбрать —", "click Alice", "click — выбрать —", "click Bob", "click ЗАПУСТИТЬ Яйцо", "key O");
            Assert.Contains("Initial egg checkpoint pair=1/2", start[0]);
            foreach (string log in start) Assert.Contains("mode=Egg pairs=1", log);
            string screen = alice.Screen();
            Assert.Contains("CalnoLioModeCaption: Режим: Яйцо", screen);
            Assert.Contains("CalnoLioModeDetail: Разбито яиц: 0", screen);
            Assert.Contains("CalnoLioEggCountdown: До сброса яйца:", screen);
            Assert.DoesNotContain("CalnoLioEggCountdown", bob.Screen());
            // While Alice holds it, the rescue key refuses to replace it.
            lobby.Play(1, "key X");
            Assert.Contains("Это яйцо у игрока", alice.Screen());

            // Alice drops it; neither she (blocked) nor the outsider Carol can take it; Bob can.
            Assert.Contains("NestEgg landed at (0.00, 0.00, 1.30)", lobby.Play(2, "key Q")[0]);
            lobby.PlayEach(1, (carol, new[] { "key A" }));
            string[] tries = lobby.PlayEach(2, (alice, new[] { "key E" }), (carol, new[] { "key E" }));
            Assert.DoesNotContain("Egg pickup accepted", tries[0]);
            Assert.Contains("EggPairTitle: ЯЙЦО · ПАРА 1 · СИНЯЯ", screen = alice.Screen());
            Assert.DoesNotContain("CalnoLioEggCountdown", screen);
            Assert.DoesNotContain("CalnoLioEggCountdown", carol.Screen());
            Assert.Contains("Egg pickup accepted guid=", lobby.PlayEach(2, (bob, new[] { "key E" }))[0]);
            Assert.Contains("CalnoLioEggCountdown: До сброса яйца:", bob.Screen());

            // Bob throws it: it breaks, is counted once and a new egg appears at the checkpoint.
            string[] broken = lobby.PlayEach(3, (bob, new[] { "key Mouse1" }));
            Assert.Contains("NestEgg broke.", broken[1]);
            Assert.Single(broken[0].Split('\n').Where(line => line.Contains("Broken egg pair=1/2 count=1; recovery queued.")));
            Assert.Contains("destination=checkpoint", broken[0]);
            Assert.Contains("CalnoLioModeDetail: Разбито яиц: 1", screen = bob.Screen());
            Assert.Contains("EggMarker: ● | ЯЙЦО · 1", screen);

            // X with one pair brings the egg next to the pair at once.
            Assert.Contains("destination=emergency-near-pair anchor=1 removed=1", lobby.Play(2, "key X")[0]);
            Assert.Contains("Яйцо пары 1 восстановлено рядом с Alice.", alice.Screen());
        }
    }
}
