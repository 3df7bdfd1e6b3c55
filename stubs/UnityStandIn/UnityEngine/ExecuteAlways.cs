// Stand-in for UnityEngine.ExecuteAlways: runs a component's callbacks in edit mode too (data only: there is no edit mode here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class ExecuteAlways : Attribute
    {
    }
}
