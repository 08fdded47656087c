/*
 * Builds a countdown text on the canvas of the game's AscentUI, with eight black copies around it
 * that form an outline, and keeps all nine showing the same text. The objects are created on the
 * first call with non-empty text. They are hidden, not destroyed, when the text is empty. Clear
 * destroys them so that a later Update can build them again.
 */
using System;
using TMPro;
using UnityEngine;

namespace CalnoLio
{
    sealed class LiveHud
    {
        TextMeshProUGUI timer;
        TextMeshProUGUI[] outline;

        internal void Update(string timerText, string warningText)
        {
            // Creation is tried only while no timer exists. If AscentUI, its text or its canvas is
            // missing, the method returns and tries again on the next call with text.
            if (timer == null && !string.IsNullOrEmpty(timerText))
            {
                Clear();
                var ui = UnityEngine.Object.FindFirstObjectByType<AscentUI>();
                if (ui == null || ui.text == null) return;
                var canvas = ui.text.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                outline = new TextMeshProUGUI[8];
                int slot = 0;
                // The nested loops visit the nine offsets from -1 to 1 and skip the centre, so
                // exactly eight outline copies fill slots 0 to 7, each shifted 1.25 units.
                for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) if (x != 0 || y != 0)
                {
                    var line = Make("CalnoLioCountdownEdge" + slot, canvas.transform, ui.text, -30f + y * 1.25f, 40f);
                    line.color = Color.black;
                    line.rectTransform.anchoredPosition = new Vector2(x * 1.25f, -30f + y * 1.25f);
                    outline[slot++] = line;
                }
                // The main timer is created after the outline copies, so as a later sibling it is
                // drawn on top of them.
                timer = Make("CalnoLioSharedCountdown", canvas.transform, ui.text, -30f, 40f);
            }
            if (timer == null) return;
            timer.text = timerText; timer.gameObject.SetActive(!string.IsNullOrEmpty(timerText));
            foreach (var line in outline) if (line != null) { line.text = timerText; line.gameObject.SetActive(!string.IsNullOrEmpty(timerText)); }
        }

        /// <summary>
        /// Copies the font, material, style and colour from source, then anchors a 760 by 90 box to
        /// the top centre of parent. The y value is the offset from the top edge, for example -30
        /// for the countdown.
        /// </summary>
        static TextMeshProUGUI Make(string name, Transform parent, TextMeshProUGUI source, float y, float size)
        {
            var obj = new GameObject(name, typeof(RectTransform)); obj.transform.SetParent(parent, false);
            var text = obj.AddComponent<TextMeshProUGUI>();
            text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; text.fontStyle = source.fontStyle; text.color = source.color;
            text.raycastTarget = false; text.fontSize = size; text.alignment = TextAlignmentOptions.Top;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, 1f);
            text.rectTransform.pivot = new Vector2(.5f, 1f); text.rectTransform.anchoredPosition = new Vector2(0f, y);
            text.rectTransform.sizeDelta = new Vector2(760f, 90f);
            return text;
        }

        internal void Clear()
        {
            if (timer != null) UnityEngine.Object.Destroy(timer.gameObject);
            if (outline != null) foreach (var line in outline) if (line != null) UnityEngine.Object.Destroy(line.gameObject);
            outline = null; timer = null;
        }
    }
}
