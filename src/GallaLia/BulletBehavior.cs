/*
 * Pooled 2D projectile. ShootFrom or ShootBullet arms it with damage, an owner side and a
 * velocity. OnTriggerEnter2D sends damage to whatever it struck according to that side, and
 * DestroyBullet then plays a hit sound, spawns one pooled hit effect and freezes the body. Update
 * counts down three exits: the post-hit decay of ParticleLife seconds, the optional BulletLife
 * timer and the optional MaxDistance check. Each exit ends in StopAndReturn, which deactivates the
 * object and hands it back to BulletPool, while IsExploded keeps a bullet from being handled twice
 * between firing and reuse.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    public class BulletBehavior : MonoBehaviour
    {
        public string BulletName;
        public string BulletHitName;
        public float BulletSpeed;
        public DamageType BulletDamageType = DamageType.Bullet;
        public bool ShotByPlayer => _shotByPlayer;
        public Rigidbody2D RigidBody;
        public SpriteRenderer Sprite;
        public TrailRenderer Trail;
        public ParticleSystem Particles;
        public float ParticleLife = 0.5f;
        /// <summary>
        /// Negative values switch the matching check off. BulletLife at -1 leaves
        /// _remainingLifespan below zero, so Update never counts it down, and MaxDistance at -1
        /// skips the distance test.
        /// </summary>
        public float BulletLife = -1f;
        public float MaxDistance = -1f;
        public bool StoppedByGlass = true;

        [Tooltip("Strength of screen shake when bullet hits")]
        public float ShakePower;
        [Tooltip("Duration of screen shake when bullet hits")]
        public float ShakeDuration;
        [Tooltip("Sound(s) when bullet hits")]
        [FMODUnity.EventRef, SerializeField] string[] HitSoundEvents;

        [Tooltip("Can the bullet be shot down by other bullets")]
        public bool CanBeShotDown = true;
        [Tooltip("Can the bullet be shot down by the laser tool")]
        public bool CanBeShotByLaser = true;

        /// <summary>
        /// Set once a hit or disperse effect has been taken from the pool, so each shot spawns at
        /// most one; StopAndReturn clears it for the next use.
        /// </summary>
        internal bool BulletHitCreated;
        private float _damage;
        private float _environmentDamage;
        private bool _shotByPlayer = true;
        private float _remainingLifespan = -1;
        private Ray _rayDummy;
        private RaycastHit2D _hitDummy;
        /// <summary>
        /// Seconds left before a frozen, already-hit bullet is returned; zero means no decay is
        /// running.
        /// </summary>
        private float _decayTime;
        private Vector3 firePosition;
        public bool UseRotation;

        public bool IsExploded { get; private set; }

        static LayerMask _ignoreLayers;

        private void Awake() 
        {
            // The mask is static, so every bullet shares it and each Awake rewrites it with the
            // same layers.
            _ignoreLayers = LayerMask.GetMask("UI", "Background", "TransparentFX", "Ignore Raycast", "Water");
        }

        private void Update()
        {
            if (GameplayManager.instance == null) return;
            if (GameplayManager.instance.Player == null) return;

            // Decay is checked first so a bullet that has already hit goes back to the pool after
            // its particles had ParticleLife seconds to finish.
            if (_decayTime > 0)
            {
                _decayTime -= Time.deltaTime;
                if (_decayTime <= 0)
                {
                    StopAndReturn();
                    return;
                }
            }

            if(_remainingLifespan > 0) 
            {
                _remainingLifespan -= Time.deltaTime;

                if(_remainingLifespan <= 0) 
                {
                    StopAndReturn();
                    return;
                }
            }

            if (MaxDistance > 0)
            {
                // measure the distance from the player if shot by player
                if (_shotByPlayer)
                    firePosition = GameplayManager.instance.Player.transform.position;

                // For player bullets firePosition was just overwritten, so the limit is measured
                // from where the player is now rather than from the muzzle; enemy bullets keep the
                // point set when they were fired.
                Vector3 posDiff = firePosition - transform.position;

                if (posDiff.magnitude > MaxDistance)
                {
                    CreateBulletDisperse();
                    StopAndReturn();
                }
            }
        }

        /// <summary>
        /// Final release: it re-enables the trail and unfreezes the body that ResetAndReturn froze,
        /// clears the one-effect flag, then deactivates and pools the bullet. Marking IsExploded
        /// first keeps triggers and DestroyBullet from acting on it in the meantime.
        /// </summary>
        private void StopAndReturn()
        {
            IsExploded = true;

            if (Particles)
                Particles.Stop();

            if (Trail)
                Trail.enabled = true;

            RigidBody.constraints = RigidbodyConstraints2D.None;
            BulletHitCreated = false;
            _decayTime = 0;
            gameObject.SetActive(false);
            GameplayManager.instance.BulletPool.ReturnBullet(this);
        }

        /// <summary>
        /// Fires along direction, used unscaled, at BulletSpeed plus at most one unit of player
        /// motion, because playerVelocity is normalized before it is added.
        /// </summary>
        public void ShootFrom(Transform source, Vector2 direction, Vector2 playerVelocity,
            float damage, float environmentDamage, bool shotByPlayer)
        {
            firePosition = source.transform.position;
            _remainingLifespan = BulletLife;
            _damage = damage;
            _environmentDamage = environmentDamage;
            _shotByPlayer = shotByPlayer;

            playerVelocity.Normalize();

            // use the absolute value of the player's velocity
            // if the bullet is traveling diagnozal
            // this is to prevent shooting backwards when the
            // player is moving in a different direction then
            // the bullet is going (DIAGNOLLY)
            if (direction.x > 0 && direction.y > 0) // up and right
            {
                playerVelocity = new Vector2(Mathf.Abs(playerVelocity.x), Mathf.Abs(playerVelocity.y));
            }
            else if (direction.x < 0 && direction.y > 0) // up and left
            {
                playerVelocity = new Vector2(-Mathf.Abs(playerVelocity.x), Mathf.Abs(playerVelocity.y));
            }
            else if (direction.x > 0 && direction.y < 0) // down and right
            {
                playerVelocity = new Vector2(Mathf.Abs(playerVelocity.x), -Mathf.Abs(playerVelocity.y));
            }
            else if (direction.x < 0 && direction.y < 0) // down and left
            {
                playerVelocity = new Vector2(-Mathf.Abs(playerVelocity.x), -Mathf.Abs(playerVelocity.y));
            }

            // Example: direction (0.7, 0.7) with player velocity (-3, 4) normalizes to (-0.6,
            // 0.8), is flipped to (0.6, 0.8) and is added. When either direction component is
            // zero, no branch matches and the normalized velocity is added unchanged.
            RigidBody.velocity = (direction * BulletSpeed) + playerVelocity;

            if (Particles)
                Particles.Play();

            if(UseRotation) {
                transform.rotation = source.transform.rotation;
                BulletFacing();
            }

            IsExploded = false;
        }

        /// <summary>
        /// Unlike ShootFrom, only the part of the player's velocity along the shot is added, and
        /// never a negative part. Example: v (1,0) and playerVel (3,4) give a dot of 0.6, times
        /// magnitude 5 is 3, so BulletSpeed 10 yields velocity (13,0). Moving away from the shot
        /// gives a negative dot, which is clamped to 0.
        /// </summary>
        public void ShootBullet(Vector2 v, Vector2 playerVel, float damage, float environmentDamage = 0f, bool shotByPlayer = false)
        {
            firePosition = transform.position;
            _remainingLifespan = BulletLife;
            _damage = damage;
            _environmentDamage = environmentDamage;
            _shotByPlayer = shotByPlayer;

            v.Normalize();

            var vdotp = Mathf.Max(0, Vector2.Dot(playerVel.normalized, v));
            vdotp *= playerVel.magnitude;

            v *= BulletSpeed + vdotp;

            RigidBody.velocity = v;

            if (Particles)
                Particles.Play();

            if(UseRotation) {
                // Copies the rotation of the first child of the player's first child before
                // flipping the sprite to match.
                var cannon = GameplayManager.instance.Player.transform.GetChild(0).transform.GetChild(0).gameObject;
                transform.rotation = cannon.transform.rotation;
                BulletFacing();
            }

            IsExploded = false;
        }

        private void BulletFacing() 
        {
            // Called after the rotation is copied, so a bullet moving left is drawn mirrored.
            Sprite.flipX = RigidBody.velocity.x < 0;
        }

        /// <summary>
        /// Shared end for every hit. The IsExploded guard means a bullet struck twice, or shot down
        /// by another bullet, plays its sound and effect once. For most bullets ResetAndReturn only
        /// freezes it and the decay timer returns it later; the one named "Homing Missile" is
        /// returned at once.
        /// </summary>
        public void DestroyBullet()
        {
            if (IsExploded)
                return;

            if(HitSoundEvents != null)
                AudioManager.PlayRandomSFX(HitSoundEvents);

            CreateBulletHit();
            ResetAndReturn();
            IsExploded = true;
        }

        void OnTriggerEnter2D(Collider2D otherCollider)
        {
            if (!gameObject.activeInHierarchy)
                return;

            if (IsExploded)
                return;

            // Triggers only matter bullet against bullet. A player bullet touching an enemy bullet
            // that CanBeShotDown destroys both, and every other trigger is ignored while the
            // bullet keeps flying.
            if (otherCollider.isTrigger)
            {
                // shot down a bullet from the other side
                if (otherCollider.gameObject.layer == Layers.BULLET && _shotByPlayer)
                {
                    var bob = otherCollider.gameObject.GetComponent<BulletBehavior>();
                    if (bob == null)
                        return;

                    if (!bob._shotByPlayer && bob.CanBeShotDown)
                    {
                        bob.DestroyBullet();
                        DestroyBullet();
                    }
                }

                return;
            }

            // ignore collision with these layers
            var layerMask = (1 << otherCollider.gameObject.layer);
            if ((layerMask & _ignoreLayers) != 0)
                return;

            // Player bullets try damage receivers in order and take the first match:
            // IDamageTarget, Enemy, a WEAK_WALL tag, then a MONSTER_CHILD hitbox. Afterwards the
            // bullet still shakes and is destroyed below, except in the glass case.
            if (_shotByPlayer)
            {
                if (otherCollider.gameObject.layer == Layers.HERO)
                    return;

                if(otherCollider.GetComponent<IDamageTarget>() is var dmgTarget && dmgTarget != null)
                {
                    dmgTarget.TakeDamage(_damage, _environmentDamage, transform.position, BulletDamageType);
                }
                else
                if ((otherCollider.GetComponent<Enemy>()) is var enemy && enemy != null) // get the enemy normally
                {
                    enemy.TakeDamage(_damage, _environmentDamage, transform.position, BulletDamageType);
                }
                else 
                if (otherCollider.tag.Equals("WEAK_WALL"))
                {
                    var weakWall = otherCollider.gameObject.GetComponent<WeakWallBehavior>();

                    // Only glass walls take environment damage here. With StoppedByGlass off, a
                    // bullet that breaks the glass returns early and flies on, while other weak
                    // walls simply stop it.
                    if (weakWall.Material == WeakWallBehavior.MaterialType.Glass)
                    {
                        weakWall.TakeDamage(_environmentDamage, transform.position, BulletDamageType);

                        if(!StoppedByGlass && weakWall.Health <= 0)
                            return;
                    }
                }
                else
                if (otherCollider.CompareTag("MONSTER_CHILD") && otherCollider.GetComponent<ChildHitboxBehavior>() != null)
                    otherCollider.GetComponent<ChildHitboxBehavior>().TakeDamage(_damage, _environmentDamage, transform.position, BulletDamageType);
            }
            else
            // shot by enemy
            {
                // Enemy bullets pass through monsters and hurt only the hero; any other solid,
                // non-ignored collider still destroys them.
                if (otherCollider.gameObject.layer == Layers.MONSTER)
                    return;

                if (otherCollider.gameObject.layer == Layers.HERO)
                    GameplayManager.instance.PlayerReceivesDamage(_damage, true, transform.position, BulletDamageType);
            }

            // Both values must exceed 0.001, so prefabs that leave either at zero cause no shake.
            if(ShakeDuration > 0.001f && ShakePower > 0.001f)
                GameplayManager.instance.CameraControl.CameraShake(ShakePower, ShakeDuration);

            DestroyBullet();
        }

        /// <summary>
        /// Puts a hit bullet into its decay state: trail off, body frozen in place, and _decayTime
        /// set so Update returns it after ParticleLife seconds.
        /// </summary>
        private void ResetAndReturn()
        {
            if (Trail)
                Trail.enabled = false;

            RigidBody.constraints = RigidbodyConstraints2D.FreezeAll;
            _decayTime = ParticleLife;

            if(BulletName == "Homing Missile")
                StopAndReturn();
        }

        private void CreateBulletHit()
        {
            if (BulletHitCreated)
                return;

            // The pool may have no free effect under this name; then nothing spawns and
            // BulletHitCreated stays false.
            var hit = GameplayManager.instance.BulletPool.GetHit(BulletHitName);
            if (hit == null)
                return;
            hit.gameObject.SetActive(true);
            hit.transform.position = transform.position;
            // The Animator trigger has the same name as the effect's BulletHitName.
            hit.GetComponent<Animator>().SetTrigger(hit.BulletHitName);
            hit.Activated = true;
            BulletHitCreated = true;
        }

        /// <summary>
        /// Works like CreateBulletHit but always asks for the "Disperse" effect; Update calls it
        /// when a bullet runs past MaxDistance.
        /// </summary>
        private void CreateBulletDisperse()
        {
            if (!BulletHitCreated)
            {
                var hit = GameplayManager.instance.BulletPool.GetHit("Disperse");
                if (hit == null)
                    return;
                hit.gameObject.SetActive(true);
                hit.transform.position = transform.position;
                hit.GetComponent<Animator>().SetTrigger(hit.BulletHitName);
                hit.Activated = true;
                BulletHitCreated = true;
            }
        }
    }
}
