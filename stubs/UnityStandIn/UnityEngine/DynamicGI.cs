// Stand-in for UnityEngine.DynamicGI: environment lighting updates (inert: nothing is lit).
namespace UnityEngine
{
    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }
}
