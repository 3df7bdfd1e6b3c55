/*
 * Makes a spine bone follow this proxy transform. Awake records the rotation difference between
 * the two once, and LateUpdate then sets the spine to the proxy's rotation with that offset
 * applied each frame.
 */
namespace GalriDex
{
    using UnityEngine;

    public class SpineProxy : MonoBehaviour
    {
        [SerializeField] private Transform originalSpine;

        private Quaternion rotationOffset = Quaternion.identity;

        private void Awake()
        {
            if (originalSpine != null)
            {
                // For example, with the proxy at identity and the spine turned 90° about Y, the
                // offset is 90°, so the spine always stays 90° from the proxy.
                rotationOffset = Quaternion.Inverse(transform.rotation) * originalSpine.rotation;
            }
        }

        private void LateUpdate()
        {
            if (originalSpine == null)
            {
                return;
            }

            // LateUpdate runs after the Animator has written its pose, so this rotation overrides
            // the animated spine.
            originalSpine.rotation = transform.rotation * rotationOffset;
        }
    }
}
