using System.Linq;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 4: the host drafts pairs in the menu, in a lobby of three (drafting needs no level).</summary>
    public class PairDraftTests
    {
        [Fact]
        public void TheHostDraftsPairsWithTheMenuButtons()
        {
            using var lobby = new Lobby("Alice", "Bob", "Carol");
            var alice = lobby[0];
            lobby.Play(1, "key O");

            // At most eight pairs: «+ Пара» goes once there are eight; «×» removes one and it comes back.
            lobby.Play(0.5, Enumerable.Repeat("click + Пара", 9).ToArray());
            string pairs = Lobby.Pairs(alice.Screen());
            Assert.Contains("Пара 8\n", pairs);
            Assert.DoesNotContain("Пара 9", pairs);
            Assert.DoesNotContain("[+ Пара]", pairs);
            lobby.Play(0.5, Enumerable.Repeat("click ×", 7).ToArray());
            pairs = Lobby.Pairs(alice.Screen());
            Assert.DoesNotContain("Пара 2", pairs);
            Assert.Contains("[+ Пара]", pairs);

            // A, then B: the button, then a player's name from the list that opens.
            lobby.Play(0.5, "click — выбрать —");
            Assert.Contains("Выберите участника пары 1:\n  [Alice]\n  [Bob]\n  [Carol]", alice.Screen());
            lobby.Play(0.5, "click Bob", "click — выбрать —", "click Carol");
            Assert.Contains("Пара 1\n  [Bob]\n  [Carol]\n  [↔]\n  [×]", Lobby.Pairs(alice.Screen()));
            lobby.Play(0.5, "click ↔");
            Assert.Contains("Пара 1\n  [Carol]\n  [Bob]\n  [↔]\n  [×]", Lobby.Pairs(alice.Screen()));

            // «×» on the first pair leaves the second, empty one.
            lobby.Play(0.5, "click + Пара", "click ×");
            pairs = Lobby.Pairs(alice.Screen());
            Assert.Contains("Пара 1\n  [— выбрать —]\n  [— выбрать —]", pairs);
            Assert.DoesNotContain("Пара 2", pairs);

            // «Разбить по порядку» pairs the players in actor order, leaving out an odd last one and the observers.
            lobby.Play(0.5, "click Разбить по порядку");
            pairs = Lobby.Pairs(alice.Screen());
            Assert.Contains("Пара 1\n  [Alice]\n  [Bob]", pairs);
            Assert.DoesNotContain("Пара 2", pairs);
            lobby.Play(0.5, "click В наблюдатели", "click Разбить по порядку");
            pairs = Lobby.Pairs(alice.Screen());
            Assert.Contains("Пара 1\n  [Bob]\n  [Carol]", pairs);
            Assert.DoesNotContain("Пара 2", pairs);
        }
    }
}
