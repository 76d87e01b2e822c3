// Stand-in for uGUI's controls: Selectable with its transitions, Button, Toggle, Slider, Scrollbar, ScrollRect and the legacy InputField.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        /// <summary>
        /// disabledSprite has no setter in this stub, unlike Unity, where it can be set like the
        /// other sprites, so the sprite swap's disabled state shows no sprite here.
        /// </summary>
        public Sprite disabledSprite { get; }
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    /// <summary>
    /// A control with normal, highlighted, pressed, selected and disabled states, shown through a
    /// colour tint or sprite swap on its target graphic.
    /// </summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation,
        }

        private bool interactableValue = true;
        private Transition transitionValue = Transition.ColorTint;
        private ColorBlock colorsValue = ColorBlock.defaultColorBlock;
        private SpriteState spriteStateValue;
        private Graphic target;
        private bool pointerInside, pointerDown, hasSelection;

        public bool interactable { get => interactableValue; set { interactableValue = value; Refresh(); } }
        public Transition transition { get => transitionValue; set { transitionValue = value; Refresh(); } }
        public ColorBlock colors { get => colorsValue; set { colorsValue = value; Refresh(); } }
        public SpriteState spriteState { get => spriteStateValue; set { spriteStateValue = value; Refresh(); } }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get => target; set { target = value; Refresh(); } }
        public Image image => target as Image;

        /// <summary>Interactable, and no CanvasGroup above it turns interaction off.</summary>
        public bool IsInteractable() => interactableValue && go != null && CanvasGroup.Allows(go, true);

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pointerDown = true;
            Refresh();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            pointerDown = false;
            Refresh();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            Refresh();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            Refresh();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            Refresh();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            Refresh();
        }

        internal override void OnEngineEnable() => Refresh();

        internal override void OnEngineDisable()
        {
            pointerInside = pointerDown = hasSelection = false;
            Refresh();
        }

        /// <summary>Shows the current state on the target graphic.</summary>
        private void Refresh()
        {
            if (target == null) return;
            bool disabled = !IsInteractable();
            // Only ColorTint and SpriteSwap are shown in this stub; the Animation transition does
            // nothing, unlike Unity, which sets the matching trigger on the Animator.
            if (transitionValue == Transition.ColorTint)
            {
                var c = disabled ? colorsValue.disabledColor : pointerDown ? colorsValue.pressedColor : hasSelection ? colorsValue.selectedColor
                    : pointerInside ? colorsValue.highlightedColor : colorsValue.normalColor;
                target.CrossFadeColor(c * colorsValue.colorMultiplier, colorsValue.fadeDuration, true, true);
            }
            else if (transitionValue == Transition.SpriteSwap && target is Image swapped)
            {
                swapped.overrideSprite = disabled ? spriteStateValue.disabledSprite : pointerDown ? spriteStateValue.pressedSprite
                    : hasSelection ? spriteStateValue.selectedSprite : pointerInside ? spriteStateValue.highlightedSprite : null;
            }
        }
    }

    /// <summary>
    /// Unlike Unity's Button, this stub handles no submit event, so only a left click invokes
    /// onClick.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click on a live, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on = true;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        /// <summary>What shows the toggle is on (a check mark, a highlight): drawn only while it is.</summary>
        public Graphic graphic;

        /// <summary>Changing the value raises onValueChanged.</summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                SetIsOnWithoutNotify(value);
                onValueChanged.Invoke(on);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
            // This stub turns the graphic on or off at once, unlike Unity's Toggle, which fades
            // the graphic's alpha in or out; there is no toggle group here either.
            if (graphic != null) graphic.enabled = on;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    /// <summary>Places a handle (and a fill) along one axis by a normalised value, as sliders and scrollbars do.</summary>
    internal static class Track
    {
        internal static void Place(RectTransform rect, int axis, bool reverse, float from, float to)
        {
            if (rect == null) return;
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (axis == 0)
            {
                min.x = reverse ? 1f - to : from;
                max.x = reverse ? 1f - from : to;
            }
            else
            {
                min.y = reverse ? 1f - to : from;
                max.y = reverse ? 1f - from : to;
            }
            rect.anchorMin = min;
            rect.anchorMax = max;
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float min, max = 1f, current;
        private bool whole;
        private Direction directionValue;
        private RectTransform fill, handle;

        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public RectTransform fillRect { get => fill; set { fill = value; Place(); } }
        public RectTransform handleRect { get => handle; set { handle = value; Place(); } }
        public Direction direction { get => directionValue; set { directionValue = value; Place(); } }

        /// <summary>Changing the range re-clamps the value, and notifies when that changes it; the fill and handle follow the new range.</summary>
        public float minValue { get => min; set { min = value; Set(current, true); Place(); } }
        public float maxValue { get => max; set { max = value; Set(current, true); Place(); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }

        public float value { get => current; set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, current);
            set => this.value = Mathf.Lerp(min, max, value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>A press on the track moves the value to the pointer along the handle's area; a press on the handle keeps it.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // Unlike Unity's Slider, this stub has no drag or move handling: the value changes on
            // a press only, and a press on the handle does not start a drag.
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || handle == null) return;
            if (RectTransformUtility.RectangleContainsScreenPoint(handle, eventData.position)) return;
            var area = handle.parent as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var local)) return;
            bool vertical = directionValue == Direction.BottomToTop || directionValue == Direction.TopToBottom;
            Rect r = area.rect;
            float n = vertical ? (local.y - r.y) / r.height : (local.x - r.x) / r.width;
            if (directionValue == Direction.RightToLeft || directionValue == Direction.TopToBottom) n = 1f - n;
            normalizedValue = Mathf.Clamp01(n);
        }

        private void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, Math.Min(min, max), Math.Max(min, max));
            if (whole) next = Mathf.Round(next);
            if (current == next) return;
            current = next;
            Place();
            if (notify) onValueChanged.Invoke(next);
        }

        private void Place()
        {
            int axis = directionValue == Direction.LeftToRight || directionValue == Direction.RightToLeft ? 0 : 1;
            bool reverse = directionValue == Direction.RightToLeft || directionValue == Direction.TopToBottom;
            float n = normalizedValue;
            var fillImage = fill != null ? fill.GetComponent<Image>() : null;
            if (fillImage != null && fillImage.type == Image.Type.Filled) fillImage.fillAmount = n;
            else Track.Place(fill, axis, reverse, 0f, n);
            Track.Place(handle, axis, reverse, n, n);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float current, sizeValue = 0.2f;
        private RectTransform handle;
        private Direction directionValue;

        public ScrollEvent onValueChanged { get; } = new ScrollEvent();
        public RectTransform handleRect { get => handle; set { handle = value; Place(); } }
        public Direction direction { get => directionValue; set { directionValue = value; Place(); } }
        public float size { get => sizeValue; set { sizeValue = Mathf.Clamp01(value); Place(); } }

        /// <summary>
        /// Unlike Unity's Scrollbar, this stub has no public value, number of steps or pointer
        /// handling; this internal setter is its only way to move the handle, and it raises no
        /// event.
        /// </summary>
        internal void SetValueWithoutNotify(float input)
        {
            current = Mathf.Clamp01(input);
            Place();
        }

        private void Place()
        {
            int axis = directionValue == Direction.LeftToRight || directionValue == Direction.RightToLeft ? 0 : 1;
            bool reverse = directionValue == Direction.RightToLeft || directionValue == Direction.TopToBottom;
            float movement = current * (1f - sizeValue);
            Track.Place(handle, axis, reverse, movement, movement + sizeValue);
        }
    }

    /// <summary>Moves its content inside its viewport; the wheel scrolls it, Clamped keeps it inside, scrollbars follow.</summary>
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport,
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        internal static readonly List<ScrollRect> all = new List<ScrollRect>();
        private Scrollbar verticalBar;
        private Vector2 lastPosition = new Vector2(float.NaN, float.NaN);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        /// <summary>
        /// vertical has no setter in this stub, unlike Unity, so vertical scrolling cannot be
        /// turned off; there is no horizontal scrollbar, and inertia is stored but not used.
        /// </summary>
        public bool vertical { get; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; } = new ScrollRectEvent();

        /// <summary>Moving the scrollbar scrolls the content; the canvas update moves the scrollbar with the content.</summary>
        public Scrollbar verticalScrollbar
        {
            get => verticalBar;
            set
            {
                verticalBar?.onValueChanged.RemoveListener(SetVertical);
                verticalBar = value;
                verticalBar?.onValueChanged.AddListener(SetVertical);
            }
        }

        private void SetVertical(float v) => SetNormalized(v, 1);

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>The content's and the view's extents in the view's space; content smaller than the view is widened around its pivot.</summary>
        private void Bounds(out Vector2 contentMin, out Vector2 contentMax, out Vector2 viewMin, out Vector2 viewMax)
        {
            var view = View.rect;
            viewMin = view.min;
            viewMax = view.max;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = new Vector2(float.MaxValue, float.MaxValue);
            contentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                Vector2 p = View.InverseTransformPoint(corner);
                contentMin = Vector2.Min(contentMin, p);
                contentMax = Vector2.Max(contentMax, p);
            }
            var excess = (viewMax - viewMin) - (contentMax - contentMin);
            var pivot = content.pivot;
            if (excess.x > 0f) { contentMin.x -= excess.x * pivot.x; contentMax.x += excess.x * (1f - pivot.x); }
            if (excess.y > 0f) { contentMin.y -= excess.y * pivot.y; contentMax.y += excess.y * (1f - pivot.y); }
        }

        /// <summary>
        /// These positions can only be read in this stub; Unity's ScrollRect also lets them be set.
        /// </summary>
        public Vector2 normalizedPosition => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);

        public float horizontalNormalizedPosition => Normalized(0);

        /// <summary>1 at the top of the content, 0 at the bottom.</summary>
        public float verticalNormalizedPosition => Normalized(1);

        private float Normalized(int axis)
        {
            if (content == null) return 0f;
            Bounds(out var cMin, out var cMax, out var vMin, out var vMax);
            float cm = axis == 0 ? cMin.x : cMin.y, cs = axis == 0 ? cMax.x - cMin.x : cMax.y - cMin.y;
            float vm = axis == 0 ? vMin.x : vMin.y, vs = axis == 0 ? vMax.x - vMin.x : vMax.y - vMin.y;
            if (cs <= vs + 0.001f) return vm > cm + 0.001f ? 1f : 0f;
            return (vm - cm) / (cs - vs);
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(out var cMin, out var cMax, out var vMin, out var vMax);
            float cm = axis == 0 ? cMin.x : cMin.y, cs = axis == 0 ? cMax.x - cMin.x : cMax.y - cMin.y;
            float vm = axis == 0 ? vMin.x : vMin.y, vs = axis == 0 ? vMax.x - vMin.x : vMax.y - vMin.y;
            float shift = vm - value * (cs - vs) - cm;
            Move(axis == 0 ? new Vector2(shift, 0f) : new Vector2(0f, shift));
        }

        /// <summary>Moves the content by a distance in the view's space.</summary>
        private void Move(Vector2 delta)
        {
            if (delta.sqrMagnitude < 1e-8f) return;
            var world = View.TransformVector(delta);
            content.position += world;
        }

        /// <summary>The distance that brings the content back inside the view after moving by delta.</summary>
        private Vector2 ClampOffset(Vector2 delta)
        {
            Bounds(out var cMin, out var cMax, out var vMin, out var vMax);
            cMin += delta;
            cMax += delta;
            var offset = Vector2.zero;
            if (horizontal)
            {
                if (cMin.x > vMin.x) offset.x = vMin.x - cMin.x;
                else if (cMax.x < vMax.x) offset.x = vMax.x - cMax.x;
            }
            if (vertical)
            {
                if (cMax.y < vMax.y) offset.y = vMax.y - cMax.y;
                else if (cMin.y > vMin.y) offset.y = vMin.y - cMin.y;
            }
            return offset;
        }

        /// <summary>A wheel notch moves the content by scrollSensitivity; up shows what is above.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            delta *= scrollSensitivity;
            if (movementType == MovementType.Clamped) delta += ClampOffset(delta);
            Move(delta);
        }

        /// <summary>Run by the canvas update: keeps clamped content inside, updates the scrollbars, and reports movement.</summary>
        internal void Refresh()
        {
            if (!isActiveAndEnabled || content == null) return;
            // Elastic content is snapped back at once here, just as Clamped content is, where
            // Unity springs it back over time; there is no dragging either.
            if (movementType != MovementType.Unrestricted) Move(ClampOffset(Vector2.zero));
            Bounds(out var cMin, out var cMax, out var vMin, out var vMax);
            var contentSize = cMax - cMin;
            var viewSize = vMax - vMin;
            Bar(verticalBar, verticalScrollbarVisibility, viewSize.y, contentSize.y, 1);
            var position = normalizedPosition;
            if (position != lastPosition)
            {
                bool first = float.IsNaN(lastPosition.x);
                lastPosition = position;
                if (!first) onValueChanged.Invoke(position);
            }
        }

        private void Bar(Scrollbar bar, ScrollbarVisibility visibility, float view, float contentSize, int axis)
        {
            if (bar == null) return;
            // AutoHideAndExpandViewport acts like AutoHide in this stub; Unity also resizes the
            // viewport into the space the hidden bar leaves.
            if (visibility != ScrollbarVisibility.Permanent)
            {
                bool needed = contentSize > view + 0.01f;
                if (bar.gameObject.activeSelf != needed) bar.gameObject.SetActive(needed);
            }
            bar.size = contentSize > 0f ? Mathf.Clamp01(view / contentSize) : 1f;
            bar.SetValueWithoutNotify(Normalized(axis));
        }

        internal override void OnEngineEnable() => all.Add(this);

        internal override void OnEngineDisable() => all.Remove(this);

        internal override void OnEngineDestroy() => all.Remove(this);
    }

    /// <summary>The legacy text field; it has focus while it is the selected object.</summary>
    public class InputField : Selectable
    {
        /// <summary>
        /// Unlike Unity's InputField, this stub has no text, caret or typing; isFocused follows the
        /// selected object rather than the field's own activation.
        /// </summary>
        public bool isFocused => isActiveAndEnabled && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
