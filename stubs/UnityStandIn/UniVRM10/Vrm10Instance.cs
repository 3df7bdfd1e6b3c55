// Stand-in for UniVRM10.Vrm10Instance (UniVRM): the component of a VRM 1.0 model; its runtime is made when first asked for.
using UnityEngine;

namespace UniVRM10
{
    [DisallowMultipleComponent]
    public class Vrm10Instance : MonoBehaviour
    {
        public enum UpdateTypes { None = 0, Update = 1, LateUpdate = 2 }

        public UpdateTypes UpdateType = UpdateTypes.LateUpdate;

        private Vrm10Runtime runtime;

        /// <summary>Made for this instance the first time it is read (a copy made by Instantiate gets its own).</summary>
        public Vrm10Runtime Runtime
        {
            get
            {
                if (runtime == null || runtime.Owner != this) runtime = new Vrm10Runtime(this);
                return runtime;
            }
        }
    }
}
