/*
 * TaskPart and TaskPair are serializable task data. TaskHud builds a panel under the AscentUI text
 * on first need and hides it outside a run. It resizes the panel to fit the title and text, and it
 * skips relayout when these are unchanged. Space reports the occupied height for stacking, and
 * Clear destroys the panel so the next Update rebuilds it.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CalnoLio {
    [Serializable] internal sealed class TaskPart { public string title; public string text; internal void Validate() { TaskDefinition.ValidateText(title, text); } }
    [Serializable] internal sealed class TaskPair { public int pair; public TaskPart left, right; }

    internal sealed class TaskHud {
        GameObject root; RectTransform rect; TextMeshProUGUI heading, body;
        string lastTitle, lastText;
        /// <summary>
        /// Zero while hidden, otherwise the panel height plus a 12-unit gap.
        /// </summary>
        internal float Space { get { return root != null && root.activeSelf ? rect.sizeDelta.y + 12f : 0f; } }
        internal void Update(TaskSnapshot task, bool inRun, float offset) {
            if (!inRun || task == null || !task.Visible) { if (root != null) root.SetActive(false); return; }
            if (root == null) {
                var ascent = UnityEngine.Object.FindFirstObjectByType<AscentUI>();
                // If no AscentUI exists yet, nothing is built, and the next call tries again.
                if (ascent == null || ascent.text == null) return;
                root = new GameObject("CalnoLioTask", typeof(RectTransform));
                root.transform.SetParent(ascent.text.transform, false);
                // Anchored at the parent's bottom-right with a top-right pivot, so the panel hangs
                // below that corner, shifted by offset.
                rect = root.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
                rect.pivot = new Vector2(1, 1); rect.sizeDelta = new Vector2(440, 200);
                var background = root.AddComponent<Image>();
                background.color = new Color(0.02f, 0.025f, 0.025f, 0.48f); background.raycastTarget = false;
                heading = Make("CalnoLioTaskTitle", ascent.text, 25); body = Make("CalnoLioTaskText", ascent.text, 22);
                // Clearing the cache forces layout on the first visible frame.
                heading.color = new Color(1f, 0.72f, 0.28f, 1); lastTitle = lastText = null;
            }
            root.SetActive(true); rect.anchoredPosition = new Vector2(0, offset);
            if (lastTitle == task.Title && lastText == task.Text) return;
            heading.text = "ЗАДАНИЕ: " + task.Title; body.text = task.Text;
            // Text width 408 leaves 16 units of padding on each side of the 440-wide panel.
            // Minimum heights are 34 and 30, giving a panel at least 96 tall.
            float headingHeight = Mathf.Max(34, heading.GetPreferredValues(heading.text, 408, 1000).y);
            float bodyHeight = Mathf.Max(30, body.GetPreferredValues(body.text, 408, 1000).y);
            heading.rectTransform.sizeDelta = new Vector2(408, headingHeight);
            // The body starts 8 units below the heading, which sits 12 units from the top.
            body.rectTransform.anchoredPosition = new Vector2(-16, -20 - headingHeight);
            body.rectTransform.sizeDelta = new Vector2(408, bodyHeight);
            rect.sizeDelta = new Vector2(440, 32 + headingHeight + bodyHeight);
            lastTitle = task.Title; lastText = task.Text;
        }
        TextMeshProUGUI Make(string name, TextMeshProUGUI source, float size) {
            var node = new GameObject(name, typeof(RectTransform)); node.transform.SetParent(root.transform, false);
            var text = node.AddComponent<TextMeshProUGUI>(); text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontStyle = source.fontStyle; text.color = source.color; text.fontSize = size;
            // Rich text is off, so task text is shown literally.
            text.alignment = TextAlignmentOptions.TopRight; text.raycastTarget = false; text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(1, 1);
            text.rectTransform.pivot = new Vector2(1, 1); text.rectTransform.anchoredPosition = new Vector2(-16, -12);
            return text;
        }
        internal void Clear() { if (root != null) UnityEngine.Object.Destroy(root); root = null; rect = null; heading = body = null; lastTitle = lastText = null; }
    }
}
