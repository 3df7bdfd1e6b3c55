// Stand-in for UnityEngine.CreateAssetMenuAttribute: the editor's Create menu entry of a ScriptableObject type (data only).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}
