/*
 * Drives a continuous beam weapon. While fire is held, each frame casts a ray from the gun barrel
 * along the aim direction, draws a LineRenderer to the first blocking hit or to MAX_RANGE, moves a
 * particle effect to the hit, and adds frame-time damage to per-target banks. BeginWeaponFire
 * enables the line, runs one immediate tracking pass and a zero-time damage pass, starts the
 * looping sound and sets _fire. Update then repeats tracking and damage each frame while this gun
 * is current, and EndWeaponFire collapses and hides the line and stops the effect and sound.
 * Tracking must run before damage, because damage reads the target and hit point that tracking
 * stores.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(GunBehavior))]
    public class LaserBehaviour : MonoBehaviour
    {
        #region Public fields
        /// <summary>
        /// Ray length in world units; an unobstructed beam also ends at this distance.
        /// </summary>
        public readonly float MAX_RANGE = 30.0f;

        #endregion

        #region Private and protected fields

        [SerializeField]
        [Tooltip("Looping sound to play while laser is active")]
        [FMODUnity.EventRef]
        string LaserSoundEvent;

        [SerializeField]
        ParticleSystem _particleSystem;

        private GunBehavior _gun;
        
        private LineRenderer _laser;
        private bool _fire;
        private Vector2 _laserHitPoint;
        /// <summary>
        /// Target from the previous damage pass, compared with the current target to detect a
        /// switch.
        /// </summary>
        private GameObject _lastLaserTarget;
        private GameObject _laserHitTarget;
        /// <summary>
        /// Damage banked from the gun's Damage and EnvironmentDamage rates times frame time; it is
        /// paid out in fixed chunks once a threshold is reached and zeroed on a target switch.
        /// </summary>
        private float _accumulatedEnemyDamage;
        private float _accumulatedEnvironmentDamage;
        /// <summary>
        /// Handle returned when the loop starts, passed back to stop that instance; -1 until a loop
        /// has been started.
        /// </summary>
        private int _soundId = -1;
        /// <summary>
        /// Reused hit buffer for RaycastNonAlloc; hits beyond its eight slots are not returned, so
        /// they can never be picked as the blocker.
        /// </summary>
        private RaycastHit2D[] _rayResults = new RaycastHit2D[8];

        #endregion

        private void Awake()
        {
            _gun = GetComponent<GunBehavior>();
            // The beam uses neither heat nor ammo from the shared gun component.
            _gun.UseHeat = false;
            _gun.UseAmmo = false;
        }

        // Start is called before the first frame update
        private void Start()
        {
            // The beam's renderer is taken from the barrel object, and sorting order 10 draws it
            // above lower-ordered renderers in its sorting layer.
            _laser = _gun.Barrel.GetComponent<LineRenderer>();
            _laser.sortingOrder = 10;
        }

        private void MakeGunCurrent(bool isCurrent)
        {
            if(isCurrent)
            {
                _gun.MaxHeat = 0;
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // All beam work waits until gameplay and its player exist, since tracking reads the
            // player's gun pivot anchor.
            if(GameplayManager.instance == null)
            {
                // No gameplay! Happens during shutdown.
                return;
            }

            if(GameplayManager.instance.Player == null)
            {
                // No gameplay yet! Wait for initialization
                return;
            }

            if(_gun.IsCurrentGun == false)
            {
                return;
            }
            
            if(_fire == true)
            {
                this.UpdateLaserTracking();
                this.UpdateLaserDamage(Time.deltaTime);
            }
        }


        #region Gun-handling functions

        public void BeginWeaponFire()
        {
            _laser.enabled = true;
            UpdateLaserTracking();
            
            // The banks restart from zero on each press, so no partial damage carries over from an
            // earlier burst.
            _accumulatedEnemyDamage = 0.0f;
            _accumulatedEnvironmentDamage = 0.0f;
            // When something is hit, a zero-length pass records it as the last target without
            // adding damage, so the next frame on that target accumulates instead of counting as a
            // switch.
            UpdateLaserDamage(0.0f);

            _soundId = AudioManager.PlayLoopingSFX(LaserSoundEvent);
            AudioManager.SetLoopingSFXParameter(LaserSoundEvent, _soundId, "lazeron", 1.0f);
                 
            Shoot();
            _fire = true;
        }


        public void EndWeaponFire()
        {
            _fire = false;

            // Skipping the cleanup when the line is already off means a release with no prior
            // press does not stop a sound handle that was never started.
            if(_laser.enabled == true)
            {
                // Pulling the end point back to the barrel collapses the line before it is hidden.
                _laser.SetPosition(1, _gun.Barrel.transform.position);
                _laser.enabled = false;

                _particleSystem.Stop();

                AudioManager.StopLoopingSFX(LaserSoundEvent, _soundId);
            }
        }


        public void Shoot()
        {
            Mathf.Abs(_gun.AimDir.sqrMagnitude);
        }

        #endregion

        #region Helpers

        void UpdateLaserTracking()
        {
            Vector2 gunPos = _gun.Barrel.transform.position;
            _laser.SetPosition(0, gunPos);

            // When the player's pivot cannot fire, the line collapses to the barrel and the target
            // is cleared, so this frame's damage pass does nothing.
            if (_gun.CanFireFromPivot(GameplayManager.instance.Player.GunPivotAnchor) == false)
            {
                _laser.SetPosition(1, gunPos);
                _laserHitPoint = Vector2.positiveInfinity; // used to indicate no hit
                _laserHitTarget = null;
                _particleSystem.Stop();
                return;
            }

            // Trigger colliders such as bullets are only returned while this global setting is on;
            // every path below reaches the restore at the end of the method.
            bool hitTriggers = Physics2D.queriesHitTriggers;
            Physics2D.queriesHitTriggers = true;

            int collisions = Physics2D.RaycastNonAlloc(gunPos, _gun.AimDir, _rayResults, MAX_RANGE, Layers.LASER_TARGET_LAYER_MASK);
            _laserHitTarget = null;
            // Walks the hits in result order and stops at the first blocker. A blocker is any
            // non-trigger collider, or a trigger on the bullet layer whose BulletBehavior is not
            // exploded and allows laser hits; other triggers are passed through.
            for (int i = 0; i < collisions; ++i)
            {
                RaycastHit2D raycast = _rayResults[i];
                bool bulletShot = false;
                if (raycast.collider)
                {
                    bulletShot = raycast.collider.gameObject.layer == Layers.BULLET;
                    if (bulletShot == true)
                    {
                        BulletBehavior bullet = raycast.collider.gameObject.GetComponent<BulletBehavior>();
                        bulletShot = bullet != null && !bullet.IsExploded && bullet.CanBeShotByLaser;
                    }
                }

                if ((raycast.collider && !raycast.collider.isTrigger) ||
                    bulletShot)
                {
                    _laserHitPoint = raycast.point;
                    _laserHitTarget = raycast.collider.gameObject;

                    _laser.SetPosition(1, new Vector3(raycast.point.x, raycast.point.y, 0));
                    _particleSystem.gameObject.transform.position = new Vector3(raycast.point.x, raycast.point.y, 0);

                    _particleSystem.Play();
                    break;
                }
            }

            // Nothing blocked the beam, so the line ends MAX_RANGE along the aim from the barrel
            // and the effect stops. _laserHitTarget stays null, so no damage is dealt.
            if (_laserHitTarget == null)
            {
                // Point the laser to where we aim
                Ray2D ray = new Ray2D(_gun.Barrel.transform.position, _gun.AimDir);
                _laserHitPoint = ray.GetPoint(MAX_RANGE);
                _laser.SetPosition(1, _laserHitPoint);
                _particleSystem.Stop();
            }

            Physics2D.queriesHitTriggers = hitTriggers;
        }

        #endregion

        /// <summary>
        /// Do laser damage using the current target
        /// </summary>
        /// <param name="deltaTime">Gametime in seconds from last frame</param>
        void UpdateLaserDamage(float deltaTime)
        {
            if(_laserHitTarget)
            {
                DamageUsingLaser(_laserHitTarget, deltaTime);
            }
        }

        void DamageUsingLaser(GameObject hitObject, float deltaTime)
        {
            // The first frame on a different target only resets both banks, and damage begins on
            // the following frame. A beam that alternates between two colliders every frame
            // therefore never deals damage.
            GameObject lastLaser = _lastLaserTarget;
            _lastLaserTarget = hitObject;

            // If we change targets, don't do any damage, but stage the damage
            if (hitObject != lastLaser)
            {
                _accumulatedEnemyDamage = 0.0f;
                _accumulatedEnvironmentDamage = 0.0f;
                return;
            }

            // Example: EnvironmentDamage of 2 per second at deltaTime 0.02 adds 0.04 per frame. A
            // weak wall then takes a 0.5 hit every 13 frames (0.52 banked, 0.02 carried over).
            _accumulatedEnvironmentDamage += _gun.EnvironmentDamage * deltaTime;
            _accumulatedEnemyDamage += _gun.Damage * deltaTime;

            // Each branch pays out at most one chunk per frame, and whatever is banked above the
            // threshold carries over.
            if (hitObject.tag.Equals("WEAK_WALL") && _accumulatedEnvironmentDamage >= 0.5f)
            {
                WeakWallBehavior weakWall = hitObject.GetComponent<WeakWallBehavior>();
                weakWall.TakeDamage(0.5f, _laserHitPoint, DamageType.Laser);
                _accumulatedEnvironmentDamage -= 0.5f;
            }
            else if (hitObject.tag.Equals("BOX") && _accumulatedEnvironmentDamage >= 1.5f)
            {
                // Boxes need 1.5 banked but receive only 0.5 per payout; without a
                // BoxBreakableBehavior nothing is subtracted, so the bank keeps growing.
                var box = hitObject.GetComponent<BoxBreakableBehavior>();
                if (box)
                {
                    box.TakeDamage(0.5f, _laserHitPoint, DamageType.Laser);
                    _accumulatedEnvironmentDamage -= 1.5f;
                }
            }
            else if (hitObject.layer == Layers.MONSTER)
            {
                // The enemy and environment banks each pay 0.5 independently; one that has not
                // reached 0.5 is sent as 0 and left untouched. Both deductions happen before a
                // receiver is looked up.
                bool enemyDamage = _accumulatedEnemyDamage >= 0.5f;
                bool environmentDamage = _accumulatedEnvironmentDamage >= 0.5f;
                if (enemyDamage || environmentDamage)
                {
                    float discountedEnemyDamage = enemyDamage ? 0.5f : 0.0f;
                    float discountedEnvironmentDamage = environmentDamage ? 0.5f : 0.0f;

                    _accumulatedEnemyDamage -= discountedEnemyDamage;
                    _accumulatedEnvironmentDamage -= discountedEnvironmentDamage;
                    
                    // An Enemy component takes precedence, and IDamageTarget is only tried when
                    // there is none.
                    Enemy enemy = hitObject.GetComponent<Enemy>();
                    if (enemy != null)
                    {
                        enemy.TakeDamage(discountedEnemyDamage, discountedEnvironmentDamage, _laserHitPoint, DamageType.Laser);
                        return;
                    }

                    IDamageTarget damageTarget = hitObject.GetComponent<IDamageTarget>();
                    if (damageTarget != null)
                    {
                        damageTarget.TakeDamage(discountedEnemyDamage, discountedEnvironmentDamage, _laserHitPoint, DamageType.Laser);
                    }
                }
            }
            else if (hitObject.layer == Layers.BULLET)
            {
                // A bullet in the beam is destroyed on the second consecutive frame it is hit,
                // because the first frame on any new target deals nothing.
                BulletBehavior bullet = hitObject.GetComponent<BulletBehavior>();
                if(bullet != null)
                {
                    if(!bullet.IsExploded)
                    {
                        bullet.DestroyBullet();
                    }
                }
            }
        }
    }

}
