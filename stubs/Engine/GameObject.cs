// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour, with the engine's activation and lifecycle rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>The Transform (or RectTransform) is always the first component.</summary>
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool dontDestroy;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { go = this });
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parentTransform)
                {
                    if (!t.go.activeSelfFlag) return false;
                }
                return !destroyed;
            }
        }

        /// <summary>
        /// Turns the object on or off; behaviours below it that become active get Awake (once) and
        /// OnEnable, those that become inactive get OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.ActivationChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Adds the component; UI components turn the Transform into a RectTransform first. Awake
        /// and OnEnable run at once when the object is active.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return EnsureRectTransform();
            if (NeedsRectTransform(componentType)) EnsureRectTransform();
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.go = this;
            components.Add(component);
            Lifecycle.Added(component);
            return component;
        }

        private static bool NeedsRectTransform(Type type) =>
            typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) && type != typeof(EventSystems.EventSystem) || typeof(Canvas).IsAssignableFrom(type);

        /// <summary>Replaces the plain Transform by a RectTransform that keeps its place in the hierarchy.</summary>
        internal RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            var old = transform;
            var rect = new RectTransform { go = this };
            rect.TakePlaceOf(old);
            components[0] = rect;
            rect.localPosition = old.localPosition;
            old.go = null;
            old.destroyed = true;
            Registry.Remove(old);
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        /// <summary>The first component whose class has this name.</summary>
        public Component GetComponent(string type)
        {
            foreach (var c in components)
            {
                for (var t = c.GetType(); t != null; t = t.BaseType) if (!c.destroyed && t.Name == type) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => transform.FindInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => transform.FindInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => transform.FindAllInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.FindAllInChildren<T>(includeInactive);

        /// <summary>The first component of T on this object or a parent, among active objects.</summary>
        public T GetComponentInParent<T>() => transform.FindInParent<T>();

        internal override void DestroyNow() => DestroyTree(false);

        /// <summary>OnDisable once for the whole tree (unless the parent already sent it), then OnDestroy, children first.</summary>
        private void DestroyTree(bool disabled)
        {
            if (destroyed) return;
            var t = transform;
            if (!disabled && activeInHierarchy) Lifecycle.ActivationChanged(this, false, true);
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.DestroyTree(true);
            for (int i = components.Count - 1; i >= 1; i--) Lifecycle.Removed(components[i], false);
            t.DetachFromParent();
            base.DestroyNow();
            t.destroyed = true;
            Registry.Remove(t);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        public string tag => go.tag;

        internal override string GetName() => go != null ? go.name : base.GetName();

        internal override void SetName(string value)
        {
            if (go != null) go.name = value; else base.SetName(value);
        }

        public T GetComponent<T>() => go.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>() => transform.FindInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => transform.FindInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => transform.FindAllInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.FindAllInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.FindInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && go != null)
            {
                go.DestroyNow();
                return;
            }
            if (go != null) Lifecycle.Removed(this, true);
            else base.DestroyNow();
        }

        internal void BaseDestroy() => base.DestroyNow();

        /// <summary>Engine-side hooks of built-in components, run beside the script messages.</summary>
        internal virtual void OnEngineAwake() { }

        internal virtual void OnEngineEnable() { }

        internal virtual void OnEngineDisable() { }

        internal virtual void OnEngineDestroy() { }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        /// <summary>Turning a behaviour on or off runs OnEnable or OnDisable when its object is active.</summary>
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (go != null && go.activeInHierarchy && !destroyed) Lifecycle.EnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy && !destroyed;
    }

    /// <summary>
    /// A script. The engine calls its messages (Awake, OnEnable, Start, FixedUpdate, Update,
    /// LateUpdate, OnGUI, OnDisable, OnDestroy) by name, private ones included.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
    }

    /// <summary>Finds and calls the messages a class declares, by name; the lookups are cached per type.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out var found)) return found;
            for (var t = type; t != null && t.Assembly != typeof(Messages).Assembly; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            cache[(type, message)] = found;
            return found;
        }

        /// <summary>Calls the message if the class has it; an exception is logged, as the engine does, and does not stop the frame.</summary>
        internal static void Send(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException error)
            {
                Debug.LogException(error.InnerException ?? error);
            }
        }
    }

    /// <summary>Awake, OnEnable, OnDisable and OnDestroy as the engine runs them, and the list of live behaviours.</summary>
    internal static class Lifecycle
    {
        /// <summary>Every MonoBehaviour on a GameObject, in the order they were added.</summary>
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Added(Component component)
        {
            if (component is MonoBehaviour mb) behaviours.Add(mb);
            if (component.go.activeInHierarchy) Activate(component);
        }

        private static void Activate(Component component)
        {
            if (component.destroyed) return;
            if (component is MonoBehaviour mb)
            {
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    mb.OnEngineAwake();
                    Messages.Send(mb, "Awake");
                }
                if (mb.enabledFlag && !mb.destroyed && mb.go != null && mb.go.activeInHierarchy)
                {
                    mb.OnEngineEnable();
                    Messages.Send(mb, "OnEnable");
                }
            }
            else if (component is Behaviour b && b.enabledFlag)
            {
                b.OnEngineEnable();
            }
        }

        private static void Deactivate(Component component)
        {
            if (component.destroyed) return;
            if (component is Behaviour b && b.enabledFlag && (!(b is MonoBehaviour mb) || mb.awoken))
            {
                Messages.Send(b, "OnDisable");
                b.OnEngineDisable();
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled)
            {
                b.OnEngineEnable();
                Messages.Send(b, "OnEnable");
            }
            else
            {
                Messages.Send(b, "OnDisable");
                b.OnEngineDisable();
            }
        }

        /// <summary>Runs the activation messages over the object and its children whose own flag is on.</summary>
        /// <remarks>A message that flips the object back stops the pass; a destroy (force) always runs it through.</remarks>
        internal static void ActivationChanged(GameObject go, bool active, bool force = false)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!force && go.activeInHierarchy != active) return;
                if (active) Activate(c); else Deactivate(c);
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child.go != null && child.go.activeSelfFlag && !child.go.destroyed) ActivationChanged(child.go, active, force);
            }
        }

        /// <summary>Takes a component off its object: OnDisable if it was on, OnDestroy if it woke.</summary>
        internal static void Removed(Component c, bool alone)
        {
            if (c.destroyed) return;
            if (alone && c.go.activeInHierarchy) Deactivate(c);
            if (c is MonoBehaviour mb && mb.awoken) Messages.Send(mb, "OnDestroy");
            c.OnEngineDestroy();
            c.go.components.Remove(c);
            c.BaseDestroy();
        }

        /// <summary>Runs Start on behaviours that are live, enabled and not yet started.</summary>
        internal static void StartPending()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.started && !mb.destroyed && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Messages.Send(mb, "Start");
                }
            }
        }

        /// <summary>Calls the message on every live, enabled, started behaviour.</summary>
        internal static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.started && mb.isActiveAndEnabled) Messages.Send(mb, message);
            }
        }

        /// <summary>Drops destroyed behaviours from the list, once a frame.</summary>
        internal static void Compact() => behaviours.RemoveAll(b => b.destroyed);

        internal static void Clear() => behaviours.Clear();
    }
}
