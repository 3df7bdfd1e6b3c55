// Stand-in for UniVRM10.VRM10SpringBoneJoint (UniVRM): one spring bone joint's settings, kept (inert: no bone moves).
using UnityEngine;

namespace UniVRM10
{
    [DisallowMultipleComponent]
    public class VRM10SpringBoneJoint : MonoBehaviour
    {
        public float m_stiffnessForce = 1.0f;
        public float m_dragForce = 0.4f;
    }
}
