// Stand-in for UniVRM10.Vrm10Runtime (UniVRM): a playing model's expression and spring bone runtimes.
namespace UniVRM10
{
    public sealed class Vrm10Runtime
    {
        internal Vrm10Runtime(Vrm10Instance owner) { Owner = owner; }

        internal Vrm10Instance Owner { get; }

        public Vrm10RuntimeExpression Expression { get; } = new Vrm10RuntimeExpression();
        public IVrm10SpringBoneRuntime SpringBone { get; } = new Vrm10SpringBoneRuntimeStandIn();
    }
}
