// Stand-in for UnityEngine.PropertyAttribute: base of the inspector attributes on fields (data only).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }
}
