// Stand-in for the Unity engine: particle systems and their modules (holders of what is set; nothing is simulated).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed partial class ParticleSystem : Component
    {
        private List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();
        private Burst[] _bursts = new Burst[0];
        private bool _playing;
        private int _particleCount;

        internal T Get<T>(string module, T fallback, [CallerMemberName] string name = null)
        {
            return PropertyList.TryGet(_values, module + "." + name, out object value) ? (T)value : fallback;
        }

        internal void Set<T>(string module, T value, [CallerMemberName] string name = null)
        {
            PropertyList.Set(_values, module + "." + name, value);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LightsModule lights => new LightsModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TrailModule trails => new TrailModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public bool isPlaying => _playing;
        public int particleCount => _particleCount;

        private IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren)
            {
                return new[] { this };
            }
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system._playing = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system._particleCount = 0;
                }
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system._particleCount = 0;
            }
        }

        public bool IsAlive(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                if (system._playing || system._particleCount > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constant
            {
                get => constantMax;
                set => constantMax = value;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }
        }

        public struct Burst
        {
            public MinMaxCurve count;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            private const string M = "main";
            internal MainModule(ParticleSystem s) { _s = s; }
            public float duration { get => _s.Get(M, 5f); set => _s.Set(M, value); }
            public bool loop { get => _s.Get(M, true); set => _s.Set(M, value); }
            public bool prewarm { get => _s.Get(M, false); set => _s.Set(M, value); }
            public bool playOnAwake { get => _s.Get(M, true); set => _s.Set(M, value); }
            public int maxParticles { get => _s.Get(M, 1000); set => _s.Set(M, value); }
            public float simulationSpeed { get => _s.Get(M, 1f); set => _s.Set(M, value); }
            public MinMaxCurve startDelay { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxCurve startLifetime { get => _s.Get(M, new MinMaxCurve(5f)); set => _s.Set(M, value); }
            public MinMaxCurve startSpeed { get => _s.Get(M, new MinMaxCurve(5f)); set => _s.Set(M, value); }
            public bool startSize3D { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxCurve startSize { get => _s.Get(M, new MinMaxCurve(1f)); set => _s.Set(M, value); }
            public MinMaxCurve gravityModifier { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxGradient startColor { get => _s.Get(M, new MinMaxGradient(Color.white)); set => _s.Set(M, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.Get(M, ParticleSystemSimulationSpace.Local); set => _s.Set(M, value); }
            public ParticleSystemScalingMode scalingMode { get => _s.Get(M, ParticleSystemScalingMode.Local); set => _s.Set(M, value); }
            public ParticleSystemStopAction stopAction { get => _s.Get(M, ParticleSystemStopAction.None); set => _s.Set(M, value); }
            public ParticleSystemCullingMode cullingMode { get => _s.Get(M, ParticleSystemCullingMode.Automatic); set => _s.Set(M, value); }

            public float startSizeMultiplier
            {
                get => Multiplier(startSize);
                set { MinMaxCurve c = startSize; Scale(ref c, value); startSize = c; }
            }

            public float startSpeedMultiplier
            {
                get => Multiplier(startSpeed);
                set { MinMaxCurve c = startSpeed; Scale(ref c, value); startSpeed = c; }
            }

            internal static float Multiplier(MinMaxCurve c)
            {
                return c.mode == ParticleSystemCurveMode.Constant || c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMax : c.curveMultiplier;
            }

            internal static void Scale(ref MinMaxCurve c, float value)
            {
                if (c.mode == ParticleSystemCurveMode.Constant)
                {
                    c.constantMax = value;
                }
                else if (c.mode == ParticleSystemCurveMode.TwoConstants)
                {
                    c.constantMin = c.constantMax != 0f ? c.constantMin * value / c.constantMax : c.constantMin;
                    c.constantMax = value;
                }
                else
                {
                    c.curveMultiplier = value;
                }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            private const string M = "emission";
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, true); set => _s.Set(M, value); }
            public MinMaxCurve rateOverTime { get => _s.Get(M, new MinMaxCurve(10f)); set => _s.Set(M, value); }
            public MinMaxCurve rateOverDistance { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }

            public float rateOverTimeMultiplier
            {
                get => MainModule.Multiplier(rateOverTime);
                set { MinMaxCurve c = rateOverTime; MainModule.Scale(ref c, value); rateOverTime = c; }
            }

            public int burstCount => _s._bursts.Length;
            public Burst GetBurst(int index) => _s._bursts[index];
            public void SetBursts(Burst[] bursts) { _s._bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            private const string M = "shape";
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, true); set => _s.Set(M, value); }
            public ParticleSystemShapeType shapeType { get => _s.Get(M, ParticleSystemShapeType.Cone); set => _s.Set(M, value); }
            public float angle { get => _s.Get(M, 25f); set => _s.Set(M, value); }
            public float radius { get => _s.Get(M, 1f); set => _s.Set(M, value); }
            public float radiusThickness { get => _s.Get(M, 1f); set => _s.Set(M, value); }
            public float arc { get => _s.Get(M, 360f); set => _s.Set(M, value); }
            public Vector3 position { get => _s.Get(M, Vector3.zero); set => _s.Set(M, value); }
            public Vector3 rotation { get => _s.Get(M, Vector3.zero); set => _s.Set(M, value); }
            public Vector3 scale { get => _s.Get(M, Vector3.one); set => _s.Set(M, value); }
            public bool alignToDirection { get => _s.Get(M, false); set => _s.Set(M, value); }
            public float randomDirectionAmount { get => _s.Get(M, 0f); set => _s.Set(M, value); }
            public float randomPositionAmount { get => _s.Get(M, 0f); set => _s.Set(M, value); }
            public float sphericalDirectionAmount { get => _s.Get(M, 0f); set => _s.Set(M, value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            private const string M = "colorOverLifetime";
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxGradient color { get => _s.Get(M, new MinMaxGradient(Color.white)); set => _s.Set(M, value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            private const string M = "sizeOverLifetime";
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public bool separateAxes { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxCurve size { get => _s.Get(M, new MinMaxCurve(1f)); set => _s.Set(M, value); }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem _s;
            private const string M = "lights";
            internal LightsModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public float intensityMultiplier { get => _s.Get(M, 1f); set => _s.Set(M, value); }
            public Light light { get => _s.Get<Light>(M, null); set => _s.Set(M, value); }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _s;
            private const string M = "collision";
            internal CollisionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public ParticleSystemCollisionQuality quality { get => _s.Get(M, ParticleSystemCollisionQuality.High); set => _s.Set(M, value); }
            public int maxCollisionShapes { get => _s.Get(M, 256); set => _s.Set(M, value); }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _s;
            internal SubEmittersModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("subEmitters", false); set => _s.Set("subEmitters", value); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _s;
            internal TrailModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("trails", false); set => _s.Set("trails", value); }
        }

        public struct ExternalForcesModule
        {
            private readonly ParticleSystem _s;
            internal ExternalForcesModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("externalForces", false); set => _s.Set("externalForces", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("velocityOverLifetime", false); set => _s.Set("velocityOverLifetime", value); }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ForceOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("forceOverLifetime", false); set => _s.Set("forceOverLifetime", value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("limitVelocityOverLifetime", false); set => _s.Set("limitVelocityOverLifetime", value); }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem _s;
            internal InheritVelocityModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("inheritVelocity", false); set => _s.Set("inheritVelocity", value); }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem _s;
            internal TextureSheetAnimationModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s.Get("textureSheetAnimation", false); set => _s.Set("textureSheetAnimation", value); }
        }
    }
}
