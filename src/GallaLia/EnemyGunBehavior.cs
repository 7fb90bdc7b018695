/*
 * Drives an enemy's gun. Each frame it aims toward Target through the AimToward callback. Once
 * Shoot starts a burst, it fires pooled bullets from the barrel until the per-shot count is
 * reached. A single timer, _startTime, measures both the cooldown between shots and the spacing of
 * bullets within a burst. enemy must be set before Start reads its Rigidbody2D, and AimToward must
 * be set before the first Update calls it.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace GallaLia {
    public class EnemyGunBehavior : MonoBehaviour
    {
        [NonSerialized]
        public Enemy enemy;

        [SerializeField, Tooltip("Gun Barrel GameObject")]
        Transform _gunBarrel;

        [Tooltip("Name of gun; list of applicable names in wiki")]
        public string GunName;

        [SerializeField, Tooltip("Sprite of Gun")]
        private Sprite _gunSprite;

        [SerializeField, Tooltip("Sound effect for shots"), EventRef]
        string[] _shotSoundEvents;


        [SerializeField, Tooltip("Toggle to enable sprayed bullets")]
        bool _shotgun;

        [SerializeField, Tooltip("Must match same name in BulletName field in bullet prefab")]
        string _bulletName;

        [SerializeField, Tooltip("What is the max number of bullets the clip can hold?")]
        int _clipSize;

        [SerializeField, Tooltip("How many bullets per shot? (For Shotgun)")]
        int _bulletsPerShot;

        [SerializeField, Tooltip("Time between sprayed bullets")]
        float _timeBetweenBullets; 

        [SerializeField, Tooltip("Time between each shot")]
        float _timeBetweenShots;

        public float TimeBetweenShots {
            get { return _timeBetweenShots; }
            set { _timeBetweenShots = value; }
        }


        [SerializeField, Tooltip("How much damage should the gun inflict?")]
        public float Damage;

        /// <summary>
        /// Reusable hit buffer for CanFireFromPivot; a linecast reports at most eight hits into it.
        /// </summary>
        RaycastHit2D[] _blockedShotHits = new RaycastHit2D[8];

        int _currentClip;

        /// <summary>
        /// Seconds since the last shot or burst bullet, not a start time; Shoot, Update and the
        /// cooldown check all read it.
        /// </summary>
        float _startTime;

        /// <summary>
        /// Used as a direction rather than a world point: the sign of its x picks the facing side,
        /// and its normalized value aims shotgun spread and grenades.
        /// </summary>
        public Vector3 Target;
        private bool _isShooting;
        private int _bulletsFired;

        public delegate void AimHandler(float angle);
        public AimHandler AimToward;

        Rigidbody2D _enemyBody;

        internal bool EnableRotation;
        private float _rotAngle;

        public bool IsShooting {
            get {
                return _isShooting;
            }
        }


        public bool IsCoolingDown {
            get {
                // Shoot needs the timer strictly above _timeBetweenShots, so at exact equality the
                // gun is neither cooling down nor able to fire.
                return _startTime < _timeBetweenShots;
            }
        }

        public int CurrentBulletsInClip {
            get {
                return _currentClip;
            }
        }

        void Start() {
            _currentClip = _clipSize;
            // Starting past the cooldown lets the first Shoot fire at once.
            _startTime = _timeBetweenShots+1;
            _isShooting = false;
            _bulletsFired = 0;

            _enemyBody = enemy.GetComponent<Rigidbody2D>();
        }

        protected void Update() {
            if (EnableRotation) {
                RotateGunHead();
            }
            else {
                AimToward(0);
            }

            // With _bulletsPerShot 3 and _timeBetweenBullets 0.1, Shoot fires bullet one at time
            // 0, then Update fires bullets two and three near 0.1 and 0.2, and the cooldown counts
            // from the last of them.
            _startTime += Time.deltaTime;
            
            if (_isShooting && _startTime >= _timeBetweenBullets) {
                FireWeapon();
                _startTime = 0;
            }
        }

        public void RotateGunHead() {
			// For a left-side target both components are negated, so the angle stays in the right
			// half-plane for a flipped gun; (-1, 1) gives -45 degrees. Crouching lowers the aim by
			// 0.1, and the +0.1 on the negated y keeps that lowering in world terms.
			if (Target.x >= 0) {
                if (!GameplayManager.instance.Player.IsCrouching)
                {
                    _rotAngle = Mathf.Atan2(Target.y, Target.x) * Mathf.Rad2Deg;
                }
                else
                {
                    _rotAngle = Mathf.Atan2(Target.y - 0.1f, Target.x) * Mathf.Rad2Deg;
                }
            }
			else
            {
                if(!GameplayManager.instance.Player.IsCrouching)
                {
                    _rotAngle = Mathf.Atan2(-1 * Target.y, -1 * Target.x) * Mathf.Rad2Deg;
                }
                else
                {
                    _rotAngle = Mathf.Atan2(-1 * Target.y + 0.1f, -1 * Target.x) * Mathf.Rad2Deg;
                }
            }
            AimToward(_rotAngle);
        }

        public void Shoot() {
            // The clip drops by one per burst, however many bullets the burst fires.
            if (!_isShooting && _startTime > _timeBetweenShots) {
                _startTime = 0;
                _isShooting = true;
                _bulletsFired = 0;

                FireWeapon();
                _currentClip--;
            }
        }

        private BulletBehavior CreateBullet() {
            return GameplayManager.instance.BulletPool.GetBullet(_bulletName, _gunBarrel.transform.position);
        }

        private GameObject CreateGrenade() {
            GameObject grenade = GameplayManager.instance.GiveGrenade();
            if (grenade == null) {
                return null;
            }

            grenade.gameObject.transform.position = _gunBarrel.transform.position;
            grenade.SetActive(true);

            return grenade;
        }

        private void FireWeapon() {
            // The barrel's right axis is mirrored for left-side targets to match the mirrored
            // angle from RotateGunHead.
            Vector3 direction = _gunBarrel.transform.right;
            if (Target.x < 0) {
                direction = new Vector3(-direction.x, -direction.y, direction.z);
            }

            if(_shotSoundEvents.Length != 0)
            {
                AudioManager.PlayRandomSFX(_shotSoundEvents, gameObject);
            }

            BulletBehavior bullet = CreateBullet();

            if (_shotgun) {
                // Spread takes its vertical part from Target; direction (1,0,0) with Target (3,4)
                // becomes (1,0.8,0), about (0.78,0.62,0) after normalizing.
                direction = new Vector3(direction.x, Target.normalized.y, direction.z);
                direction.Normalize();
                bullet.ShootBullet(direction, _enemyBody.velocity, Damage, 0f, false);
            }
            else {
                direction.Normalize();
                if (Target.x < 0) {
                    bullet.ShootBullet(direction, _enemyBody.velocity, Damage, 0f, false);
                }
                else {
                    bullet.ShootBullet(direction, _enemyBody.velocity, Damage, 0f, false);
                }
            }

            _bulletsFired++;
            // A _bulletsPerShot of 0 or 1 ends the burst after the first bullet.
            if (_bulletsFired >= _bulletsPerShot) {
                _isShooting = false;
                _bulletsFired = 0;
            }
        }

        public bool CanFireFromPivot(Vector3 pivot) {
            Vector2 target = _gunBarrel.transform.position;

            // Casts from pivot to the barrel against hard surfaces; any non-trigger hit in between
            // blocks the shot.
            int count = Physics2D.LinecastNonAlloc(pivot, target, _blockedShotHits, Layers.HARD_SURFACES_MASK);
            bool canFire = true;

            for(int i = 0; i < Mathf.Min(count, _blockedShotHits.Length); i++) {
                var hit = _blockedShotHits[i];

                // Allow shooting through non-solid surfaces
                if (!hit.collider.isTrigger) {
                    canFire = false;
                    break;
                }
            }
            return canFire;
        }

        public void FireGrenade() {
            var grenade = CreateGrenade();
            if(grenade == null) {
                Debug.LogError("Grenade was null; consider expanding grenade pool");
                return;
            }

            // The grenade inherits the enemy body's current velocity on top of its throw along
            // Target.
            grenade.GetComponent<GrenadeBehavior>().ThrowGrenade(Target.normalized, enemy.GetComponent<Rigidbody2D>().velocity);
        }
    }
}
