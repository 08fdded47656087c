/*
 * Draws one on-screen marker and one pair card per egg guid on its own overlay canvas, which
 * borrows its font from the scene's AscentUI text. Each frame a caller runs Begin, then Marker for
 * every visible egg, optionally Popup for the same guid, and finally End. Begin hides every
 * element and advances a frame counter, Marker creates or reuses the guid's entry and stamps it
 * with that counter, and End destroys entries not stamped this frame. Clear drops the canvas and
 * all entries, so the next active Begin rebuilds everything.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CalnoLio
{
    // Each egg gets one on-screen marker and one pair card, rebuilt per frame
    // and removed once no longer reported.
    internal sealed class EggWorldHud
    {
        /// <summary>
        /// UI objects kept for one egg guid; Frame is the counter value of the last Begin during
        /// which Marker reported this guid.
        /// </summary>
        private sealed class Entry
        {
            internal TextMeshProUGUI Marker;
            internal TextMeshProUGUI Heading;
            internal TextMeshProUGUI Names;
            internal Image Accent;
            internal RectTransform Card;
            internal int Frame;
        }

        private readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>();
        private GameObject root;
        private RectTransform canvasRect;
        private TextMeshProUGUI source;
        private int frame;

        internal bool Begin(bool active)
        {
            // An inactive call tears down the whole canvas, not just the visible elements.
            if (!active)
            {
                Clear();
                return false;
            }
            // A null root also covers a canvas Unity has destroyed; Clear first drops entries
            // whose objects went with it.
            if (root == null)
            {
                Clear();
                var ui = Object.FindFirstObjectByType<AscentUI>();
                // Without a font to copy, TextAt could not style text, so nothing is drawn this
                // frame and the next Begin tries again.
                if (ui == null || ui.text == null || ui.text.font == null)
                {
                    return false;
                }
                source = ui.text;
                root = new GameObject("CalnoLioEggWorldHud",
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                var canvas = root.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                var scaler = root.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Sizes below are in a 1920x1080 reference space, scaled by width and height
                // equally.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                canvasRect = root.GetComponent<RectTransform>();
            }
            frame++;
            foreach (var e in entries.Values)
            {
                // Everything starts hidden, so only guids reported again after this Begin
                // reappear.
                e.Marker.gameObject.SetActive(false);
                e.Card.gameObject.SetActive(false);
            }
            return true;
        }

        internal void Marker(string guid, int pair, Color color, Vector2 screen)
        {
            if (root == null || string.IsNullOrEmpty(guid)) return;
            Entry e;
            if (!entries.TryGetValue(guid, out e))
            {
                e = new Entry();
                e.Marker = TextAt("EggMarker", root.transform, new Vector2(180f, 60f), 22f);
                // The card size is constant. Its left border carries the team
                // color while the title and names auto-size to fit.
                e.Card = RectAt("EggPairCard", root.transform, new Vector2(400f, 92f));
                var bg = e.Card.gameObject.AddComponent<Image>();
                bg.color = new Color(.12f, .22f, .23f, .38f);
                bg.raycastTarget = false;
                var accent = RectAt("TeamAccent", e.Card, new Vector2(4f, 72f));
                accent.anchoredPosition = new Vector2(-190f, 0f);
                e.Accent = accent.gameObject.AddComponent<Image>();
                e.Accent.raycastTarget = false;
                e.Heading = TextAt("EggPairTitle", e.Card, new Vector2(362f, 32f), 24f);
                e.Heading.rectTransform.anchoredPosition = new Vector2(4f, 22f);
                e.Heading.enableAutoSizing = true;
                e.Heading.fontSizeMin = 18f;
                e.Heading.fontSizeMax = 24f;
                e.Names = TextAt("EggPairNames", e.Card, new Vector2(362f, 44f), 20f);
                e.Names.rectTransform.anchoredPosition = new Vector2(4f, -15f);
                e.Names.enableAutoSizing = true;
                e.Names.fontSizeMin = 16f;
                e.Names.fontSizeMax = 20f;
                e.Card.gameObject.SetActive(false);
                entries.Add(guid, e);
            }
            e.Frame = frame;
            // pair is zero-based, so pair 0 shows 1.
            e.Marker.text = "●\nЯЙЦО · " + (pair + 1);
            e.Marker.color = color;
            // The margin keeps the 180x60 marker inside the canvas edges.
            e.Marker.rectTransform.anchoredPosition = Local(screen, new Vector2(98f, 110f));
            e.Marker.gameObject.SetActive(true);
        }

        internal void Popup(
            string guid, string title, string names, Color color, Vector2 screen)
        {
            Entry e;
            // A guid Marker has never seen has no card to fill, so the call is ignored.
            if (root == null || !entries.TryGetValue(guid, out e)) return;
            e.Heading.text = title;
            e.Heading.color = color;
            e.Names.text = names;
            e.Names.color = new Color(.96f, .92f, .78f, 1f);
            e.Accent.color = new Color(color.r, color.g, color.b, .7f);
            // On a 1080-high canvas Local caps y at 486; the 46 lift can reach 532, and the clamp
            // below brings it back to 486.
            var local = Local(screen, new Vector2(208f, 54f));
            local.y += 46f;
            // Max guards a canvas shorter than 108 units, where the limit would go negative.
            var limit = Mathf.Max(0f, canvasRect.rect.height * .5f - 54f);
            local.y = Mathf.Clamp(local.y, -limit, limit);
            e.Card.anchoredPosition = local;
            e.Card.gameObject.SetActive(true);
        }

        private Vector2 Local(Vector2 screen, Vector2 margin)
        {
            Vector2 local;
            // The camera argument is null because the canvas is screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect, screen, null, out local);
            // With a 1920-wide canvas and margin 208, x is clamped to plus or minus 752.
            var half = new Vector2(
                Mathf.Max(0f, canvasRect.rect.width * .5f - margin.x),
                Mathf.Max(0f, canvasRect.rect.height * .5f - margin.y));
            return new Vector2(Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y));
        }

        private static RectTransform RectAt(string name, Transform parent, Vector2 size)
        {
            var o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            var r = o.GetComponent<RectTransform>();
            // Centred anchors and pivot make anchoredPosition an offset from the parent's centre;
            // the accent at -190 lands near the left border of the 400-wide card.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
            r.sizeDelta = size;
            return r;
        }

        private TextMeshProUGUI TextAt(
            string name, Transform parent, Vector2 size, float fontSize)
        {
            var rect = RectAt(name, parent, size);
            var t = rect.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = source.font;
            t.fontSharedMaterial = source.fontSharedMaterial;
            t.fontStyle = source.fontStyle;
            t.fontSize = fontSize;
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            // Rich text is off so titles and names are shown literally, never parsed as tags.
            t.richText = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        internal void End()
        {
            // Keys are copied to an array first because the loop removes from the dictionary.
            foreach (var id in entries.Where(p => p.Value.Frame != frame)
                .Select(p => p.Key).ToArray())
            {
                var e = entries[id];
                Object.Destroy(e.Marker.gameObject);
                Object.Destroy(e.Card.gameObject);
                entries.Remove(id);
            }
        }

        internal void Clear()
        {
            if (root != null) Object.Destroy(root);
            // Entry objects were children of root, so clearing the dictionary leaves nothing
            // behind; frame restarts at zero.
            root = null; canvasRect = null; source = null; entries.Clear(); frame = 0;
        }
    }
}
