// Stand-in for UnityEngine.Rendering.VolumeManager: blends the active global volumes into a stack by priority and weight.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public sealed class VolumeManager
    {
        private static VolumeManager current;

        public static VolumeManager instance { get { return current ??= new VolumeManager(); } }

        private VolumeManager() { }

        internal static void Reset() { current = null; }

        public VolumeStack CreateStack() { return new VolumeStack(); }

        public void DestroyStack(VolumeStack stack) { stack?.Dispose(); }

        /// <summary>
        /// Resets the stack to defaults, then blends in every active, enabled, global Volume on a layer in
        /// layerMask, lowest priority first, each by its weight. Local volumes are left out (no position test).
        /// </summary>
        public void Update(VolumeStack stack, Transform trigger, LayerMask layerMask)
        {
            if (stack == null) return;
            stack.ResetToDefaults();
            IEnumerable<Volume> volumes = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
                .Where(v => v.isActiveAndEnabled && v.isGlobal && v.profileRef != null && (layerMask.value & (1 << v.gameObject.layer)) != 0)
                .OrderBy(v => v.priority);
            foreach (Volume volume in volumes)
            {
                float weight = Mathf.Clamp01(volume.weight);
                if (weight <= 0f) continue;
                foreach (VolumeComponent component in volume.profileRef.components)
                {
                    if (component == null || !component.active) continue;
                    VolumeComponent target = stack.GetComponent(component.GetType());
                    var from = component.parameters;
                    var to = target.parameters;
                    for (int i = 0; i < from.Count && i < to.Count; i++)
                    {
                        if (!from[i].overrideState) continue;
                        to[i].overrideState = true;
                        to[i].BlendToward(from[i], weight);
                    }
                }
            }
        }
    }
}
