// Stand-in for UnityEngine.Playables.FrameData: what a graph hands each behaviour about the frame being evaluated.
namespace UnityEngine.Playables
{
    public struct FrameData
    {
        public enum EvaluationType
        {
            /// <summary>An explicit evaluation (PlayableDirector.Evaluate).</summary>
            Evaluate = 0,
            /// <summary>Evaluation while playing (the graph or director advancing time).</summary>
            Playback = 1,
        }

        public ulong frameId { get; internal set; }
        public float deltaTime { get; internal set; }
        public float weight { get; internal set; }
        public float effectiveWeight { get; internal set; }
        public float effectiveSpeed { get; internal set; }
        public EvaluationType evaluationType { get; internal set; }
        public PlayableOutput output { get; internal set; }
    }
}
