// Stand-in for UnityEngine.Events.UnityEventBase (Unity core module): the runtime listener list behind every UnityEvent.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    /// <summary>
    /// Holds the runtime listeners. There are no persistent (inspector) listeners in the stand-in.
    /// Invoke works on a snapshot of the list, so listeners added or removed during an invoke take
    /// effect from the next invoke, as in Unity.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        // Kept outside the event's fields: runtime listeners are not serialized, so a copy of the
        // event (Instantiate) starts with none, as in Unity.
        private static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> runtimeCalls =
            new ConditionalWeakTable<UnityEventBase, List<Delegate>>();

        private List<Delegate> Listeners => runtimeCalls.GetValue(this, _ => new List<Delegate>());

        internal void AddDelegate(Delegate call)
        {
            if (call == null) return;
            Listeners.Add(call);
        }

        internal void RemoveDelegate(Delegate call)
        {
            if (call == null) return;
            // Every registration of the same target and method goes, like Unity's RemoveListener.
            Listeners.RemoveAll(d => d.Target == call.Target && d.Method == call.Method);
        }

        internal Delegate[] Snapshot() => Listeners.ToArray();

        /// <summary>Removes all listeners added from code.</summary>
        public void RemoveAllListeners() => Listeners.Clear();
    }
}
