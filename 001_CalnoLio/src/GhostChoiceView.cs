/*
 * Builds and refreshes an on-screen card for choosing one of two actions in a ConfiguredOffer,
 * optionally with grids of enemy target buttons, a countdown text and a shrinking time bar. Show
 * is called repeatedly with the current time and selections: it creates the overlay canvas once
 * through Ensure, rebuilds the card through Rebuild only when the offer serial or target layout
 * changes, and then updates texts, colors and interactability on every call. Rebuild lays elements
 * out top-down with a running y coordinate using TargetGroup and the ButtonAt, TextAt, ImageAt and
 * RectAt helpers, which all share one generated rounded sprite. Button clicks reach the caller
 * through the choose, primary and secondary delegates stored by the latest Show. Clear destroys
 * everything and resets the cached state, so the next Show starts from scratch. GhostChoiceWindow
 * computes and tests the choice deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalnoLio
{
    internal sealed class GhostChoiceView
    {
        /// <summary>
        /// Card is the resting fill of every button and Selected is the fill of a selected target.
        /// Cream marks active text and Muted marks unavailable or secondary text.
        /// </summary>
        static readonly Color Cream = new Color(0.96f, 0.92f, 0.78f);
        static readonly Color Muted = new Color(0.70f, 0.79f, 0.75f);
        static readonly Color Gold = new Color(0.95f, 0.72f, 0.32f);
        static readonly Color Teal = new Color(0.12f, 0.22f, 0.23f, 0.98f);
        static readonly Color Card = new Color(0.22f, 0.36f, 0.34f);
        static readonly Color Selected = new Color(0.46f, 0.48f, 0.27f);
        GameObject root, panel;
        Sprite rounded;
        Texture2D roundedTexture;
        TextMeshProUGUI source, countdown, notice;
        /// <summary>
        /// Index 0 belongs to offer.Left and index 1 to offer.Right in all three arrays. Rebuild
        /// fills them.
        /// </summary>
        readonly Button[] actions = new Button[2];
        readonly TextMeshProUGUI[] actionText = new TextMeshProUGUI[2];
        readonly TextMeshProUGUI[] reasons = new TextMeshProUGUI[2];
        /// <summary>
        /// Holds one entry per target button made by TargetGroup, so Show can restyle them each
        /// call. Rebuild clears it together with the old card.
        /// </summary>
        readonly List<TargetButton> targets = new List<TargetButton>();
        Image progress;
        RectTransform panelRect, progressRect;
        /// <summary>
        /// A value of -1 means no card matches any offer, so the next Show rebuilds.
        /// </summary>
        int serial = -1;
        string targetKey;
        /// <summary>
        /// Holds the full window length, taken when a new serial first appears. It is the
        /// denominator of the time bar.
        /// </summary>
        double duration;
        Action<int> choose, primary, secondary;

        /// <summary>
        /// selected and selected2 are the chosen first and second target actors. name turns an
        /// actor id into its label. The three callbacks fire from the action buttons, the
        /// first-target buttons and the second-target buttons.
        /// </summary>
        internal void Show(ConfiguredOffer offer, double now, int selected, int selected2, bool canLeft,
            bool canRight, string message, Func<int, string> name, Action<int> onChoose,
            Action<int> onPrimary, Action<int> onSecondary)
        {
            // Returns before anything is stored, so the callbacks from an earlier offer stay in
            // the fields.
            if (!offer.CanChoose(now)) { Hide(); return; }
            // Returns false until an AscentUI with a text font exists, and Show then does nothing
            // for that call.
            if (!Ensure()) return;
            // Listeners created in Rebuild read these fields when clicked, so reassigning them on
            // every call keeps clicks routed to the latest callbacks without rebuilding.
            choose = onChoose;
            primary = onPrimary;
            secondary = onSecondary;
            // attack is true when either side targets enemies. dual is true when either side needs
            // two targets.
            var attack = offer.Left.IsEnemy || offer.Right.IsEnemy;
            var dual = offer.Left.targetCount == 2 || offer.Right.targetCount == 2;
            // The key encodes everything that changes the card's structure. For example, attack
            // true, dual false, excluded 3 and enemies 1, 3 and 4 give "True/False/3/1.3.4".
            var key = attack + "/" + dual + "/" + offer.SingleExcluded + "/" +
                string.Join(".", offer.Enemies.Select(a => a.ToString()).ToArray());
            // A new serial or a changed key rebuilds the card. Otherwise the existing card is only
            // refreshed.
            if (panel == null || serial != offer.Serial || key != targetKey)
            {
                // The duration resets only for a new serial, so a layout-only rebuild keeps the
                // bar scaled to the original window. Max(0.01) keeps the division finite. Example:
                // with ChoiceUntil 30 s ahead, duration is 30, and 12 s later the bar fills 0.4 of
                // its track.
                if (serial != offer.Serial) duration = Math.Max(0.01, offer.ChoiceUntil - now);
                Rebuild(offer, attack, dual, name);
                serial = offer.Serial;
                targetKey = key;
            }
            root.SetActive(true);
            // Clamped at 0 once the deadline has passed, so the text never goes negative.
            var remaining = (float)Math.Max(0, offer.ChoiceUntil - now);
            // Ceiling rounds partial seconds up and "00" pads to two digits, so 4.2 s remaining
            // shows "05".
            countdown.text = "НА РЕШЕНИЕ  " + Math.Ceiling(remaining).ToString("00") + " СЕК";
            // At 5 seconds or less the text turns orange-red, and the bar takes the same color.
            countdown.color = remaining <= 5 ? new Color(1, 0.57f, 0.40f) : Gold;
            progress.color = countdown.color;
            // Only anchorMax.x changes. Stretch set zero offsets, so the fill shrinks from the
            // right edge of its track.
            progressRect.anchorMax = new Vector2(Mathf.Clamp01((float)(remaining / duration)), 1);
            actions[0].interactable = canLeft;
            actions[1].interactable = canRight;
            actionText[0].text = offer.Left.label;
            actionText[1].text = offer.Right.label;
            // Each reason starts as the offer's own unavailability text.
            reasons[0].text = offer.LeftUnavailable;
            reasons[1].text = offer.RightUnavailable;
            // A single-target enemy action cannot use SingleExcluded. When that actor is the
            // current first target and the offer gave no other reason, a hint to pick a different
            // opponent fills the empty reason.
            if (offer.Left.IsEnemy && offer.Left.targetCount == 1 &&
                selected == offer.SingleExcluded && offer.LeftUnavailable == "")
                reasons[0].text = "Для одиночного действия выберите другого соперника.";
            if (offer.Right.IsEnemy && offer.Right.targetCount == 1 &&
                selected == offer.SingleExcluded && offer.RightUnavailable == "")
                reasons[1].text = "Для одиночного действия выберите другого соперника.";
            actionText[0].color = canLeft ? Cream : Muted;
            actionText[1].color = canRight ? Cream : Muted;
            foreach (var target in targets)
            {
                // Second-group buttons compare against selected2 and first-group buttons against
                // selected.
                var isSelected = target.Actor == (target.Second ? selected2 : selected);
                // In the second group, the actor already chosen as the first target is disabled,
                // so one actor cannot fill both slots through the buttons.
                target.Button.interactable = !target.Second || target.Actor != selected;
                target.Button.image.color = isSelected ? Selected : Card;
                // A bullet marks the selection. The SingleExcluded actor gets a suffix marking it
                // as usable only in the dual action.
                target.Label.text = (isSelected ? "• " : "") + name(target.Actor) +
                    (target.Actor == offer.SingleExcluded ? " · только двойное" : "");
            }
            notice.text = message;
            var canvas = root.GetComponent<Canvas>();
            // The available height is the canvas height minus 60, but never below 240, and the
            // card only scales down. Example: with a card height of 700, a 1080 canvas gives scale
            // 1 and a 500 canvas gives 440/700, about 0.63.
            var height = Mathf.Max(240, canvas.GetComponent<RectTransform>().rect.height - 60);
            var scale = Mathf.Min(1, height / panelRect.sizeDelta.y);
            panelRect.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Creates the root only once. It needs AscentUI text because every TextMeshPro label
        /// copies its font and material from that source.
        /// </summary>
        bool Ensure()
        {
            if (root != null) return true;
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentUI>();
            if (ui == null || ui.text == null || ui.text.font == null) return false;
            source = ui.text;
            // The canvas is a screen-space overlay scaled from a 1920x1080 reference, weighting
            // width and height equally.
            root = new GameObject("CalnoLioGhostChoice", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 31000;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // Buttons get no clicks without an EventSystem. The one created here is parented to
            // root, so Clear destroys it along with root.
            if (EventSystem.current == null)
            {
                var events = new GameObject("CalnoLioChoiceEvents", typeof(EventSystem), typeof(StandaloneInputModule));
                events.transform.SetParent(root.transform, false);
            }
            if (rounded == null) MakeRoundedSprite();
            // A freshly created root must never match a cached serial, so the next Show is forced
            // to rebuild.
            serial = -1;
            targetKey = null;
            return true;
        }

        /// <summary>
        /// y coordinates grow downward from the card's top-left corner, because RectAt negates
        /// them. Every element is a child of panel, so destroying panel removes the whole previous
        /// card.
        /// </summary>
        void Rebuild(ConfiguredOffer offer, bool attack, bool dual, Func<int, string> name)
        {
            if (panel != null)
            {
                // Destroy takes effect at the end of the frame, so the panel is deactivated first
                // to vanish immediately.
                panel.SetActive(false);
                UnityEngine.Object.Destroy(panel);
            }
            // The old target buttons go away with the panel, so their entries must not be restyled
            // by Show.
            targets.Clear();
            panel = new GameObject("ChoiceCard", typeof(RectTransform));
            panel.transform.SetParent(root.transform, false);
            panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            // The initial size only matters until the final height is set at the end of Rebuild.
            // The stretched shadow, border and background then follow that height.
            panelRect.sizeDelta = new Vector2(760, 500);
            var shadow = ImageAt("Shadow", panel.transform, 0, 8, 760, 500, new Color(0.015f, 0.04f, 0.04f, 0.42f));
            // The shadow is the same size as the card, shifted 9 units down.
            Stretch(shadow.rectTransform, new Vector2(0, -9), new Vector2(0, -9));
            var border = ImageAt("Border", panel.transform, 0, 0, 760, 500, new Color(0.69f, 0.71f, 0.53f, 0.95f));
            Stretch(border.rectTransform, Vector2.zero, Vector2.zero);
            var background = ImageAt("Background", panel.transform, 2, 2, 756, 496, Teal);
            // The 2-unit inset leaves the border visible as a thin frame around the background.
            Stretch(background.rectTransform, new Vector2(2, 2), new Vector2(-2, -2));
            TextAt("Title", panel.transform, "ВЫБЕРИТЕ ДЕЙСТВИЕ", 30, 26, 700, 48, 40, Cream, TextAlignmentOptions.Center);
            TextAt("Subtitle", panel.transform, "Выберите один вариант до конца отсчёта", 30, 80, 700, 28, 23, Muted, TextAlignmentOptions.Center);
            countdown = TextAt("Countdown", panel.transform, "", 30, 120, 700, 36, 29, Gold, TextAlignmentOptions.Center);
            ImageAt("ProgressTrack", panel.transform, 32, 166, 696, 8, new Color(0.05f, 0.12f, 0.13f, 1));
            // TimeLeft fills this area, and Show narrows it through anchorMax.
            var progressArea = RectAt("Progress", panel.transform, 32, 166, 696, 8);
            progress = ImageOn(RectAt("TimeLeft", progressArea, 0, 0, 1, 1), Gold);
            progressRect = progress.rectTransform;
            Stretch(progressRect, Vector2.zero, Vector2.zero);
            // The cursor starts below the progress track, which spans 166 to 174.
            var y = 198f;
            if (attack)
            {
                TextAt("TargetRule", panel.transform, dual
                    ? "Двойное действие не меняет историю целей"
                    : "Одну цель можно выбрать не больше двух раз подряд",
                    30, y, 700, 28, 18, Muted, TextAlignmentOptions.Center);
                y += 34;
                // In single mode the first group leaves out SingleExcluded. In dual mode both
                // groups list every enemy.
                var first = dual ? offer.Enemies : offer.Enemies.Where(a => a != offer.SingleExcluded).ToArray();
                y = TargetGroup("ЦЕЛЬ", first, false, name, y);
                if (dual) y = TargetGroup("ВТОРАЯ ЦЕЛЬ", offer.Enemies, true, name, y);
            }
            for (var slot = 0; slot < 2; slot++)
            {
                // A C# for loop shares one variable across iterations, so each lambda captures
                // this per-iteration copy. Otherwise both buttons would report 2.
                int index = slot;
                actions[slot] = ButtonAt("Action" + slot, panel.transform, 30, y, 700, 92, () =>
                {
                    // Reading the field at click time picks up callbacks replaced by later Show
                    // calls.
                    if (choose != null) choose(index);
                });
                actionText[slot] = TextAt("ActionTitle", actions[slot].transform, "", 20, 12, 660, 43, 29, Cream, TextAlignmentOptions.Center);
                reasons[slot] = TextAt("UnavailableReason", actions[slot].transform, "", 20, 57, 660, 27, 18, Muted, TextAlignmentOptions.Center);
                // Each action button is 92 tall on a 104 pitch.
                y += 104;
            }
            TextAt("TimeoutHint", panel.transform, "Время истечёт — действие будет пропущено", 30, y + 5, 700, 26, 20, Muted, TextAlignmentOptions.Center);
            notice = TextAt("Notice", panel.transform, "", 30, y + 35, 700, 46, 20, Gold, TextAlignmentOptions.Center);
            // The extra 86 covers the timeout hint at y+5 and the notice, which ends at y+81.
            // Example without targets: y = 198 + 2·104 = 406, so the height is 492.
            panelRect.sizeDelta = new Vector2(760, y + 86);
        }

        /// <summary>
        /// Draws a heading, then a grid three columns wide on a 236 pitch with rows 48 apart.
        /// Returns the y just below the grid plus a 14-unit gap.
        /// </summary>
        float TargetGroup(string title, int[] actors, bool second, Func<int, string> name, float y)
        {
            TextAt(title, panel.transform, title, 32, y, 696, 28, 22, Gold, TextAlignmentOptions.Left);
            y += 34;
            for (var i = 0; i < actors.Length; i++)
            {
                int actor = actors[i];
                // Example: i = 4 lands in column 1, row 1, at x = 266 and y + 48. The second flag
                // in the name keeps the first-group and second-group objects distinct.
                var button = ButtonAt("Target" + actor + "_" + second, panel.transform,
                    30 + (i % 3) * 236, y + i / 3 * 48, 228, 40, () =>
                {
                    // The delegate is chosen at click time from the current fields, not captured
                    // at build time.
                    var choice = second ? secondary : primary;
                    if (choice != null) choice(actor);
                });
                var label = TextAt("PlayerName", button.transform, name(actor), 8, 3, 212, 34,
                    22, Cream, TextAlignmentOptions.Center);
                label.overflowMode = TextOverflowModes.Ellipsis;
                targets.Add(new TargetButton
                {
                    Actor = actor,
                    Second = second,
                    Button = button,
                    Label = label
                });
            }
            // Five actors give ceil(5/3) = 2 rows, so the result is y + 96 + 14. An empty group
            // returns y + 14.
            return y + Mathf.Ceil(actors.Length / 3f) * 48 + 14;
        }

        /// <summary>
        /// Navigation is off, so keyboard or controller navigation does not move between buttons.
        /// The tint colors multiply the Card-colored image.
        /// </summary>
        Button ButtonAt(string name, Transform parent, float x, float y, float w, float h, UnityEngine.Events.UnityAction click)
        {
            var image = ImageAt(name, parent, x, y, w, h, Card);
            // ImageOn disables raycasts by default, so button images turn them back on.
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.23f, 1.19f, 1.07f);
            colors.pressedColor = new Color(0.82f, 0.92f, 0.80f);
            colors.disabledColor = new Color(0.63f, 0.69f, 0.69f, 0.70f);
            colors.fadeDuration = 0.10f;
            button.colors = colors;
            button.onClick.AddListener(click);
            return button;
        }

        /// <summary>
        /// Rich text is off, so names and messages render literally. Auto-sizing may shrink text by
        /// up to 5 points to fit. Text ignores raycasts, so clicks reach the button beneath it.
        /// This relies on source, which Ensure sets and Clear nulls.
        /// </summary>
        TextMeshProUGUI TextAt(string name, Transform parent, string value, float x, float y, float w, float h,
            float size, Color color, TextAlignmentOptions align)
        {
            var rect = RectAt(name, parent, x, y, w, h);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontStyle = source.fontStyle;
            text.text = value;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.richText = false;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.enableAutoSizing = true;
            text.fontSizeMin = size - 5;
            text.fontSizeMax = size;
            return text;
        }

        Image ImageAt(string name, Transform parent, float x, float y, float w, float h, Color color)
        {
            var rect = RectAt(name, parent, x, y, w, h);
            return ImageOn(rect, color);
        }

        /// <summary>
        /// The image is sliced, so the rounded corners keep their size whatever the rect size.
        /// </summary>
        Image ImageOn(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left corner, so x goes right and the given y
        /// goes down.
        /// </summary>
        static RectTransform RectAt(string name, Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>
        /// Fills the parent rect, inset by the given offsets.
        /// </summary>
        static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = min;
            rect.offsetMax = max;
        }

        /// <summary>
        /// Builds a 64x64 white texture whose alpha forms a rounded rectangle. d is a pixel
        /// center's distance outside the inner square from 12 to 52, and alpha falls from 1 to 0 as
        /// d goes from 11.5 to 12.5. Example: the corner pixel (0,0) has d ≈ 16.3, giving alpha 0,
        /// and pixel (30,30) has d = 0, giving alpha 1. The 14-pixel slice borders keep those
        /// corners out of the stretched middle.
        /// </summary>
        void MakeRoundedSprite()
        {
            roundedTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "CalnoLioChoiceRounded", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color[64 * 64];
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                var dx = Mathf.Max(12f - x - 0.5f, x + 0.5f - 52f);
                var dy = Mathf.Max(12f - y - 0.5f, y + 0.5f - 52f);
                var d = Mathf.Sqrt(Mathf.Max(0, dx) * Mathf.Max(0, dx) + Mathf.Max(0, dy) * Mathf.Max(0, dy));
                pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01(12.5f - d));
            }
            roundedTexture.SetPixels(pixels);
            // The second argument makes the texture non-readable, freeing its CPU-side pixel copy.
            roundedTexture.Apply(false, true);
            rounded = Sprite.Create(roundedTexture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100, 0,
                SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
        }

        /// <summary>
        /// Keeps every object and cached key, so a later Show with the same offer only reactivates
        /// the card.
        /// </summary>
        internal void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// A full teardown. The next Show recreates the canvas, sprite and card.
        /// </summary>
        internal void Clear()
        {
            if (root != null)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = panel = null;
            targets.Clear();
            source = null;
            // The sprite and texture are separate assets and are not freed by destroying root.
            if (rounded != null) UnityEngine.Object.Destroy(rounded);
            if (roundedTexture != null) UnityEngine.Object.Destroy(roundedTexture);
            rounded = null;
            roundedTexture = null;
            choose = primary = secondary = null;
            serial = -1;
            targetKey = null;
        }

        /// <summary>
        /// Pairs each target button with its actor and group, so Show can restyle it.
        /// </summary>
        sealed class TargetButton
        {
            internal int Actor;
            internal bool Second;
            internal Button Button;
            internal TextMeshProUGUI Label;
        }
    }

    internal static class GhostChoiceWindow
    {
        /// <summary>
        /// Rejects non-finite input, a length outside 5 to 120 seconds, or a next round not after
        /// now. Example: now 100, seconds 30 and nextRound 120 give 120.
        /// </summary>
        internal static double Deadline(double now, double seconds, double nextRound)
        {
            if (!GhostOffers.Finite(now) || !GhostOffers.Finite(seconds) || !GhostOffers.Finite(nextRound) ||
                seconds < 5 || seconds > 120 || nextRound <= now)
                throw new ArgumentException("Invalid choice window.");
            return Math.Min(now + seconds, nextRound);
        }

        /// <summary>
        /// A deadline of 0 means open with no time limit, and a negative deadline is closed.
        /// Example: with deadline 50, now 49.9 is open and now 50 is closed.
        /// </summary>
        internal static bool Open(bool pending, double deadline, double now)
        {
            return pending && GhostOffers.Finite(now) && GhostOffers.Finite(deadline) &&
                deadline >= 0 && (deadline == 0 || now < deadline);
        }
    }
}
