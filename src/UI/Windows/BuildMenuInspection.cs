/*
 * Relays Unity UI pointer and selection callbacks as plain Action delegates that other code can
 * subscribe to. BuildMenuPointer also tracks whether the pointer is over its object and reports
 * only middle-button clicks.
 */
using System;
using Ironbound.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Ironbound.UI.Windows
{
    internal sealed class BuildMenuPointer : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal bool Hovering { get; private set; }
        internal Action MiddleClick;
        internal Action Entered;
        internal Action Exited;
        public void OnPointerEnter(PointerEventData data) { Hovering = true; Entered?.Invoke(); }
        public void OnPointerExit(PointerEventData data) { Hovering = false; Exited?.Invoke(); }
        /// <summary>
        /// Disabling while hovered may deliver no exit event, so one is raised here to keep
        /// Hovering and listeners in step.
        /// </summary>
        private void OnDisable() { if (Hovering) { Hovering = false; Exited?.Invoke(); } }
        public void OnPointerClick(PointerEventData data) { if (data.button == PointerEventData.InputButton.Middle) MiddleClick?.Invoke(); }
        /// <summary>
        /// Drops subscribers so a destroyed object keeps no delegates.
        /// </summary>
        private void OnDestroy() { MiddleClick = Entered = Exited = null; }
    }

    internal sealed class BuildMenuFocus : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler, UnityEngine.EventSystems.IDeselectHandler
    {
        internal Action Selected, Deselected;
        public void OnSelect(BaseEventData data) => Selected?.Invoke();
        public void OnDeselect(BaseEventData data) => Deselected?.Invoke();
        private void OnDestroy() { Selected = Deselected = null; }
    }
}
