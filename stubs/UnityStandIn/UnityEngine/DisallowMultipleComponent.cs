// Stand-in for UnityEngine.DisallowMultipleComponent: forbids two components of the type on one GameObject in the editor (data only).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
