// Stand-in for Unity's particle systems (UnityEngine.ParticleSystemModule): each system keeps its
// settings in modules, which, as in Unity, are handles onto the system, so a copy that is changed
// changes the system. A played system counts as playing for its duration, and a clear empties it.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    /// <summary>
    /// Only Constant is defined here; Unity's enum also has Curve, TwoCurves and TwoConstants, and
    /// MinMaxCurve here holds only constantMin and constantMax.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant }
    public enum ParticleSystemRenderMode { Billboard, Mesh = 4 }
    /// <summary>
    /// Unity also has World and Custom.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local }
    /// <summary>
    /// Empty here, so mode can only hold an unnamed 0; Unity names Blend, Fixed and
    /// PerceptualBlend.
    /// </summary>
    public enum GradientMode { }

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
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public Il2CppStructArray<GradientColorKey> colorKeys { get => _colors; set => _colors = value; }
        public Il2CppStructArray<GradientAlphaKey> alphaKeys { get => _alphas; set => _alphas = value; }

        public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys)
        {
            _colors = colorKeys;
            _alphas = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>Everything a system is set to; the modules read and write here.</summary>
        internal sealed class Settings
        {
            public bool Loop = true, PlayOnAwake = true;
            public int MaxParticles = 1000;
            public float Duration = 5f, StartSizeMultiplier = 1f;
            public MinMaxCurve StartLifetime = 5f, StartSize = 1f;
            public MinMaxGradient StartColor = new MinMaxGradient(Color.white);
            public ParticleSystemSimulationSpace SimulationSpace;
            public bool EmissionEnabled = true;
            public MinMaxCurve RateOverTime = 10f;
            public List<Burst> Bursts = new();
            public bool ColorOverLifetimeEnabled, SizeOverLifetimeEnabled, TrailsEnabled, SheetEnabled;
            public MinMaxGradient ColorOverLifetime = new MinMaxGradient(Color.white), TrailColor = new MinMaxGradient(Color.white);
            public int TilesX = 1, TilesY = 1;

            public Settings Copy()
            {
                var s = (Settings)MemberwiseClone();
                s.Bursts = new List<Burst>(Bursts);
                return s;
            }
        }

        internal Settings Set = new();
        private bool _playing;
        private float _started;
        private int _emitted;

        public MainModule main => new MainModule { S = Set };
        public EmissionModule emission => new EmissionModule { S = Set };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { S = Set };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { S = Set };
        public TrailModule trails => new TrailModule { S = Set };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { S = Set };

        /// <summary>A system that does not loop stops once its duration and its particles' lifetime have passed.</summary>
        public bool isPlaying => _playing && (Set.Loop || Time.time - _started < Set.Duration + Set.StartLifetime.constantMax);

        /// <summary>
        /// Unity counts live particles, but this is the fixed number Play set. It shows while
        /// playing, and after a Stop that does not clear it shows until duration plus the largest
        /// start lifetime have passed since Play.
        /// </summary>
        public int particleCount => isPlaying || _emitted > 0 && Time.time - _started < Set.Duration + Set.StartLifetime.constantMax ? _emitted : 0;

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._playing = true;
                ps._started = Time.time;
                // Every burst counts at once and rateOverTime plays no part: bursts of 30 and 20
                // give 50, and no bursts give 1, capped at maxParticles. Unity fires each burst at
                // its time and also emits by rate.
                ps._emitted = ps.Set.EmissionEnabled ? Math.Min(ps.Set.MaxParticles, Math.Max(1, ps.Set.Bursts.Sum(b => (int)b.count.constant))) : 0;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._emitted = 0;
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (ParticleSystem)base.CloneFor(owner);
            copy.Set = Set.Copy();
            return copy;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            internal Settings S;
            public bool loop { get => S.Loop; set => S.Loop = value; }
            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = value; }
            public float duration { get => S.Duration; set => S.Duration = value; }
            public MinMaxCurve startLifetime { get => S.StartLifetime; set => S.StartLifetime = value; }
            public MinMaxCurve startSize { get => S.StartSize; set => S.StartSize = value; }
            /// <summary>
            /// Kept apart from startSize here; in Unity it is the multiplier stored with startSize,
            /// so setting it also changes what startSize returns.
            /// </summary>
            public float startSizeMultiplier { get => S.StartSizeMultiplier; set => S.StartSizeMultiplier = value; }
            public MinMaxGradient startColor { get => S.StartColor; set => S.StartColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
        }

        public struct EmissionModule
        {
            internal Settings S;
            public bool enabled { get => S.EmissionEnabled; set => S.EmissionEnabled = value; }
            public int burstCount => S.Bursts.Count;
            public MinMaxCurve rateOverTime { get => S.RateOverTime; set => S.RateOverTime = value; }
            public Burst GetBurst(int index) => S.Bursts[index];
            public void SetBurst(int index, Burst burst) { while (S.Bursts.Count <= index) S.Bursts.Add(default); S.Bursts[index] = burst; }
        }

        public struct ColorOverLifetimeModule
        {
            internal Settings S;
            public bool enabled { get => S.ColorOverLifetimeEnabled; set => S.ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => S.ColorOverLifetime; set => S.ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal Settings S;
            public bool enabled { get => S.SizeOverLifetimeEnabled; set => S.SizeOverLifetimeEnabled = value; }
        }

        public struct TrailModule
        {
            internal Settings S;
            public bool enabled { get => S.TrailsEnabled; set => S.TrailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => S.TrailColor; set => S.TrailColor = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal Settings S;
            public bool enabled { get => S.SheetEnabled; set => S.SheetEnabled = value; }
            public int numTilesX { get => S.TilesX; set => S.TilesX = value; }
            public int numTilesY { get => S.TilesY; set => S.TilesY = value; }
        }
    }
}
