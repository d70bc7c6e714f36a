// Stand-in for Unity's particle system as plain data: the system holds its settings and live
// particles, each module is a view onto the system (setting a property on a copy of a module
// changes the system), curves and gradients evaluate as Unity's do. Nothing is simulated or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public sealed partial class Gradient
    {
        GradientColorKey[] colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            var c = Between(colors.Select(k => (k.time, new Vector4(k.color.r, k.color.g, k.color.b, 0))).ToArray(), time);
            var a = Between(alphas.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time);
            return new Color(c.x, c.y, c.z, a.x);
        }

        Vector4 Between((float time, Vector4 value)[] keys, float t)
        {
            if (keys.Length == 0) return default;
            var sorted = keys.OrderBy(k => k.time).ToArray();
            if (t <= sorted[0].time) return sorted[0].value;
            for (int i = 1; i < sorted.Length; i++)
            {
                if (t > sorted[i].time) continue;
                if (mode == GradientMode.Fixed) return sorted[i].value;
                // PerceptualBlend interpolates in plain RGB here, the same as Blend. Unity blends
                // those keys in a perceptual colour space.
                var f = (t - sorted[i - 1].time) / Math.Max(1e-6f, sorted[i].time - sorted[i - 1].time);
                var (p, q) = (sorted[i - 1].value, sorted[i].value);
                return new Vector4(p.x + (q.x - p.x) * f, p.y + (q.y - p.y) * f, p.z + (q.z - p.z) * f, p.w + (q.w - p.w) * f);
            }
            return sorted[^1].value;
        }
    }

    [Serializable]
    public sealed partial class AnimationCurve
    {
        readonly List<(float time, float value)> keys = new();
        public int length => keys.Count;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve();
            curve.keys.Add((timeStart, valueStart));
            curve.keys.Add((timeEnd, valueEnd));
            return curve;
        }
        public float Evaluate(float time)
        {
            if (keys.Count == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            // Keys are joined by straight lines and tangents are ignored. Unity's Hermite
            // evaluation gives the same values only for straight segments, such as the ones Linear
            // builds.
            for (int i = 1; i < keys.Count; i++)
                if (time <= keys[i].time)
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time);
            return keys[^1].value;
        }
    }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
            /// <summary>
            /// TwoCurves falls to the default arm and returns constantMax. Unity evaluates between
            /// its two curves in that mode.
            /// </summary>
            public float Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerp,
                ParticleSystemCurveMode.Curve => curveMultiplier * (curve?.Evaluate(time) ?? 0f),
                _ => constantMax
            };
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            Color min, max;
            Gradient gradMin, gradMax;
            public ParticleSystemGradientMode mode { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; max = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; this.min = min; this.max = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradMin = min; gradMax = max; }
            public Color color { get => max; set => max = value; }
            public Color colorMin { get => min; set => min = value; }
            public Color colorMax { get => max; set => max = value; }
            public Gradient gradient { get => gradMax; set => gradMax = value; }
            public Gradient gradientMin { get => gradMin; set => gradMin = value; }
            public Gradient gradientMax { get => gradMax; set => gradMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
            public Color Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemGradientMode.TwoColors => Lerp(min, max, lerp),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradMax?.Evaluate(time) ?? Color.white,
                ParticleSystemGradientMode.TwoGradients => Lerp(gradMin?.Evaluate(time) ?? Color.white, gradMax?.Evaluate(time) ?? Color.white, lerp),
                _ => max
            };
            static Color Lerp(Color a, Color b, float t) => new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        [Serializable]
        public partial struct Particle
        {
            public Vector3 position, velocity;
            public float remainingLifetime, startLifetime, startSize;
            public Color32 startColor;
        }

        /// <summary>Everything the modules show; a copy of the system gets its own copy of it.</summary>
        internal sealed class Settings
        {
            internal bool loop = true, playOnAwake = true;
            internal ParticleSystemSimulationSpace simulationSpace, velocitySpace;
            internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, rateOverTime = 10f;
            internal MinMaxCurve velocityX, velocityY, velocityZ, size = 1f;
            internal MinMaxGradient startColor = Color.white, overLifetime = new Gradient(), bySpeed = new Gradient(), trailLifetime = Color.white, trailOver = Color.white;
            internal int maxParticles = 1000;
            internal bool emission = true, velocity, colorOverLifetime, colorBySpeed, trails, sizeOverLifetime;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float radius = 1f;
            internal Settings Copy() => (Settings)MemberwiseClone();
        }

        Settings settings = new();
        /// <summary>
        /// Particles are never aged, moved or removed here. remainingLifetime stays as emitted, and
        /// the list changes only through Emit, Clear, Stop and SetParticles. Unity simulates
        /// particles every frame and drops them when their lifetime runs out.
        /// </summary>
        List<Particle> live = new();
        public bool isPlaying { get; private set; }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public ColorBySpeedModule colorBySpeed => new(this);
        public TrailModule trails => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public int particleCount => live.Count;

        /// <summary>
        /// Play only sets the flag, so nothing is emitted over time from rateOverTime. Unity starts
        /// emitting when the system plays.
        /// </summary>
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored here, so child systems keep playing. Unity stops them as well
        /// when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
        }
        public void Clear() => live.Clear();

        /// <summary>Emits particles with the start values of the main module.</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && live.Count < settings.maxParticles; i++)
            {
                float lerp = Random.value, lifetime = settings.startLifetime.Evaluate(0f, lerp);
                // Each particle starts at the transform's position with zero velocity. Unity
                // places it by the shape module and gives it startSpeed along the shape's
                // direction.
                live.Add(new Particle
                {
                    position = transform.position, startColor = settings.startColor.Evaluate(0f, lerp),
                    startLifetime = lifetime, remainingLifetime = lifetime, startSize = settings.startSize.Evaluate(0f, lerp)
                });
            }
        }
        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, count);
            return count;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            live = particles.Take(size).ToList();
        }

        internal override object CloneObject()
        {
            var clone = (ParticleSystem)base.CloneObject();
            clone.settings = settings.Copy();
            clone.live = new List<Particle>();
            return clone;
        }

        public partial struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            Settings S => system.settings;
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.emission; set => system.settings.emission = value; }
            public MinMaxCurve rateOverTime { get => system.settings.rateOverTime; set => system.settings.rateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemShapeType shapeType { get => system.settings.shapeType; set => system.settings.shapeType = value; }
            public float radius { get => system.settings.radius; set => system.settings.radius = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.velocity; set => system.settings.velocity = value; }
            public ParticleSystemSimulationSpace space { get => system.settings.velocitySpace; set => system.settings.velocitySpace = value; }
            public MinMaxCurve x { get => system.settings.velocityX; set => system.settings.velocityX = value; }
            public MinMaxCurve y { get => system.settings.velocityY; set => system.settings.velocityY = value; }
            public MinMaxCurve z { get => system.settings.velocityZ; set => system.settings.velocityZ = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.colorOverLifetime; set => system.settings.colorOverLifetime = value; }
            public MinMaxGradient color { get => system.settings.overLifetime; set => system.settings.overLifetime = value; }
        }

        public partial struct ColorBySpeedModule
        {
            readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.colorBySpeed; set => system.settings.colorBySpeed = value; }
            public MinMaxGradient color { get => system.settings.bySpeed; set => system.settings.bySpeed = value; }
        }

        public partial struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.trails; set => system.settings.trails = value; }
            public MinMaxGradient colorOverLifetime { get => system.settings.trailLifetime; set => system.settings.trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => system.settings.trailOver; set => system.settings.trailOver = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.sizeOverLifetime; set => system.settings.sizeOverLifetime = value; }
            public MinMaxCurve size { get => system.settings.size; set => system.settings.size = value; }
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem { }

    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed partial class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

}
