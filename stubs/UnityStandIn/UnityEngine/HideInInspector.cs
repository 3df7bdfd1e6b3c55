// Stand-in for UnityEngine.HideInInspector: hides a field in the inspector (data only; the field is still serialized).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class HideInInspector : Attribute
    {
    }
}
