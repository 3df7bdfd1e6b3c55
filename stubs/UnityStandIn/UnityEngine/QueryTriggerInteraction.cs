// Stand-in for UnityEngine.QueryTriggerInteraction: whether a physics query hits trigger colliders.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        /// <summary>As Physics.queriesHitTriggers says (true: triggers are hit).</summary>
        UseGlobal = 0,
        Ignore = 1,
    }
}
