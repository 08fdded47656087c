using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 12: live settings. Job 13: the shared timer. Both in a lobby of two.</summary>
    public class LiveSettingsTests
    {
        [Fact]
        public void ChangedConfigAppliedOnTheHostReachesTheClientAndTheItemListIsSaved()
        {
            using var lobby = new Lobby();
            string aliceFolder = GameRun.NewFolder(passPinnedBuilds: true);
            var alice = lobby.Join(aliceFolder, "Alice");
            var bob = lobby.Join(GameRun.NewFolder(passPinnedBuilds: true), "Bob");
            lobby.EnterLevel(4);
            // Pitch Black shows the client's options: its lantern's range is the live lantern range.
            lobby.Play(4, "key O", "click НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ", "click ЗАПУСТИТЬ Pitch Black");
            Assert.Contains("Bob's lantern shines: range 30 m, intensity 30.", lobby.PlayEach(2, (bob, new[] { "key Alpha1", "key Mouse0" }))[1]);

            // The host drags the lantern range slider: the file is not written while it moves, only when applied for everyone.
            string config = Path.Combine(aliceFolder, "BepInEx", "config", "melreren.calnolio.cfg");
            lobby.Play(1, "click Фонарь: радиус света=55");
            Assert.Contains("Дальность фонаря = 30", File.ReadAllText(config));
            string[] applied = lobby.Play(2, "click ПРИМЕНИТЬ У ВСЕХ");
            Assert.Contains("Live host settings applied: 1|20,12,180,20,30,55,2.5|110", applied[0]);
            Assert.Contains("Bob's lantern shines: range 55 m, intensity 30.", applied[1]);
            Assert.Contains("Дальность фонаря = 55", File.ReadAllText(config));

            // A player changes the config file; the host rereads it and it applies for everyone.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Яркость фонаря = 2.5", "Яркость фонаря = 2"));
            applied = lobby.Play(2, "click ПЕРЕЧИТАТЬ КОНФИГ И ПРИМЕНИТЬ");
            Assert.Contains("Live host settings applied: 1|20,12,180,20,30,55,2|110", applied[0]);
            Assert.Contains("Bob's lantern shines: range 55 m, intensity 24.", applied[1]);

            string[] reread = lobby.Play(1, "click ПЕРЕЧИТАТЬ ДЕЙСТВИЯ ПРИЗРАКА", "click СОХРАНИТЬ СПИСОК ПРЕДМЕТОВ", "screen");
            Assert.Contains("Host action catalog loaded: " + Path.Combine(aliceFolder, "BepInEx", "config", "CalnoLio.GhostActions.json"), reread[0]);
            Assert.Contains("Список ID и названий сохранён: BepInEx/config/CalnoLio.Items.txt", reread[0]);
            Assert.Equal(new[] { "ID\titem (exact prefab name)", "1\tAirplane Food", "2\tFirstAidKit", "3\tNestEgg", "4\tDynamite", "42\tLantern" },
                File.ReadAllLines(Path.Combine(aliceFolder, "BepInEx", "config", "CalnoLio.Items.txt")));
        }

        [Fact]
        public void F12StartsTheSharedCountdownInALevelForEveryoneAndRemovesItAgain()
        {
            using var lobby = new Lobby("Alice", "Bob");
            var (alice, bob) = (lobby[0], lobby[1]);
            // Outside a level the key does nothing.
            Assert.DoesNotContain("Night set for the timer", lobby.Play(1, "key F12")[0]);
            lobby.EnterLevel(4);

            Assert.Contains("[Info   :PEAKDirector] Night set for the timer: 21.0 h.", lobby.Play(1, "key F12")[0]);
            int first = Countdown(bob.Screen()), second = Countdown(bob.Screen(2));
            Assert.InRange(first, 230, 240);
            Assert.InRange(second, first - 4, first - 1);
            Assert.InRange(Countdown(alice.Screen()), 225, 240);

            lobby.Play(1, "key F12");
            Assert.DoesNotContain("CalnoLioSharedCountdown", alice.Screen());
            Assert.DoesNotContain("CalnoLioSharedCountdown", bob.Screen());

            // The host menu's buttons do the same.
            lobby.Play(1, "key O", "click ЗАПУСТИТЬ 04:00 У ВСЕХ");
            Assert.InRange(Countdown(bob.Screen()), 230, 240);
            lobby.Play(1, "click УБРАТЬ ТАЙМЕР");
            Assert.DoesNotContain("CalnoLioSharedCountdown", bob.Screen());
        }

        /// <summary>Seconds left on the shared countdown the screen shows.</summary>
        static int Countdown(string screen)
        {
            Match shown = Regex.Match(screen, @"CalnoLioSharedCountdown: ОСТАЛОСЬ: (\d\d):(\d\d)");
            Assert.True(shown.Success, screen);
            return int.Parse(shown.Groups[1].Value) * 60 + int.Parse(shown.Groups[2].Value);
        }
    }
}
