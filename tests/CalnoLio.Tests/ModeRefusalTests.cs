using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 5: each reason the host's start request refuses, provoked as players would.</summary>
    public class ModeRefusalTests
    {
        [Fact]
        public void StartIsRefusedOutsideALevelWhileLoadingWithoutValidPairsAndWithAFullHandSlot()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var alice = lobby[0];

            lobby.Play(1, "key O", "click ЗАПУСТИТЬ Pitch Black");
            Assert.Contains("Пары можно выбрать в аэропорту; запуск — после высадки.", alice.Screen());
            // The host is in the level at once; the others are still on their way there.
            alice.Send("scene Level_0", "click ЗАПУСТИТЬ Pitch Black");
            Assert.Contains("Ожидаем обычную загрузку: каждый игрок должен видеть персонажей всего лобби. Режим ещё не запущен.", alice.Screen(0.1));
            lobby.Play(3);

            lobby.Play(0.5, "click ЗАПУСТИТЬ Яйцо");
            Assert.Contains("Добавьте хотя бы одну пару.", alice.Screen());
            lobby.Play(0.5, "click + Пара", "click ЗАПУСТИТЬ Chained");
            Assert.Contains("Выберите обоих участников каждой пары.", alice.Screen());

            // Pitch Black's lanterns fill Alice's hotbar; the fourth lands at her feet and she picks it up into her hands.
            lobby.Play(0.5, "click — выбрать —", "click Alice", "click — выбрать —", "click Carol");
            for (int i = 0; i < 3; i++) lobby.Play(2, "click ЗАПУСТИТЬ Pitch Black");
            Assert.Contains("Pitch Black lantern actor=1 destination=ground near actor 1", lobby.Play(2, "click ЗАПУСТИТЬ Pitch Black")[0]);
            lobby.Play(2, "click ОСТАНОВИТЬ", "key E");
            lobby.Play(0.5, "click ЗАПУСТИТЬ Яйцо");
            Assert.Contains("Для выдачи яйца первый участник каждой пары должен освободить временный слот рук.", alice.Screen());
        }

        [Fact]
        public void StartIsRefusedForDeadMembersEliminatedObserversAndAPlayerWithoutCalnoLio()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol", "Dave");
            var alice = lobby[0];
            lobby.EnterLevel();

            // Alice steps behind Bob and petrifies him (AfflictionTargeter, F8); a pair with him is refused.
            Assert.Contains("Petrify Bob: выполнен", lobby.Play(2, "key O", "key D", "key F8")[0]);
            lobby.Play(0.5, "click + Пара", "click — выбрать —", "click Bob", "click — выбрать —", "click Carol", "click ЗАПУСТИТЬ Coop");
            Assert.Contains("Перед запуском все выбранные участники должны быть живы.", alice.Screen());

            // Ghost with Carol and Dave: Carol's death makes both observers, and a new start with that pair is refused.
            lobby.Play(0.5, "click ×", "click + Пара", "click — выбрать —", "click Carol", "click — выбрать —", "click Dave");
            Assert.Contains("mode=Ghost pairs=1", lobby.Play(4, "click ЗАПУСТИТЬ Ghost")[0]);
            Assert.Contains("Ghost pair eliminated actors=3/4", lobby.Play(3, "key D", "key D", "key F8")[0]);
            lobby.Play(0.5, "click ЗАПУСТИТЬ Ghost");
            Assert.Contains("Наблюдатели не должны входить в пары. Снимите отметку или исправьте список.", alice.Screen());

            // Eve joins without CalnoLio: the lobby changed, so Ghost stops; nothing starts while she is there.
            lobby.Join(Lobby.FolderWithoutCalnoLio(), "Eve");
            Assert.Contains("Состав лобби изменился: режим остановлен.", lobby.ScreenUntil(alice, screen => screen.Contains("Состав лобби изменился")));
            // Eve never acknowledges, so the stop ends when its wait runs out; the reason stays.
            Assert.Contains("Состав лобби изменился: режим остановлен.", lobby.ScreenUntil(alice, screen => !screen.Contains("переключаем…")));
            lobby.Play(0.5, "click ЗАПУСТИТЬ Pitch Black");
            Assert.Contains("У всех нужны одинаковые CalnoLio, игра и пять оригинальных модов. Сверьте профиль.", alice.Screen());
        }
    }
}
