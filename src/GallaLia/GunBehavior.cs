/*
 * Holds the per-weapon state and actions for the player's guns: ammo and heat behind clamped
 * setters, aiming from the player's reticle, a gamepad aim line, and firing pooled bullets from
 * the barrel. Start finds the first Player-tagged object that has a Player component and takes its
 * body and animator, which the later methods depend on. Only the gun marked by MakeCurrent
 * computes Target, shows the aim line and pushes ammo and heat to the HUD. StartFiring and
 * StopFiring only set the trigger animation and send BeginWeaponFire or EndWeaponFire to other
 * components on this object. FireBullet and FireChargeBullet do the actual spawning.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace GallaLia
{
    public class GunBehavior : MonoBehaviour
    {
        [Tooltip("Name of gun; list of applicable names in wiki")]
        public string GunName;

        [SerializeField]
        [Tooltip("Sprite of Reticle")]
        private Sprite _reticleSprite;

        [SerializeField]
        [Tooltip("Barrel/Laser Game Object")]
        private GameObject _barrel;

        [SerializeField]
        [Tooltip("Must match same name in BulletName field in bullet prefab")]
        private string _bulletName;

        [SerializeField]
        [Tooltip("Sound effect that plays when the gun is fired")]
        [EventRef]
        private string[] shotSoundEvents;
        [SerializeField]
        [Tooltip("Sound effect that plays when the gun is empty")]
        [EventRef]
        public string emptySoundEvent;

        /// <summary>
        /// Upper bound for CurrentAmmo, and also the amount a gun starts with when _currentAmmo is
        /// set to zero or less.
        /// </summary>
        [SerializeField]
        private int _maxAmmo;

        [SerializeField]
        private int _currentAmmo;

        [Tooltip("For heat guns, what is the max value before gun overheats? -1 for no cool down.")]
        public int MaxHeat;

        [Tooltip("How much damage should the gun inflict?")]
        public float Damage;

        [Tooltip("How much damage does the weapon inflict to weak walls / the environment?")]
        public float EnvironmentDamage;

        public bool Obtained = false;

        [HideInInspector]
        public Vector2 Target;

        private float _reticleSensitivity = 0.0f;
        private float _currentHeat = 0.0f;
        private bool _overheated = false;

        private Player _player;
        private Rigidbody2D _playerBody;
        private Animator _gunAnim;

        /// <summary>
        /// True at zero rounds; CurrentAmmo cannot go below zero.
        /// </summary>
        public bool IsEmpty => _currentAmmo < 1;

        public GameObject Barrel { get { return _barrel; } }

        public int MaxAmmo
        {
            get { return _maxAmmo; }
            set
            {
                _maxAmmo = value;
            }
        }

        public int CurrentAmmo
        {
            get { return _currentAmmo; }
            set
            {
                // Clamps into 0.._maxAmmo; with a max of 12, setting 15 stores 12 and setting -3
                // stores 0.
                _currentAmmo = Math.Min(_maxAmmo, Math.Max(0, value));
            }
        }

        public float CurrentHeat
        {
            get { return _currentHeat; }
            set
            {
                // Clamped to 0..MaxHeat; the HUD gauge is refreshed only for the current gun.
                _currentHeat = Mathf.Clamp(value, 0, MaxHeat);

                //The if statement checks to see if we are currently using the specified gun.
                //This has to be called in the UpdateHeatDisplay because it controls the heat gauge in the HUD.
                if (_isCurrentGun)
                {
                    GameplayManager.instance.UpdateHeatDisplay(_currentHeat, MaxHeat);
                }
            }
        }

        public bool UseHeat { get; set; }

        public bool UseAmmo { get; set; }

        public bool Overheated
        {
            get { return _overheated; }
            set { _overheated = value; }
        }

        public bool IsCurrentGun { get { return _isCurrentGun; } }

        public Vector3 barrelPosition => _barrel.transform.position;

        /// <summary>
        /// Zero until Start has found the player.
        /// </summary>
        public Vector3 AimDir => _player != null ? (Vector3)_player.AimDir : Vector3.zero;

        private void Awake()
        {
            // With _maxAmmo of 12, an inspector value of 0 starts the gun at 12, while a value of
            // 5 stays 5.
            _currentAmmo = _currentAmmo <= 0 ? _maxAmmo : _currentAmmo;
        }

        private void Start()
        {
            // Takes the first Player-tagged object that carries a Player component; the lines
            // below and most methods use _player.
            foreach (var PlayerObject in GameObject.FindGameObjectsWithTag("Player"))
            {
                _player = PlayerObject.GetComponent<Player>();
                if (_player != null)
                    break;
            }
            _playerBody = _player.GetComponent<Rigidbody2D>();

            _gunAnim = _player.GetComponent<Animator>();
        }

        private void Update()
        {

            // Runs for every gun, not only the current one, so switching away turns that gun's
            // pointer off.
            LaserPointerConditions();

            // Guns that are not current stop here and keep their last Target.
            if (!_isCurrentGun) return;

            //"Target" is a Vector2 that holds the currently targeted transform using in-game reticle.
            //Have to calculate target based on transform to make it available for all guns.
            Target = _player.Reticle.transform.position - _player.GunTransform.position;
        }

        /// <summary>
        /// Scratch buffer for CanFireFromPivot; hits past the eighth are not examined.
        /// </summary>
        private RaycastHit2D[] _blockedShotHits = new RaycastHit2D[8];
        internal bool MoveReticle = true;

        public bool CanFireFromPivot(Vector3 pivot)
        {
            var barrelPost = (Vector2)_barrel.transform.position;

            // Casts a line from the pivot to the barrel against hard surfaces. Any solid collider
            // in between makes the result false, triggers are ignored, and no hits at all returns
            // true.
            var hits = Physics2D.LinecastNonAlloc(pivot, barrelPost, _blockedShotHits, Layers.HARD_SURFACES_MASK);
            bool canFireBullet = true;
            for (int i = 0; i < Mathf.Min(hits, _blockedShotHits.Length); ++i)
            {
                RaycastHit2D hit = _blockedShotHits[i];
                if (!hit.collider.isTrigger)
                {
                    canFireBullet = false;
                    break;
                }
            }
            return canFireBullet;
        }

        /// <summary>
        /// Optional aim line; when it is null, LaserPointerConditions does nothing.
        /// </summary>
        public LineRenderer _laserPointer;

        private void LaserPointerConditions()
        {
            if (_laserPointer == null)
                return;
           
            // Shown only while a gamepad is in use and this is the current gun; otherwise hidden.
            if (LocalizationManager.Instance.IsUsingGamepad)
            {
                if (IsCurrentGun)
                {
                    UpdateLaserPosition();
                }
                else
                {
                    _laserPointer.enabled = false;
                }
            }
            else
            {
                _laserPointer.enabled = false;
            }
        }

        private void UpdateLaserPosition()
        {
            // Ray normalizes AimDir, so GetPoint(30) lies 30 units out, matching the 30-unit cast
            // length.
            Ray CrossHairRay = new Ray(Barrel.transform.position, new Vector3(AimDir.x, AimDir.y));
            LayerMask Mask = LayerMask.GetMask(new string[] { "Default", "Monster", "Bullet", "Environmental" });
            RaycastHit2D Result = Physics2D.Raycast(new Vector3(CrossHairRay.origin.x, CrossHairRay.origin.y, 0.0f), CrossHairRay.direction, 30, Mask);
            _laserPointer.SetPosition(0, new Vector3(CrossHairRay.origin.x, CrossHairRay.origin.y, 0.0f));
            _laserPointer.enabled = true;
            // Only the first hit is returned, so if it is a trigger the line is drawn at full
            // length rather than stopping at a solid further on.
            if (Result.collider && !Result.collider.isTrigger)
            {
                _laserPointer.SetPosition(1, new Vector3(Result.point.x, Result.point.y, 0.0f));
            }
            else
            {
                _laserPointer.SetPosition(1, new Vector3(CrossHairRay.GetPoint(30).x, CrossHairRay.GetPoint(30).y, 0.0f));
            }
        }

        /// <summary>
        /// On becoming current, the HUD's heat gauge and overheat flag are set from this gun; the
        /// ammo display is not refreshed here. The message lets other components on this object
        /// react, and having no receiver is allowed.
        /// </summary>
        public void MakeCurrent(bool isCurrent)
        {
            _isCurrentGun = isCurrent;
            if (_isCurrentGun)
            {
                GameplayManager.instance.SetWeaponOverheated(_overheated);
                GameplayManager.instance.UpdateHeatDisplay(_currentHeat, MaxHeat);
            }

            SendMessage("MakeGunCurrent", isCurrent, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>
        /// Guards StartFiring and StopFiring so each message is sent once per trigger pull and once
        /// per release.
        /// </summary>
        public bool _isFiring = false;
        private bool _isCurrentGun = false;

        public void StartFiring()
        {
            if (_isFiring) return;
            _isFiring = true;

            // An empty gun plays the empty sound but still sets the trigger animation and sends
            // BeginWeaponFire.
            if (_currentAmmo < 1)
            {
                AudioManager.PlaySFX(emptySoundEvent);
            }

            _gunAnim.SetBool("Pull Trigger", true);

            // Sent with the default options, which require a receiver, unlike EndWeaponFire.
            SendMessage("BeginWeaponFire");
        }

        public void StopFiring()
        {
            if (!_isFiring) return;

            _isFiring = false;
            SendMessage("EndWeaponFire", SendMessageOptions.DontRequireReceiver);

            _gunAnim.SetBool("Pull Trigger", false);
        }

        private BulletBehavior CreateBullet()
        {
            // The pool is looked up by _bulletName, which must equal the bullet prefab's
            // BulletName; the bullet appears at the barrel.
            return GameplayManager.instance.BulletPool.GetBullet(_bulletName, _barrel.transform.position);
        }

        private BulletBehavior CreateChargeBullet(string BulletName)
        {
            return GameplayManager.instance.BulletPool.GetBullet(BulletName, _barrel.transform.position);
        }

        public Vector3 TargetDirection() => AimDir.normalized;

        /// <summary>
        /// Plays one random shot sound when asked to and when any are set. It then fires one pooled
        /// bullet with the gun's damage values and the player body's current velocity.
        /// </summary>
        public void FireBullet(Vector3 targetDir, bool playAudio = true)
        {
            if (playAudio && shotSoundEvents.Length != 0)
            {
                AudioManager.PlayRandomSFX(shotSoundEvents);
            }

            BulletBehavior bullet = CreateBullet();

            bullet.ShootBullet(targetDir, _playerBody.velocity, Damage, EnvironmentDamage, true);
        }

        /// <summary>
        /// Works like FireBullet, but the caller chooses the bullet name and damage; environment
        /// damage still comes from the gun.
        /// </summary>
        public void FireChargeBullet(string BulletName, float ChargeBulletDamage, Vector3 targetDir, bool playAudio = true)
        {
            if (playAudio && shotSoundEvents.Length != 0)
            {
                AudioManager.PlayRandomSFX(shotSoundEvents);
            }

            BulletBehavior bullet = CreateChargeBullet(BulletName);

            bullet.ShootBullet(targetDir, _playerBody.velocity, ChargeBulletDamage, EnvironmentDamage, true);
        }

        public void AddAmmoToClip(int rounds)
        {
            var newAmmoCount = CurrentAmmo + rounds;
            // Catches int overflow and also negative rounds, so this only ever adds. For example,
            // 5 plus -2 gives 3, which is below 5, so nothing changes.
            if (newAmmoCount < CurrentAmmo)
                return;  // wrapped

            // Still clamped by the setter: 10 plus 5 with a max of 12 stores 12.
            CurrentAmmo = newAmmoCount;
            if (_isCurrentGun)
            {
                GameplayManager.instance.UpdateBulletDisplay(_currentAmmo, _maxAmmo);
            }
        }

        /// <summary>
        /// Clamped like CurrentAmmo, but without a HUD refresh.
        /// </summary>
        public void SetAmmoInClip(int rounds)
        {
            CurrentAmmo = rounds;
        }

        //Changes reticle for the currently selected gun. 
        public void ChangeReticleSprite()
        {
            // Does nothing until Start has found the player.
            if (_player != null)
                _player.Reticle.sprite = _reticleSprite;
        }
    }
}
