// Stand-in for UnityEngine.EventSystems: the current EventSystem and selection, event data, the handler interfaces, and dispatch to handlers.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    /// <summary>Base of the UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>Holds the selected object; the one enabled last is current.</summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;
        private bool selecting;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[systems.Count - 1] : null;
            set
            {
                systems.Remove(value);
                if (value != null) systems.Add(value);
            }
        }

        public GameObject currentSelectedGameObject => selected ? selected : null;

        /// <summary>Moves the selection: the old object gets OnDeselect, the new one OnSelect.</summary>
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting || selected == this.selected && (object)selected == this.selected) return;
            selecting = true;
            try
            {
                var previous = this.selected;
                if (previous) ExecuteEvents.Execute<IDeselectHandler>(previous, h => h.OnDeselect(pointer));
                this.selected = selected;
                if (selected) ExecuteEvents.Execute<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally
            {
                selecting = false;
            }
        }

        internal override void OnEngineEnable() => current = this;

        internal override void OnEngineDisable() => systems.Remove(this);

        internal static void Reset() => systems.Clear();
    }

    /// <summary>Sends an event to the handler components of an object, or of the first object up its parents that has one.</summary>
    public static class ExecuteEvents
    {
        /// <summary>Calls every enabled handler of T on the object; true if there was one.</summary>
        public static bool Execute<T>(GameObject target, Action<T> handler) where T : IEventSystemHandler
        {
            if (!target || !target.activeInHierarchy) return false;
            bool any = false;
            foreach (var component in target.GetComponents<T>())
            {
                if (component is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try
                {
                    handler(component);
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
            }
            return any;
        }

        /// <summary>The first object, from root up its parents, with an enabled handler of T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (var component in t.gameObject.GetComponents<T>())
                {
                    if (!(component is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>Sends the event to the first handler object at or above root; that object is returned.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, Action<T> handler) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target != null) Execute(target, handler);
            return target;
        }
    }
}
