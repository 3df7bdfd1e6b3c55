// Stand-in for UnityEngine.Rendering.VolumeStack: the blended effect settings seen from one place.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class VolumeStack : IDisposable
    {
        internal readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();

        internal VolumeStack() { }

        /// <summary>The stack's settings of that effect (its defaults until an Update blends volumes in).</summary>
        public T GetComponent<T>() where T : VolumeComponent { return (T)GetComponent(typeof(T)); }

        public VolumeComponent GetComponent(Type type)
        {
            // Makes a missing component on first request; Unity's stack creates every component
            // type when built and only looks one up here.
            if (!components.TryGetValue(type, out VolumeComponent c) || c == null)
            {
                c = (VolumeComponent)ScriptableObject.CreateInstance(type);
                components[type] = c;
            }
            return c;
        }

        internal void ResetToDefaults()
        {
            foreach (Type type in new List<Type>(components.Keys))
            {
                Object.DestroyImmediate(components[type]);
                components[type] = (VolumeComponent)ScriptableObject.CreateInstance(type);
            }
        }

        public void Dispose()
        {
            foreach (VolumeComponent c in components.Values) Object.DestroyImmediate(c);
            components.Clear();
        }
    }
}
