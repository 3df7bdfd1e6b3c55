// Stand-in for UnityEngine.SerializeField: marks a non-public field as saved data (serialized by the engine and JsonUtility).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class SerializeField : Attribute
    {
    }
}
