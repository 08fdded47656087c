/*
 * Holds the configurable set of actions a ghost can be offered and the pairs in which they are
 * offered. It checks that configuration and draws one pair at a time. Validate must run before
 * Select: it rejects malformed catalogs, replaces a null offers array with an empty one and fills
 * in selectionMode. Select relies on offers being non-null and on ids being unique. Select filters
 * actions through the caller's eligibility test and returns copies, and Defaults builds a
 * ready-made catalog of seven actions and three fixed pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalnoLio
{
    [Serializable] internal sealed class ActionCatalog
    {
        /// <summary>
        /// After Validate, selectionMode is either ordered or random. Each entry in offers names
        /// two action ids and may carry up to eight numbered alternatives in its pairs field.
        /// </summary>
        public string selectionMode; public ActionDefinition[] actions; public ActionPair[] offers;
        internal void Validate()
        {
            if (actions == null || actions.Length < 2 || actions.Length > 128) throw new ArgumentException("В actions нужно от 2 до 128 действий.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Ids are compared ordinally, so ids that differ only in case count as distinct; a
            // duplicate id aborts validation.
            foreach (var action in actions) { if (action == null) throw new ArgumentException("Пустое действие."); action.Validate(); if (!ids.Add(action.id)) throw new ArgumentException("Повтор id: " + action.id); }
            if (offers == null) offers = new ActionPair[0]; if (offers.Length > 128) throw new ArgumentException("Слишком много пар offers.");
            // Both sides of an offer must name a known id, and a null side is looked up as the
            // empty string. A pair may offer the same action on both sides.
            foreach (var pair in offers) if (pair == null || !ids.Contains(pair.left ?? "") || !ids.Contains(pair.right ?? ""))
                throw new ArgumentException("В offers нужны существующие id: left и right (могут совпадать).");
            // An unset mode is chosen from the data: no offers means random, and any offers means
            // ordered.
            if (string.IsNullOrEmpty(selectionMode)) selectionMode = offers.Length == 0 ? "random" : "ordered";
            if (selectionMode != "ordered" && selectionMode != "random") throw new ArgumentException("selectionMode: ordered или random.");
            if (selectionMode == "ordered" && offers.Length == 0) throw new ArgumentException("Для ordered заполните offers в нужном порядке.");
            foreach (var pair in offers)
            {
                if (pair.pairs == null || pair.pairs.Length == 0) continue;
                if (selectionMode != "ordered") throw new ArgumentException("Отдельные варианты pairs поддерживаются в selectionMode: ordered.");
                if (pair.pairs.Length > 8) throw new ArgumentException("В pairs не больше 8 пар.");
                var seen = new HashSet<int>();
                foreach (var alternative in pair.pairs)
                {
                    if (alternative == null || alternative.pair < 1 || alternative.pair > 8 || !seen.Add(alternative.pair)) throw new ArgumentException("В pairs нужны уникальные номера pair от 1 до 8 (как в меню).");
                    if (string.IsNullOrEmpty(alternative.left) && string.IsNullOrEmpty(alternative.right)) throw new ArgumentException("В pairs укажите хотя бы left или right.");
                    // An alternative may override just one side, and the other side falls back to
                    // the base pair. With base heal/poison and an alternative {pair 2, right:
                    // food}, the checked pair is heal/food.
                    var checkedLeft = string.IsNullOrEmpty(alternative.left) ? pair.left : alternative.left;
                    var checkedRight = string.IsNullOrEmpty(alternative.right) ? pair.right : alternative.right;
                    if (!ids.Contains(checkedLeft) || !ids.Contains(checkedRight)) throw new ArgumentException("Пара " + alternative.pair + ": нужны существующие id действий.");
                }
            }
        }
        internal bool Select(Random random, Func<ActionDefinition, bool> eligible, out ActionDefinition left, out ActionDefinition right)
        {
            left = right = null; var candidates = actions.Where(eligible).ToArray();
            if (offers.Length == 0)
            {
                if (candidates.Length < 2) return false;
                // Draws two distinct indices uniformly: j is drawn from one fewer slot and shifted
                // past i. With 3 candidates and i = 1, j = 0 stays 0 and j = 1 becomes 2.
                int i = random.Next(candidates.Length), j = random.Next(candidates.Length - 1); if (j >= i) j++;
                left = candidates[i]; right = candidates[j];
            }
            else
            {
                HashSet<string> eligibleIds = new HashSet<string>(candidates.Select(a => a.id));
                // Only offers whose two sides both passed the eligibility test are kept, and one
                // of them is picked at random.
                ActionPair[] possible = offers.Where(p => eligibleIds.Contains(p.left) && eligibleIds.Contains(p.right)).ToArray();
                if (possible.Length == 0) return false;
                var pair = possible[random.Next(possible.Length)];
                // Looks the ids up in the full action list; the uniqueness check in Validate is
                // what keeps Single from throwing.
                left = actions.Single(a => a.id == pair.left); right = actions.Single(a => a.id == pair.right);
            }
            // Returning copies keeps callers from changing the catalog's own definitions.
            left = left.Copy(); right = right.Copy(); return true;
        }
        internal static ActionCatalog Defaults()
        {
            return new ActionCatalog {
                selectionMode = "ordered",
                actions = new[] { new ActionDefinition { id = "heal", label = "Полечить напарника на 20%", type = "heal", target = "partner", amount = 20 },
                new ActionDefinition { id = "poison", label = "Добавить сопернику 30% яда", type = "status", target = "enemy", status = "Poison", amount = 30 },
                new ActionDefinition { id = "hunger", label = "Добавить сопернику 20% голода", type = "status", target = "enemy", status = "Hunger", amount = 20 },
                new ActionDefinition { id = "medkit", label = "Получить аптечку", type = "item", target = "ghost", item = "FirstAidKit" },
                new ActionDefinition { id = "food", label = "Получить еду", type = "item", target = "ghost", item = "Airplane Food" },
                new ActionDefinition { id = "zombie", label = "Вызвать зомби к сопернику", type = "spawn", target = "enemy", enemy = "Zombie" },
                new ActionDefinition { id = "bees", label = "Натравить пчёл на соперника", type = "spawn", target = "enemy", enemy = "Bees" } },
                offers = new[] { new ActionPair { left = "heal", right = "poison" }, new ActionPair { left = "medkit", right = "food" }, new ActionPair { left = "zombie", right = "bees" } }
            };
        }
    }
}
