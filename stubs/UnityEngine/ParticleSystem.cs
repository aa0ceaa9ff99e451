// Stand-in for UnityEngine (the engine): ParticleSystem with its particles, the modules the
// plug-in sets (main, emission, colour over lifetime), Emit and SetParticles, and
// ParticleSystemRenderer, which comes with every ParticleSystem. The particles are kept in a list and
// counted. While the system plays they age with Time.time, move by their velocity and die when
// their lifetime is over; the system catches up on the time passed whenever it is touched, as
// the engine would have simulated it frame by frame. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
            public Gradient gradient { get; set; }
        }

        // The modules write through to their system, as the engine's do.
        public struct MainModule
        {
            internal ParticleSystem System;
            public bool loop { get => System._loop; set => System._loop = value; }
            public bool playOnAwake { get => System._playOnAwake; set => System._playOnAwake = value; }
            public int maxParticles { get => System._maxParticles; set => System._maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => System._space; set => System._space = value; }
            public bool startRotation3D { get => System._rotation3D; set => System._rotation3D = value; }
            public bool startSize3D { get => System._size3D; set => System._size3D = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._emission; set => System._emission = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._colorOverLifetime; set => System._colorOverLifetime = value; }
            public MinMaxGradient color { get => System._colorGradient; set => System._colorGradient = value; }
        }

        private readonly List<Particle> _particles = new List<Particle>();
        private bool _loop = true;
        private bool _playOnAwake = true;
        private int _maxParticles = 1000;
        private ParticleSystemSimulationSpace _space;
        private bool _rotation3D;
        private bool _size3D;
        private bool _emission = true;
        private bool _colorOverLifetime;
        private MinMaxGradient _colorGradient;
        private bool _playing;
        private float _simulatedTo;

        public MainModule main { get { Touch(); return new MainModule { System = this }; } }
        public EmissionModule emission { get { Touch(); return new EmissionModule { System = this }; } }
        public ColorOverLifetimeModule colorOverLifetime { get { Touch(); return new ColorOverLifetimeModule { System = this }; } }

        public int particleCount { get { Touch(); return _particles.Count; } }

        public void Play() { Touch(); _playing = true; }
        public void Pause() { Touch(); _playing = false; }

        // Beyond maxParticles the engine emits nothing more.
        public void Emit(EmitParams emitParams, int count)
        {
            Touch();
            for (int i = 0; i < count && _particles.Count < _maxParticles; i++)
                _particles.Add(new Particle
                {
                    position = emitParams.position,
                    rotation3D = emitParams.rotation3D,
                    velocity = emitParams.velocity,
                    startSize3D = emitParams.startSize3D,
                    startColor = emitParams.startColor,
                    startLifetime = emitParams.startLifetime,
                    remainingLifetime = emitParams.startLifetime,
                });
        }

        // Replaces every particle with the first size of the array, at most maxParticles.
        public void SetParticles(Particle[] particles, int size)
        {
            Touch();
            _particles.Clear();
            for (int i = 0; i < size && i < _maxParticles; i++) _particles.Add(particles[i]);
        }

        private void Touch()
        {
            float dt = Time.time - _simulatedTo;
            _simulatedTo = Time.time;
            if (!_playing || dt <= 0f) return;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                _particles[i] = p;
            }
        }
    }

    public partial class ParticleSystemRenderer : Component
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material material { get; set; }
    }
}
