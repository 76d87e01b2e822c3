/*
 * Builds uGUI hierarchies entirely in code: Node creates a UI-layer child RectTransform, and the
 * Image, Text, Button and HitArea helpers add components to it, while At and Stretch place any
 * component and return it so calls chain. Small behaviours keep attached state in step every
 * frame: ChipSkin swaps chamfered sprites for size-matched ones from Theme.Current, WheelStep ties
 * scroll sensitivity to the replaceable ScrollRows callback, and Hover turns pointer events into a
 * single bool event. UiLifetime gathers teardown steps that tolerate already-destroyed targets.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ironbound.UI
{
    /// <summary>uGUI construction and state helpers. Runtime UI has no prefab or asset-bundle dependency.</summary>
    internal static class Ugui
    {
        /// <summary>
        /// Unity's built-in UI layer; every node made here is put on it so layer-filtered cameras
        /// and raycasts see it.
        /// </summary>
        private const int UiLayer = 5;

        internal static RectTransform Node(this Transform parent, string name)
        {
            // Passing typeof(RectTransform) makes the object's transform a RectTransform from the
            // start, which the as-cast relies on.
            var rect = new GameObject(name, typeof(RectTransform)) { layer = UiLayer }.transform as RectTransform;
            // worldPositionStays is false so the new node keeps local defaults and sits at the
            // parent's origin.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left so y grows downward; y is negated because
        /// uGUI's anchored y grows upward. Example: At(10, 20, 100, 30) puts the top-left corner 10
        /// right and 20 down at size 100×30. The cast throws if the component has a plain
        /// Transform.
        /// </summary>
        internal static T At<T>(this T component, float x, float y, float width, float height) where T : Component
        {
            var rect = (RectTransform)component.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return component;
        }

        internal static T At<T>(this T component, Rect r) where T : Component => component.At(r.x, r.y, r.width, r.height);

        /// <summary>
        /// Fills the parent with pixel margins; offsetMax is measured from the top-right corner,
        /// hence the negation. Example: Stretch(4, 4, 4, 4) insets every side by 4.
        /// </summary>
        internal static T Stretch<T>(this T component, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f) where T : Component
        {
            var rect = (RectTransform)component.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            return component;
        }

        /// <summary>
        /// Sliced is chosen only when the sprite declares nine-slice borders; a null sprite gets
        /// Simple. A theme-chamfered sprite also gets a ChipSkin so its corners are redrawn at the
        /// final size. Raycasts default off so decoration does not swallow clicks.
        /// </summary>
        internal static Image Image(this Transform parent, string name, Sprite sprite, Color color, bool raycast = false)
        {
            var image = Node(parent, name).gameObject.AddComponent<Image>();
            image.sprite = sprite; image.type = sprite && sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            if (Theme.Current != null && Theme.Current.IsChamfer(sprite)) image.gameObject.AddComponent<ChipSkin>();
            image.color = color; image.raycastTarget = raycast;
            return image;
        }

        /// <summary>Untinted: the sprite's own colours show.</summary>
        internal static Image Image(this Transform parent, string name, Sprite sprite) => Image(parent, name, sprite, Color.white);

        /// <summary>
        /// Adds at most one WheelStep per ScrollRect, so repeat calls are harmless.
        /// </summary>
        internal static ScrollRect WheelSpeed(ScrollRect scroll)
        {
            if (!scroll.GetComponent<WheelStep>()) scroll.gameObject.AddComponent<WheelStep>();
            return scroll;
        }

        /// <summary>
        /// Forces Simple with free aspect so the icon stretches to its rect whatever its borders or
        /// proportions.
        /// </summary>
        internal static Image ItemIcon(this Image image) { image.preserveAspect = false; image.type = UnityEngine.UI.Image.Type.Simple; return image; }

        internal static TextMeshProUGUI Text(
            this Transform parent, string name, string text, TMP_FontAsset font, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left, float spacing = 0f, bool wrap = false)
        {
            // Adding the component while the object is inactive defers its Awake and OnEnable
            // until reactivation, so the label first initialises with the given font already set;
            // a null font leaves the default.
            var gameObject = Node(parent, name).gameObject;
            gameObject.SetActive(false);
            var label = gameObject.AddComponent<TextMeshProUGUI>();
            if (font) label.font = font;
            gameObject.SetActive(true);
            label.text = text; label.fontSize = size; label.color = color;
            label.alignment = alignment; label.characterSpacing = spacing;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Overflow ends in an ellipsis, and labels never take raycasts.
            label.overflowMode = TextOverflowModes.Ellipsis; label.raycastTarget = false;
            label.richText = true;
            return label;
        }

        /// <summary>In the body colour, left-aligned.</summary>
        internal static TextMeshProUGUI Text(this Transform parent, string name, string text, TMP_FontAsset font, float size) =>
            Text(parent, name, text, font, size, Palette.Bone);

        /// <summary>
        /// The image takes raycasts so clicks reach the button; a null onClick only throws when
        /// clicked.
        /// </summary>
        internal static Button Button(this Transform parent, string name, Sprite normal, Sprite hover, Action onClick)
        {
            var image = Image(parent, name, normal, Color.white, true);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            SpriteSwap(button, normal, hover);
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>
        /// Hover and press show the hover sprite while selected keeps the normal one, so a button
        /// keeping focus after a click does not stay lit. targetGraphic must be an Image for the
        /// cast.
        /// </summary>
        internal static void SpriteSwap(Selectable selectable, Sprite normal, Sprite hover)
        {
            ((Image)selectable.targetGraphic).sprite = normal;
            selectable.transition = Selectable.Transition.SpriteSwap;
            selectable.spriteState = new SpriteState {
                highlightedSprite = hover, pressedSprite = hover, selectedSprite = normal
            };
        }

        /// <summary>
        /// Invisible clickable region: a clear, sprite-less image receives raycasts and no
        /// transition is drawn.
        /// </summary>
        internal static Button HitArea(Transform parent, string name, Action onClick)
        {
            var button = Image(parent, name, null, Color.clear, true).gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>Four one-pixel strokes along the edges of the rectangle.</summary>
        internal static Image[] Outline(Transform parent, Rect r) =>
            new[] { Image(parent, "Top", null, Color.white).At(r.x, r.y, r.width, 1), Image(parent, "Bottom", null, Color.white).At(r.x, r.yMax - 1, r.width, 1),
                Image(parent, "Left", null, Color.white).At(r.x, r.y, 1, r.height), Image(parent, "Right", null, Color.white).At(r.xMax - 1, r.y, 1, r.height) };

        /// <summary>
        /// Reuses an existing Hover on the object, so several handlers can subscribe to one
        /// component; nothing here unsubscribes them.
        /// </summary>
        internal static Hover OnHover(this Component component, Action<bool> changed)
        {
            if (!component.TryGetComponent(out Hover h)) h = component.gameObject.AddComponent<Hover>();
            h.Changed += changed; return h;
        }

        /// <summary>
        /// Walks children backwards and removes all but the one named keep. Each is deactivated
        /// first because Destroy only takes effect at frame end; this hides it and stops its events
        /// at once.
        /// </summary>
        internal static void Clear(Transform parent, string keep = null)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                if (keep == null || child.name != keep) { child.SetActive(false); UnityEngine.Object.Destroy(child); }
            }
        }

        /// <summary>
        /// Wheel step in rows; WheelStep multiplies it by 40, so the default 3 gives a sensitivity
        /// of 120.
        /// </summary>
        internal static Func<float> ScrollRows = () => 3f;
    }

    /// <summary>
    /// Disabling also reports false, so listeners are not left in a hovered state when the object
    /// hides.
    /// </summary>
    internal sealed class Hover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        internal event Action<bool> Changed;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) => Changed?.Invoke(true);
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) => Changed?.Invoke(false);
        private void OnDisable() => Changed?.Invoke(false);
    }

    /// <summary>
    /// Runs in LateUpdate, after layout has sized the rect, and asks the theme for versions of
    /// chamfered sprites matched to the rounded pixel size; rects under 4 pixels on either side are
    /// left alone. The override sprite is handled separately so sprite-swap hover and press states
    /// are also chipped.
    /// </summary>
    internal sealed class ChipSkin : MonoBehaviour
    {
        private Image image;

        private void Awake() => image = GetComponent<Image>();

        private void LateUpdate()
        {
            var theme = Theme.Current;
            if (theme == null || !image) return;
            var rect = ((RectTransform)transform).rect;
            int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
            if (width < 4 || height < 4) return;
            var plain = image.sprite;
            if (theme.IsChamfer(plain))
            {
                var chipped = theme.Chipped(plain, width, height);
                if (chipped != null && chipped != plain)
                {
                    image.sprite = chipped;
                    // Sliced only when the replacement declares borders.
                    image.type = chipped.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                }
            }
            var over = image.overrideSprite;
            // An override equal to the main sprite was already handled above.
            if (over != image.sprite && theme.IsChamfer(over))
            {
                var chipped = theme.Chipped(over, width, height);
                if (chipped != null && chipped != over) image.overrideSprite = chipped;
            }
        }
    }

    /// <summary>
    /// Re-applies 40 units per row every frame so changes to ScrollRows take effect live; the write
    /// is skipped when unchanged.
    /// </summary>
    internal sealed class WheelStep : MonoBehaviour
    {
        private ScrollRect scroll;

        private void Awake() => scroll = GetComponent<ScrollRect>();

        private void LateUpdate()
        {
            if (!scroll) return;
            var rows = Ugui.ScrollRows();
            float sensitivity = 40f * rows;
            if (!Mathf.Approximately(scroll.scrollSensitivity, sensitivity)) scroll.scrollSensitivity = sensitivity;
        }
    }

    /// <summary>
    /// Each helper checks Unity's bool conversion, so null or destroyed targets are ignored;
    /// Cleanup reports an exception from release instead of letting it stop the caller's later
    /// steps.
    /// </summary>
    internal static class UiLifetime
    {
        internal static void ResetAlpha(CanvasGroup group)
        {
            if (group) group.alpha = 0f;
        }

        internal static void DetachTexture(RawImage image)
        {
            if (image) image.texture = null;
        }

        internal static void DestroyRoot(RectTransform root)
        {
            if (!root) return;
            // Deactivated first so it vanishes this frame, since Destroy is deferred.
            root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(root.gameObject);
        }

        internal static void Cleanup(Action release, Action<Exception> report)
        {
            try { release(); } catch (Exception error) { report(error); }
        }
    }
}
