// Stand-in for UnityEngine.Rendering.Volume: where and how strongly a VolumeProfile applies (blended by VolumeManager.Update).
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        private VolumeProfile internalProfile;

        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        /// <summary>This volume's own copy of sharedProfile, made the first time it is read (as in Unity).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (internalProfile == null && sharedProfile != null) internalProfile = sharedProfile.Copy();
                return internalProfile;
            }
            set { internalProfile = value; }
        }

        internal VolumeProfile profileRef { get { return internalProfile != null ? internalProfile : sharedProfile; } }
    }
}
