/*
 * Defines validated task catalogs, snapshots of the task currently shown, the network message that
 * carries a snapshot, a session that tracks revisions and per-actor paired tasks, and window
 * layout and GUI style helpers. The session replaces its Current snapshot on every change and
 * raises Revision each time. A snapshot becomes a nine-element object array, and TryRead accepts
 * that array only from the master client and only in the exact order Payload writes. Receivers
 * then pass the result through TaskHandshake.Accept and TaskSession.Accept, which reject stale or
 * conflicting states.
 */
using Photon.Pun;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using Photon.Realtime;
using Zorro.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using BepInEx.Configuration;

namespace CalnoLio;

[Serializable]
internal sealed partial class TaskDefinition
{
    public string id;
    public string title;
    public string text;
    public TaskPart left;
    public TaskPart right;
    public TaskPair[] pairs;
    /// <summary>
    /// Setting any one of left, right or pairs makes the task paired, and a paired task may not
    /// have a shared text.
    /// </summary>
    internal bool Paired => left != null || right != null || pairs != null;
    internal void Validate()
    {
        // The id must be 1 to 64 characters long. char.IsLetterOrDigit also accepts non-Latin
        // letters such as Cyrillic.
        if (string.IsNullOrEmpty(id) || id.Length > 64 || id.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-'))
            throw new ArgumentException("Задание: id — буквы/цифры, '_' или '-', до 64 символов.");
        if (Paired)
        {
            // left and right must be set together or both left null, so a task may hold only
            // pairs. For example, left set with right null throws.
            if ((left == null) != (right == null) || !string.IsNullOrEmpty(text))
                throw new ArgumentException("Парное задание: left и right задаются вместе, без общего text.");
            // Only the title is really checked here, because the second argument is a fixed
            // non-empty literal that always passes the text rule.
            ValidateText(title, "Задания для пары");
            // Calling right.Validate is safe only because the check above ensures right is set
            // whenever left is.
            if (left != null) { left.Validate(); right.Validate(); }
            if (pairs != null)
            {
                if (pairs.Length < 1 || pairs.Length > 8) throw new ArgumentException("В pairs нужно от 1 до 8 записей.");
                var numbers = new HashSet<int>();
                foreach (TaskPair p in pairs)
                {
                    // HashSet.Add returns false on a repeated number, so pair numbers must be
                    // unique within 1 to 8. They need not be contiguous.
                    if (p == null || p.pair < 1 || p.pair > 8 || !numbers.Add(p.pair) || p.left == null || p.right == null)
                        throw new ArgumentException("В pairs нужны уникальные номера pair от 1 до 8 и оба задания left/right.");
                    p.left.Validate(); p.right.Validate();
                }
            }
            // Returning here skips the unpaired title and text check below.
            return;
        }
        ValidateText(title, text);
    }
    /// <summary>
    /// PartFor prefers the pairs entry with a matching number and otherwise falls back to the
    /// shared left and right. For example, with an entry for pair 2 only, pair 1 gets the shared
    /// parts. If no shared parts exist, pair 1 throws.
    /// </summary>
    internal TaskPart PartFor(int pair, bool rightSide)
    {
        // This relies on Validate having already rejected null entries in pairs.
        TaskPair entry = pairs == null ? null : pairs.FirstOrDefault(p => p.pair == pair);
        TaskPart part = entry == null ? (rightSide ? right : left) : (rightSide ? entry.right : entry.left);
        if (part == null) throw new ArgumentException("Для пары №" + pair + " не заданы задания. Добавьте запись pairs или общие left/right.");
        return part;
    }

    /// <summary>
    /// A shown task needs a title and a text. The title is one line; the text may hold line breaks.
    /// </summary>
    internal static void ValidateText(string title, string text)
    {
        if (string.IsNullOrWhiteSpace(title) || title.Length > 120 || title.Any(char.IsControl))
            throw new ArgumentException("Задание: title — название до 120 символов.");
        // The only control character allowed is '\n', so text with CRLF line endings or tabs
        // fails.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1000 || text.Any(c => char.IsControl(c) && c != '\n'))
            throw new ArgumentException("Задание: text — текст до 1000 символов.");
    }
}

[Serializable]
internal sealed class TaskCatalog
{
    public TaskDefinition[] tasks;
    internal void Validate()
    {
        if (tasks == null || tasks.Length < 1 || tasks.Length > 128) throw new ArgumentException("В tasks нужно от 1 до 128 заданий.");
        // Ids are compared ordinally, so "Help" and "help" count as different ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (TaskDefinition task in tasks)
        {
            if (task == null) throw new ArgumentException("Пустое задание.");
            // Each task is validated before its id is checked for repeats, so a malformed id
            // reports the format error first.
            task.Validate();
            if (!ids.Add(task.id)) throw new ArgumentException("Повтор id задания: " + task.id);
        }
    }
    /// <summary>
    /// Returns three unpaired tasks, each of which passes Validate.
    /// </summary>
    internal static TaskCatalog Defaults()
    {
        return new TaskCatalog
        {
            tasks = new[]
            {
                new TaskDefinition { id = "together", title = "Не бросайте напарника", text = "Дойдите до следующего костра вместе со своим напарником." },
                new TaskDefinition { id = "no_food", title = "Без перекуса", text = "До следующего задания не используйте еду." },
                new TaskDefinition { id = "help", title = "Командная работа", text = "Помогите напарнику преодолеть сложный участок." },
            },
        };
    }
}

/// <summary>
/// A snapshot is treated as immutable: TaskSession builds a new one for each change instead of
/// editing fields.
/// </summary>
internal sealed class TaskSnapshot
{
    internal string Title = "";
    internal string Text = "";
    internal bool Enabled;
    internal int Revision;
    /// <summary>
    /// When a paired task is sent, the shared snapshot has an empty Text, so only the per-actor
    /// snapshots from ForActor become visible.
    /// </summary>
    internal bool Visible => Enabled && Title != "" && Text != "";
    /// <summary>
    /// The element order is tag, kind, scene, generation, request, Enabled, Revision, Title, Text,
    /// and TryRead checks exactly these indexes.
    /// </summary>
    internal object[] Payload(string scene, string generation, string request)
        => new object[]
        {
            Plugin.ActionTag,"task-state",scene,generation,request,Enabled,Revision,Title,Text
        };
    internal static bool TryRead(object[] p, int sender, int master, string scene, out TaskSnapshot state, out string generation, out string request)
    {
        state = null; generation = request = null;
        // The generation must be a 32-digit hex GUID in "N" format. The request may be "" or such
        // a GUID, and the revision must not be negative.
        if (master <= 0 || sender != master || string.IsNullOrEmpty(scene) || p == null || p.Length != 9
            || !Equals(p[0], Plugin.ActionTag) || !Equals(p[1], "task-state") || p[2] is not string
            || (string)p[2] != scene || p[3] is not string || !Guid.TryParseExact((string)p[3], "N", out _)
            || (p[4] is not string receivedRequest || (receivedRequest != "" && !Guid.TryParseExact(receivedRequest, "N", out _)) || p[5] is not bool || p[6] is not int revision || revision < 0 || p[7] is not string title || p[8] is not string text))
            return false;
        // Empty title and text together mean a cleared state and are allowed. Otherwise both must
        // be valid, so title "X" with text "" is rejected.
        try { if (title != "" || text != "") TaskDefinition.ValidateText(title, text); } catch (ArgumentException) { return false; }
        generation = (string)p[3]; request = receivedRequest;
        // The outputs are set only on success; on any rejection they stay null.
        state = new TaskSnapshot { Enabled = (bool)p[5], Revision = revision, Title = title, Text = text };
        return true;
    }
}

internal static class TaskHandshake
{
    /// <summary>
    /// A reply that carries a request id must answer the pending request, and once synced it must
    /// also match the current generation. A broadcast without a request id is accepted only when
    /// already synced to that same generation.
    /// </summary>
    internal static bool Accept(bool synced, string currentGeneration, string receivedGeneration, string currentRequest, string receivedRequest)
    {
        if (receivedRequest != "") return receivedRequest == currentRequest && (!synced || currentGeneration == receivedGeneration);
        return synced && currentGeneration == receivedGeneration;
    }
}

internal sealed class TaskSession
{
    internal TaskSnapshot Current = new();
    /// <summary>
    /// Maps actor numbers to the task part each actor sees while a paired task is active.
    /// </summary>
    private readonly Dictionary<int, TaskPart> assigned = new();
    private bool paired;
    /// <summary>
    /// Unpaired, this returns the shared Current object itself. Paired, it builds a new snapshot,
    /// and an actor without a part gets an empty title and text, so Visible is false for them.
    /// </summary>
    internal TaskSnapshot ForActor(int actor)
    {
        if (!paired) return Current;
        assigned.TryGetValue(actor, out TaskPart part);
        return new TaskSnapshot { Enabled = Current.Enabled, Revision = Current.Revision, Title = part == null ? "" : part.title, Text = part == null ? "" : part.text };
    }
    internal void Reset() { Current = new(); assigned.Clear(); paired = false; }
    /// <summary>
    /// checked makes the revision throw OverflowException at int.MaxValue instead of wrapping to a
    /// negative number that TryRead would reject.
    /// </summary>
    internal void SetEnabled(bool value) { Current = new TaskSnapshot { Enabled = value, Revision = checked(Current.Revision + 1), Title = Current.Title, Text = Current.Text }; }
    internal void Send(TaskDefinition task)
    {
        if (!Current.Enabled) throw new InvalidOperationException("Сначала включите показ заданий.");
        task.Validate(); if (task.Paired) throw new InvalidOperationException("Для парного задания выберите пары.");
        assigned.Clear(); paired = false;
        Current = new TaskSnapshot { Enabled = true, Revision = checked(Current.Revision + 1), Title = task.title, Text = task.text };
    }
    /// <summary>
    /// Pair i uses pair number i + 1 in PartFor. For example, {{3,5},{7,9}} gives actors 3 and 5
    /// the left and right parts of pair 1, and actors 7 and 9 those of pair 2.
    /// </summary>
    internal void SendPaired(TaskDefinition task, int[][] pairs)
    {
        if (!Current.Enabled) throw new InvalidOperationException("Сначала включите показ заданий.");
        task.Validate();
        if (!task.Paired || pairs == null || pairs.Length < 1 || pairs.Length > 8) throw new ArgumentException("Нужны от 1 до 8 полных пар для парного задания.");
        var next = new Dictionary<int, TaskPart>();
        for (int i = 0; i < pairs.Length; i++)
        {
            int[] pair = pairs[i];
            // Actor numbers must be positive and may appear only once across all pairs.
            if (pair == null || pair.Length != 2 || pair.Any(a => a <= 0) || pair[0] == pair[1] || next.ContainsKey(pair[0]) || next.ContainsKey(pair[1]))
                throw new ArgumentException("В парах должны быть разные выбранные участники без повторов.");
            var a = task.PartFor(i + 1, false);
            var b = task.PartFor(i + 1, true);
            next.Add(pair[0], new TaskPart { title = a.title, text = a.text });
            next.Add(pair[1], new TaskPart { title = b.title, text = b.text });
        }
        // Everything is built and the revision computed before assigned is touched, so any
        // exception leaves the session unchanged.
        int revision = checked(Current.Revision + 1);
        assigned.Clear(); foreach (var kv in next) assigned.Add(kv.Key, kv.Value);
        paired = true;
        Current = new TaskSnapshot { Enabled = true, Revision = revision, Title = task.title, Text = "" };
    }
    /// <summary>
    /// Clearing keeps the enabled flag but empties the title and text, and it still raises the
    /// revision so receivers take the change.
    /// </summary>
    internal void Clear() { Current = new TaskSnapshot { Enabled = Current.Enabled, Revision = checked(Current.Revision + 1) }; assigned.Clear(); paired = false; }
    /// <summary>
    /// With Current at revision 4, revision 3 is rejected and revision 4 with the same content is
    /// accepted again. Revision 4 with different content is rejected, and revision 5 replaces
    /// Current and drops any pairing, since received snapshots are already per-actor.
    /// </summary>
    internal bool Accept(TaskSnapshot state)
    {
        if (state == null || state.Revision < Current.Revision) return false;
        if (state.Revision == Current.Revision && (state.Enabled != Current.Enabled || state.Title != Current.Title || state.Text != Current.Text)) return false;
        Current = state;
        assigned.Clear(); paired = false;
        return true;
    }
}

internal static class UiLayout
{
    internal static float WindowWidth(float screen) => WindowWidth(screen, false);
    /// <summary>
    /// The width is capped at 1840 for the director view or 960 otherwise, leaves a 30-pixel margin
    /// and is never below 1. For example, screen 1280 in director view gives min(1840, 1250) =
    /// 1250.
    /// </summary>
    internal static float WindowWidth(float screen, bool director) => Math.Max(1f, Math.Min(director ? 1840f : 960f, screen - 30f));
    internal static float WindowHeight(float screen) => WindowHeight(screen, false);
    internal static float WindowHeight(float screen, bool director) => Math.Max(1f, Math.Min(director ? 860f : 700f, screen - 60f));
    internal static float ActionsWidth(float window) => Math.Min(250f, window * 0.3f);
    internal static float DirectorWidth(float window) => Math.Min(880f, window * 0.48f);
    /// <summary>
    /// For example, window 1250 in director view: DirectorWidth is min(880, 600) = 600, so the
    /// ideal width is 1250 - 24 - 612 = 614.
    /// </summary>
    internal static float IdealWidth(float window, bool director) => window - 24f - (director ? DirectorWidth(window) + 12f : 0f);
}

internal static class UiStyles
{
    /// <summary>
    /// Apply(false, true) uploads the texture without mipmaps and drops the CPU copy, so later
    /// SetPixel calls on it would fail. HideAndDontSave keeps the texture out of scene saving and
    /// unloading.
    /// </summary>
    internal static Texture2D Texture(Color color) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, color); t.Apply(false, true); return t; }
    /// <summary>
    /// The focused states reuse the hover texture, so keyboard focus looks like hover.
    /// </summary>
    internal static void Backgrounds(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active)
    {
        Set(style.normal, normal); Set(style.onNormal, normal);
        Set(style.hover, hover); Set(style.onHover, hover);
        Set(style.active, active); Set(style.onActive, active);
        Set(style.focused, hover); Set(style.onFocused, hover);
    }
    /// <summary>
    /// Every background set here also forces white text, so Text must be called afterwards to use
    /// another color.
    /// </summary>
    private static void Set(GUIStyleState state, Texture2D background) { state.background = background; state.textColor = Color.white; }
    internal static void Text(GUIStyle style, Color color) { foreach (GUIStyleState state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused }) state.textColor = color; }
}

/// <summary>
/// The explicit values keep each member's integer fixed if members are reordered or cast from an
/// int.
/// </summary>
internal enum GhostAction
{
    Heal = 0,
    Poison = 1,
    Medkit = 2,
    Food = 3,
    Zombie = 4,
    Bees = 5,
}

public enum Mode
{
    Normal = 0,
    Egg = 1,
    Chains = 2,
    Coop = 3,
    Ghost = 4,
    PitchBlack = 5,
}

internal enum RewardEquipStep
{
    Wait = 0,
    Equip = 1,
    Confirm = 2,
    Timeout = 3,
}
