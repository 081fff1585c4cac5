// Stand-in: a plain stand-in of the Unity engine API (UnityEngine.Events); listeners are kept and invoked for real.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only runtime listeners exist here; Unity events also call persistent listeners set in the
    /// Inspector.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> __calls = new List<Delegate>();
        public void RemoveAllListeners() => __calls.Clear();
        internal void Add(Delegate d) { if (d != null) __calls.Add(d); }
        internal void Remove(Delegate d) { int i = __calls.LastIndexOf(d); if (i >= 0) __calls.RemoveAt(i); }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction d in __calls.ToArray()) d(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> d in __calls.ToArray()) d(arg0); }
    }
}
