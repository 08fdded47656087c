/*
 * Checks task handling in the host menu. One test writes a single and a paired task into the
 * host's config, joins players through a lobby, clicks menu buttons and reads each player's screen
 * for the CalnoLioTaskTitle and CalnoLioTaskText lines. The other runs one player alone to see a
 * missing file written from the defaults and a malformed file rejected while the previous list
 * stays in use.
 */
using System.IO;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 14: tasks from the host's CalnoLio.Tasks.json, shown in every player's HUD.</summary>
    public class TaskTests
    {
        /// <summary>
        /// One task with a single shared text, and one with left and right halves, each with its
        /// own title and text.
        /// </summary>
        const string Tasks = "{\"tasks\":[{\"id\":\"solo\",\"title\":\"Вместе\",\"text\":\"Идите вместе.\"}," +
            "{\"id\":\"duo\",\"title\":\"Вдвоём\",\"left\":{\"title\":\"Ведущий\",\"text\":\"Идите первым.\"},\"right\":{\"title\":\"Ведомый\",\"text\":\"Идите следом.\"}}]}";
        /// <summary>
        /// What a player's screen shows for the single task: the title after the "ЗАДАНИЕ: "
        /// prefix, then its text.
        /// </summary>
        const string Single = "CalnoLioTaskTitle: ЗАДАНИЕ: Вместе\nCalnoLioTaskText: Идите вместе.";

        [Fact]
        public void SingleAndPairedTasksReachTheirPlayersClearRemovesThemAndALateJoinerGetsTheCurrentOne()
        {
            using var lobby = new Lobby();
            string aliceFolder = GameRun.NewFolder(passPinnedBuilds: true);
            // Only the host's folder gets this file, and it is written before Alice joins; Bob and
            // Carol have none.
            File.WriteAllText(Path.Combine(aliceFolder, "BepInEx", "config", "CalnoLio.Tasks.json"), Tasks);
            var alice = lobby.Join(aliceFolder, "Alice");
            var bob = lobby.Join(GameRun.NewFolder(passPinnedBuilds: true), "Bob");
            lobby.EnterLevel(4);

            lobby.Play(2, "key O", "click Показывать задания у всех", "click ОТПРАВИТЬ ЗАДАНИЕ ВСЕМ");
            Assert.Contains(Single, alice.Screen());
            Assert.Contains(Single, bob.Screen());

            // Carol comes late: she asks the host and gets the current task.
            var carol = lobby.Join(GameRun.NewFolder(passPinnedBuilds: true), "Carol");
            // Extra frames let Carol's request reach the host and the current task come back to
            // her.
            lobby.Play(5);
            Assert.Contains(Single, carol.Screen());

            // Pair Alice (A) and Bob (B), pick the paired task and send it: each gets a half, Carol nothing.
            lobby.Play(2, "click + Пара", "click — выбрать —", "click Alice", "click — выбрать —", "click Bob",
                "click ▼ Вместе", "click Вдвоём", "click ОТПРАВИТЬ ПАРУ ЗАДАНИЙ");
            // The first player picked for the pair gets the left half and the second gets the
            // right.
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Ведущий\nCalnoLioTaskText: Идите первым.", alice.Screen());
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Ведомый\nCalnoLioTaskText: Идите следом.", bob.Screen());
            Assert.DoesNotContain("CalnoLioTask", carol.Screen());

            lobby.Play(2, "click УБРАТЬ ТЕКУЩЕЕ ЗАДАНИЕ");
            // Clearing removes the task lines from every screen, including Carol's.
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
            // The file did not exist, so three default tasks are loaded and also written to it.
            Assert.Contains("Загружено заданий: 3.", menu);
            Assert.Contains("\"id\": \"together\"", File.ReadAllText(file));

            // Bytes that do not form a valid task file.
            File.WriteAllBytes(file, new byte[] { (byte)'{', 0xFF, (byte)'}' });
            alice.Send("scene Level_0"); // a new scene keeps the loaded list: only the button re-reads the file
            Assert.DoesNotContain("Ошибка заданий: ", alice.Screen());
            alice.Send("click ПЕРЕЧИТАТЬ ЗАДАНИЯ");
            menu = alice.Screen();
            Assert.Contains("Ошибка заданий: ", menu);
            Assert.Contains("Прежний список сохранён.", menu);
            alice.Send("click Показывать задания у всех", "click ОТПРАВИТЬ ЗАДАНИЕ ВСЕМ");
            // Sending still works from the kept default list.
            Assert.Contains("CalnoLioTaskTitle: ЗАДАНИЕ: Не бросайте напарника", alice.Screen());
        }
    }
}
