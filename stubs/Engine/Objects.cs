// Stand-in for UnityEngine's object model: Object (null when destroyed), ScriptableObject, Resources, and the registry of live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    /// <summary>
    /// Base of everything the engine owns. A destroyed object compares equal to null and converts to
    /// false, as in the engine, while the C# reference stays valid.
    /// </summary>
    public class Object
    {
        private static int nextId;
        internal int id;
        internal bool destroyed;
        /// <summary>Set by Destroy; the object goes at the end of the frame (or at destroyAt).</summary>
        internal bool destroyPending;
        internal float destroyAt;
        private string objectName = "";

        public Object()
        {
            id = ++nextId;
            Registry.Add(this);
        }

        public string name { get => GetName(); set => SetName(value ?? ""); }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode() => id;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>Marks the object; it is destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object at the end of the frame once t seconds have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            float at = Time.time + Math.Max(0f, t);
            if (obj.destroyPending && obj.destroyAt <= at) return;
            obj.destroyPending = true;
            obj.destroyAt = at;
            Registry.pendingDestroy.Add(obj);
        }

        /// <summary>Destroys the object at once, with OnDisable and OnDestroy on its behaviours.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Registry.Remove(this);
        }

        /// <summary>Keeps a root object across scene loads; objects are only unloaded by EngineHost.Reset.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Registry.Find(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => Registry.Find(type, false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType(typeof(T), sortMode).Cast<T>().ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            var found = Registry.Find(type, false);
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.id.CompareTo(b.id));
            return found;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, (position, rotation));
    }

    /// <summary>A data object that lives outside any GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>Creates the object and runs its Awake and OnEnable, as the engine does.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var created = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(created, "Awake");
            Messages.Send(created, "OnEnable");
            return created;
        }

        internal override void DestroyNow()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.Find(typeof(T), true).Cast<T>().ToArray();
    }

    /// <summary>Every live object, and the objects waiting for their end-of-frame destruction.</summary>
    internal static class Registry
    {
        internal static readonly Dictionary<int, Object> live = new Dictionary<int, Object>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        internal static void Add(Object o) => live[o.id] = o;

        internal static void Remove(Object o) => live.Remove(o.id);

        /// <summary>
        /// Live objects of the type; components and GameObjects count only while active in the
        /// hierarchy unless includeInactive.
        /// </summary>
        internal static Object[] Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var o in live.Values)
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    var go = o as GameObject ?? (o as Component)?.gameObject;
                    if (go != null && !go.activeInHierarchy) continue;
                }
                found.Add(o);
            }
            return found.ToArray();
        }

        /// <summary>Destroys the objects marked by Destroy whose time has come.</summary>
        internal static void DestroyPending()
        {
            var due = pendingDestroy.Where(o => o.destroyAt <= Time.time).ToList();
            pendingDestroy.RemoveAll(o => o.destroyAt <= Time.time || o.destroyed);
            foreach (var o in due) if (!o.destroyed) o.DestroyNow();
        }

        internal static void Clear()
        {
            foreach (var go in live.Values.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
            {
                if (!go.destroyed) go.DestroyNow();
            }
            foreach (var o in live.Values.ToList()) o.destroyed = true;
            live.Clear();
            pendingDestroy.Clear();
        }
    }
}
