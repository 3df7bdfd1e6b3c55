// Stand-in for UniVRM10.IVrm10SpringBoneRuntime (UniVRM): the spring bone simulation of a model (inert: no bone moves).
namespace UniVRM10
{
    public interface IVrm10SpringBoneRuntime
    {
        void RestoreInitialTransform();
        void Process(float deltaTime);
    }

    /// <summary>The stand-in's runtime: it only counts the simulated time.</summary>
    internal sealed class Vrm10SpringBoneRuntimeStandIn : IVrm10SpringBoneRuntime
    {
        public float SimulatedTime { get; private set; }

        public void RestoreInitialTransform() { SimulatedTime = 0f; }

        public void Process(float deltaTime) { SimulatedTime += deltaTime; }
    }
}
