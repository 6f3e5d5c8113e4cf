// Stand-in for the Unity engine's particle system: the modules write through to the system, which
// holds its live particles in a list; nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, HorizontalBillboard }

    public sealed class ParticleSystemRenderer : Component
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public Material sharedMaterial { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] internal MinMaxCurve startSize = 1f;
        [SerializeField] internal ParticleSystemScalingMode scalingMode;
        [SerializeField] internal ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] internal bool startSize3D, shapeEnabled = true, sizeOverLifetimeEnabled, sizeBySpeedEnabled;
        [SerializeField] internal int maxParticles = 1000;
        [SerializeField] internal bool playing;
        [SerializeField] internal List<Particle> particles = new();

        public MainModule main => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public SizeBySpeedModule sizeBySpeed => new(this);
        public bool isPlaying => playing;

        /// <summary>
        /// withChildren is ignored here; Unity would also play the child particle systems.
        /// </summary>
        public void Play(bool withChildren = true) => playing = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
        }

        public void Emit(int count)
        {
            // Unity gives each emitted particle a position, velocity and lifetime from its modules
            // and then simulates it; here a particle gets only the start size and never ages or
            // dies.
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle { startSize = startSize.constantMax });
        }

        public int GetParticles(Particle[] buffer)
        {
            int count = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, count);
            return count;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            particles.AddRange(buffer[..size]);
        }

        public struct Particle
        {
            public float startSize;
            public Vector3 position, velocity;
        }

        public struct MinMaxCurve
        {
            public float constantMax;
            public static implicit operator MinMaxCurve(float constant) => new() { constantMax = constant };
        }

        public readonly struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public bool startSize3D { get => system.startSize3D; set => system.startSize3D = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }

        public readonly struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }

        public readonly struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.sizeOverLifetimeEnabled; set => system.sizeOverLifetimeEnabled = value; }
        }

        public readonly struct SizeBySpeedModule
        {
            private readonly ParticleSystem system;
            internal SizeBySpeedModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.sizeBySpeedEnabled; set => system.sizeBySpeedEnabled = value; }
        }
    }
}
