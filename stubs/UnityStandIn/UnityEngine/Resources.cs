// Stand-in for UnityEngine.Resources: loads the assets the host registered with Engine.AddResource.
using System;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Finds assets through Engine.FindResource instead of Unity's Resources folders.
    /// </summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset = Engine.FindResource(path);
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
            return asset != null && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }
    }
}
