/*
 * Controls a projectile pistol with a cooldown timer. Holding fire makes Update shoot each time
 * _timeToNextFire runs out, so shots come at AutoFireRate intervals. Releasing fire tries one more
 * shot and caps the remaining cooldown at RapidFireRate, so quick tapping can fire faster than
 * holding. Shoot is the one firing path: it rejects short aims, an unexpired cooldown and a
 * blocked gun pivot, then fires with aim assist and drives the animator.
 */
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(GunBehavior))]
    public class PistolBehaviour : MonoBehaviour
    {
        #region Private and protected fields

        private GunBehavior _gun;
        
        [Tooltip("Minimum time between bullets when not overheated (i.e. normal fire rate)")]
        public float FireRate = 0.2f;

        [Header("Auto-Fire")]
        [Tooltip("Time between shots when auto-firing")]
        public float AutoFireRate = 0.33f;
        [Tooltip("Time between shots when manually rapid-firing")]
        public float RapidFireRate = 0.2f;

        private bool _isFiring;
        private float _timeToNextFire;

        private Animator _anim;
        #endregion


        private void Awake()
        {
            _gun = GetComponent<GunBehavior>();
            _anim = GetComponent<Animator>();

            _gun.UseHeat = false;
            _gun.UseAmmo = false;
            // MaxHeat is only ever raised to the global pistol limit, never lowered; the same rule
            // is reapplied when the gun becomes current.
            _gun.MaxHeat = Mathf.Max(_gun.MaxHeat, GameState.instance.MaxPistolHeat);
        }

        // Start is called before the first frame update
        private void Start()
        {
            _timeToNextFire = 0.0f;
            _isFiring = false;
        }

        private void Update()
        {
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

            // The cooldown ticks down before the current-gun check, so it keeps expiring while
            // another gun is held.
            if(_timeToNextFire > 0.0f)
            {
                _timeToNextFire -= Time.deltaTime;
            }

            if(_gun.IsCurrentGun == false)
            {
                return;
            }
            
            if(_isFiring)
            {
                UpdateAutoFire();
            }
        }

        private void MakeGunCurrent(bool isCurrent)
        {
            if(isCurrent)
            {
                _gun.MaxHeat = Mathf.Max(_gun.MaxHeat, GameState.instance.MaxPistolHeat);
                _anim.SetBool("Overheated", _gun.Overheated);
                // Switching to this gun cancels any held fire, so auto-fire does not resume until
                // the next press.
                _isFiring = false;
            }
        }

        #region Gun-handling functions

        public void BeginWeaponFire()
        {
            _isFiring = true;
        }


        public void EndWeaponFire()
        {
            if(_isFiring == true)
            {
                Shoot();
                // Example with the defaults: a release 0.1 s after a shot leaves 0.23 s of
                // cooldown, which is cut to 0.2. A release after 0.33 s fires at once, and the
                // 0.33 reset is then cut to 0.2.
                _timeToNextFire = Mathf.Min(_timeToNextFire, RapidFireRate);
            }

            _isFiring = false;
        }


        private void FireBullet()
        {
            if(!_isFiring)
            
            {
                return;
            }

            Shoot();
        }


        public void Shoot()
        {
            if (GameplayManager.instance == null)
            {
                // No gameplay! Happens during shutdown.
                return;
            }


            if (GameplayManager.instance.Player == null)
            {
                // No gameplay yet! Wait for initialization
                return;
            }


            float distanceSquared = Mathf.Abs(_gun.AimDir.sqrMagnitude);
            // 0.09 is 0.3 squared, so an aim vector shorter than 0.3 counts as having no
            // direction.
            if (distanceSquared < 0.09f)
            {
                // Direction is invalid
                return;
            }

            if(_timeToNextFire > 0.0f)
            {
                // Haven't cooled down yet
                return;
            }

            if (_gun.CanFireFromPivot(GameplayManager.instance.Player.GunPivotAnchor) == false)
            {
                // No way to fire
                return;
            }

            _anim.SetBool("IsCharging", false);
            _anim.SetBool("IsCharged", false);

            // Fire!
            _gun.FireBullet(_gun.TargetDirection() + GameplayManager.instance.AimAssitAngle(), true);

            _anim.SetFloat("ChargingTime", 0.0f);
            // Every shot, including one fired on release, starts the cooldown at AutoFireRate;
            // EndWeaponFire may then shorten it.
            _timeToNextFire = AutoFireRate;

            _anim.SetTrigger("Shoot");
        }

        #endregion

        private void UpdateAutoFire()
        {
            if(_timeToNextFire > 0.0f)
            {
                return;
            }

            Shoot();
        }
    }
}
