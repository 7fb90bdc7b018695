/*
 * Stand-in for the Sprite To Particles asset: the emitter that dissolves a sprite into particles
 * while enabled, and the effector that blows them out from a point. No particles are drawn; the
 * effector keeps its last explosion.
 */
using UnityEngine;

namespace SpriteToParticlesAsset
{
    public class SpriteToParticles : MonoBehaviour { }

    public class EffectorExplode : MonoBehaviour
    {
        public Vector3 explosionPosition { get; private set; }
        public float explosionRadius { get; private set; }
        public int explosionCount { get; private set; }

        public void ExplodeAt(Vector3 position, float radius)
        {
            explosionPosition = position;
            explosionRadius = radius;
            explosionCount++;
        }
    }
}
