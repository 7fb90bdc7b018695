/*
 * Pooled impact effect that BulletBehavior positions and activates. While Activated, Update runs
 * the optional explosion once on the first active frame and then counts elapsed time. It returns
 * the effect to BulletPool after LifeLength seconds, unless AnimationComplete returned it earlier.
 * Both paths reset the timer and the start flag for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    public class BulletHitBehavior : MonoBehaviour
    {
        public string BulletHitName;

        public bool Activated;

        public bool ExplodeOnHit;

        const float LifeLength = 2f;
        public float ExplodeRadius = 0.75f;
        public float ExplodeDamage = 0.5f;
        public Rigidbody2D RigidBody;
        /// <summary>
        /// Static buffer shared by every effect, so a single explosion considers at most eight
        /// colliders.
        /// </summary>
        static Collider2D[] _colliderBuffer = new Collider2D[8];
        /// <summary>
        /// Elapsed seconds since activation, compared against LifeLength.
        /// </summary>
        float _startTime;
        bool _hasStarted;

        void Update()
        {
            if (!Activated)
                return;

            if (_startTime > LifeLength)
            {
                Activated = false;
                GameplayManager.instance.BulletPool.ReturnHit(this);
                _startTime = 0;
                _hasStarted = false;
                return;
            }

            if(!_hasStarted)
            {
                _hasStarted = true;
                if (ExplodeOnHit)
                    Explode();
            }

            _startTime += Time.deltaTime;
        }

        public void AnimationComplete()
        {
            Activated = false;
            GameplayManager.instance.BulletPool.ReturnHit(this);
            _startTime = 0;
            _hasStarted = false;
        }

        void Explode()
        {
            GameplayManager.instance.CameraControl.CameraShake(0.2f, 1f);

            var numHits = Physics2D.OverlapCircleNonAlloc(transform.position, ExplodeRadius, _colliderBuffer, Layers.ENEMY_TARGET_LAYER_MASK);

            // One object can own several colliders; tracking instance ids makes each object take
            // explosion damage once.
            HashSet<int> hitIds = new HashSet<int>();

            for (int i = 0; i < numHits; ++i)
            {
                var hitCollider = _colliderBuffer[i];

                if(!hitIds.Contains(hitCollider.gameObject.GetInstanceID()))
                {
                    hitIds.Add(hitCollider.gameObject.GetInstanceID());

                    // Line of sight: a target counts when no hard surface lies in between, or when
                    // the first surface hit is the target itself.
                    var cast = Physics2D.Linecast(transform.position, hitCollider.bounds.center, Layers.HARD_SURFACES_MASK);
                    if (cast.collider == null || cast.collider == hitCollider)
                    {
                        // friendly fire
                        if (hitCollider.gameObject.layer == Layers.HERO || hitCollider.gameObject.layer == Layers.MONSTER)
                        {
                            CombatUtils.ApplyDamage(
                                hitCollider.gameObject,
                                transform.position,
                                ExplodeDamage,
                                0,
                                canHitPlayer: true,
                                canHitEnemy: true,
                                damageType: DamageType.Explosion);
                        }
                    }
                }
            }
        }
    }
}
