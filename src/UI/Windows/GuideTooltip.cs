/*
 * Shows a detail card for the component's own rectangle while the pointer is over it. LateUpdate
 * pushes the stored heading, caption and body to an ItemCard every frame, and only after Attach
 * has supplied a theme and Set has given a non-empty body. Pointer exit and OnDisable clear the
 * hover flag, and OnDestroy destroys the card.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Ironbound.UI;

namespace Ironbound.UI.Windows
{
    // Ornate hover tooltip for Set Effects guide icons.
    internal sealed class GuideTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        Theme theme;
        ItemCard card;
        string heading = "", caption = "", body = "";
        bool hovering;

        internal static GuideTooltip Attach(Theme theme, RectTransform target)
        {
            var t = target.gameObject.AddComponent<GuideTooltip>();
            t.theme = theme;
            return t;
        }

        internal void Set(string heading, string caption, string body) { this.heading = heading; this.caption = caption; this.body = body; }
        public void OnPointerEnter(PointerEventData eventData) { hovering = true; }
        public void OnPointerExit(PointerEventData eventData) { Hide(); }
        /// <summary>
        /// There is no hover on touch, so a press starts the card when touch input is reported
        /// active; it stays until exit or disable clears the flag.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { if (ZInput.IsTouchActive()) hovering = true; }

        void LateUpdate()
        {
            if (!hovering || theme == null || string.IsNullOrEmpty(body)) return;
            // The card is created on the first frame that shows and is reused after that.
            if (card == null) card = new ItemCard(theme, (RectTransform)transform);
            var r = ((RectTransform)transform).rect;
            card.ShowDetails(body, new Rect(0f, 0f, r.width, r.height), heading, caption);
        }

        void Hide()
        {
            hovering = false;
            // Clears the hover flag and sends a null body with an empty rect.
            card?.ShowDetails(null, new Rect(0f, 0f, 0f, 0f), "Set Bonus", "EQUIPMENT · SET EFFECTS");
        }

        void OnDisable() { Hide(); }
        void OnDestroy() { card?.Destroy(); card = null; theme = null; }
    }
}
