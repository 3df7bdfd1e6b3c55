// Stand-in for UnityEngine.GameObject: components, activation and the scene it lives in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityStandIn;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal Scene sceneValue;
        private Transform transformValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            transformValue = rect ? new RectTransform() : new Transform();
            World.Attach(this, transformValue);
            World.Register(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(Transform) || t == typeof(RectTransform)) continue;
                    AddComponent(t);
                }
            }
        }

        public Transform transform { get { return transformValue; } }
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept as the tag here, and CompareTag just compares strings. Unity throws
        /// when a tag not defined in the project's tag list is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transformValue; t != null; t = t.parentValue)
                {
                    if (!t.gameObject.activeSelfValue) return false;
                }
                return true;
            }
        }

        public Scene scene
        {
            get
            {
                Transform root = transformValue.root;
                return root.gameObject.sceneValue;
            }
        }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            bool after = activeInHierarchy;
            if (before != after) World.ActivationChanged(this, after);
        }

        internal void SetTransform(Transform t) { transformValue = t; }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(transformValue is RectTransform))
                {
                    World.ReplaceTransform(this, new RectTransform());
                }
                return transformValue;
            }
            return World.AddComponent(this, componentType);
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return transformValue.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transformValue.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transformValue.GetComponentsInChildren<T>(includeInactive); }

        // ---- find ----
        public static GameObject Find(string name)
        {
            foreach (GameObject go in World.RootObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    string first = slash < 0 ? path : path.Substring(0, slash);
                    if (go.name != first) continue;
                    if (slash < 0) return go;
                    Transform t = go.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    continue;
                }
                Transform hit = FindActiveByName(go.transform, name);
                if (hit != null) return hit.gameObject;
            }
            return null;
        }

        private static Transform FindActiveByName(Transform t, string name)
        {
            if (!t.gameObject.activeSelf) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform hit = FindActiveByName(t.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
