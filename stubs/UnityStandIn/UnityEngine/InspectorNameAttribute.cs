// Stand-in for UnityEngine.InspectorNameAttribute: the label the inspector shows for an enum member or field (data only).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class InspectorNameAttribute : PropertyAttribute
    {
        public readonly string displayName;

        public InspectorNameAttribute(string displayName)
        {
            this.displayName = displayName;
        }
    }
}
