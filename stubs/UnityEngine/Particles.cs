// Stand-in for the Unity engine's particle system (ParticleSystem with its module structs and value
// types, ParticleSystemRenderer, Gradient), written from how the mod calls them. No particle is
// simulated or drawn: the system keeps whether it is playing, and each module struct writes its settings
// through to its system so that a later read gives them back. Not Unity's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A ParticleSystem keeps one dictionary of values per module name, made on first use; each
    /// module property is a struct over that dictionary whose properties read and write the entry
    /// keyed by their own name through Get and Set, so two separate reads of main share their
    /// settings and a clone copies each module's dictionary. AddRequiredComponents gives the object
    /// a ParticleSystemRenderer when it has none.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeys = new GradientColorKey[0];

        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public class ParticleSystem : Component
    {
        private Dictionary<string, Dictionary<string, object>> modules = new Dictionary<string, Dictionary<string, object>>();

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(Module("main"));
        public EmissionModule emission => new EmissionModule(Module("emission"));
        public ShapeModule shape => new ShapeModule(Module("shape"));
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Module("sizeOverLifetime"));
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Module("colorOverLifetime"));
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(Module("colorBySpeed"));
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Module("velocityOverLifetime"));

        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        /// <summary>
        /// Emit and SetParticles change nothing here, while in Unity they add or replace live
        /// particles.
        /// </summary>
        public void Emit(int count) { }
        public void SetParticles(Particle[] particles, int size) { }

        internal override void AddRequiredComponents()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal override Component CloneComponent()
        {
            var copy = (ParticleSystem)base.CloneComponent();
            copy.modules = modules.ToDictionary(m => m.Key, m => new Dictionary<string, object>(m.Value));
            return copy;
        }

        private Dictionary<string, object> Module(string name)
        {
            if (!modules.TryGetValue(name, out var values)) modules[name] = values = new Dictionary<string, object>();
            return values;
        }

        private static T Get<T>(Dictionary<string, object> values, [CallerMemberName] string name = null) => values.TryGetValue(name, out object v) ? (T)v : default;
        private static void Set(Dictionary<string, object> values, object value, [CallerMemberName] string name = null) => values[name] = value;

        public struct MainModule
        {
            private readonly Dictionary<string, object> v;
            internal MainModule(Dictionary<string, object> values) { v = values; }
            /// <summary>
            /// A setting never set reads as its type's default (0, false, an all-zero curve),
            /// unlike Unity, where a new system starts from nonzero values such as a duration of 5
            /// and at most 1000 particles.
            /// </summary>
            public float duration { get => Get<float>(v); set => Set(v, value); }
            public bool loop { get => Get<bool>(v); set => Set(v, value); }
            public bool playOnAwake { get => Get<bool>(v); set => Set(v, value); }
            public MinMaxCurve startLifetime { get => Get<MinMaxCurve>(v); set => Set(v, value); }
            public MinMaxCurve startSpeed { get => Get<MinMaxCurve>(v); set => Set(v, value); }
            public MinMaxCurve startSize { get => Get<MinMaxCurve>(v); set => Set(v, value); }
            public MinMaxGradient startColor { get => Get<MinMaxGradient>(v); set => Set(v, value); }
            public int maxParticles { get => Get<int>(v); set => Set(v, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => Get<ParticleSystemSimulationSpace>(v); set => Set(v, value); }
            public float simulationSpeed { get => Get<float>(v); set => Set(v, value); }
            public ParticleSystemScalingMode scalingMode { get => Get<ParticleSystemScalingMode>(v); set => Set(v, value); }
        }

        public struct EmissionModule
        {
            private readonly Dictionary<string, object> v;
            internal EmissionModule(Dictionary<string, object> values) { v = values; }
            public bool enabled { get => Get<bool>(v); set => Set(v, value); }
            public MinMaxCurve rateOverTime { get => Get<MinMaxCurve>(v); set => Set(v, value); }
            public void SetBursts(Burst[] bursts) => Set(v, bursts);
        }

        public struct ShapeModule
        {
            private readonly Dictionary<string, object> v;
            internal ShapeModule(Dictionary<string, object> values) { v = values; }
            public bool enabled { get => Get<bool>(v); set => Set(v, value); }
            public ParticleSystemShapeType shapeType { get => Get<ParticleSystemShapeType>(v); set => Set(v, value); }
            public float radius { get => Get<float>(v); set => Set(v, value); }
            public float angle { get => Get<float>(v); set => Set(v, value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Dictionary<string, object> v;
            internal SizeOverLifetimeModule(Dictionary<string, object> values) { v = values; }
            public bool enabled { get => Get<bool>(v); set => Set(v, value); }
            public MinMaxCurve size { get => Get<MinMaxCurve>(v); set => Set(v, value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Dictionary<string, object> v;
            internal ColorOverLifetimeModule(Dictionary<string, object> values) { v = values; }
            public bool enabled { get => Get<bool>(v); set => Set(v, value); }
            public MinMaxGradient color { get => Get<MinMaxGradient>(v); set => Set(v, value); }
        }

        public struct ColorBySpeedModule
        {
            private readonly Dictionary<string, object> v;
            internal ColorBySpeedModule(Dictionary<string, object> values) { v = values; }
            public MinMaxGradient color { get => Get<MinMaxGradient>(v); set => Set(v, value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Dictionary<string, object> v;
            internal VelocityOverLifetimeModule(Dictionary<string, object> values) { v = values; }
            public bool enabled { get => Get<bool>(v); set => Set(v, value); }
            public MinMaxCurve y { get => Get<MinMaxCurve>(v); set => Set(v, value); }
        }

        public struct Burst
        {
            public Burst(float time, short count) { this.time = time; this.count = count; }
            public float time { get; set; }
            public short count { get; set; }
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// The min, max and curve are kept but cannot be read back, unlike Unity, whose
            /// MinMaxCurve exposes them along with its mode.
            /// </summary>
            private readonly float min, max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier) { this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMin = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMin = gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }
    }
}
