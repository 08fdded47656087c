using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 9: Ghost mode. Job 10: Ghost action rounds.</summary>
    public class GhostTests
    {
        [Fact]
        public void BIsAGhostBoundToAThrowsAnItemEveryoneSeesLandTurnsObserverWhenADiesAndLivesAgainOnStop()
        {
            // The host's Affliction Targeter adds 60% injury to whom its camera faces; ghosts fly at most 10 m from their partner.
            using var lobby = InLevel(3, out _, "melreren.AfflictionTargeter.cfg", "[General]\nMode = Injury\nStatusPercent = 60\n",
                "melreren.calnolio.cfg", "[Призрак]\nДальность полёта = 10\n");
            var (alice, bob, carol) = (lobby[0], lobby[1], lobby[2]);

            // Carol steps in front of Alice and gets hurt; Bob opens the luggage beside the spawn and steps back from its items.
            lobby.PlayEach(1, (carol, new[] { "key W", "key W", "key W", "key A", "key A", "key A" }));
            Assert.Contains("Carol: Injury 0% -> 60%", lobby.Play(1, "key F8")[0]);
            foreach (string log in lobby.PlayEach(2, (bob, Repeat("key A", 7).Append("key E").Concat(Repeat("key S", 3)).ToArray())))
                Assert.Contains("FirstAidKit landed at (-5.50, 0.00, 0.70)", log);

            // Pair Bob (A) + Carol (B) through the host menu: Carol dies and flies one metre above Bob.
            string[] start = lobby.Play(3, "click + Пара", "click — выбрать —", "click Bob", "click — выбрать —", "click Carol", "click ЗАПУСТИТЬ Ghost", "key O");
            foreach (string log in start) Assert.Contains("Carol died.", log);
            Assert.Contains("Ghost role started actor=3 partner=2 moveSpeed=12", start[2]);
            Assert.Contains("GhostHeldItemText: Руки призрака пусты", carol.Screen());

            // She picks up the medkit she looks at (the host starts her 180 s cooldown) and throws it: it lands for everyone.
            Assert.Contains("Ghost pickup accepted actor=3; next pickup in 180 seconds.", lobby.PlayEach(2, (carol, new[] { "key E" }))[0]);
            string screen = carol.Screen();
            Assert.Contains("GhostHeldItemText: В руках призрака: FirstAidKit", screen);
            Assert.Contains("Следующий предмет: 2:5", screen);
            string[] thrown = lobby.PlayEach(2, (carol, new[] { "key Q" }));
            Assert.Contains("Ghost throw actor=3", thrown[0]);
            foreach (string log in thrown) Assert.Contains("FirstAidKit landed at", log);
            // Cooling down, she cannot take it again.
            string[] again = lobby.PlayEach(2, (carol, new[] { "key E" }));
            Assert.Contains("Ghost haul: pick up FirstAidKit", again[2]);
            Assert.DoesNotContain("Ghost pickup accepted", again[0]);
            Assert.Contains("GhostHeldItemText: Руки призрака пусты", carol.Screen());

            // Flying 16 m ahead, she is held 10 m from Bob.
            int from = carol.Output.Length;
            lobby.PlayEach(1, (carol, Repeat("key W", 80).ToArray()));
            for (int i = 0; i < 30 && !carol.Output.Substring(from).Contains("partnerDistance=10.00"); i++) lobby.Play(1);
            Assert.Contains("observer=False dead=True active=True", carol.Output.Substring(from));
            Assert.Contains("partnerDistance=10.00", carol.Output.Substring(from));

            // Alice walks behind Bob and hurts him twice: he dies, and the pair turns into observers near the host.
            string[] death = lobby.Play(3, Repeat("key A", 5).Concat(Repeat("key S", 6)).Append("key F8").Append("key F8").ToArray());
            Assert.Contains("Ghost pair eliminated actors=2/3", death[0]);
            Assert.Contains("Ghost observer relocated actor=2 near host", death[1]);
            Assert.Contains("Ghost observer relocated actor=3 near host", death[2]);
            Assert.Contains("CalnoLioModeDetail: Вы наблюдатель", carol.Screen());
            alice.Send("key O");
            Assert.Contains("Выбыли (только свободный полёт): Bob, Carol", alice.Screen());

            // Stop: both live again, Carol with the injury she had before she became the ghost.
            string[] stop = lobby.Play(3, "click ОСТАНОВИТЬ");
            foreach (string log in stop) { Assert.Contains("Carol revived.", log); Assert.Contains("Bob revived.", log); }
            Assert.Contains("Carol: Injury 0% -> 60%", stop[2]);
            Assert.Contains("Сейчас: ОБЫЧНАЯ ИГРА", alice.Screen());
        }

        [Fact]
        public void GhostsGetSharedRoundsHealAndItemWorkABrokenActionsFileKeepsTheCatalogAndObserversSeeTheReport()
        {
            // Rounds every 15 s (the shortest live interval), 12 s to choose; the host's Affliction Targeter adds 40% injury.
            using var lobby = InLevel(4, out string hostFolder, "melreren.AfflictionTargeter.cfg", "[General]\nMode = Injury\nStatusPercent = 40\n",
                "melreren.calnolio.cfg", "[Призрак]\nИнтервал выбора = 15\nВремя на выбор действия = 12\n");
            var (alice, bob, dave) = (lobby[0], lobby[1], lobby[3]);
            string actions = Path.Combine(hostFolder, "BepInEx", "config", "CalnoLio.GhostActions.json");
            Assert.Contains("\"heal\"", File.ReadAllText(actions));

            // Pairs Alice + Bob and Carol + Dave; Alice steps behind Carol, hurts her and walks far off.
            foreach (string log in lobby.Play(3, "click Разбить по порядку", "click ЗАПУСТИТЬ Ghost", "key O"))
                Assert.Contains("mode=Ghost pairs=2", log);
            Assert.Contains("Carol: Injury 0% -> 40%", lobby.Play(1, Repeat("key S", 4).Concat(Repeat("key D", 3)).Append("key F8").Concat(Repeat("key S", 30)).ToArray())[0]);

            // Round 1 (the default catalog's first offer): Dave heals his partner Carol.
            string round = lobby.ScreenUntil(dave, screen => screen.Contains("ActionTitle: Полечить напарника на 20%"), 80);
            Assert.Contains("ActionTitle: Полечить напарника на 20%", round);
            Assert.Contains("ActionTitle: Добавить сопернику 30% яда", round);
            Assert.Contains("Carol: Injury 40% -> 20%", lobby.PlayEach(2, (dave, new[] { "click Полечить" }))[0]);
            // Round 2: Bob takes the medkit, which the host puts in his ghost's hands.
            Assert.Contains("ActionTitle: Получить аптечку", lobby.ScreenUntil(bob, screen => screen.Contains("ActionTitle: Получить аптечку"), 80));
            Assert.Contains("Ghost reward equipped on owner; actor=2", lobby.PlayEach(2, (bob, new[] { "click аптечку" }))[1]);
            Assert.Contains("GhostHeldItemText: В руках призрака: FirstAidKit", bob.Screen());

            // A broken actions file: the host says why and keeps the catalog it has.
            File.WriteAllText(actions, "{\"actions\": [ {\"id\": \"heal\", ");
            alice.Send("key O", "click НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ", "click ПЕРЕЧИТАТЬ ДЕЙСТВИЯ");
            string menu = alice.Screen();
            Assert.Contains("Ошибка файла действий: Unexpected end when deserializing object", menu);
            Assert.Contains("Предыдущий набор сохранён.", menu);
            alice.Send("key O");

            // Round 3 still offers the catalog's third pair: Bob sends the director's zombie to Carol, which kills her.
            Assert.Contains("ActionTitle: Вызвать зомби к сопернику", lobby.ScreenUntil(bob, screen => screen.Contains("ActionTitle: Вызвать зомби к сопернику"), 80));
            Assert.Contains("Spawned MushroomZombie beside actor 3", lobby.PlayEach(1, (bob, new[] { "click зомби" }))[0]);
            for (int i = 0; i < 40 && !alice.Output.Contains("Ghost pair eliminated actors=3/4"); i++) lobby.Play(1);
            Assert.Contains("Ghost pair eliminated actors=3/4", alice.Output);

            // The eliminated pair watches the rounds' report cards.
            string report = lobby.ScreenUntil(dave, screen => screen.Contains("CalnoLioObserverHeading: ПРИЗРАКИ · ВЫБОР №"), 80);
            Assert.Contains("CalnoLioObserverHeading: ПРИЗРАКИ · ВЫБОР №", report);
            Assert.Contains("CalnoLioObserverOptions: 1. ", report);
            Assert.Contains("Пара 1 · Bob", report);
            Assert.Contains("Пара 2 · Dave", report);
        }

        [Fact]
        public void AGhostTakesDynamiteOnlyWhenTheHostAllowsItAndALitThrownStickExplodesWhereItLands()
        {
            using var lobby = InLevel(2, out _, "melreren.calnolio.cfg", "[Призрак]\nДинамит = false\n");
            var (alice, bob) = (lobby[0], lobby[1]);
            // Alice opens the luggage and steps back: its dynamite is the item nearest the middle of Bob's ghost's view.
            lobby.Play(2, Repeat("key A", 5).Append("key E").Concat(Repeat("key S", 3)).ToArray());
            lobby.Play(3, "click + Пара", "click — выбрать —", "click Alice", "click — выбрать —", "click Bob", "click ЗАПУСТИТЬ Ghost", "key O");

            string[] refused = lobby.PlayEach(2, (bob, new[] { "key E" }));
            Assert.Contains("Ghost haul: pick up Dynamite", refused[1]);
            Assert.DoesNotContain("Ghost pickup accepted", refused[0]);
            Assert.Contains("GhostHeldItemText: Руки призрака пусты", bob.Screen());
            Assert.Contains("Live host settings applied: 1|20,12,180,20,30,30,2.5|110",
                lobby.Play(2, "key O", "click НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ", "click Можно подбирать и бросать динамит", "click ПРИМЕНИТЬ У ВСЕХ", "key O")[0]);

            Assert.Contains("Ghost pickup accepted actor=2", lobby.PlayEach(2, (bob, new[] { "key E" }))[0]);
            Assert.Contains("Динамит: ЛКМ — зажечь", bob.Screen());
            string[] thrown = lobby.PlayEach(7, (bob, new[] { "key Mouse0", "key Q" }));
            foreach (string log in thrown)
            {
                int landed = log.IndexOf("Dynamite landed at", StringComparison.Ordinal);
                Assert.True(landed >= 0 && log.IndexOf("Dynamite exploded at", landed, StringComparison.Ordinal) > landed, log);
            }
            Assert.Contains("Alice: Injury +", thrown[0]);
        }

        [Fact]
        public void TheActionsFileIsWrittenWhenMissingAndAnOversizedNonUtf8OrInvalidFileIsRefusedWhole()
        {
            string folder = GameRun.NewFolder(passPinnedBuilds: true);
            string actions = Path.Combine(folder, "BepInEx", "config", "CalnoLio.GhostActions.json");
            using var alice = GameRun.Start(folder, "Alice");
            alice.Send("scene Level_0", "key O", "click НАСТРОЙКИ ВО ВРЕМЯ ИГРЫ");
            alice.WaitFor("Host action catalog loaded: " + actions + "; actions=7; fixedPairs=3");
            Assert.Contains("\"label\": \"Полечить напарника на 20%\"", File.ReadAllText(actions));

            var bad = new (byte[] file, string why)[]
            {
                (Encoding.UTF8.GetBytes("{\"actions\": [" + new string(' ', 262144) + "]}"), "Файл действий слишком большой (максимум 256 КБ)."),
                (Encoding.UTF8.GetBytes("{\"actions\": [{\"id\": \"a").Append((byte)0xFF).Concat(Encoding.UTF8.GetBytes("\"}]}")).ToArray(), "Unable to translate bytes [FF]"),
                (Encoding.UTF8.GetBytes("{\"actions\": [{\"id\": \"x\", \"label\": \"X\", \"type\": \"heal\", \"target\": \"partner\", \"amount\": 5}, " +
                    "{\"id\": \"y\", \"label\": \"Y\", \"type\": \"item\", \"target\": \"ghost\", \"item\": \"Nope\"}]}"), "y: неизвестный предмет Nope"),
            };
            foreach (var (file, why) in bad)
            {
                File.WriteAllBytes(actions, file);
                alice.Send("click ПЕРЕЧИТАТЬ ДЕЙСТВИЯ");
                string screen = alice.Screen();
                Assert.Contains("Ошибка файла действий: " + why, screen);
                Assert.Contains("Предыдущий набор сохранён.", screen);
            }
            File.Delete(actions);
            int from = alice.Output.Length;
            alice.Send("click ПЕРЕЧИТАТЬ ДЕЙСТВИЯ");
            alice.WaitFor("Host action catalog loaded: " + actions + "; actions=7; fixedPairs=3", from);
        }

        static string[] Repeat(string command, int times) => Enumerable.Repeat(command, times).ToArray();

        /// <summary>A lobby of Alice (the host, with these config files in her new folder), then Bob, Carol, Dave up to count, in Level_0,
        /// every one ready in the host menu (left open).</summary>
        static Lobby InLevel(int count, out string hostFolder, params string[] hostConfig)
        {
            hostFolder = GameRun.NewFolder(passPinnedBuilds: true);
            for (int i = 0; i < hostConfig.Length; i += 2) File.WriteAllText(Path.Combine(hostFolder, "BepInEx", "config", hostConfig[i]), hostConfig[i + 1]);
            var lobby = new Lobby();
            try
            {
                lobby.Join(hostFolder, "Alice");
                foreach (string name in new[] { "Bob", "Carol", "Dave" }.Take(count - 1)) lobby.Join(GameRun.NewFolder(passPinnedBuilds: true), name);
                lobby.Play(3, "scene Level_0", "key O");
                lobby.ScreenUntil(lobby[0], screen => screen.Split("✓ готов").Length == count + 1);
                return lobby;
            }
            catch { lobby.Dispose(); throw; }
        }
    }
}
