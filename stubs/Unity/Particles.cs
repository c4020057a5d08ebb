// Stand-in for the engine's particle systems: the system's settings live on the component, and its
// modules are structs that read and write through to it, as the engine's modules do.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Donut = 17, Rectangle = 18 }

    public class ParticleSystem : Component
    {
        [SerializeField] private ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private float m_rateOverTimeMultiplier = 10f;
        [SerializeField] private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private bool m_shapeEnabled = true;
        [NonSerialized] private bool m_playing;
        [NonSerialized] private int m_particleCount;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying => m_playing;
        public int particleCount => m_particleCount;

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) if (ps.gameObject.activeInHierarchy) ps.m_playing = true;
        }
        public void Stop(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.m_playing = false;
        }
        /// <summary>Removes the particles that are alive.</summary>
        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.m_particleCount = 0;
        }
        /// <summary>
        /// Playing emits nothing here and particles never expire: particleCount changes only
        /// through Emit and Clear. Unity instead emits at the emission rate while the system plays
        /// and removes particles when their lifetime ends.
        /// </summary>
        public void Emit(int count) => m_particleCount += Mathf.Max(0, count);

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_simulationSpace; set => m_system.m_simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => m_system.m_scalingMode; set => m_system.m_scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public float rateOverTimeMultiplier { get => m_system.m_rateOverTimeMultiplier; set => m_system.m_rateOverTimeMultiplier = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            internal ShapeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_shapeEnabled; set => m_system.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_system.m_shapeType; set => m_system.m_shapeType = value; }
        }
    }
}
