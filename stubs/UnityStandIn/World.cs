// Stand-in for the Unity player's object world: scenes, object registry, lifecycle calls, coroutines and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    internal static class World
    {
        internal sealed class SceneData
        {
            public int handle;
            public string name;
            public int buildIndex = -1;
            public bool isLoaded = true;
            public readonly List<Transform> roots = new List<Transform>();
        }

        internal sealed class PendingInvoke
        {
            public string method;
            public float due;
            public float repeat;
        }

        private static readonly List<SceneData> scenes = new List<SceneData>();
        private static SceneData active;
        private static SceneData dontDestroy;
        private static SceneData building;
        private static int nextSceneHandle = 1;
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Object> assets = new List<Object>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> timedDestroy = new List<KeyValuePair<Object, float>>();
        private static int suspendLifecycle;

        static World() { Reset(); }

        internal static void Reset()
        {
            scenes.Clear();
            behaviours.Clear();
            // A new launch: assets of the last one are gone, so the game's static caches of them read null.
            foreach (Object asset in assets) asset.destroyed = true;
            assets.Clear();
            destroyQueue.Clear();
            timedDestroy.Clear();
            suspendLifecycle = 0;
            building = null;
            dontDestroy = new SceneData { handle = nextSceneHandle++, name = "DontDestroyOnLoad" };
            active = NewScene("Untitled", -1);
        }

        // ---- scenes ----
        internal static SceneData NewScene(string name, int buildIndex)
        {
            var s = new SceneData { handle = nextSceneHandle++, name = name, buildIndex = buildIndex };
            scenes.Add(s);
            return s;
        }

        internal static SceneData SceneOf(int handle)
        {
            if (dontDestroy != null && dontDestroy.handle == handle) return dontDestroy;
            return scenes.FirstOrDefault(s => s.handle == handle);
        }

        internal static IReadOnlyList<SceneData> LoadedScenes { get { return scenes; } }
        internal static SceneData Active { get { return active; } set { active = value; } }

        internal static Scene ToScene(SceneData s) { return s == null ? default : new Scene(s.handle); }

        internal static void UnloadScene(SceneData s)
        {
            foreach (Transform root in s.roots.ToArray()) DestroyNow(root.gameObject);
            s.roots.Clear();
            s.isLoaded = false;
            scenes.Remove(s);
            if (active == s) active = scenes.FirstOrDefault();
        }

        /// <summary>Runs a scene's build with lifecycle calls held back, then wakes the scene as Unity does after loading it.</summary>
        internal static void BuildScene(SceneData s, Action build)
        {
            SceneData previous = building;
            building = s;
            suspendLifecycle++;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                suspendLifecycle--;
                building = previous;
            }
            foreach (Transform root in s.roots.ToArray())
            {
                if (!root.destroyed && root.gameObject.activeSelf) ActivationChanged(root.gameObject, true);
            }
        }

        internal static void MoveToDontDestroy(GameObject root) { MoveRoot(root.transform, dontDestroy); }

        internal static void MoveRoot(Transform root, SceneData target)
        {
            SceneData from = SceneOf(root.gameObject.sceneValue.handle);
            from?.roots.Remove(root);
            if (!target.roots.Contains(root)) target.roots.Add(root);
            root.gameObject.sceneValue = ToScene(target);
        }

        internal static void AddRoot(Transform t)
        {
            SceneData s = SceneOf(t.gameObject.sceneValue.handle);
            if (s == null || !s.isLoaded && s != dontDestroy) s = building ?? active;
            if (!s.roots.Contains(t)) s.roots.Add(t);
            t.gameObject.sceneValue = ToScene(s);
        }

        internal static void RemoveRoot(Transform t)
        {
            SceneOf(t.gameObject.sceneValue.handle)?.roots.Remove(t);
        }

        internal static int RootIndex(Transform t)
        {
            SceneData s = SceneOf(t.gameObject.sceneValue.handle);
            return s == null ? 0 : s.roots.IndexOf(t);
        }

        internal static IEnumerable<GameObject> RootObjects()
        {
            foreach (SceneData s in scenes.ToArray())
            {
                foreach (Transform r in s.roots.ToArray()) if (!r.destroyed) yield return r.gameObject;
            }
            foreach (Transform r in dontDestroy.roots.ToArray()) if (!r.destroyed) yield return r.gameObject;
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject root in RootObjects())
            {
                foreach (Transform t in Component.Walk(root.transform, true)) yield return t.gameObject;
            }
        }

        // ---- objects ----
        internal static void Register(GameObject go)
        {
            SceneData s = building ?? active;
            go.sceneValue = ToScene(s);
            s.roots.Add(go.transform);
        }

        internal static void Attach(GameObject go, Transform t)
        {
            t.owner = go;
            t.name = go.name;
            go.components.Insert(0, t);
            go.SetTransform(t);
        }

        internal static void RegisterAsset(Object o) { assets.Add(o); }

        internal static void ReplaceTransform(GameObject go, RectTransform rt)
        {
            Transform old = go.transform;
            rt.owner = go;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentValue = old.parentValue;
            rt.children.AddRange(old.children);
            foreach (Transform c in rt.children) c.parentValue = rt;
            if (old.parentValue != null)
            {
                int i = old.parentValue.children.IndexOf(old);
                old.parentValue.children[i] = rt;
            }
            else
            {
                SceneData s = SceneOf(go.sceneValue.handle);
                if (s != null)
                {
                    int i = s.roots.IndexOf(old);
                    if (i >= 0) s.roots[i] = rt;
                }
            }
            go.components[go.components.IndexOf(old)] = rt;
            go.SetTransform(rt);
            old.destroyed = true;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent asking for invalid type " + type.Name);
                return null;
            }
            foreach (Type required in RequiredComponents(type))
            {
                if (go.GetComponent(required) == null && !required.IsAbstract) go.AddComponent(required);
            }
            Component c = AddRaw(go, type);
            if (c is Behaviour b && go.activeInHierarchy && suspendLifecycle == 0) Wake(b);
            return c;
        }

        internal static Component AddRaw(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            c.name = go.name;
            go.components.Add(c);
            if (c is Behaviour b) behaviours.Add(b);
            return c;
        }

        private static IEnumerable<Type> RequiredComponents(Type type)
        {
            foreach (object a in type.GetCustomAttributes(true))
            {
                if (a.GetType().Name != "RequireComponent") continue;
                foreach (FieldInfo f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType == typeof(Type) && f.GetValue(a) is Type t) yield return t;
                }
                foreach (PropertyInfo p in a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (p.PropertyType == typeof(Type) && p.GetValue(a) is Type t) yield return t;
                }
            }
        }

        /// <summary>Awake (once) then OnEnable, for a behaviour on an active object.</summary>
        private static void Wake(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabledValue && !b.enableCalled && !b.destroyed && b.owner.activeInHierarchy)
            {
                b.enableCalled = true;
                Call(b, "OnEnable");
            }
        }

        private static void Sleep(Behaviour b)
        {
            if (!b.enableCalled) return;
            b.enableCalled = false;
            Call(b, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            if (suspendLifecycle > 0) return;
            foreach (Transform t in Component.Walk(go.transform, !nowActive ? true : false).ToArray())
            {
                if (!nowActive && !t.gameObject.activeSelf && t != go.transform) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (!(c is Behaviour b)) continue;
                    if (nowActive) Wake(b);
                    else
                    {
                        Sleep(b);
                        if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (suspendLifecycle > 0 || b.owner == null || !b.owner.activeInHierarchy) return;
            if (b.enabledValue) Wake(b);
            else Sleep(b);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o, float delay)
        {
            if (delay > 0f)
            {
                timedDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + delay));
                return;
            }
            if (o.destroyQueued) return;
            o.destroyQueued = true;
            destroyQueue.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                Transform[] all = Component.Walk(go.transform, true).ToArray();
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.components.ToArray())
                    {
                        if (c is Behaviour b)
                        {
                            Sleep(b);
                            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                        }
                    }
                }
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.components.ToArray())
                    {
                        if (c is Behaviour b && b.awoken) Call(b, "OnDestroy");
                    }
                }
                if (go.transform.parentValue != null) go.transform.parentValue.children.Remove(go.transform);
                else RemoveRoot(go.transform);
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.components)
                    {
                        c.destroyed = true;
                        if (c is Behaviour b) behaviours.Remove(b);
                    }
                    t.gameObject.destroyed = true;
                }
                return;
            }
            if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (o is Component comp)
            {
                if (comp is Behaviour b)
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (b.awoken) Call(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                comp.owner?.components.Remove(comp);
                comp.destroyed = true;
                return;
            }
            CallIfDefined(o, "OnDisable");
            CallIfDefined(o, "OnDestroy");
            assets.Remove(o);
            o.destroyed = true;
        }

        // ---- find ----
        internal static IEnumerable<Object> Find(Type type, bool includeInactive, FindObjectsSortMode sort)
        {
            var found = new List<Object>();
            if (type == typeof(GameObject))
            {
                found.AddRange(AllGameObjects().Where(g => includeInactive || g.activeInHierarchy));
            }
            else if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject g in AllGameObjects())
                {
                    if (!includeInactive && !g.activeInHierarchy) continue;
                    foreach (Component c in g.components)
                    {
                        if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                found.AddRange(assets.Where(a => !a.destroyed && type.IsInstanceOfType(a)));
            }
            if (sort == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found;
        }

        // ---- callbacks ----
        private static readonly Dictionary<(Type, string), MethodInfo> callbackCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Callback(Type type, string name)
        {
            if (callbackCache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            callbackCache[(type, name)] = m;
            return m;
        }

        internal static void Call(Object target, string name)
        {
            MethodInfo m = Callback(target.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                // Start may be a coroutine, as in Unity.
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void CallIfDefined(Object target, string name) { Call(target, name); }

        internal static void InvokeMethod(MonoBehaviour target, string name)
        {
            MethodInfo m = null;
            for (Type t = target.GetType(); t != null && m == null; t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            if (m == null) { Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + name + " couldn't be called."); return; }
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---- the frame ----
        internal static void RunFrame()
        {
            Behaviour[] snapshot = behaviours.ToArray();
            foreach (Behaviour b in snapshot)
            {
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            snapshot = behaviours.ToArray();
            foreach (Behaviour b in snapshot)
            {
                if (b.started && b.isActiveAndEnabled) Call(b, "FixedUpdate");
            }
            foreach (Behaviour b in snapshot)
            {
                if (b.started && b.isActiveAndEnabled) Call(b, "Update");
            }
            foreach (Behaviour b in snapshot)
            {
                if (b is MonoBehaviour mb && !mb.destroyed) RunInvokes(mb);
            }
            foreach (Behaviour b in snapshot)
            {
                if (b is MonoBehaviour mb && !mb.destroyed && mb.coroutines.Count > 0) StepCoroutines(mb, false);
            }
            foreach (Behaviour b in snapshot)
            {
                if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            }
            foreach (Behaviour b in behaviours.ToArray())
            {
                if (b is MonoBehaviour mb && !mb.destroyed && mb.coroutines.Count > 0) StepCoroutines(mb, true);
            }
            FlushDestroy();
        }

        internal static void FlushDestroy()
        {
            for (int i = timedDestroy.Count - 1; i >= 0; i--)
            {
                if (timedDestroy[i].Value <= Time.time)
                {
                    Object o = timedDestroy[i].Key;
                    timedDestroy.RemoveAt(i);
                    if (o != null) QueueDestroy(o, 0f);
                }
            }
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static void RunInvokes(MonoBehaviour mb)
        {
            foreach (PendingInvoke inv in mb.invokes.ToArray())
            {
                if (inv.due > Time.time || mb.destroyed) continue;
                if (inv.repeat > 0f) inv.due += inv.repeat;
                else mb.invokes.Remove(inv);
                if (mb.isActiveAndEnabled || inv.repeat <= 0f) InvokeMethod(mb, inv.method);
            }
        }

        private static void StepCoroutines(MonoBehaviour mb, bool endOfFrame)
        {
            foreach (Coroutine c in mb.coroutines.ToArray())
            {
                if (c.finished || mb.destroyed) continue;
                if (c.endOfFrame != endOfFrame) continue;
                if (c.lastStepFrame == Time.frameCount && !endOfFrame) continue;
                if (!Ready(c)) continue;
                StepCoroutine(c);
            }
        }

        private static bool Ready(Coroutine c)
        {
            object w = c.waitingOn;
            if (w is WaitForSeconds) return Time.time >= c.waitUntil;
            if (w is IEnumerator custom) return !custom.MoveNext();
            if (w is Coroutine other) return other.finished;
            if (w is AsyncOperation op) return op.isDone;
            return true;
        }

        internal static void StepCoroutine(Coroutine c)
        {
            c.lastStepFrame = Time.frameCount;
            c.waitingOn = null;
            c.endOfFrame = false;
            while (c.stack.Count > 0 && !c.finished)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    c.stack.Clear();
                    break;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is CustomYieldInstruction cy)
                {
                    if (!cy.keepWaiting) continue;
                    c.waitingOn = cy;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds ws)
                {
                    c.waitingOn = ws;
                    c.waitUntil = Time.time + ws.seconds;
                    return;
                }
                if (y is Coroutine other)
                {
                    if (other.finished) continue;
                    c.waitingOn = other;
                    return;
                }
                if (y is AsyncOperation op)
                {
                    if (op.isDone) continue;
                    c.waitingOn = op;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    c.endOfFrame = true;
                    return;
                }
                return;
            }
            if (c.stack.Count == 0 || c.finished)
            {
                c.finished = true;
                c.owner.coroutines.Remove(c);
            }
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Type t = original.GetType();
                Object copy = (Object)Activator.CreateInstance(t, true);
                var map0 = new Dictionary<Object, Object> { [original] = copy };
                CopyFields(original, copy, map0);
                copy.name = original.name + "(Clone)";
                assets.Add(copy);
                CallIfDefined(copy, "Awake");
                CallIfDefined(copy, "OnEnable");
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            suspendLifecycle++;
            GameObject rootClone;
            try
            {
                rootClone = CloneTree(sourceGo, null, map);
                foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                {
                    if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
                }
                rootClone.name = sourceGo.name + "(Clone)";
                Transform rt = rootClone.transform;
                rt.localPosition = sourceGo.transform.position;
                rt.localRotation = sourceGo.transform.rotation;
                rt.localScale = sourceGo.transform.lossyScale;
                if (parent != null)
                {
                    if (worldStays || position.HasValue) rt.SetParent(parent, true);
                    else
                    {
                        rt.SetParent(parent, false);
                        rt.localPosition = sourceGo.transform.localPosition;
                        rt.localRotation = sourceGo.transform.localRotation;
                        rt.localScale = sourceGo.transform.localScale;
                    }
                }
                if (position.HasValue) rt.position = position.Value;
                if (rotation.HasValue) rt.rotation = rotation.Value;
            }
            finally
            {
                suspendLifecycle--;
            }
            if (rootClone.activeInHierarchy && suspendLifecycle == 0) ActivationChanged(rootClone, true);
            return original is GameObject ? rootClone : map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            var go = rect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            go.activeSelfValue = source.activeSelfValue;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = AddRaw(go, c.GetType());
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                if (!child.destroyed) CloneTree(child.gameObject, go.transform, map);
            }
            return go;
        }

        private static readonly HashSet<string> bookkeeping = new HashSet<string>
        {
            "instanceId", "objectName", "destroyed", "destroyQueued", "owner", "parentValue", "children",
            "awoken", "started", "enableCalled", "coroutines", "invokes", "components", "sceneValue", "transformValue",
        };

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (f.IsPublic) return true;
            return f.GetCustomAttributes(true).Any(a => a.GetType().Name == "SerializeField" || a.GetType().Name == "SerializeReference");
        }

        private static bool FromStandIn(FieldInfo f) { return f.DeclaringType.Assembly == typeof(World).Assembly; }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                bool standIn = FromStandIn(f);
                if (standIn && bookkeeping.Contains(f.Name)) continue;
                if (!standIn && !IsSerialized(f)) continue;
                if (f.IsInitOnly && !standIn) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, standIn, 0));
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, bool standIn, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || depth > 8) return v;
            if (t.IsValueType) return v;
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, standIn, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v) list.Add(CopyValue(item, map, standIn, depth + 1));
                return list;
            }
            if (t.IsSerializable && !(v is IDictionary))
            {
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
                foreach (FieldInfo f in Fields(t))
                {
                    bool s = FromStandIn(f);
                    if (!s && !IsSerialized(f)) continue;
                    if (f.IsInitOnly && !s) continue;
                    f.SetValue(copy, CopyValue(f.GetValue(v), map, s, depth + 1));
                }
                return copy;
            }
            return v;
        }
    }
}
