// Stand-in for Unity's particle systems (UnityEngine): nothing is simulated or drawn. A system keeps its
// module settings and counts the particles it is asked to emit, up to maxParticles.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Circle = 10 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class AnimationCurve
    {
        public int length { get; private set; }
        /// <summary>
        /// Keeps no key and ignores both time and value, returning the count before the call. Unity
        /// instead inserts the key in time order and returns its index, or -1 when a key already
        /// sits at that time.
        /// </summary>
        public int AddKey(float time, float value) => length++;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode m_Mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public MinMaxGradient startColor;
            public MinMaxCurve startLifetime, startSize, startSpeed, startRotation, gravityModifier;
        }
        public class EmissionModule { public MinMaxCurve rateOverTime; }
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float angle, radius = 1f, radiusThickness = 1f;
            public Vector3 scale = Vector3.one;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
        public class NoiseModule { public bool enabled, damping; public MinMaxCurve strength, scrollSpeed; public float frequency; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        internal override void Awake() { gameObject.AddComponent<ParticleSystemRenderer>(); }

        public void Play() { isPlaying = true; }
        /// <summary>
        /// withChildren is ignored, whereas Unity also stops child systems when it is true. With
        /// StopEmitting the count stays as it is, since particles here never age out as they do in
        /// Unity.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        /// <summary>
        /// The count only grows until it reaches maxParticles, and only Stop with
        /// StopEmittingAndClear lowers it. In Unity, particles die at the end of their lifetime.
        /// </summary>
        public void Emit(int count) { particleCount = Math.Min(main.maxParticles, particleCount + count); }
        /// <summary>
        /// Position, velocity, size, lifetime and colour are all ignored and only one is counted.
        /// Unity emits the particle with those values.
        /// </summary>
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) { Emit(1); }
    }
}
