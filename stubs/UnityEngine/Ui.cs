// Stand-in for Unity's UI (canvas, image, button, event system) and TextMeshPro text: plain components
// that keep their values; visible texts are listed by the launcher's screen command.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rectangle's local space, for an overlay canvas (no camera).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Unlike Unity, this ignores cam, as well as the rectangle's rotation and scale, and
            // always returns true. Unity projects through the camera for non-overlay canvases and
            // returns false when the ray misses the rectangle's plane.
            Vector3 p = rect.position;
            localPoint = new Vector2(screenPoint.x - p.x - (0.5f - rect.pivot.x) * rect.rect.width, screenPoint.y - p.y - (0.5f - rect.pivot.y) * rect.rect.height);
            return true;
        }
    }
    public class CanvasGroup : Component { public float alpha { get; set; } = 1f; public bool interactable { get; set; } = true; public bool blocksRaycasts { get; set; } = true; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour { public static EventSystem current => FindFirstObjectByType<EventSystem>(); }
    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
    public class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public bool preserveAspect { get; set; }
    }
    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }
    public struct Navigation { public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 } public Mode mode; }
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration; public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1, fadeDuration = 0.1f }; }
    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>The launcher's click presses a visible, interactable button whose text holds the caption.</summary>
        internal static bool PressVisible(string caption)
        {
            foreach (Button b in FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (b.isActiveAndEnabled && b.interactable && b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.isActiveAndEnabled && t.text != null && t.text.Contains(caption)))
                { b.onClick.Invoke(); return true; }
            return false;
        }
    }
    public class LayoutElement : EventSystems.UIBehaviour { public float preferredWidth { get; set; } = -1; public float preferredHeight { get; set; } = -1; public float minHeight { get; set; } = -1; public float flexibleWidth { get; set; } = -1; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Capline = 8706 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public class TMP_FontAsset : UnityEngine.Object { public Material material { get; set; } }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        /// <summary>
        /// These sizes are rough estimates from character counts, a line height of 1.2 times
        /// fontSize and a glyph width of 0.6 times fontSize, not Unity's layout from font metrics,
        /// so they drift for proportional fonts and rich-text tags.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f * (1 + (text ?? "").Count(c => c == '\n'));
        public float preferredWidth => fontSize * 0.6f * (text ?? "").Split('\n').Max(l => l.Length);
        public void SetText(string value) => text = value;
        /// <summary>A plain estimate: characters of about 0.55 of the font size, wrapped at width.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float charWidth = fontSize * 0.55f, lineHeight = fontSize * 1.2f, widest = 0; int lines = 0;
            foreach (string line in (value ?? "").Split('\n'))
            {
                float w = line.Length * charWidth; widest = Math.Max(widest, Math.Min(w, width));
                lines += Math.Max(1, (int)Math.Ceiling(w / Math.Max(1f, width)));
            }
            return new Vector2(widest, lines * lineHeight);
        }
        /// <summary>
        /// This does nothing, whereas TextMeshPro regenerates the text mesh and its text info at
        /// once.
        /// </summary>
        public void ForceMeshUpdate() { }
        internal static string Describe()
        {
            var shown = FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && t.color.a > 0).ToArray();
            if (shown.Length == 0) return "";
            return "-- HUD --\n" + string.Join("\n", shown.Select(t => t.gameObject.name + ": " + System.Text.RegularExpressions.Regex.Replace(t.text, "<[^>]+>", "").Replace("\n", " | "))) + "\n";
        }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
