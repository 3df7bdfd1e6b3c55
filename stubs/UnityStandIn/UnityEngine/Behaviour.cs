// Stand-in for UnityEngine.Behaviour: a component that can be enabled; the engine calls its callbacks by name.
using UnityStandIn;

namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awoken;
        internal bool started;
        internal bool enableCalled;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                World.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled { get { return !destroyed && enabledValue && owner != null && owner.activeInHierarchy; } }
    }
}
