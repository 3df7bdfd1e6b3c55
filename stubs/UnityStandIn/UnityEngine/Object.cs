// Stand-in for UnityEngine.Object: identity, destroyed-equals-null, Instantiate, Destroy and the Find functions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    /// <summary>Unity 6's object id.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        private readonly int value;
        internal EntityId(int value) { this.value = value; }
        public static EntityId None { get { return default; } }
        public bool Equals(EntityId other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is EntityId e && Equals(e); }
        public override int GetHashCode() { return value; }
        public static bool operator ==(EntityId a, EntityId b) { return a.value == b.value; }
        public static bool operator !=(EntityId a, EntityId b) { return a.value != b.value; }
        public override string ToString() { return value.ToString(); }
    }

    public partial class Object
    {
        private static int nextId;
        private readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        private string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public string name
        {
            // A component's name is its GameObject's, as in Unity.
            get { return this is Component c && c.owner != null ? c.owner.name : objectName; }
            set
            {
                if (this is Component c && c.owner != null) c.owner.name = value;
                else objectName = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return instanceId; }
        public EntityId GetEntityId() { return new EntityId(instanceId); }

        /// <summary>
        /// In this stub, ToString prints the short type name and the stored object name. Unity
        /// prints the full type name, such as UnityEngine.Camera, and for a component it prints its
        /// GameObject's name. A component here can therefore show an empty name where Unity shows
        /// its GameObject's name.
        /// </summary>
        public override string ToString() { return destroyed ? "null" : objectName + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return instanceId; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)World.Clone(original, parent, worldPositionStays, null, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)World.Clone(original, null, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)World.Clone(original, parent, true, position, rotation);
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            World.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// This stub ignores allowDestroyingAssets, unlike Unity, which refuses to destroy an asset
        /// unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            World.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            World.MoveToDontDestroy(go.transform.root.gameObject);
        }

        // ---- Find ----
        public static T[] FindObjectsByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return World.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode).Cast<T>().ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object { return FindFirstObjectByType<T>(FindObjectsInactive.Exclude); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return FindFirstObjectByType<T>(findObjectsInactive); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindFirstObjectByType<T>(FindObjectsInactive.Exclude); }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)World.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
        }
    }
}
