/*
 * Stand-in for the Unity engine's ParticleSystem: no particles are simulated; the system keeps
 * whether it plays and emits (Play and Stop reach its child systems too) and the settings its
 * modules write. Modules are structs that read and write through to their system.
 */
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        float _shapeRadius = 1f;
        MinMaxCurve _velocityX;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        public void Play(bool withChildren = true) => ForEach(withChildren, p => p.isPlaying = p.isEmitting = true);
        // With no particles alive to finish, stopping also ends playing.
        public void Stop(bool withChildren = true) => ForEach(withChildren, p => p.isPlaying = p.isEmitting = false);
        void ForEach(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) { act(this); return; }
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
        }

        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct ShapeModule
        {
            readonly ParticleSystem _system;
            internal ShapeModule(ParticleSystem system) { _system = system; }
            public float radius { get => _system._shapeRadius; set => _system._shapeRadius = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve x { get => _system._velocityX; set => _system._velocityX = value; }
        }

        // A constant (held in constantMax) or a range between two constants.
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
        }
    }
}
