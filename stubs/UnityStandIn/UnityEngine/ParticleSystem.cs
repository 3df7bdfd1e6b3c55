// Stand-in for UnityEngine.ParticleSystem: module settings kept, Play/Stop/Clear/Emit tracked (inert: no particle moves or is drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        // Module settings live in value-type fields of the system, so the module structs handed
        // out by main, emission, ... write through to it and a clone gets its own copy.
        internal MainData mainData = MainData.Default;
        internal EmissionData emissionData = new EmissionData { enabled = true, rateOverTime = 10f };
        internal ShapeData shapeData = ShapeData.Default;
        internal ColorOverLifetimeData colorOverLifetimeData;
        internal SizeOverLifetimeData sizeOverLifetimeData;
        internal NoiseData noiseData = new NoiseData { strength = 1f, frequency = 0.5f };
        internal VelocityOverLifetimeData velocityOverLifetimeData;
        internal LimitVelocityOverLifetimeData limitVelocityOverLifetimeData = new LimitVelocityOverLifetimeData { limit = 1f };

        private bool playing;
        private bool paused;
        private int count;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public NoiseModule noise { get { return new NoiseModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }

        /// <summary>True from Play until Stop (false after Simulate, which leaves the system paused, as in Unity).</summary>
        public bool isPlaying { get { return playing && !paused; } }
        public bool isEmitting { get { return playing && !paused && emissionData.enabled; } }

        public void Play() { Play(true); }
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.playing = true;
                s.paused = false;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.playing = false;
                s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.count = 0;
            }
        }

        public void Clear()
        {
            foreach (ParticleSystem s in Systems(true)) s.count = 0;
        }

        public void Emit(int count) { AddParticles(count); }
        /// <summary>
        /// This stub ignores emitParams and only adds count, capped at maxParticles. In Unity, the
        /// fields that were set on EmitParams override the system's settings for the emitted
        /// particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { AddParticles(count); }

        /// <summary>Fast-forwards the system and leaves it paused, as Unity does (nothing moves); restart first clears it.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                if (restart) s.count = 0;
                s.playing = true;
                s.paused = true;
            }
        }

        private void AddParticles(int n)
        {
            if (n <= 0) return;
            count = Math.Min(mainData.maxParticles, count + n);
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }
    }
}
