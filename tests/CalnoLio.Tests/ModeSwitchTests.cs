using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 5: switching modes from the host menu, in a lobby of three.</summary>
    public class ModeSwitchTests
    {
        [Fact]
        public void EveryPlayerAppliesTheStopAndTheNewModeAndAnySceneOrHostChangeReturnsToNormal()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var (alice, bob, carol) = (lobby[0], lobby[1], lobby[2]);
            lobby.EnterLevel();
            lobby.Play(0.5, "key O", "click + Пара", "click — выбрать —", "click Bob", "click — выбрать —", "click Carol");
            Assert.Contains("Пара 1\n  [Bob]\n  [Carol]", Lobby.Pairs(alice.Screen()));

            // Start: the host publishes Normal, everyone applies it, then the new epoch, which is armed once all acked.
            string[] start = lobby.Play(4, "click ЗАПУСТИТЬ Pitch Black");
            int stopped = Applied(start[0]).First(a => a.mode == "Normal").epoch;
            foreach (string log in start) Assert.Equal(new[] { (stopped, "Normal"), (stopped + 1, "PitchBlack") }, Applied(log));
            Assert.Contains("Включён режим: Pitch Black.", alice.Screen());
            foreach (var client in new[] { bob, carol }) Assert.Contains("CalnoLioModeCaption: Режим: Pitch Black", client.Screen());
            string[] stop = lobby.Play(3, "click ОСТАНОВИТЬ");
            foreach (string log in stop) Assert.Equal(new[] { (stopped + 2, "Normal") }, Applied(log));
            Assert.Contains("Обычная игра. Правила сценария выключены.", alice.Screen());

            // Coop, then every role swapped: the draft turns round and Coop starts again with it.
            foreach (string log in lobby.Play(4, "click ЗАПУСТИТЬ Coop")) Assert.Contains("mode=Coop pairs=1", log);
            foreach (string log in lobby.Play(4, "click Coop: поменять"))
                Assert.Equal(new[] { (stopped + 5, "Normal"), (stopped + 6, "Coop") }, Applied(log));
            string swapped = alice.Screen();
            Assert.Contains("Включён режим: Coop.", swapped);
            Assert.Contains("Пара 1\n  [Carol]\n  [Bob]", Lobby.Pairs(swapped));

            // A scene load stops the mode everywhere.
            foreach (string log in lobby.Play(3, "scene Level_0")) Assert.Matches(@"Applied epoch=\d+ mode=Normal", log);
            Assert.Contains("Новая сцена: режим остановлен. Можно выбрать следующий.", alice.Screen());

            // The host leaves during Pitch Black: Bob takes over and publishes Normal, which both apply.
            lobby.Play(4, "click ЗАПУСТИТЬ Pitch Black");
            int bobFrom = bob.Output.Length, carolFrom = carol.Output.Length;
            Assert.True(alice.Quit());
            foreach (var client in new[] { bob, carol }) client.Send("wait 3");
            foreach (var (player, from) in new[] { (bob, bobFrom), (carol, carolFrom) })
                Assert.Matches(@"(?s)Pitch Black stopped;.*Applied epoch=\d+ mode=Normal", player.WaitFor("mode=Normal", from));
            bob.Send("key O");
            Assert.Contains("Смена хоста: режим остановлен.", bob.Screen());
        }

        /// <summary>The epochs and modes a log applied, in order.</summary>
        static (int epoch, string mode)[] Applied(string log) =>
            Regex.Matches(log, @"Applied epoch=(\d+) mode=(\w+)").Select(m => (int.Parse(m.Groups[1].Value), m.Groups[2].Value)).ToArray();
    }
}
