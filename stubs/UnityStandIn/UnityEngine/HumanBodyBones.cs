// Stand-in for UnityEngine.HumanBodyBones: the humanoid bones the game asks an Animator for (Unity's numbers).
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        Chest = 8,
        Head = 10,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftEye = 21,
        RightEye = 22,
    }
}
