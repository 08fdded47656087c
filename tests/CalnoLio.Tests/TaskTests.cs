using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 14: tasks from the host's CalnoLio.Tasks.json, shown in every player's HUD.</summary>
    public class TaskTests
    {
        const string Tasks = "{\"tasks\":[{\"id\":\"solo\",\"title\":\"Вместе\",\"text\":\"Идите вместе.\"}," +
            "{\"id\":\"duo\",\"title\":\"Вдвоём\",\"left\":{\"title\":\"Ведущий\",\"text\":\"Идите первым.\"},\"right\":{\"title\":\"Ведомый\",\"text\":\"Идите следом.\"}}]}";
        const string Single = "CalnoLioTaskTitle: ЗАДАНИЕ: Вместе\nCalnoLioTaskText: Идите вместе.";

        [Fact]
        public void SingleAndPairedTasksReachTheirPlayersClearRemovesThemAndALateJoinerGetsTheCurrentOne()
        {
            string relayAddress = "127.0.0.1:" + GameRun.FreePort();
            using var relay = GameRun.Start("serve", relayAddress.Split(':')[1]);
            relay.WaitFor("[Relay] listening on " + relayAddress);
            string aliceFolder = GameRun.NewFolder(passPinnedBuilds: true);
            File.WriteAllText(Path.Combine(aliceFolder, "BepInEx", "config", "CalnoLio.Tasks.json"), Tasks);
            using var alice = GameRun.Start(aliceFolder, "Alice", relayAddress, "create");
            alice.WaitInRoom();
            using var bob = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Bob", relayAddress, "join");
            bob.WaitInRoom();
            Play(4, (alice, new[] { "scene Level_0" }), (bob, new string[0]));

            Play(2, (alice, new[] { "key O", "click Показывать задания у всех", "click ОТПРАВИТЬ ЗАДАНИЕ ВСЕМ" }), (bob, new string[0]));
            Assert.Contains(Single, alice.Screen());
            Assert.Contains(Single, bob.Screen());

            // Carol comes late: she asks the host and gets the current task.
            using var carol = GameRun.Start(GameRun.NewFolder(passPinnedBuilds: true), "Carol", relayAddress, "join");
            carol.WaitInRoom();
            Play(5, (alice, new string[0]), (bob, new string[0]), (carol, new string[0]));
            Assert.Contains(Single, carol.Screen());

            // Pair Alice (A) and Bob (B), pick the paired task and send it: each gets a half, Carol nothing.
            var none = new string[0];
            Play(2, (alice, new[] { "click + Пара", "click — выбрать —", "click Alice", "click — выбрать —", "click Bob",
                "click ▼ Вместе", "click Вдвоём", "click ОТПРАВИТЬ ПАРУ ЗАДАНИЙ" }), (bob, none), (carol, none));
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Ведущий\nCalnoLioTaskText: Идите первым.", alice.Screen());
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Ведомый\nCalnoLioTaskText: Идите следом.", bob.Screen());
            Assert.DoesNotContain("CalnoLioTask", carol.Screen());

            Play(2, (alice, new[] { "click УБРАТЬ ТЕКУЩЕЕ ЗАДАНИЕ" }), (bob, none), (carol, none));
            foreach (var player in new[] { alice, bob, carol }) Assert.DoesNotContain("CalnoLioTask", player.Screen());
        }

        [Fact]
        public void AMissingTaskFileIsWrittenFromTheDefaultsAndABadOneKeepsThePreviousList()
        {
            string folder = GameRun.NewFolder(passPinnedBuilds: true);
            string file = Path.Combine(folder, "BepInEx", "config", "CalnoLio.Tasks.json");
            using var alice = GameRun.Start(folder, "Alice"); // alone: a local room, at once
            alice.Send("scene Level_0", "key O");
            string menu = alice.Screen();
            Assert.Contains("Загружено заданий: 3.", menu);
            Assert.Contains("\"id\": \"together\"", File.ReadAllText(file));

            File.WriteAllBytes(file, new byte[] { (byte)'{', 0xFF, (byte)'}' });
            alice.Send("click ПЕРЕЧИТАТЬ ЗАДАНИЯ");
            menu = alice.Screen();
            Assert.Contains("Ошибка заданий: ", menu);
            Assert.Contains("Прежний список сохранён.", menu);
            alice.Send("click Показывать задания у всех", "click ОТПРАВИТЬ ЗАДАНИЕ ВСЕМ");
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Не бросайте напарника", alice.Screen());
        }

        /// <summary>Types each player's commands, lets all of them run for `seconds` meanwhile, and returns what each printed.</summary>
        internal static string[] Play(double seconds, params (GameRun.Running player, string[] commands)[] turns)
        {
            int[] from = turns.Select(turn => turn.player.Output.Length).ToArray();
            foreach (var turn in turns) turn.player.Send(turn.commands.Append("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("frames 0").ToArray());
            return turns.Select((turn, i) => turn.player.WaitFor("> frames 0", from[i])).ToArray();
        }
    }
}
