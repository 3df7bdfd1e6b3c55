// Stand-in for UnityEngine.ScriptableObject: a data asset made with CreateInstance.
using System;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Registers each new instance with World before running Awake and OnEnable.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            World.RegisterAsset(so);
            World.CallIfDefined(so, "Awake");
            World.CallIfDefined(so, "OnEnable");
            return so;
        }
    }
}
