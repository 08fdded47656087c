using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static CalnoLio.Tests.PitchBlackTests;

namespace CalnoLio.Tests
{
    /// <summary>Job 12: live settings. Job 13: the shared timer. Both in a lobby of two.</summary>
    public class LiveSettingsTests
    {
        [Fact]
        public void ChangedConfigAppliedOnTheHostReachesTheClientAndTheItemListIsSaved()
        {
            using var lobby = new Lobby();
            var (alice, bob) = (lobby.Alice, lobby.Bob);
            // Pitch Black shows the client's options: its lantern's range is the live lantern range.
            Play(4, (alice, new[] { "key O", "click НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ", "click ЗАПУСТИТЬ Pitch Black" }), (bob, new string[0]));
            Assert.Contains("Bob's lantern shines: range 30 m, intensity 30.", Play(2, (alice, new string[0]), (bob, new[] { "key Alpha1", "key Mouse0" }))[1]);

            // The host drags the lantern range slider: the file is not written while it moves, only when applied for everyone.
            string config = Path.Combine(lobby.AliceFolder, "BepInEx", "config", "melreren.calnolio.cfg");
            Play(1, (alice, new[] { "click Фонарь: радиус света=55" }), (bob, new string[0]));
            Assert.Contains("Дальность фонаря = 30", File.ReadAllText(config));
            string[] applied = Play(2, (alice, new[] { "click ПРИМЕНИТЬ У ВСЕХ" }), (bob, new string[0]));
            Assert.Contains("Live host settings applied: 1|20,12,180,20,30,55,2.5|110", applied[0]);
            Assert.Contains("Bob's lantern shines: range 55 m, intensity 30.", applied[1]);
            Assert.Contains("Дальность фонаря = 55", File.ReadAllText(config));

            // A player changes the config file; the host rereads it and it applies for everyone.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Яркость фонаря = 2.5", "Яркость фонаря = 2"));
            applied = Play(2, (alice, new[] { "click ПЕРЕЧИТАТЬ КОНФИГ И ПРИМЕНИТЬ" }), (bob, new string[0]));
            Assert.Contains("Live host settings applied: 1|20,12,180,20,30,55,2|110", applied[0]);
            Assert.Contains("Bob's lantern shines: range 55 m, intensity 24.", applied[1]);

            string[] reread = Play(1, (alice, new[] { "click ПЕРЕЧИТАТЬ ДЕЙСТВИЯ ПРИЗРАКА", "click СОХРАНИТЬ СПИСОК ПРЕДМЕТОВ", "screen" }), (bob, new string[0]));
            Assert.Contains("Host action catalog loaded: " + Path.Combine(lobby.AliceFolder, "BepInEx", "config", "CalnoLio.GhostActions.json"), reread[0]);
            Assert.Contains("Список ID и названий сохранён: BepInEx/config/CalnoLio.Items.txt", reread[0]);
            Assert.Equal(new[] { "ID\titem (exact prefab name)", "1\tAirplane Food", "2\tFirstAidKit", "3\tNestEgg", "4\tDynamite", "42\tLantern" },
                File.ReadAllLines(Path.Combine(lobby.AliceFolder, "BepInEx", "config", "CalnoLio.Items.txt")));
        }

        [Fact]
        public void F12StartsTheSharedCountdownInALevelForEveryoneAndRemovesItAgain()
        {
            using var lobby = new Lobby(loadLevel: false);
            var (alice, bob) = (lobby.Alice, lobby.Bob);
            // Outside a level the key does nothing.
            Assert.DoesNotContain("Night set for the timer", Play(1, (alice, new[] { "key F12" }), (bob, new string[0]))[0]);
            Play(4, (alice, new[] { "scene Level_0" }), (bob, new string[0]));

            Assert.Contains("[Info   :PEAKDirector] Night set for the timer: 21.0 h.", Play(1, (alice, new[] { "key F12" }), (bob, new string[0]))[0]);
            int first = Countdown(bob.Screen()), second = Countdown(bob.Screen(2));
            Assert.InRange(first, 230, 240);
            Assert.InRange(second, first - 4, first - 1);
            Assert.InRange(Countdown(alice.Screen()), 225, 240);

            Play(1, (alice, new[] { "key F12" }), (bob, new string[0]));
            Assert.DoesNotContain("CalnoLioSharedCountdown", alice.Screen());
            Assert.DoesNotContain("CalnoLioSharedCountdown", bob.Screen());

            // The host menu's buttons do the same.
            Play(1, (alice, new[] { "key O", "click ЗАПУСТИТЬ 04:00 У ВСЕХ" }), (bob, new string[0]));
            Assert.InRange(Countdown(bob.Screen()), 230, 240);
            Play(1, (alice, new[] { "click УБРАТЬ ТАЙМЕР" }), (bob, new string[0]));
            Assert.DoesNotContain("CalnoLioSharedCountdown", bob.Screen());
        }

        /// <summary>Seconds left on the shared countdown the screen shows.</summary>
        static int Countdown(string screen)
        {
            Match shown = Regex.Match(screen, @"CalnoLioSharedCountdown: ОСТАЛОСЬ: (\d\d):(\d\d)");
            Assert.True(shown.Success, screen);
            return int.Parse(shown.Groups[1].Value) * 60 + int.Parse(shown.Groups[2].Value);
        }

        /// <summary>A relay, the host Alice and Bob, in Level_0 unless told otherwise.</summary>
        sealed class Lobby : IDisposable
        {
            readonly GameRun.Running relay;
            public readonly GameRun.Running Alice, Bob;
            public readonly string AliceFolder = GameRun.NewFolder(passPinnedBuilds: true);

            public Lobby(bool loadLevel = true)
            {
                string relayAddress = "127.0.0.1:" + GameRun.FreePort();
                relay = GameRun.Start("serve", relayAddress.Split(':')[1]);
                relay.WaitFor("[Relay] listening on " + relayAddress);
                Alice = GameRun.Start(AliceFolder, "Alice", relayAddress, "create");
                Alice.WaitFor("created room calnolio as actor 1 (master client)");
                Bob = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Bob", relayAddress, "join");
                Bob.WaitFor("joined room calnolio as actor 2");
                if (loadLevel) Play(4, (Alice, new[] { "scene Level_0" }), (Bob, new string[0]));
            }

            public void Dispose() { Alice.Dispose(); Bob.Dispose(); relay.Dispose(); }
        }
    }
}
