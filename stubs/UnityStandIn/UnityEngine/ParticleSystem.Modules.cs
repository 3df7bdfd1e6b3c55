// Stand-in for UnityEngine.ParticleSystem's nested types: MinMaxCurve, MinMaxGradient, EmitParams and the modules (values kept).
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                constant = max;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
                curveMax = curve;
            }

            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>
            /// In this stub, constant and constantMax are two separate values, so setting one
            /// leaves the other as it was. In Unity, constant reads and writes constantMax, so a
            /// change to either one shows in both.
            /// </summary>
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            /// <summary>
            /// In this stub, curve and curveMax are stored apart, and each constructor sets both.
            /// In Unity, curve reads and writes curveMax, so a later assignment to one is seen
            /// through the other.
            /// </summary>
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                color = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
                gradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get; set; }
            /// <summary>
            /// In this stub, color and colorMax are separate fields, so changing colorMax later
            /// does not change color. In Unity, color reads and writes colorMax, so the two always
            /// agree.
            /// </summary>
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            /// <summary>
            /// In this stub, gradient and gradientMax are separate values. In Unity, gradient reads
            /// and writes gradientMax, so setting either one there changes both.
            /// </summary>
            public Gradient gradient { get; set; }
            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        internal struct MainData
        {
            public float duration;
            public bool loop;
            public bool playOnAwake;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public MinMaxCurve startRotation;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles;
            public bool useUnscaledTime;

            // Unity's settings for a newly added system.
            public static MainData Default
            {
                get
                {
                    return new MainData
                    {
                        duration = 5f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
                        startRotation = 0f, startColor = Color.white, gravityModifier = 0f,
                        simulationSpace = ParticleSystemSimulationSpace.Local, scalingMode = ParticleSystemScalingMode.Local, maxParticles = 1000,
                    };
                }
            }
        }

        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime; }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius;
            public float radiusThickness;
            public float angle;
            public float randomDirectionAmount;
            public Vector3 scale;
            public Vector3 rotation;

            public static ShapeData Default
            {
                get
                {
                    return new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, radiusThickness = 1f, angle = 25f, scale = Vector3.one };
                }
            }
        }

        internal struct ColorOverLifetimeData { public bool enabled; public MinMaxGradient color; }
        internal struct SizeOverLifetimeData { public bool enabled; public MinMaxCurve size; }
        internal struct NoiseData { public bool enabled; public MinMaxCurve strength; public float frequency; public MinMaxCurve scrollSpeed; }
        internal struct VelocityOverLifetimeData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        internal struct LimitVelocityOverLifetimeData { public bool enabled; public MinMaxCurve limit; public float dampen; }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            public float duration { get { return s.mainData.duration; } set { s.mainData.duration = value; } }
            public bool loop { get { return s.mainData.loop; } set { s.mainData.loop = value; } }
            public bool playOnAwake { get { return s.mainData.playOnAwake; } set { s.mainData.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return s.mainData.startLifetime; } set { s.mainData.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.mainData.startSpeed; } set { s.mainData.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.mainData.startSize; } set { s.mainData.startSize = value; } }
            public MinMaxCurve startRotation { get { return s.mainData.startRotation; } set { s.mainData.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.mainData.startColor; } set { s.mainData.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.mainData.gravityModifier; } set { s.mainData.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.mainData.simulationSpace; } set { s.mainData.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.mainData.scalingMode; } set { s.mainData.scalingMode = value; } }
            public int maxParticles { get { return s.mainData.maxParticles; } set { s.mainData.maxParticles = value; } }
            public bool useUnscaledTime { get { return s.mainData.useUnscaledTime; } set { s.mainData.useUnscaledTime = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.emissionData.enabled; } set { s.emissionData.enabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.emissionData.rateOverTime; } set { s.emissionData.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.shapeData.enabled; } set { s.shapeData.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeData.shapeType; } set { s.shapeData.shapeType = value; } }
            public float radius { get { return s.shapeData.radius; } set { s.shapeData.radius = value; } }
            public float radiusThickness { get { return s.shapeData.radiusThickness; } set { s.shapeData.radiusThickness = value; } }
            public float angle { get { return s.shapeData.angle; } set { s.shapeData.angle = value; } }
            public float randomDirectionAmount { get { return s.shapeData.randomDirectionAmount; } set { s.shapeData.randomDirectionAmount = value; } }
            public Vector3 scale { get { return s.shapeData.scale; } set { s.shapeData.scale = value; } }
            public Vector3 rotation { get { return s.shapeData.rotation; } set { s.shapeData.rotation = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.colorOverLifetimeData.enabled; } set { s.colorOverLifetimeData.enabled = value; } }
            public MinMaxGradient color { get { return s.colorOverLifetimeData.color; } set { s.colorOverLifetimeData.color = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.sizeOverLifetimeData.enabled; } set { s.sizeOverLifetimeData.enabled = value; } }
            public MinMaxCurve size { get { return s.sizeOverLifetimeData.size; } set { s.sizeOverLifetimeData.size = value; } }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.noiseData.enabled; } set { s.noiseData.enabled = value; } }
            public MinMaxCurve strength { get { return s.noiseData.strength; } set { s.noiseData.strength = value; } }
            public float frequency { get { return s.noiseData.frequency; } set { s.noiseData.frequency = value; } }
            public MinMaxCurve scrollSpeed { get { return s.noiseData.scrollSpeed; } set { s.noiseData.scrollSpeed = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.velocityOverLifetimeData.enabled; } set { s.velocityOverLifetimeData.enabled = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velocityOverLifetimeData.space; } set { s.velocityOverLifetimeData.space = value; } }
            public MinMaxCurve x { get { return s.velocityOverLifetimeData.x; } set { s.velocityOverLifetimeData.x = value; } }
            public MinMaxCurve y { get { return s.velocityOverLifetimeData.y; } set { s.velocityOverLifetimeData.y = value; } }
            public MinMaxCurve z { get { return s.velocityOverLifetimeData.z; } set { s.velocityOverLifetimeData.z = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.limitVelocityOverLifetimeData.enabled; } set { s.limitVelocityOverLifetimeData.enabled = value; } }
            public MinMaxCurve limit { get { return s.limitVelocityOverLifetimeData.limit; } set { s.limitVelocityOverLifetimeData.limit = value; } }
            public float dampen { get { return s.limitVelocityOverLifetimeData.dampen; } set { s.limitVelocityOverLifetimeData.dampen = value; } }
        }
    }
}
