// Stand-in for UnityEngine's ParticleSystem and its modules. Nothing is simulated: the system keeps
// its settings, its playing state and how many particles were emitted (and in which colour).
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Settings, in plain fields so Instantiate copies them; the modules write through to them.
        internal bool loop = true, playOnAwake = true, useUnscaledTime;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
        internal MinMaxGradient startColor = Color.white;
        internal int maxParticles = 1000;
        internal bool emissionEnabled = true;
        internal MinMaxCurve rateOverTime = 10f;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float shapeRadius = 1f;
        internal Vector3 shapeScale = Vector3.one;
        internal bool limitEnabled, sizeEnabled, colorEnabled;
        internal MinMaxCurve limit = 1f, size = 1f;
        internal float dampen;
        internal MinMaxGradient colorOverLifetimeColor = Color.white;

        [field: NonSerialized] public bool isPlaying { get; private set; }
        [field: NonSerialized] public int particleCount { get; private set; }
        // main.startColor's colour at the last Emit.
        [field: NonSerialized] public Color lastEmitColor { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        void OnEnable()
        {
            if (playOnAwake) isPlaying = true;
        }

        public void Play()
        {
            isPlaying = true;
        }

        /// <summary>
        /// withChildren is ignored here, unlike Unity, which also stops the child particle systems
        /// when it is true. With StopEmitting the count stays as it is, because no particle ever
        /// dies in this stub.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        // Adds count particles, up to maxParticles.
        public void Emit(EmitParams emitParams, int count)
        {
            // Particles come only from Emit here, and they never expire. Unity instead spawns them
            // at rateOverTime while the system plays and removes each one when its lifetime ends.
            // emitParams is ignored, so a given position does not affect anything.
            particleCount = Math.Min(maxParticles, particleCount + Math.Max(0, count));
            lastEmitColor = startColor.color;
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public bool useUnscaledTime { get => ps.useUnscaledTime; set => ps.useUnscaledTime = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.limitEnabled; set => ps.limitEnabled = value; }
            public MinMaxCurve limit { get => ps.limit; set => ps.limit = value; }
            public float dampen { get => ps.dampen; set => ps.dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.size; set => ps.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }

        // A constant, a random range or a scaled curve.
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A colour or a gradient.
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public Vector3 position;
            public bool applyShapeToPosition;
        }
    }
}
