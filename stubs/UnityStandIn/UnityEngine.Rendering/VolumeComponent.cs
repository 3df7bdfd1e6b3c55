// Stand-in for UnityEngine.Rendering.VolumeComponent: a post-processing effect's settings, a set of VolumeParameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>The component's VolumeParameter fields, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                // The list is rebuilt by reflection on every read, with base-class fields first;
                // Unity collects it once, when the component is enabled.
                var list = new List<VolumeParameter>();
                for (Type t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
                {
                    var own = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                        .Select(f => (VolumeParameter)f.GetValue(this))
                        .Where(p => p != null);
                    list.InsertRange(0, own);
                }
                return list.AsReadOnly();
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }
    }
}
