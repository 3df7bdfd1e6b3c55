// Stand-in for UnityEngine.Rendering.VolumeProfile: the list of effect settings a Volume applies.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            return (T)Add(typeof(T), overrides);
        }

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            // Unity also sets hideFlags on the new component and marks the profile dirty; here it
            // is only created, given its overrides and listed.
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public bool Has(Type type)
        {
            foreach (VolumeComponent c in components)
            {
                if (c != null && c.GetType() == type) return true;
            }
            return false;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                if (c != null && c.GetType() == typeof(T))
                {
                    component = (T)c;
                    return true;
                }
            }
            component = null;
            return false;
        }

        /// <summary>A new profile with copies of these components (values and override switches).</summary>
        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name;
            foreach (VolumeComponent c in components)
            {
                if (c == null) continue;
                var dup = (VolumeComponent)CreateInstance(c.GetType());
                dup.name = c.name;
                dup.active = c.active;
                var from = c.parameters;
                var to = dup.parameters;
                for (int i = 0; i < from.Count && i < to.Count; i++)
                {
                    to[i].SetValue(from[i]);
                    to[i].overrideState = from[i].overrideState;
                }
                copy.components.Add(dup);
            }
            return copy;
        }
    }
}
