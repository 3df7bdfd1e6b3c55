// Stand-in for UnityEngine.Component: a part of a GameObject, with the GetComponent family.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner != null ? owner.transform : null; } }
        public bool CompareTag(string tag) { return owner.CompareTag(tag); }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (Transform t in Walk(transform, includeInactive))
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (Transform t in Walk(transform, includeInactive))
            {
                results.AddRange(t.gameObject.GetComponents<T>());
            }
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentValue)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>Self first, then children depth-first; inactive branches skipped unless asked for.</summary>
        internal static IEnumerable<Transform> Walk(Transform start, bool includeInactive)
        {
            if (start == null) yield break;
            if (!includeInactive && !start.gameObject.activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t;
                for (int i = t.children.Count - 1; i >= 0; i--)
                {
                    Transform child = t.children[i];
                    if (child.destroyed) continue;
                    if (!includeInactive && !child.gameObject.activeSelf) continue;
                    stack.Push(child);
                }
            }
        }
    }
}
