/*
 * Fires a shotgun whose shot is a series of pellets spaced out in time. BeginWeaponFire, once the
 * fire delay has expired, calls Shoot, which checks aim, ammo and the gun pivot, starts the delay,
 * fires the first pellet and spends one round. Update then fires each remaining pellet once
 * _startTime reaches _timeBetweenBullets, until _bulletsPerShot is reached, and resets the pellet
 * count whenever fire is off. Releasing fire stops any pellets not yet fired.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(GunBehavior))]
    public class ShotgunBehaviour : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Time in seconds between fire attemtps")]
        private float _fireDelay = 0.25f;

        [SerializeField]
        [Tooltip("How many bullets per shot?")]
        private int _bulletsPerShot;

        [SerializeField]
        [Tooltip("Shot spread angle in degrees")]
        private float _spreadAngle = 20.0f;

        [SerializeField]
        [Tooltip("Delay in seconds between individual bullets in a single shot")]
        private float _timeBetweenBullets;

        private GunBehavior _gun;
        private bool _fire;
        private int _bulletCount;
        private float _startTime;
        private float _remainingDelay;

        private Animator _anim;



        private void Awake()
        {
            _gun = GetComponent<GunBehavior>();
            _anim = GetComponent<Animator>();

            _gun.UseHeat = false;
            _gun.UseAmmo = true;
            // Capacity is fixed at six regardless of game state.
            _gun.MaxAmmo = 6;
        }


        // Update is called once per frame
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

            if(_gun.IsCurrentGun == false)
            {
                return;
            }
            
            if(_fire)
            {
                // Example: with five pellets and a 0.02 s gap, the first pellet comes from Shoot
                // and the other four follow at least 0.02 s apart, after which _fire clears. Shoot
                // does not reset _startTime, so the second pellet can follow on the next Update.
                if(_bulletCount < _bulletsPerShot && _startTime >= _timeBetweenBullets)
                {
                    _startTime = 0.0f;
                    FireOneBullet();
                    if(_bulletCount >= _bulletsPerShot)
                    {
                        _fire = false;
                    }
                }
            }
            else
            {
                // The count only resets while not firing, so the first pellet of each shot sees a
                // count of one.
                _bulletCount = 0;
            }

            _startTime += Time.deltaTime;
            
            // The delay ticks after the current-gun check, so it does not expire while another gun
            // is held.
            if(_remainingDelay > 0.0f)
            {
                _remainingDelay -= Time.deltaTime;
            }
        }


        #region Gun-handling functions

        public void BeginWeaponFire()
        {
            if(_remainingDelay <= 0.0f)
            {
                _fire = true;
                Shoot();
            }
        }


        public void EndWeaponFire()
        {
            _fire = false;
        }


        public void Shoot()
        {
            float distanceSquared = Mathf.Abs(_gun.AimDir.sqrMagnitude);
            if (distanceSquared < 0.09f)
            {
                // Direction is invalid
                _fire = false;
                return;
            }

            if(_gun.CurrentAmmo < 1)
            {
                _fire = false;
                return;
            }

            if (_gun.CanFireFromPivot(GameplayManager.instance.Player.GunPivotAnchor) == false)
            {
                // No way to fire
                _fire = false;
                return;
            }
            
            // The delay starts only when a shot actually fires; a failed check clears _fire and
            // leaves the delay unchanged.
            _remainingDelay = _fireDelay;

            // Fire!
            FireOneBullet();
            _anim.SetTrigger("Shoot");
            _gun.CurrentAmmo--;
            GameplayManager.instance.UpdateBulletDisplay(_gun.CurrentAmmo, _gun.MaxAmmo);
        }

        #endregion

        #region Helpers

        void FireOneBullet()
        {
            Vector3 aimDir = _gun.TargetDirection();

            _bulletCount++;
            // Each pellet gets its own uniform random turn about the z axis; the default of 20
            // degrees gives a range of -10 to 10.
            float bulletSpreadAngle = UnityEngine.Random.Range(-_spreadAngle/2.0f, _spreadAngle/2.0f);
            aimDir = Quaternion.Euler(0.0f, 0.0f, bulletSpreadAngle) * aimDir;
            // The second argument is true only for the first pellet of a shot.
            _gun.FireBullet(aimDir.normalized, (_bulletCount == 1));
        }

        #endregion

    }

}
