// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>The listeners of an event; Invoke calls a snapshot, so listeners may change the list.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();

        private protected void Add(Delegate call)
        {
            if (call != null) listeners.Add(call);
        }

        private protected void Remove(Delegate call) => listeners.Remove(call);
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            // Only runtime listeners run here, while Unity's UnityEvent also calls the persistent
            // listeners set up in the Inspector.
            foreach (var call in listeners.ToArray()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in listeners.ToArray()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
