/*
 * Fires an ammo-limited rifle from Update. After BeginWeaponFire, a bullet is shot whenever
 * _startTime reaches _timeBetweenBullets, and a negative interval turns each press into a single
 * shot. Consecutive bullets are counted, and from the fifth onward the vertical aim is randomly
 * widened. Each successful shot fires, triggers the animation, spends one round and refreshes the
 * ammo display.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(GunBehavior))]
    public class RifleBehaviour : MonoBehaviour
    {
        #region Private and protected fields

        private GunBehavior _gun;

        [SerializeField]
        [Tooltip("If auto-firing is enabled, specify time between bullets; else set to -1.")]
        private float _timeBetweenBullets;

        private float _startTime;

        private int _bulletCount;
        private bool _fire;
        private Animator _anim;
        #endregion


        private void Awake()
        {
            _gun = GetComponent<GunBehavior>();
            _anim = GetComponent<Animator>();

            _gun.UseAmmo = true;
            _gun.UseHeat = false;
            // Capacity comes from the global game state when the component wakes.
            _gun.MaxAmmo = GameState.instance.MaxRifleAmmo;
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
            
            // _startTime keeps growing between presses, so the first shot after a pause happens on
            // the first Update after BeginWeaponFire.
            if(_fire && (_startTime >= _timeBetweenBullets))
            {
                _startTime = 0.0f;
                Shoot();
                if(_timeBetweenBullets < 0)
                {
                    _fire = false;
                }
            }

            // Jump out of fire-ing cycle if too much time lapses
            if(_startTime > (_timeBetweenBullets*1.5f))
            {
                // With a negative interval this reset test is always true, so every shot counts as
                // the first of a burst and never gets spread.
                _bulletCount = 0;
            }

            _startTime += Time.deltaTime;

        }


        #region Gun-handling functions

        public void BeginWeaponFire()
        {
            if(_gun.CurrentAmmo < 1)
            {
                return;
            }

            _fire = true;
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
                return;
            }

            // Running dry plays the gun's empty sound and ends auto-fire, and BeginWeaponFire
            // refuses to restart it until ammo is above zero.
            if(_gun.CurrentAmmo < 1)
            {
                AudioManager.PlaySFX(_gun.emptySoundEvent, 1.0f);
                _fire = false;
                return;
            }

            if (_gun.CanFireFromPivot(GameplayManager.instance.Player.GunPivotAnchor) == false)
            {
                // No way to fire
                return;
            }
                        
            // Fire!
            UpdateFiring();
            _anim.SetTrigger("Shoot");
            _gun.CurrentAmmo--;//Decrement ammo after anim
            GameplayManager.instance.UpdateBulletDisplay(_gun.CurrentAmmo, _gun.MaxAmmo);

        }

        #endregion

        #region Helpers

        void UpdateFiring()
        {

            Vector3 aimDir = _gun.TargetDirection();
            _bulletCount++;
            if(_bulletCount > 4)
            {
                // Example: on the fifth bullet the y component is drawn within ±0.125 of its
                // value. The range grows 0.025 per bullet and stops at ±0.25 from the tenth
                // bullet. The vector is normalized afterwards, so this tilts the aim rather than
                // lengthening it.
                aimDir.y = UnityEngine.Random.Range(aimDir.y - (0.025f * Mathf.Min(_bulletCount, 10)), aimDir.y + (0.025f * Mathf.Min(_bulletCount, 10)));
            }
            _gun.FireBullet(aimDir.normalized + GameplayManager.instance.AimAssitAngle(), true);
        }

        #endregion

    }

}
