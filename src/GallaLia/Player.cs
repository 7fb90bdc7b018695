/*
 * Runs the player character as a Unity component: it reads aim and movement state each frame,
 * drives the Animator, and turns the body to match gravity or magnetic attraction.
 * OnCollisionEnter2D and OnCollisionStay2D fill the current ground and wall lists, and FixedUpdate
 * swaps those lists with the "old" ones before each physics step, so OnGround and BlockedDirection
 * describe the latest step. Attractors register vectors through AttractToward and
 * ReleaseAttraction. These are summed into _netAttraction and reduced by AttractDirection to one
 * axis, which UpdateGravity turns into forces, flips and rotations. The class also holds the gun
 * inventory built in Awake and equipped in Start, JSON save and restore by gun index, the overhead
 * interaction menu flow, and knockback, death and revival state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    /**
     * \class   Player
     *
     * \brief   Handles player input for movement and triggers animated action and speed.
     */
    public class Player : MonoBehaviour, ISavedObject
    {
        /// <summary>
        /// Crouching multiplies capsule height and offset by 2/3 and standing multiplies by the
        /// inverse, 1.5. For example a height of 2.67 becomes 1.78 and then returns to 2.67, give
        /// or take float rounding.
        /// </summary>
        public readonly static float CROUCHED_CAPSULE_SCALE = 2f / 3f;
        public readonly static float INV_CROUCHED_CAPSULE_SCALE = 1f / CROUCHED_CAPSULE_SCALE;
        /// <summary>
        /// Multiplier used by CurrentSpeed while crouched. With a PlayerSpeed of 100, the crouched
        /// speed becomes 67.
        /// </summary>
        public readonly static float CROUCHING_SPEED_FACTOR = .67f;
        /// <summary>
        /// Capacity of _colliderBuffer. CanStandAtPosition and FireGrenade see at most this many
        /// overlapping colliders per query.
        /// </summary>
        private const int ColliderBufferSize = 5;

        /// <summary>
        /// Its localScale.x sign is mirrored to match facing. UpdateGravity keeps its localScale.y
        /// positive while the root transform is flipped.
        /// </summary>
        [SerializeField] private GameObject _shell;
        [SerializeField] private GameObject _headPivot;
        [SerializeField] private GameObject _gunPivot;
        [SerializeField] private SpriteRenderer _gunRenderer;
        /// <summary>
        /// Awake instantiates each prefab under _gunPivot in array order. Save and Restore address
        /// _guns by position 0 to 3, so this order is part of the save format.
        /// </summary>
        [SerializeField] private GameObject[] _gunPrefabs;
        /// <summary>
        /// The laser is instantiated apart from _guns, so ChangeCurrentGun does not cycle to it. It
        /// is swapped in by ActivateLaser and out by DeactivateLaser.
        /// </summary>
        [SerializeField] private GameObject _laserPrefab;
        [SerializeField] public OverheadRadialMenu overheadMenu;
        [SerializeField] public OverheadGravityMenu gravityMenu;
        /// <summary>
        /// KnockBack applies this value as an impulse along (1,1) or (-1,1), so both axes receive
        /// its full size. A value of 10 gives an impulse of (10,10).
        /// </summary>
        [SerializeField] private float _knockbackVelocity;
        /// <summary>
        /// Jump sets velocity to this value instead of adding it. Under GravityLevel.Low it is
        /// multiplied by _lowGravityJumpFactor, so 45 × 0.75 gives 33.75.
        /// </summary>
        [SerializeField] private float _jumpVelocity = 45f;
        [SerializeField] private float _lowGravityJumpFactor = 0.75f;
        /// <summary>
        /// When world gravity is zero, CurrentSpeed returns PlayerSpeed times this factor and
        /// ignores crouching.
        /// </summary>
        [SerializeField] private float _jetpackSpeedFactor = 0.5f;

        [Header("Sound Effects")]
        [SerializeField, FMODUnity.EventRef]
        public string HitSoundEvent;
        [SerializeField, FMODUnity.EventRef]
        public string DeathSoundEvent;
        [SerializeField, FMODUnity.EventRef]
        public string _jumpSound;
        [SerializeField, FMODUnity.EventRef]
        public string _jumpLandingSound;
        [SerializeField, Tooltip("Sound effect when a grenade is launched"), FMODUnity.EventRef]
        public string[] grenadeLaunchSoundEvents;
        [SerializeField, Tooltip("Sound effect when weapon changed"), FMODUnity.EventRef]
        public string ChangeWeaponSoundEvent;

        /// <summary>
        /// Inspector pairing of a terrain with a footstep event. Awake groups these into
        /// _terrainFootsteps, so several entries for one terrain form a pool for random choice.
        /// </summary>
        [System.Serializable]
        public class TerrainSoundEvent
        {
            public TerrainType terrain;
            [FMODUnity.EventRef]
            public string sound;
        }
        [SerializeField, Tooltip("Footstep sounds by terrain type")]
        public TerrainSoundEvent[] FootstepSoundEvents;

        [SerializeField, Tooltip("Looping sound when using jetpack"), FMODUnity.EventRef]
        public string JetpackSoundEvent;
        [SerializeField, Tooltip("Sound effect when jetpack is critically low"), FMODUnity.EventRef]
        public string JetpackCriticalSoundEvent;
        [SerializeField, FMODUnity.EventRef]
        public string JetpackEmptySoundEvent;

        /// <summary>
        /// Debounced grounded flag that is sent to the Animator. It follows OnGround at once on
        /// landing but only after 0.2 s of lost contact when leaving the ground.
        /// </summary>
        [SerializeField]
        private bool _isOnGround = false;
        /// <summary>
        /// ProcessCollisions sets this for a default-layer foot contact more than 0.25 sideways
        /// from the body, and FixedUpdate clears it. Update uses it to freeze Y while standing
        /// idle.
        /// </summary>
        [SerializeField]
        private bool _isOnSlope = false;
        /// <summary>
        /// Objects that touched the foot during the current physics step. FixedUpdate swaps this
        /// list with _oldGroundColliders, and OnGround only checks whether it is non-empty.
        /// </summary>
        [SerializeField]
        private List<GameObject> _groundColliders = new List<GameObject>();
        [SerializeField]
        private List<GameObject> _wallColliders = new List<GameObject>();

        /// <summary>
        /// The zero-gravity test comes first, so in space the jetpack factor replaces the crouch
        /// factor instead of combining with it.
        /// </summary>
        public float CurrentSpeed
        {
            get
            {
                // if in space
                if (Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon)
                {
                    return GameState.instance.PlayerSpeed * _jetpackSpeedFactor;
                }

                float speedFactor = 1f;
                if (_IsCrouching)
                {
                    speedFactor = CROUCHING_SPEED_FACTOR;
                }

                return GameState.instance.PlayerSpeed * speedFactor;
            }
        }

        /// <summary>
        /// Sign of the x offset from the collider centre to the latest side contact: -1 for a wall
        /// on the left, +1 on the right, 0 for none. FixedUpdate resets it each step.
        /// </summary>
        public float BlockedDirection
        {
            get;
            private set;
        }
        /// <summary>
        /// Awake adds a key for every TerrainType value, so indexing by a terrain that has no
        /// configured sounds gives an empty list instead of throwing.
        /// </summary>
        private readonly Dictionary<TerrainType, List<string>> _terrainFootsteps
            = new Dictionary<TerrainType, List<string>>();

        public SpriteRenderer Reticle;

        [SerializeField]
        private CapsuleCollider2D _collider;

        public Vector2 CapsuleCenter
        {
            get { return _collider.offset; }
        }

        /// <summary>
        /// A vector along local up that is 0.1 shorter than the collider. For example size.y 2.67
        /// gives (0, 2.57). UpdateHeadAndBodyPositions uses it for the head and body offsets.
        /// </summary>
        public Vector2 CapsuleHeight
        {
            get { return new Vector2(0.0f, _collider.size.y - 0.1f); }
        }

        /// <summary>
        /// Update only re-evaluates facing and gun rotation when this vector's magnitude is at
        /// least 0.5. A shorter aim keeps the previous facing.
        /// </summary>
        public Vector2 AimDir = Vector2.right;

        /// <summary>
        /// Found in Awake by child path. UpdateGravity stores its world position before each flip
        /// or rotation and writes it back afterwards, so the camera does not move with the body.
        /// </summary>
        private Transform _cameraTransform;
        /// <summary>
        /// Contacts less than this height above the rigidbody position count as foot contacts. Side
        /// contacts must lie at least this far above the bottom of the collider bounds.
        /// </summary>
        private readonly float FootCollisionDistance = 0.33f;

        /// <summary>
        /// Seconds spent without foot contact while _isOnGround is still true. Once it exceeds 0.2,
        /// Update reports the player as airborne.
        /// </summary>
        private float _leftGroundTime = 0f;

        /// <summary>
        /// Start sets this to every layer except layer 10.
        /// </summary>
        private int _layerMask;

        private Rigidbody2D _rb2d;

        /// <summary>
        /// True after UpdateGravity has flipped the root's Y scale for upward attraction. Cleared
        /// when that flip is undone.
        /// </summary>
        private bool _isUpsideDown;

        /// <summary>
        /// True after UpdateGravity has rotated the body ±90° for sideways attraction. Update then
        /// reads the velocity axes swapped.
        /// </summary>
        private bool _isHorizontal;

        private Animator _animator;

        /// <summary>
        /// Update computes _xBack from the player's horizontal axis. Set0GAnimatorParams fills the
        /// other three and combines all four into one zero-gravity animation state.
        /// </summary>
        private bool _xBack;
        private bool _xFor;
        private bool _yUp;
        private bool _yDown;
        /// <summary>
        /// ShowDamage sets this and Recover clears it, and Recover re-enables gun rotation only
        /// when it was set.
        /// </summary>
        public bool Hurting = false;

        /// <summary>
        /// CloseInteraction reads this after its 0.25 s wait. Setting it to false before then
        /// cancels the pending menu hide.
        /// </summary>
        private bool _shouldCloseInteractMenu = true;

        /// <summary>
        /// Interactables in range, newest last. AddInteractable moves a re-added target to the end,
        /// and RemoveInteractable promotes the last entry.
        /// </summary>
        private readonly List<Interactable> _interactables = new List<Interactable>();

        private List<GunBehavior> _guns;
        /// <summary>
        /// Either _guns[_currentGunIndex] or _laser. IsLaserActive tells which.
        /// </summary>
        private GunBehavior _currentGun;
        /// <summary>
        /// Defaults to 0, so the first gun is the fallback when Start's name lookup finds no
        /// obtained match.
        /// </summary>
        private int _currentGunIndex;
        /// <summary>
        /// Copied from the current gun each Update. It sets backward-movement detection and the
        /// grenade throw direction.
        /// </summary>
        private Vector2 Target;
        private GunBehavior _laser;
        public bool _disableChangingGravity;

        private SpriteRenderer Sprite;
        public bool IsUpsideDown
        {
            get { return _isUpsideDown; }
        }

        public bool IsHorizontal
        {
            get { return _isHorizontal; }
        }

        public bool IsLaserActive
        {
            get { return _laser == _currentGun; }
        }

        /// <summary>
        /// A flag only. The laser object exists from Awake whether or not this is set, and
        /// ActivateLaser does not read it.
        /// </summary>
        public bool HasLaser { get; set; }
        public bool WantsLaserFire { get; set; } = false;

        public bool IsDead { get; private set; } = false;
        /// <summary>
        /// Makes DeathAnimationComplete notify GameplayManager once per death. Die and Revive reset
        /// it.
        /// </summary>
        private bool _hasCompletedDeathAnimation = false;
        private Interactable _currentInteractable;
        private Interactable _interactingWith;
        /// <summary>
        /// True during CloseInteraction's delay. While it is set, SetInteractAxis ignores input and
        /// other methods avoid closing the menu a second time.
        /// </summary>
        private bool _isClosingInteractMenu;
        /// <summary>
        /// Holds the previous physics step's contacts. ProcessCollisions treats both old and
        /// current lists being empty as the start of a fresh landing.
        /// </summary>
        private List<GameObject> _oldGroundColliders = new List<GameObject>();
        private List<GameObject> _oldWallColliders = new List<GameObject>();
        /// <summary>
        /// GetContacts fills at most 10 points per collision, and further contacts are not
        /// examined.
        /// </summary>
        private ContactPoint2D[] _contactBuffer = new ContactPoint2D[10];
        private readonly Collider2D[] _colliderBuffer = new Collider2D[ColliderBufferSize];
        private bool _lastBlockedDirection;

        /// <summary>
        /// The transform origin is treated as the feet. ContactHitFoot measures from the rigidbody
        /// position.
        /// </summary>
        public Vector2 FootPosition
        {
            get { return transform.position; }
        }

        private Vector2 _headPosition;
        public Vector2 HeadPosition
        {
            get
            {
                UpdateHeadAndBodyPositions();
                return _headPosition;
            }
        }

        private Vector2 _bodyPosition;
        public Vector2 BodyPosition
        {
            get
            {
                UpdateHeadAndBodyPositions();
                return _bodyPosition;
            }
        }

        /// <summary>
        /// Update and Awake set this. The first HeadPosition or BodyPosition read afterwards
        /// recomputes both and clears it, so later reads in the same frame reuse the cached values.
        /// </summary>
        private bool _heroPositionsDirty;

        /// <summary>
        /// Offsets are built in local up, rotated by the transform, then multiplied component-wise
        /// by the negated attraction direction. With no mag boots, direction is (0,-1), so
        /// -direction is (0,1). With identity rotation and CapsuleHeight.y 2.57, the body ends up
        /// 1.285 above the feet and the head 2.57 above.
        /// </summary>
        private void UpdateHeadAndBodyPositions()
        {
            if (_heroPositionsDirty)
            {
                Vector2 position = transform.position;
                Vector2 direction = GameState.instance.EquippedMagBoots ? AttractDirection : Vector2.down;
                // With mag boots equipped but no attractor, AttractDirection is zero. Falling back
                // to down keeps the offsets from collapsing onto the feet.
                if (direction.sqrMagnitude < Mathf.Epsilon)
                {
                    direction = Vector2.down;
                }

                Vector2 bodyOffset = new Vector2(0.0f, CapsuleHeight.y * 0.5f);
                bodyOffset = transform.rotation * bodyOffset;
                // Vector2 * Vector2 in Unity is a per-component product, not a dot product. A
                // vertical direction therefore zeroes the x part of the offset.
                bodyOffset *= -direction;
                _bodyPosition = position + bodyOffset;

                Vector2 headOffset = new Vector2(0.0f, CapsuleHeight.y);
                headOffset = transform.rotation * headOffset;
                headOffset *= -direction;
                _headPosition = position + headOffset;

                _heroPositionsDirty = false;
            }
        }

        /// <summary>
        /// Removing and re-adding moves a known target to the end of the list. While an interaction
        /// is running, the target is only recorded. Otherwise it becomes current, the previous
        /// current is deselected, and an Automatic target starts interacting immediately through
        /// BeginInteract.
        /// </summary>
        public void AddInteractable(Interactable target)
        {
            if (_interactables.Contains(target))
            {
                _interactables.Remove(target);
            }
            _interactables.Add(target);

            if (!IsInteracting)
            {
                if (_currentInteractable != null)
                {
                    _currentInteractable.SetAsCurrent(gameObject, false);
                }
                _currentInteractable = target;
                target.SetAsCurrent(gameObject, true);
                if (_currentInteractable.Automatic)
                {
                    BeginInteract();
                }
            }
        }

        /// <summary>
        /// Drops the target, hides the menu when nothing is left unless a delayed close is already
        /// pending, promotes the newest remaining interactable if the removed one was current, and
        /// ends an interaction that was using the target.
        /// </summary>
        public void RemoveInteractable(Interactable target)
        {
            if (_interactables.Contains(target))
            {
                _interactables.Remove(target);
            }

            if (_interactables.Count == 0 && !_isClosingInteractMenu)
            {
                // Hidden at once, so _shouldCloseInteractMenu is set false to match the state
                // CloseInteraction would leave.
                overheadMenu.gameObject.SetActive(false);
                _shouldCloseInteractMenu = false;
            }

            if (_currentInteractable == target)
            {
                Interactable newCurrentInteractable = null;
                if (_interactables.Count > 0)
                {
                    // The replacement is selected before the old current is deselected, and it is
                    // taken from the end of the list, which is the most recently added.
                    newCurrentInteractable = _interactables[_interactables.Count - 1];
                    newCurrentInteractable.SetAsCurrent(gameObject, true);
                }

                _currentInteractable.SetAsCurrent(gameObject, false);
                _currentInteractable = newCurrentInteractable;
            }

            if (_interactingWith == target)
            {
                // The menu is told DoneInteracting when the interaction had more than one option
                // and no delayed close is already going to do it.
                if (_interactingWith.InteractOptions.Count > 1 && !_isClosingInteractMenu)
                {
                    overheadMenu.DoneInteracting();
                }
                _interactingWith = null;
                IsInteracting = false;
            }
        }


        public Interactable Interactable
        {
            get { return _currentInteractable; }
        }


        public bool IsInteracting { get; private set; }
        public GunBehavior CurrentGun
        {
            get { return _currentGun; }
        }
        public Quaternion HeadRot
        {
            get { return _headPivot.transform.rotation; }
            set { _headPivot.transform.rotation = value; }
        }
        public Transform GunTransform
        {
            get { return _gunPivot.transform; }
        }
        public Quaternion GunPivot
        {
            get { return _gunPivot.transform.rotation; }
            set { _gunPivot.transform.rotation = value; }
        }

        public Vector3 GunPivotAnchor
        {
            get { return _gunPivot.transform.position; }
        }

        /// <summary>
        /// Rigidbody gravity scale: UpdateGravity sets it to 0 while an attraction direction
        /// supplies gravity as a force, and to 1 otherwise.
        /// </summary>
        public float PlayerGravity
        {
            get
            {
                return _rb2d.gravityScale;
            }
        }

        /// <summary>
        /// The current list is emptied by FixedUpdate and refilled by the collision callbacks of
        /// the same physics step, so between steps this reports that step's foot contacts.
        /// </summary>
        public bool OnGround
        {
            get { return _groundColliders.Count > 0; }
        }

        /// <summary>
        /// While the knockback timer is positive, UpdateMovementVelocity discards input and jump
        /// velocities.
        /// </summary>
        public bool IsUncontrolled
        {
            get { return _uncontrolledMovementTime > 0.0f; }
        }

        private float _uncontrolledMovementTime = 0f;
        /// <summary>
        /// Counts down after the knockback timer reaches zero. While it is positive, KnockBack
        /// cannot start a new impulse.
        /// </summary>
        private float _uncontrolledMovementProtection = 0f;
        private bool _hasBeenInitialized = false;
        private bool _lastGravityUpdateWasAttracted = false;
        /// <summary>
        /// Jumps made since the last jump taken from the ground. Jump compares it with a limit of
        /// 1, or 2 with mag boots.
        /// </summary>
        private int _currentJumpNum = 0;
        private bool _isJumping = false;
        /// <summary>
        /// Unless Physics2D.gravity.y is itself 100, the first Update sees a change and writes the
        /// Animator's "0G" flag.
        /// </summary>
        private float _lastUpdateGravity = 100f;

        public bool IsJumping
        {
            get { return _isJumping; }
        }

        /// <summary>
        /// Set by UpdateMovementVelocity. A near-zero value counts as "no input" when deciding
        /// whether to freeze Y on a slope.
        /// </summary>
        private Vector2 _desiredMovementVelocity = Vector2.zero;

        public bool HasBeenInitialized
        {
            get
            {
                return _hasBeenInitialized;
            }
        }

        public bool CanCrouch = true;
        public bool WantsToCrouch = false;
        private bool _IsCrouching = false;
        /// <summary>
        /// The setter returns early when the value is unchanged, so the size scaling is never
        /// applied twice in a row. For example crouching turns size.y 2.67 and offset.y 1.33 into
        /// 1.78 and about 0.887, and standing multiplies both by 1.5 again.
        /// </summary>
        public bool IsCrouching
        {
            get => _IsCrouching;
            set
            {
                if (_IsCrouching == value)
                {
                    return;
                }
                _IsCrouching = value;
                _animator.SetBool("IsCrouching", _IsCrouching);
                CapsuleCollider2D collider = _collider;
                Vector2 size = collider.size;
                Vector2 offset = collider.offset;
                if (value)
                {
                    size.y *= CROUCHED_CAPSULE_SCALE;
                    offset.y *= CROUCHED_CAPSULE_SCALE;
                }
                else
                {
                    size.y *= INV_CROUCHED_CAPSULE_SCALE;
                    offset.y *= INV_CROUCHED_CAPSULE_SCALE;
                }
                collider.size = size;
                collider.offset = offset;
            }
        }

        /// <summary>
        /// Standing up is allowed at once when not crouching. Otherwise it depends on whether a
        /// standing-size capsule fits at the rigidbody position.
        /// </summary>
        public bool CanStopCrouching
        {
            get
            {
                if (!IsCrouching)
                {
                    return true;
                }
                return CanStandAtPosition(_rb2d.position);
            }
        }

        private bool _IsInvincible = false;
        /// <summary>
        /// Also drives the Animator's "IsInvincible" flag. CinematicInvincible writes the same
        /// field without touching the Animator.
        /// </summary>
        public bool IsInvincible
        {
            get => _IsInvincible;
            set
            {
                _IsInvincible = value;
                _animator.SetBool("IsInvincible", _IsInvincible);
            }
        }

        public bool CinematicInvincible
        {
            get => _IsInvincible;
            set
            {
                _IsInvincible = value;
            }
        }

        public bool ContextualAnimationInProgress { get; set; }

        public bool RestrictMovement { get; set; }

        public bool LockAim { get; set; }

#region ISavedObject

        /// <summary>
        /// JsonUtility writes these public fields. Each gun field maps to a fixed _guns position
        /// and each gravity flag to a fixed GravityControlLevels position.
        /// </summary>
        [System.Serializable]
        private class SavedData
        {
            public bool HasPistol;

            public bool HasRifle;
            public int RifleAmmo;

            public bool HasShotgun;
            public int ShotgunAmmo;

            public bool HasLaser;
            public int CurrentGunIndex;
            public bool AcquiredHeavyGravity;
            public bool AcquiredRegularGravity;
            public bool AcquiredLowGravity;
            public bool AcquiredZeroGravity;
        }

        /// <summary>
        /// Reads _guns[0] to _guns[3] and GravityControlLevels[0] to [3] by position, so both must
        /// hold at least four entries. Ammo is stored only for positions 1 and 2.
        /// </summary>
        public string Save()
        {
            return JsonUtility.ToJson(new SavedData
            {
                HasPistol = _guns[0].Obtained,
                HasRifle = _guns[1].Obtained,
                HasShotgun = _guns[2].Obtained,
                HasLaser = _guns[3].Obtained,
                RifleAmmo = _guns[1].CurrentAmmo,
                ShotgunAmmo = _guns[2].CurrentAmmo,
                CurrentGunIndex = _currentGunIndex,
                AcquiredHeavyGravity = GameState.instance.GravityControlLevels[0],
                AcquiredRegularGravity = GameState.instance.GravityControlLevels[1],
                AcquiredLowGravity = GameState.instance.GravityControlLevels[2],
                AcquiredZeroGravity = GameState.instance.GravityControlLevels[3]
            });
        }

        /// <summary>
        /// Writes the values back by the same positions. Only _currentGunIndex changes here:
        /// renderers and _currentGun are left as they are until something equips
        /// _guns[_currentGunIndex], as Start does.
        /// </summary>
        public void Restore(string data)
        {
            SavedData savedData = JsonUtility.FromJson<SavedData>(data);

            _guns[0].Obtained = savedData.HasPistol;

            _guns[1].Obtained = savedData.HasRifle;
            _guns[1].CurrentAmmo = savedData.RifleAmmo;

            _guns[2].Obtained = savedData.HasShotgun;
            _guns[2].CurrentAmmo = savedData.ShotgunAmmo;

            _guns[3].Obtained = savedData.HasLaser;

            _currentGunIndex = savedData.CurrentGunIndex;

            GameState.instance.GravityControlLevels[0] = savedData.AcquiredHeavyGravity;
            GameState.instance.GravityControlLevels[1] = savedData.AcquiredRegularGravity;
            GameState.instance.GravityControlLevels[2] = savedData.AcquiredLowGravity;
            GameState.instance.GravityControlLevels[3] = savedData.AcquiredZeroGravity;
        }

        public void PostRestore()
        {

        }

        public string ObjectBundle
        {
            get { return ""; }
        }

        public string ObjectType
        {
            get { return ""; }
        }

        /// <summary>
        /// Identifies this saved object by its GameObject name.
        /// </summary>
        public string Name
        {
            get { return gameObject.name; }
        }

#endregion

        /// <summary>
        /// Builds the weapon children and lookup tables. It must run before Start, which equips
        /// _guns[_currentGunIndex] and relies on _guns being populated.
        /// </summary>
        private void Awake()
        {
            _animator = GetComponent<Animator>();
            Sprite = GetComponent<SpriteRenderer>();
            _cameraTransform = gameObject.transform.Find("Camera Anchor/Camera Transform");
            _guns = new List<GunBehavior>();

            // Sibling indices start at 1 and follow prefab order, and the laser comes after them.
            // With four prefabs the guns take indices 1 to 4 and the laser takes 5.
            int index = 1;
            foreach (GameObject gun in _gunPrefabs)
            {
                GameObject gunObj = Instantiate(gun, _gunPivot.transform, false);
                _guns.Add(gunObj.GetComponent<GunBehavior>());
                gunObj.GetComponent<SpriteRenderer>().enabled = false;
                gunObj.transform.SetSiblingIndex(index++);
            }
            

            // Refers to the first gun's renderer. Update changes this renderer's sortingOrder when
            // facing flips.
            _gunRenderer = _guns[0].gameObject.GetComponent<SpriteRenderer>();

            GameObject laserObj = Instantiate(_laserPrefab, _gunPivot.transform, false);
            _laser = laserObj.GetComponent<GunBehavior>();
            _laser.GetComponent<SpriteRenderer>().enabled = false;
            _laser.transform.SetSiblingIndex(index++);

            // Pre-fills every enum key so the indexer on the next loop never meets a missing
            // terrain.
            foreach (TerrainType terrain in System.Enum.GetValues(typeof(TerrainType)))
            {
                _terrainFootsteps.Add(terrain, new List<string>());
            }
            foreach (TerrainSoundEvent e in FootstepSoundEvents)
            {
                _terrainFootsteps[e.terrain].Add(e.sound);
            }

            // Passing false makes an already obtained gun have its ammo replaced by the GameState
            // value instead of increased.
            foreach (KeyValuePair<string, int> gunEntry in GameState.instance.guns)
            {
                AddGunWithAmmo(gunEntry.Key, gunEntry.Value, false);
            }

            _rb2d = GetComponent<Rigidbody2D>();
            // Continuous detection keeps fast movement, such as knockback impulses, from passing
            // through thin colliders.
            _rb2d.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            _rb2d.gravityScale = 1.0f;
            _heroPositionsDirty = true;
        }

        private void Start()
        {
            // The gun is chosen by name from GameState. If no obtained gun matches, the index
            // stays at its current value, 0 by default.
            SetCurrentGun(GameState.instance.currentGun);

            // Inform mini-map of transform to follow
            MiniMap.SetHero(transform);
            // Equip weapon
            _guns[_currentGunIndex].GetComponent<SpriteRenderer>().enabled = true;
            // Re-enables and activates whatever _guns[_currentGunIndex] now holds. This also
            // covers the case where SetCurrentGun returned early because the index was already
            // current.
            _currentGun = _guns[_currentGunIndex];
            _currentGun.MakeCurrent(true);
            GameplayManager.instance.WeaponChanged();

            // 1 << 10 is 1024. Inverting it sets every bit except bit 10.
            _layerMask = 1 << 10;
            _layerMask = ~_layerMask;
            _hasBeenInitialized = true;
            BlockedDirection = 0f;
            CanCrouch = true;
        }

        /// <summary>
        /// Sum of all registered attractor vectors. It is kept consistent by subtracting an
        /// attractor's stored vector before replacing or removing it.
        /// </summary>
        [SerializeField]
        public Vector2 _netAttraction = Vector2.zero;
        /// <summary>
        /// Keyed by instance ID, so one attractor contributes a single vector and registering it
        /// again replaces the old one.
        /// </summary>
        private readonly Dictionary<int, Vector2> _attractingObjects = new Dictionary<int, Vector2>();

        /// <summary>
        /// Stops a gun that is still firing when the player object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (CurrentGun != null)
            {
                CurrentGun.StopFiring();
            }
        }
        /// <summary>
        /// Double-buffers the contact lists without allocating. The old lists are cleared and
        /// become the new current lists, while last step's contacts move into the old slots for
        /// ProcessCollisions to compare against.
        /// </summary>
        private void FixedUpdate()
        {
            _oldGroundColliders.Clear();
            _oldWallColliders.Clear();

            List<GameObject> tmp = _oldGroundColliders;
            List<GameObject> tmpWall = _oldWallColliders;
            _oldGroundColliders = _groundColliders;
            _oldWallColliders = _wallColliders;

            _groundColliders = tmp;
            _wallColliders = tmpWall;
            _isOnSlope = false;

            BlockedDirection = 0f;
        }

        public float SavedGravity = 1f;
        /// <summary>
        /// Runs per frame in this order: cache invalidation, early exits, knockback timers, the
        /// death exit, jump termination, gravity, grounded debounce, slope freeze, Animator
        /// parameters, then facing and aim rotation.
        /// </summary>
        private void Update()
        {
            _heroPositionsDirty = true;

            // Runs before the early return so the gun stays pinned at ±75° during a saving
            // contextual animation, with the sign chosen by sprite flip.
            if(ContextualAnimationInProgress && ContextualAnimationManager.instance.IsSaving)
            {
                _gunPivot.transform.eulerAngles = new Vector3(0f, 0f, Sprite.flipX ? 75f : -75f);
            }
            
            // Skips everything below, including the knockback timers, so those timers pause during
            // contextual animations and restricted movement.
            if (ContextualAnimationInProgress || RestrictMovement)
            {
                return;
            }

            Target = _currentGun.Target;

            // Protection only counts down after the knockback timer has run out. A hit from the
            // right therefore blocks a new knockback for 0.5 + 0.25 = 0.75 s.
            if (_uncontrolledMovementTime > 0.0f)
            {
                _uncontrolledMovementTime -= Time.deltaTime;
            }
            else if (_uncontrolledMovementProtection > 0.0f)
            {
                _uncontrolledMovementProtection -= Time.deltaTime;
            }

            // Runs on every frame once the timer is done, and again while dead since it comes
            // before that check.
            if (_uncontrolledMovementTime <= 0.0f)
            {
                _animator.SetBool("IsKnockedBack", false);
            }

            // if dead stop here
            if (IsDead)
            {
                return;
            }

            // Zero without mag boots, so attraction does not affect jump ending, facing or gravity
            // in that case.
            Vector2 attractDirection = GameState.instance.EquippedMagBoots ? AttractDirection : Vector2.zero;

            bool isMagnetized = GameState.instance.EquippedMagBoots && attractDirection.sqrMagnitude > Mathf.Epsilon;
            // True only when world gravity is zero and no magnetic attraction applies.
            bool is0G = !isMagnetized && Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon;

            // Stop jump if done
            if (_isJumping)
            {
                // A jump ends once velocity stops pointing away from the attracting surface. With
                // no attraction or downward attraction that is vy ≤ 0. With upward attraction the
                // jump moves down, so it ends at vy ≥ 0. With rightward attraction it moves left,
                // so it ends at vx ≥ 0.
                if ((attractDirection.sqrMagnitude < Mathf.Epsilon && _rb2d.velocity.y <= 0.0f)
                    || (attractDirection.y < -Mathf.Epsilon && _rb2d.velocity.y <= 0.0f)
                    || (attractDirection.y > Mathf.Epsilon && _rb2d.velocity.y >= 0.0f)
                    || (attractDirection.x > Mathf.Epsilon && _rb2d.velocity.x >= 0.0f)
                    || (attractDirection.x < -Mathf.Epsilon && _rb2d.velocity.x <= 0.0f)
                    )
                {
                    _isJumping = false;
                }
            }

            // Called every frame with the same direction as both arguments. Its sign and presence
            // comparisons then find no change, so only the force and gravityScale part runs, not
            // the flips or rotations.
            UpdateGravity(attractDirection, attractDirection);

            bool checkedGroundState = OnGround;
            // Check ground state
            if (_isOnGround != checkedGroundState)
            {
                // Landing applies immediately, while leaving the ground waits until 0.2 s have
                // built up. At 60 fps that is roughly a dozen frames of lost contact, which hides
                // brief gaps such as bumps.
                if (checkedGroundState || _leftGroundTime > 0.2f)
                {
                    // If was in the air, do landing stuff
                    _isOnGround = checkedGroundState;
                    _animator.SetBool("On Ground", checkedGroundState);
                    if (checkedGroundState)
                    {
                        AudioManager.PlaySFX(_jumpLandingSound);
                    }
                    _leftGroundTime = 0.0f;
                }
                else if (!checkedGroundState)
                {
                    _leftGroundTime += Time.deltaTime;
                }
            }

            // Freezing Y while idle on a slope stops the body from sliding downhill. The freeze is
            // lifted during knockback, in zero gravity, or once there is movement input.
            if ((_desiredMovementVelocity.sqrMagnitude < Mathf.Epsilon) && !IsUncontrolled
                && _isOnSlope && !is0G)
            {
                _rb2d.constraints = _rb2d.constraints | RigidbodyConstraints2D.FreezePositionY;
            }
            else
            {
                _rb2d.constraints = _rb2d.constraints & ~RigidbodyConstraints2D.FreezePositionY;
            }

            // Check which direction we are moving
            Vector3 velocity = _rb2d.velocity;
            // Speed along the player's own horizontal axis as a fraction of CurrentSpeed. With
            // CurrentSpeed 10 and vx 5 this gives 0.5. Values below 1/64 snap to zero to keep the
            // Animator from flickering.
            float xVelocity = Mathf.Abs((_isHorizontal ? velocity.y : velocity.x) / CurrentSpeed);
            if (Mathf.Abs(xVelocity) < 1.0f / 64.0f)
            {
                xVelocity = 0.0f;
            }
            // Magnitude along the player's vertical axis, signed by gravityScale. When attraction
            // has set gravityScale to 0, Mathf.Sign(0) returns 1, so the value is positive.
            float yVelocity = Mathf.Abs(_isHorizontal ? velocity.x : velocity.y) * Mathf.Sign(_rb2d.gravityScale);

            _animator.SetBool("Moving Horizontally", (Mathf.Abs(xVelocity) > 1.0f / 64.0f));
            _animator.SetFloat("VelX", xVelocity);
            _animator.SetFloat("VelY", yVelocity);
            // True when moving faster than 5 along the horizontal axis while aiming the other way.
            // The two XOR operands cannot both be true, so it acts as OR. For example vx 8 with
            // Target.x -1 gives true.
            _xBack = _isHorizontal ? (velocity.y > 5.0f && Target.y < 0.0f) ^ (velocity.y < -5.0f && Target.y > 0.0f)
                                   : (velocity.x > 5.0f && Target.x < 0.0f) ^ (velocity.x < -5.0f && Target.x > 0.0f);

            // The "0G" Animator flag is written only when magnetization or world gravity has
            // changed since the last write.
            if (_lastGravityUpdateWasAttracted != isMagnetized ||
                Mathf.Abs(_lastUpdateGravity - Physics2D.gravity.y) > Mathf.Epsilon)
            {
                _animator.SetBool("0G", is0G);
                _lastUpdateGravity = Physics2D.gravity.y;
                _lastGravityUpdateWasAttracted = isMagnetized;
            }

            if (is0G)
            {
                Set0GAnimatorParams();
            }
            else
            {
                _animator.SetBool("XBackwards", _xBack);
            }

            //If already faced to a direction, maintain its direction to avoid flickering when reaching velocity threshold
            if (AimDir.magnitude >= 0.5f)
            {
                // UpdateFacing applies the flip and returns facing and attraction. The branches
                // below recompute them from the same inputs before they are passed to
                // RotateGunHead.
                Facing facing;
                WallAttraction attract;
                UpdateFacing(out facing, out attract);
                if (!_isHorizontal)
                {
                    // Upward attraction maps to Floor and anything else to Ceiling or Floor.
                    // RotateGunHead treats Floor and Ceiling the same way, so for an upright or
                    // flipped body only facing affects aim rotation.
                    attract = Mathf.Abs(attractDirection.y) > 0.0f ? (attractDirection.y > Mathf.Epsilon ? WallAttraction.Floor : WallAttraction.Ceiling) : WallAttraction.Floor;
                    // Facing left mirrors the sprite and shell, puts the collider offset on the
                    // positive x side, and draws the gun at sorting order 1. Facing right uses the
                    // negative side and order 5.
                    if (AimDir.x < 0.0f)
                    {
                        facing = Facing.Left;
                        Sprite.flipX = true;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x) * -1.0f, _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 1;

                    }
                    else
                    {
                        _animator.SetBool("Facing Left", false);
                        Sprite.flipX = false;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x), _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(-Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 5;
                    }
                }
                else
                {
                    // On a wall the body is rotated, so "left" is worked out from AimDir.y
                    // together with the wall side. Aiming up on a left wall, or down or level on a
                    // right wall, counts as facing left.
                    attract = attractDirection.x > Mathf.Epsilon ? WallAttraction.Right : WallAttraction.Left;
                    if ((AimDir.y > 0.0f && attract == WallAttraction.Left) ||
                        (AimDir.y <= 0.0f && attract == WallAttraction.Right))
                    {
                        facing = Facing.Left;
                        Sprite.flipX = true;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x) * -1.0f, _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 1;

                    }
                    else
                    {
                        facing = Facing.Right;
                        _animator.SetBool("Facing Left", false);
                        Sprite.flipX = false;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x), _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(-Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 5;
                    }
                }

                // Aim rotation is suspended while dead and while GameplayManager disables it.
                // ShowDamage disables it and Recover turns it back on.
                if (!IsDead)
                {
                    if (GameplayManager.instance.EnableGunRot)
                    {
                        RotateGunHead(attract, facing);
                    }
                }
            }
        }

        public enum Facing
        {
            Right,
            Left
        }

        public enum WallAttraction
        {
            Floor,
            Ceiling,
            Left,
            Right
        }

        /// <summary>
        /// Leaves the defaults Right and Floor and does not touch the sprite when AimDir is shorter
        /// than 0.5. Otherwise it applies the same flip logic Update uses and reports the result.
        /// </summary>
        public void UpdateFacing(out Facing facing, out WallAttraction attract)
        {
            facing = Facing.Right;
            attract = WallAttraction.Floor;
            
            Vector2 attractDirection = GameState.instance.EquippedMagBoots ? AttractDirection : Vector2.zero;

            //If already faced to a direction, maintain its direction to avoid flickering when reaching velocity threshold
            if (AimDir.magnitude >= 0.5f)
            {
                if (!_isHorizontal)
                {
                    attract = Mathf.Abs(attractDirection.y) > 0.0f ? (attractDirection.y > Mathf.Epsilon ? WallAttraction.Floor : WallAttraction.Ceiling) : WallAttraction.Floor;
                    if (AimDir.x < 0.0f)
                    {
                        facing = Facing.Left;
                        Sprite.flipX = true;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x) * -1.0f, _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 1;

                    }
                    else
                    {
                        _animator.SetBool("Facing Left", false);
                        facing = Facing.Right;
                        Sprite.flipX = false;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x), _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(-Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 5;
                    }
                }
                else
                {
                    attract = attractDirection.x > Mathf.Epsilon ? WallAttraction.Right : WallAttraction.Left;
                    if ((AimDir.y > 0.0f && attract == WallAttraction.Left) ||
                        (AimDir.y <= 0.0f && attract == WallAttraction.Right))
                    {
                        facing = Facing.Left;
                        Sprite.flipX = true;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x) * -1.0f, _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 1;

                    }
                    else
                    {
                        facing = Facing.Right;
                        _animator.SetBool("Facing Left", false);
                        Sprite.flipX = false;
                        _shell.transform.localScale = new Vector3(Mathf.Abs(_shell.transform.localScale.x), _shell.transform.localScale.y, _shell.transform.localScale.z);
                        _collider.offset = new Vector2(-Mathf.Abs(_collider.offset.x), _collider.offset.y);
                        _gunRenderer.sortingOrder = 5;
                    }
                }
            }
        }

        /// <summary>
        /// Update rewrites the FreezePositionY bit once it runs past its early returns. The Y
        /// freeze set here therefore holds only while Update exits early (contextual animation,
        /// restricted movement or death) or until Unfreeze.
        /// </summary>
        public void FreezeInPlace()
        {
            _rb2d.velocity = Vector2.zero;
            _rb2d.constraints = _rb2d.constraints | RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY;
            _animator.SetFloat("VelX", 0f);
            _animator.SetFloat("VelY", 0f);
        }

        /// <summary>
        /// Clears only the two position bits, so a rotation freeze or other constraint bits stay
        /// set.
        /// </summary>
        public void Unfreeze()
        {
            _rb2d.constraints = _rb2d.constraints & ~(RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY);
        }

        /// <summary>
        /// Turns the gun pivot toward AimDir and clamps the head within a range that depends on the
        /// surface and the pose. The angles are computed in the frame left by UpdateGravity's flips
        /// and rotations.
        /// </summary>
        private void RotateGunHead(WallAttraction attract, Facing facing)
        {
            float rot;
            switch (attract)
            {
                case WallAttraction.Floor:
                case WallAttraction.Ceiling:
                    switch (facing)
                    {
                        case Facing.Right:
                            // For example AimDir (1,1) gives 45°. The head is clamped to 40, or to
                            // 15 when crouch-walking.
                            rot = Mathf.Atan2(AimDir.y, AimDir.x) * Mathf.Rad2Deg;
                            GunPivot = Quaternion.AngleAxis(rot, Vector3.forward);
                            if (_IsCrouching && Mathf.Abs(_rb2d.velocity.x) > Mathf.Epsilon)
                            {
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(rot, -7.0f, 15.0f), Vector3.forward);
                            }
                            else
                            {
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(rot, -27.0f, 40.0f), Vector3.forward);
                            }
                            break;

                        case Facing.Left:
                            // Negating both components measures the angle in the mirrored sprite's
                            // frame. AimDir (-1,1) gives atan2(-1,1) = -45°, and the head stays at
                            // -27 after clamping.
                            rot = Mathf.Atan2(-1.0f * AimDir.y, -1.0f * AimDir.x) * Mathf.Rad2Deg;
                            GunPivot = Quaternion.AngleAxis(rot, Vector3.forward);
                            if (_IsCrouching && Mathf.Abs(_rb2d.velocity.x) > Mathf.Epsilon)
                            {
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(rot, -7.0f, 15.0f), Vector3.forward);
                            }
                            else
                            {
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(rot, -27.0f, 40.0f), Vector3.forward);
                            }
                            break;
                    }
                    break;

                case WallAttraction.Right:
                    switch (facing)
                    {
                        case Facing.Right:
                            // Both AimDir.x branches below do the same thing. For example AimDir
                            // (0,1) on a right wall faces Right, gives rot -90 and a pivot of 90,
                            // and the head stays at 90 inside [63,130].
                            rot = Mathf.Atan2(-AimDir.y, AimDir.x) * Mathf.Rad2Deg;
                            if (AimDir.x < 0.0f)
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, 63.0f, 130.0f), Vector3.forward);
                            }
                            else
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, 63.0f, 130.0f), Vector3.forward);
                            }
                            break;
                        case Facing.Left:
                            rot = Mathf.Atan2(AimDir.y, -AimDir.x) * Mathf.Rad2Deg;
                            if (AimDir.x < 0.0f)
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, 63.0f, 130.0f), Vector3.forward);
                            }
                            else
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, 63.0f, 130.0f), Vector3.forward);
                            }
                            break;
                    }
                    break;
                case WallAttraction.Left:
                    switch (facing)
                    {
                        case Facing.Right:
                            // On a left wall the head range is [-117,-50]. AimDir (0,-1) faces
                            // Right there, gives rot 90 and pivot -90, and the head stays at -90.
                            rot = Mathf.Atan2(-AimDir.y, AimDir.x) * Mathf.Rad2Deg;
                            if (AimDir.x < 0.0f)
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, -117.0f, -50.0f), Vector3.forward);
                            }
                            else
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, -117.0f, -50.0f), Vector3.forward);
                            }
                            break;
                        case Facing.Left:
                            rot = Mathf.Atan2(AimDir.y, -AimDir.x) * Mathf.Rad2Deg;
                            if (AimDir.x < 0.0f)
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, -117.0f, -50.0f), Vector3.forward);
                            }
                            else
                            {
                                GunPivot = Quaternion.AngleAxis(-rot, Vector3.forward);
                                HeadRot = Quaternion.AngleAxis(Mathf.Clamp(-rot, -117.0f, -50.0f), Vector3.forward);
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Plays a random footstep from the Metal pool whatever surface is underfoot. It relies on
        /// the per-terrain lists built in Awake.
        /// </summary>
        public void FootFall()
        {
            TerrainType terrain = TerrainType.Metal;
            AudioManager.PlayRandomSFX(_terrainFootsteps[terrain].ToArray());
        }

        private enum AnimState0G
        {
            FORWARD, BACKWARD, UP, DOWN, STOPPED
        }

        /// <summary>
        /// Chooses one of five exclusive zero-gravity states from world-axis velocities above 5 and
        /// writes four Animator flags to match. Sideways movement uses _xBack from Update together
        /// with _xFor computed here.
        /// </summary>
        private void Set0GAnimatorParams()
        {
            Vector3 velocity = _rb2d.velocity;
            _xFor = (velocity.x > 5.0f && Target.x > 0.0f) ^ (velocity.x < -5.0f && Target.x < 0.0f);
            _yDown = velocity.y < -5.0f;
            _yUp = velocity.y > 5.0f;

            // Each axis counts as moving when exactly one of its two flags is set.
            bool moveX = _xBack ^ _xFor;
            bool moveY = _yUp ^ _yDown;

            AnimState0G state = AnimState0G.STOPPED;
            if (!moveX && !moveY)
            {
                state = AnimState0G.STOPPED;
            }
            else if (moveX && !moveY)
            {
                state = (_xFor ? AnimState0G.FORWARD : AnimState0G.BACKWARD);
            }
            else if (!moveX)
            {
                state = (_yUp ? AnimState0G.UP : AnimState0G.DOWN);
            }
            else
            {
                // When both axes move, the faster one wins and a tie goes to x. For example vx 8
                // and vy -6 while aiming right gives FORWARD.
                if (Mathf.Abs(_rb2d.velocity.x) >= Mathf.Abs(_rb2d.velocity.y))
                {
                    state = (_xFor ? AnimState0G.FORWARD : AnimState0G.BACKWARD);
                }
                else
                {
                    state = (_yUp ? AnimState0G.UP : AnimState0G.DOWN);
                }
            }

            switch (state)
            {
                case AnimState0G.FORWARD:
                    _animator.SetBool("XBackwards", false);
                    _animator.SetBool("XForward", true);
                    _animator.SetBool("YDown", false);
                    _animator.SetBool("YUp", false);
                    break;
                case AnimState0G.BACKWARD:
                    _animator.SetBool("XBackwards", true);
                    _animator.SetBool("XForward", false);
                    _animator.SetBool("YDown", false);
                    _animator.SetBool("YUp", false);
                    break;
                case AnimState0G.UP:
                    _animator.SetBool("XBackwards", false);
                    _animator.SetBool("XForward", false);
                    _animator.SetBool("YDown", false);
                    _animator.SetBool("YUp", true);
                    break;
                case AnimState0G.DOWN:
                    _animator.SetBool("XBackwards", false);
                    _animator.SetBool("XForward", false);
                    _animator.SetBool("YDown", true);
                    _animator.SetBool("YUp", false);
                    break;
                case AnimState0G.STOPPED:
                    _animator.SetBool("XBackwards", false);
                    _animator.SetBool("XForward", false);
                    _animator.SetBool("YDown", false);
                    _animator.SetBool("YUp", false);
                    break;
            }
        }

        private void UpdateAnimatorSpeed(float speed)
        {
            // Maps speed linearly so that 0 gives 0.5, 120 gives 1.0 and 240 gives 1.5. The
            // absolute value folds negatives back: -120 gives 0 and -240 gives 0.5.
            var animSpeed = Mathf.Abs(.5f * speed / 120f + .5f);
            _animator.speed = animSpeed;
        }

        /// <summary>
        /// All overloads end in the four-argument version, which passes damage, source and type to
        /// GameplayManager.PlayerReceivesDamage. This class keeps no health of its own.
        /// </summary>
        public void TakeDamage(DamageEventData damageInfo)
        {
            TakeDamage(damageInfo.damageAmount, damageInfo.damageAmount, damageInfo.sourcePosition, damageInfo.damageType);
        }

        public void TakeDamage(float amount, Vector2 sourcePosition, DamageType damageType)
        {
            TakeDamage(amount, amount, sourcePosition, damageType);
        }

        public void TakeDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            GameplayManager.instance.PlayerReceivesDamage(damage, false, sourcePosition, damageType);
        }

        /// <summary>
        /// Ignored completely during knockback, so neither input nor Jump can cancel the knockback
        /// impulse. Jump still sets its flags and trigger in that case.
        /// </summary>
        public void UpdateMovementVelocity(Vector2 velocity, Vector2 desiredVelocity)
        {
            if (!IsUncontrolled)
            {
                _desiredMovementVelocity = desiredVelocity;
                _rb2d.velocity = velocity;
            }
        }

        /// <summary>
        /// Turns off aim rotation until Recover and then applies knockback from the hit position.
        /// </summary>
        public void ShowDamage(Vector2 bulletPosition)
        {
            GameplayManager.instance.EnableGunRot = false;
            Hurting = true;
            _animator.SetTrigger("Hurt");
            KnockBack(bulletPosition);
        }

        /// <summary>
        /// Velocity is zeroed on every call. A new impulse needs both the knockback timer and the
        /// protection timer to be finished.
        /// </summary>
        public void KnockBack(Vector2 bulletPosition)
        {
            _rb2d.velocity = Vector2.zero;
            if (_uncontrolledMovementTime <= 0.0f && _uncontrolledMovementProtection <= 0.0f)
            {
                _uncontrolledMovementTime = 0.5f;
                // A hit from the left pushes right and up with (+k,+k). A hit from the right
                // pushes (-k,+k) and also starts 0.25 s of protection.
                if (bulletPosition.x < transform.position.x) // hit from left
                {
                    _rb2d.AddForce(Vector2.one * _knockbackVelocity, ForceMode2D.Impulse);
                }
                else // hit from right
                {
                    _rb2d.AddForce(new Vector2(-1.0f, 1.0f) * _knockbackVelocity, ForceMode2D.Impulse);

                    // to prevent the knockback to quickly hit the player with another hitbox
                    _uncontrolledMovementProtection = 0.25f;
                }
                _animator.SetBool("IsKnockedBack", true);
            }
            // Forces the player to stand by writing a fixed standing size and offset directly
            // instead of going through the IsCrouching setter.
            if (_IsCrouching)
            {
                _IsCrouching = false;
                _collider.size = new Vector2(1f, 2.67f);
                _collider.offset = new Vector2(0f, 1.33f);
                _animator.SetBool("IsCrouching", _IsCrouching);
            }
        }

        public void Recover()
        {
            if (Hurting)
            {
                Hurting = false;
                GameplayManager.instance.EnableGunRot = true;
            }
        }

        public List<GunBehavior> Guns
        {
            get { return _guns; }
        }

        public GunBehavior Laser
        {
            get { return _laser; }
        }

        /// <summary>
        /// Linear search by name. With duplicate names the last match wins, and it returns null
        /// when nothing matches.
        /// </summary>
        public GunBehavior FindGun(string gunName)
        {
            GunBehavior gun = null;
            foreach (GunBehavior g in _guns)
            {
                if (g.GunName.Equals(gunName))
                {
                    gun = g;
                }
            }

            return gun;
        }

        /// <summary>
        /// An unknown name only logs an error. A new gun becomes obtained with the given ammo. For
        /// an owned gun holding 5, a call with 10 sets it to 10, or with addAmmoIfAlreadyObtained
        /// adds 10 to the clip.
        /// </summary>
        public void AddGunWithAmmo(string gunName, int ammo, bool addAmmoIfAlreadyObtained = false)
        {
            GunBehavior gun = FindGun(gunName);
            if (gun == null)
            {
                Debug.LogErrorFormat("Could not find gun {0}", gunName);
                return;
            }

            if (!gun.Obtained)
            {
                gun.Obtained = true;
                gun.CurrentAmmo = ammo;
            }
            else
            {
                if (addAmmoIfAlreadyObtained)
                {
                    gun.AddAmmoToClip(ammo);
                }
                else
                {
                    gun.CurrentAmmo = ammo;
                }
            }
        }

        public void SetMaxAmmoOfGun(string gunName)
        {
            GunBehavior gun = FindGun(gunName);
            if (gun == null)
            {
                Debug.LogErrorFormat("Could not find gun {0}", gunName);
                return;
            }

            // Fills the clip to the gun's own MaxAmmo, and ownership is not checked.
            gun.SetAmmoInClip(gun.MaxAmmo);
        }

        public void GetLaser()
        {
            HasLaser = true;
        }


        public void Jump()
        {
            // Example with mag boots: the ground jump sets the count to 1, an air jump sets it to
            // 2, and a third attempt in the air returns. Without boots the limit of 1 leaves no
            // air jump after a ground jump.
            int maxJumpCount = GameState.instance.HasMagBoots ? 2 : 1;
            if (_currentJumpNum >= maxJumpCount && !OnGround)
            {
                return;
            }

            if (OnGround)
            {
                _currentJumpNum = 0;
            }
            _currentJumpNum++;

            _isJumping = true;
            float jumpVelocity = _jumpVelocity;
            // Only Low changes the height; High, Normal and Zero keep the base jump velocity.
            switch (GameplayManager.instance.currentGravityLevel)
            {
                case GravityLevel.Low:
                    jumpVelocity *= _lowGravityJumpFactor;
                    break;
                case GravityLevel.High:
                case GravityLevel.Normal:
                case GravityLevel.Zero:
                    break;
            }
            float x = _rb2d.velocity.x;
            float y = jumpVelocity;

            // AttractDirection is a unit vector on one axis, so at most one branch applies. Down
            // attraction gives y +45, up attraction gives y -45, and sideways attraction sets x
            // against the wall while keeping y.
            Vector2 gDir = GameState.instance.EquippedMagBoots ? AttractDirection : Vector2.zero;
            if (Mathf.Abs(gDir.y) > Mathf.Epsilon)
            {
                y = jumpVelocity * Mathf.Sign(gDir.y) * -1.0f;
            }
            else if (Mathf.Abs(gDir.x) > Mathf.Epsilon)
            {
                y = _rb2d.velocity.y;
                x = jumpVelocity * Mathf.Sign(gDir.x) * -1.0f;
            }
            Vector2 vel = new Vector2(x, y);
            UpdateMovementVelocity(vel, vel);

            _animator.SetTrigger("Jump");
            AudioManager.PlaySFX(_jumpSound);
        }

        /// <summary>
        /// Sets velocity to (0,5), discarding horizontal speed, without counting a jump, triggering
        /// animation or playing sound.
        /// </summary>
        public void SmlJump()
        {
            Vector2 vel = new Vector2(0.0f, 5.0f);
            UpdateMovementVelocity(vel, vel);
        }

        /// <summary>
        /// Cuts a jump short by capping speed away from the surface. It does nothing unless a jump
        /// is in progress.
        /// </summary>
        public void StopJump()
        {
            if (!_isJumping)
            {
                return;
            }

            float y = _rb2d.velocity.y;
            float x = _rb2d.velocity.x;

            Vector2 gDir = GameState.instance.EquippedMagBoots ? AttractDirection : Vector2.zero;
            // When magnetized the cap is half the default gravity's magnitude divided by 10;
            // DefaultGravity.y -100 gives 5. Otherwise y is capped at -gravity.y/10, so gravity
            // -100 turns y 30 into 10, leaves a fall of -8 as it is, and in zero gravity caps y at
            // 0.
            if (GameState.instance.EquippedMagBoots && gDir.sqrMagnitude > Mathf.Epsilon)
            {
                // limit jump height
                float maxVel = ((-GameplayManager.instance.DefaultGravity.y) * 0.5f) / 10f;
                if (Mathf.Abs(gDir.y) > Mathf.Epsilon)
                {
                    // Applies the cap only when the velocity sign differs from the attraction
                    // sign, meaning the body is moving away from the surface. With attraction y -1
                    // and velocity y +20 the result is 5.
                    if (Mathf.Abs(Mathf.Sign(gDir.y) - Mathf.Sign(y)) > Mathf.Epsilon
                        && Mathf.Abs(y) > maxVel)
                    {
                        y = Mathf.Sign(y) * maxVel;
                    }
                }
                else if (Mathf.Abs(gDir.x) > Mathf.Epsilon
                        && Mathf.Abs(Mathf.Sign(gDir.x) - Mathf.Sign(x)) > Mathf.Epsilon
                        && Mathf.Abs(x) > maxVel)
                {
                    x = Mathf.Sign(x) * maxVel;
                }
            }
            else
            {
                // limit jump  height
                y = Mathf.Min(y, -Physics2D.gravity.y / 10f);
            }

            Vector2 vel = new Vector2(x, y);
            UpdateMovementVelocity(vel, vel);
        }

        private bool ContactHitFoot(ContactPoint2D contact)
        {
            // A contact counts as a foot contact when it is less than FootCollisionDistance above
            // the rigidbody position, which includes points below it.
            return (contact.point - _rb2d.position).y < FootCollisionDistance;
        }

        private bool ContactHitSide(ContactPoint2D contact)
        {
            // For bounds from 0 to 2.67 in y, side contacts must lie between 0.33 and 2.67, which
            // keeps low foot contacts out of wall detection.
            return contact.point.y >= _collider.bounds.min.y + FootCollisionDistance
                && contact.point.y <= _collider.bounds.max.y;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            ProcessCollisions(collision);
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            ProcessCollisions(collision);
        }

        /// <summary>
        /// Enter and Stay both call this, so while touching, the lists FixedUpdate has just emptied
        /// are refilled in every physics step. Each call adds at most one ground entry and one wall
        /// entry for its collision.
        /// </summary>
        private void ProcessCollisions(Collision2D collision)
        {
            // Player shouldn't interact with trigger colliders
            if (collision.collider.isTrigger)
            {
                return;
            }

            // Flags that stop one collision from adding its object several times when it reports
            // several contact points.
            bool foundGroundHit = false;
            bool foundWallHit = false;
            int count = collision.GetContacts(_contactBuffer);
            for (int i = 0; i < count; ++i)
            {
                ContactPoint2D contact = _contactBuffer[i];
                if (ContactHitFoot(contact))
                {
                    // Neither this step nor the previous one had ground contact, so this is a
                    // fresh landing. The airborne timer is reset and a queued Jump trigger is
                    // cleared.
                    if (_oldGroundColliders.Count == 0 && _groundColliders.Count == 0)
                    {
                        // can only have a valid grounded state if we're on the ground in two consecutive frames
                        _leftGroundTime = 0;
                        _animator.ResetTrigger("Jump");
                    }

                    if (!foundGroundHit)
                    {
                        _groundColliders.Add(collision.collider.gameObject);
                        foundGroundHit = true;
                    }

                    // A default-layer foot contact more than 0.25 sideways from the body, for
                    // example 0.4, is taken as standing on a slope.
                    if (collision.collider.gameObject.layer == Layers.DEFAULT
                        && Mathf.Abs(contact.point.x - _rb2d.position.x) > 0.25f)
                    {
                        _isOnSlope = true;
                    }
                }
                else if (!foundWallHit && !collision.gameObject.CompareTag("BULLET")
                        && collision.gameObject.layer != Layers.MONSTER
                        && ContactHitSide(contact))
                {
                    // Bullets and monsters are excluded so they do not count as walls. A contact
                    // right of the collider centre gives +1.
                    BlockedDirection = Mathf.Sign(contact.point.x - _collider.bounds.center.x);
                    _wallColliders.Add(collision.gameObject);
                    foundWallHit = true;
                }
            }
        }


        /// <summary>
        /// Elevator triggers only toggle an Animator flag, since ProcessCollisions skips trigger
        /// colliders.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D otherCollider)
        {
            if (otherCollider.CompareTag("ELEVATOR"))
            {
                _animator.SetBool("IsOnElevator", true);
            }
        }

        private void OnTriggerExit2D(Collider2D otherCollider)
        {
            if (otherCollider.CompareTag("ELEVATOR"))
            {
                _animator.SetBool("IsOnElevator", false);
            }
        }

        /// <summary>
        /// Keeps the stronger axis of the net attraction, zeroes the other, and normalizes. (3,-5)
        /// becomes (0,-1), a tie such as (4,4) goes to y and gives (0,1), and a zero sum gives
        /// zero.
        /// </summary>
        public Vector2 AttractDirection
        {
            get
            {
                // Normalize gravity
                Vector2 attractDirection = Vector2.zero;
                if (Mathf.Abs(_netAttraction.sqrMagnitude) > Mathf.Epsilon)
                {
                    float absX = Mathf.Abs(_netAttraction.x);
                    float absY = Mathf.Abs(_netAttraction.y);
                    attractDirection = new Vector2(absX > absY ? _netAttraction.x : 0.0f,
                        absY >= absX ? _netAttraction.y : 0.0f);
                    attractDirection.Normalize();
                }
                return attractDirection;
            }
        }

        public void AttractToward(GameObject attractor, Vector2 magnitude)
        {
            Vector2 prevAtt = AttractDirection;
            // Removes this attractor's previous vector before adding the new one. Updating A from
            // (0,-3) to (0,-5) therefore moves the net by -2 instead of -5.
            if (_attractingObjects.TryGetValue(attractor.GetInstanceID(), out Vector2 prevVector))
            {
                _netAttraction -= prevVector;
            }
            _attractingObjects[attractor.GetInstanceID()] = magnitude;
            // add the push to rigidbody force
            _netAttraction += magnitude;

            Vector2 newAtt = AttractDirection;

            // UpdateGravity runs only when the dominant direction actually changes. Without mag
            // boots it receives zero vectors and just restores gravityScale 1.
            if (Vector2.SqrMagnitude(prevAtt - newAtt) > Mathf.Epsilon)
            {
                UpdateGravity(GameState.instance.EquippedMagBoots ? prevAtt : Vector2.zero, GameState.instance.EquippedMagBoots ? newAtt : Vector2.zero);
            }
        }

        public void ReleaseAttraction(GameObject attractor)
        {
            int id = attractor.GetInstanceID();
            // Releasing an attractor that never registered has no effect.
            if (!_attractingObjects.ContainsKey(id))
                return;

            Vector2 prevAtt = AttractDirection;
            _netAttraction -= _attractingObjects[id];
            _attractingObjects.Remove(id);

            Vector2 newAtt = AttractDirection;
            if (prevAtt != newAtt)
            {
                UpdateGravity(GameState.instance.EquippedMagBoots ? prevAtt : Vector2.zero, GameState.instance.EquippedMagBoots ? newAtt : Vector2.zero);
            }
        }

        /// <summary>
        /// Tests whether a standing capsule fits at a position. It builds the capsule from the
        /// current collider, scales the height by 1.5, orients it for the attraction, shrinks it
        /// slightly, and reports blocked on a non-trigger hit among the first five overlaps.
        /// </summary>
        public bool CanStandAtPosition(Vector2 position)
        {
            bool standSpace = true;

            CapsuleCollider2D localCollider = _collider;
            Vector2 originalOffset = localCollider.offset;
            Vector2 originalSize = localCollider.size;
            CapsuleDirection2D originalDirection = localCollider.direction;

            // OverlapCapsule takes world-space centre and size with zero angle, so the local
            // offset and size are mirrored or swapped below to match how UpdateGravity flipped or
            // rotated the body.
            Vector2 gDir = AttractDirection;
            // True when attraction is mostly vertical, despite its name.
            bool xGravity = Mathf.Abs(gDir.y) > Mathf.Abs(gDir.x);
            if (GameState.instance.EquippedMagBoots && gDir.SqrMagnitude() > Mathf.Epsilon)
            {
                // Upward attraction means the body is Y-flipped, so the offset is reflected below
                // the position. A crouched offset of 0.887 becomes -0.887 × 1.5 - 0.01 ≈ -1.34.
                if (gDir.y > 0.5f && xGravity)
                {
                    // reverse the y spacing
                    originalOffset.y = -originalOffset.y;
                    originalOffset.y *= INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.y *= INV_CROUCHED_CAPSULE_SCALE;
                    originalOffset.y -= 0.01f; // offset for the pixel breather
                    originalSize.y -= 0.01f; // offset for the pixel breather
                    originalSize.x -= 0.02f; // offset for the very small align error; arbitrary 2px
                }
                else if (gDir.x > 0.5f && !xGravity)
                {
                    // Rightward attraction lays the capsule horizontal. The scaled height becomes
                    // its x size, its x offset points left, and its y size is the old width minus
                    // 0.02.
                    originalDirection = CapsuleDirection2D.Horizontal;
                    float tempX = originalOffset.x;
                    originalOffset.x = -originalOffset.y;
                    originalOffset.y = tempX;
                    originalOffset.x *= INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.x = localCollider.size.y * INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.y = localCollider.size.x;
                    originalOffset.x -= 0.01f; // offset for the pixel breather
                    originalSize.y -= 0.02f; // offset for the very small align error; arbitrary 2px
                    originalSize.x -= 0.01f; // offset for the pixel breather
                }
                else if (gDir.x < -0.5f && !xGravity)
                {
                    // The leftward case mirrors the rightward one, so the offset points right and
                    // the breather is added instead of subtracted.
                    originalDirection = CapsuleDirection2D.Horizontal;
                    float tempX = originalOffset.x;
                    originalOffset.x = originalOffset.y;
                    originalOffset.y = tempX;
                    originalOffset.x *= INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.x = localCollider.size.y * INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.y = localCollider.size.x;
                    originalOffset.x += 0.01f; // offset for the pixel breather
                    originalSize.y -= 0.02f; // offset for the very small align error; arbitrary 2px
                    originalSize.x -= 0.01f; // offset for the pixel breather
                }
                else if (xGravity)
                {
                    // Downward attraction uses the same numbers as ordinary gravity below.
                    originalOffset.y *= INV_CROUCHED_CAPSULE_SCALE;
                    originalSize.y *= INV_CROUCHED_CAPSULE_SCALE;
                    originalOffset.y += 0.01f; // offset for the pixel breather
                    originalSize.y -= 0.01f; // offset for the pixel breather
                    originalSize.x -= 0.02f; // offset for the very small align error; arbitrary 2px
                }
            }
            else
            {
                // vertical (normal) gravity
                originalOffset.y *= INV_CROUCHED_CAPSULE_SCALE;
                // The y size is multiplied by 1.5 whatever the crouch state. Crouched size
                // (1,1.78) with offset 0.887 gives a test capsule of (0.98, 2.66) centred about
                // 1.34 above the position.
                originalSize.y *= INV_CROUCHED_CAPSULE_SCALE;
                originalOffset.y += 0.01f; // offset for the pixel breather
                originalSize.y -= 0.01f; // offset for the pixel breather
                originalSize.x -= 0.02f; // offset for the very small align error; arbitrary 2px
            }

            // Only HARD_SURFACES_MASK layers are tested, so other layers do not block standing up.
            int hitCount = Physics2D.OverlapCapsuleNonAlloc(
                position + originalOffset,
                originalSize,
                originalDirection,
                0f,
                _colliderBuffer,
                Layers.HARD_SURFACES_MASK
            );

            // Trigger hits are skipped, so trigger volumes do not block standing up.
            for (int i = 0; i < hitCount; ++i)
            {
                if (!_colliderBuffer[i].isTrigger)
                {
                    standSpace = false;
                    break;
                }
            }
            return standSpace;
        }

        /// <summary>
        /// Applies gravity from the attraction direction and then reorients the body when the
        /// direction's axis or sign changes. It ends by forcing a crouch if the new pose has no
        /// standing room.
        /// </summary>
        public void UpdateGravity(Vector2 oldAttractDirection, Vector2 newAttractDirection)
        {
            // Attraction strength is half the default gravity magnitude; DefaultGravity.y -100
            // gives 50.
            float gMagnitude = -GameplayManager.instance.DefaultGravity.y / 2.0f;

            // Adds a force along the old direction scaled by the same strength.
            if (oldAttractDirection.sqrMagnitude >= Mathf.Epsilon)
            {
                // undo old gravity force if one was present
                Vector2 force = Vector2.Scale(oldAttractDirection, new Vector2(gMagnitude, gMagnitude));
                _rb2d.AddForce(force, ForceMode2D.Force);
            }

            // A non-zero direction turns off rigidbody gravity and replaces it with an explicit
            // force. This force lasts one physics step, so it has to be applied again, which
            // Update's per-frame call does.
            if (newAttractDirection.sqrMagnitude >= Mathf.Epsilon)
            {
                _rb2d.gravityScale = 0.0f;

                float prevGravity = Mathf.Abs(Physics2D.gravity.y);
                float prevGravityDir = Mathf.Sign(Physics2D.gravity.y);
                Vector2 force = Vector2.Scale(newAttractDirection, new Vector2(gMagnitude, gMagnitude));

                // If overriding previous gravity, cancel out that gravity
                // A less strong gravity gets overriden if there's length 0 (y) vs a positive (y) character gravity
                if (Mathf.Abs(newAttractDirection.y) > Mathf.Epsilon && prevGravity > Mathf.Epsilon && Mathf.Abs(Mathf.Sign(newAttractDirection.y) - prevGravityDir) < Mathf.Epsilon)
                {
                    // When attraction points the same vertical way as world gravity, the stronger
                    // of the two is used. World -100 with downward attraction gives force.y -100
                    // rather than -50.
                    force.y = prevGravityDir * Mathf.Max(prevGravity, gMagnitude);
                }

                // Apply gravity
                _rb2d.AddForce(force, ForceMode2D.Force);

                GameplayManager.instance.CameraControl.ForceRecenter();
            }
            else
            {
                // No attraction restores normal rigidbody gravity.
                _rb2d.gravityScale = 1.0f;
            }

            // rotate sprite if gravity changes direction
            bool newXGravity = Mathf.Abs(newAttractDirection.x) > Mathf.Epsilon;
            bool oldXGravity = Mathf.Abs(oldAttractDirection.x) > Mathf.Epsilon;
            bool newYGravity = Mathf.Abs(newAttractDirection.y) > Mathf.Epsilon;
            bool oldYGravity = Mathf.Abs(oldAttractDirection.y) > Mathf.Epsilon;
            // Mathf.Sign(0) is 1, so a sign comparison alone cannot tell zero from positive. The
            // presence comparison on the next line covers that. Going from (0,-1) to (1,0) marks
            // both axes as changed.
            bool isGYChanged = Mathf.Abs(Mathf.Sign(newAttractDirection.y) - Mathf.Sign(oldAttractDirection.y)) > Mathf.Epsilon;
            isGYChanged |= newYGravity != oldYGravity;
            bool isGXChanged = Mathf.Abs(Mathf.Sign(newAttractDirection.x) - Mathf.Sign(oldAttractDirection.x)) > Mathf.Epsilon;
            isGXChanged |= newXGravity != oldXGravity;

            // Do nothing if gravity hasn't changed
            if (!isGXChanged && !isGYChanged)
            {
                return;
            }

            // xGravityPos means attraction toward +x. yGravityNeg means attraction toward +y,
            // which is the upside-down case.
            bool xGravityNeg = newXGravity && newAttractDirection.x <= 0.0f;
            bool xGravityPos = newXGravity && newAttractDirection.x > 0.0f;

            bool yGravityNeg = newYGravity && newAttractDirection.y > 0.0f;
            bool yGravityPos = newYGravity && newAttractDirection.y <= 0.0f;

            // Leaving a wall undoes the ±90° turn around the centre of mass, choosing the sign
            // from which wall was left.
            if (_isHorizontal && isGXChanged && !newXGravity)
            {
                float deg = (oldAttractDirection.x > Mathf.Epsilon) ? -90 : 90;

                Vector3 tmpPos = _cameraTransform.position;
                transform.RotateAround(_rb2d.worldCenterOfMass, Vector3.forward, deg);
                _shell.transform.localScale = new Vector3(_shell.transform.localScale.x, Mathf.Abs(_shell.transform.localScale.y), _shell.transform.localScale.z);
                _cameraTransform.position = tmpPos;
                _isHorizontal = false;
            }

            // Upward attraction flips the root's Y scale and shifts it by the collider height. The
            // camera anchor's world position is restored afterwards so the view does not jump.
            if (!_isUpsideDown && isGYChanged && yGravityNeg)
            {
                Vector3 tmpPos = _cameraTransform.position;
                transform.localScale = new Vector3(transform.localScale.x, Mathf.Abs(transform.localScale.y) * -1.0f, transform.localScale.z);
                _shell.transform.localScale = new Vector3(_shell.transform.localScale.x, Mathf.Abs(_shell.transform.localScale.y), _shell.transform.localScale.z);
                _rb2d.transform.Translate(0, _collider.size.y, 0);
                _cameraTransform.position = tmpPos;
                _isUpsideDown = true;
            }
            else if (_isUpsideDown && isGYChanged)
            {
                // Any vertical change while flipped, including moving onto a wall, undoes the flip
                // and the shift.
                Vector3 tmpPos = _cameraTransform.position;
                transform.localScale = new Vector3(transform.localScale.x, Mathf.Abs(transform.localScale.y), transform.localScale.z);
                _shell.transform.localScale = new Vector3(_shell.transform.localScale.x, Mathf.Abs(_shell.transform.localScale.y), _shell.transform.localScale.z);
                _rb2d.transform.Translate(0, -_collider.size.y, 0);
                _cameraTransform.position = tmpPos;
                _isUpsideDown = false;
            }

            // Moving onto a wall from upright turns the body +90° for attraction toward +x and
            // -90° for -x.
            if (!_isHorizontal && isGXChanged && newXGravity)
            {
                Vector3 tmpPos = _cameraTransform.position;
                transform.RotateAround(_rb2d.worldCenterOfMass, Vector3.forward, (xGravityPos) ? 90 : -90);
                _shell.transform.localScale = new Vector3(_shell.transform.localScale.x, Mathf.Abs(_shell.transform.localScale.y), _shell.transform.localScale.z);
                _cameraTransform.position = tmpPos;
                _isHorizontal = true;
            }

            // Switching directly between opposite walls turns the body 180°.
            if (_isHorizontal && isGXChanged && newXGravity && oldXGravity)
            {
                Vector3 tmpPos = _cameraTransform.position;
                transform.RotateAround(_rb2d.worldCenterOfMass, Vector3.forward, (xGravityNeg) ? -180 : 180);
                _shell.transform.localScale = new Vector3(_shell.transform.localScale.x, Mathf.Abs(_shell.transform.localScale.y), _shell.transform.localScale.z);
                _cameraTransform.position = tmpPos;
                _isHorizontal = true;
            }

            // After a reorientation the standing capsule may overlap geometry, so the player is
            // made to crouch instead.
            if (!_IsCrouching && !CanStandAtPosition(_rb2d.position))
            {
                IsCrouching = true;
            }
        }

        /// <summary>
        /// Marks every entry in _guns as obtained and sets the laser flag, without changing any
        /// ammo.
        /// </summary>
        public void UnlockWeapons()
        {
            for (int i = 0; i < _guns.Count; i++)
            {
                _guns[i].Obtained = true;
            }

            GetLaser();
        }

        /// <summary>
        /// The index must be valid for _guns. A gun that is already obtained is left as it is.
        /// </summary>
        public void AddGunToInventory(int index)
        {
            if (_guns[index].Obtained)
            {
                return;
            }
            _guns[index].Obtained = true;
        }

        /// <summary>
        /// Selects the first obtained gun with that name. When nothing matches, the current gun
        /// stays.
        /// </summary>
        public void SetCurrentGun(string gunName)
        {
            for (int i = 0; i < _guns.Count; i++)
            {
                GunBehavior gun = _guns[i];
                if (gun.Obtained && gun.GunName.Equals(gunName))
                {
                    SetCurrentGun(i);
                    break;
                }
            }
        }

        public void ChangeCurrentGun(bool forward)
        {
            int direction = forward ? 1 : -1;
            int nextIndex = _currentGunIndex;
            // Steps with wraparound, skipping guns not obtained, and stops on returning to the
            // start. With four guns where only 0 and 1 are owned, moving forward from 1 skips 2
            // and 3 and lands on 0. If nothing else is owned, SetCurrentGun returns without a
            // sound.
            do
            {
                nextIndex += direction;
                if (nextIndex >= _guns.Count)
                {
                    nextIndex = 0;
                }
                else if (nextIndex < 0)
                {
                    nextIndex = _guns.Count - 1;
                }
            } while (!_guns[nextIndex].Obtained && _currentGunIndex != nextIndex);

            SetCurrentGun(nextIndex);
        }

        public void SetCurrentGun(int gunIndex)
        {
            // Returns early for the current index or an out-of-range one, so no sound plays and no
            // Animator or reticle change happens.
            if (gunIndex == _currentGunIndex)
            {
                return;
            }
            if (gunIndex < 0)
            {
                return;
            }
            if (gunIndex >= _guns.Count)
            {
                return;
            }

            // Hides the old index's renderer before the index changes. _currentGun, which may be
            // the laser, is shut down separately below.
            _guns[_currentGunIndex].GetComponent<SpriteRenderer>().enabled = false;
            _currentGunIndex = gunIndex;
            AudioManager.PlaySFX(ChangeWeaponSoundEvent);

            // Stops firing before deactivating so a gun firing through the switch does not keep
            // firing.
            if (_currentGun != null)
            {
                if (_currentGun._isFiring)
                {
                    _currentGun.StopFiring();
                }
                _currentGun.GetComponent<SpriteRenderer>().enabled = false;
                _currentGun.MakeCurrent(false);
            }

            _guns[_currentGunIndex].GetComponent<SpriteRenderer>().enabled = true;
            _currentGun = _guns[_currentGunIndex];
            _currentGun.MakeCurrent(true);
            _currentGun.ChangeReticleSprite();
            GameplayManager.instance.WeaponChanged();
        }

        /// <summary>
        /// Returns to the gun at _currentGunIndex, which ActivateLaser leaves unchanged.
        /// </summary>
        public void DeactivateLaser()
        {
            _laser.GetComponent<SpriteRenderer>().enabled = false;
            _laser.StopFiring();
            _laser.MakeCurrent(false);

            _guns[_currentGunIndex].GetComponent<SpriteRenderer>().enabled = true;
            _currentGun = _guns[_currentGunIndex];
            _currentGun.MakeCurrent(true);
            _currentGun.ChangeReticleSprite();
            GameplayManager.instance.WeaponChanged();
        }

        /// <summary>
        /// Keeps _currentGunIndex unchanged so DeactivateLaser can restore the same gun.
        /// </summary>
        public void ActivateLaser()
        {
            _guns[_currentGunIndex].GetComponent<SpriteRenderer>().enabled = false;
            _guns[_currentGunIndex].StopFiring();
            _guns[_currentGunIndex].MakeCurrent(false);

            _laser.GetComponent<SpriteRenderer>().enabled = true;
            _currentGun = _laser;
            _laser.MakeCurrent(true);
            _laser.ChangeReticleSprite();
            GameplayManager.instance.WeaponChanged();
        }

        /// <summary>
        /// Takes a grenade from GameplayManager's pool and places it. It returns null when none is
        /// available.
        /// </summary>
        private GameObject CreateGrenade(Vector2 position)
        {
            GameObject grenade = GameplayManager.instance.GiveGrenade();
            if (grenade == null)
            {
                return null;
            }
            grenade.gameObject.transform.position = position;
            grenade.SetActive(true);

            return grenade;
        }

        public void FireGrenade()
        {
            // The grenade is placed at the barrel before the checks, so a refused grenade has to
            // go back to the pool.
            GameObject grenade = CreateGrenade(_currentGun.barrelPosition);
            Vector2 gunPivot = GunPivotAnchor;
            bool canFire = _currentGun.CanFireFromPivot(gunPivot);
            if (canFire && grenade != null)
            {
                // Includes triggers, so a grenade starting inside any collider on
                // ENEMY_TARGET_LAYER_MASK is held back. Only a zero overlap count allows the
                // throw.
                ContactFilter2D filter = new ContactFilter2D
                {
                    useLayerMask = true,
                    layerMask = Layers.ENEMY_TARGET_LAYER_MASK,
                    useTriggers = true
                };

                Collider2D grenadeCollider = grenade.GetComponent<Collider2D>();
                int overlapCount = grenadeCollider.OverlapCollider(filter, _colliderBuffer);
                for (int i = 0; i < overlapCount; ++i)
                {
                    Debug.LogFormat("Grenade would overlap {0}: not firing from barrel", _colliderBuffer[i].name);
                }
                canFire &= overlapCount == 0;
            }
            if (canFire)
            {
                if (grenade != null)
                {
                    // The throw direction is the normalized aim target, and the player's current
                    // velocity is passed along with it.
                    grenade.GetComponent<GrenadeBehavior>().ThrowGrenade(Target.normalized, GetComponent<Rigidbody2D>().velocity);
                }
            }
            else
            {
                // A refused throw returns the grenade to the pool and skips the sound and the
                // count decrement.
                GameplayManager.instance.ResetAndReturnGrenade(grenade);
                return;
            }
            if (grenade != null)
            {
                AudioManager.PlayRandomSFX(grenadeLaunchSoundEvents);
                GameplayManager.instance.SubGrenade();
            }
            else
            {
                Debug.LogError("Grenade was null; consider expanding grenade pool");
            }
        }

        /// <summary>
        /// Works as a toggle. While a menu-style interaction is open, it closes the menu and ends
        /// the interaction. Otherwise it starts interacting with the current interactable and opens
        /// the menu for several options, or for a single option marked ShowOnSingleOption.
        /// </summary>
        public void BeginInteract()
        {
            if (RestrictMovement)
            {
                return;
            }
            if (IsInteracting)
            {
                // An interaction with a single option and no menu does not return here. It falls
                // through and restarts with the current interactable.
                if (_interactingWith.InteractOptions.Count > 1 || _interactingWith.ShowOnSingleOption)
                {
                    if (!_isClosingInteractMenu)
                    {
                        overheadMenu.DoneInteracting();
                        overheadMenu.gameObject.SetActive(false);
                        _shouldCloseInteractMenu = false;
                    }
                    _interactingWith = null;
                    IsInteracting = false;
                    return;
                }
            }
            if (Interactable != null)
            {
                _interactingWith = Interactable;
                IsInteracting = true;
                if (_interactingWith.InteractOptions.Count > 1
                    || (_interactingWith.InteractOptions.Count == 1 && _interactingWith.ShowOnSingleOption))
                {
                    // A pending delayed close is finished now and cancelled, so the coroutine does
                    // not hide the menu that is about to reopen.
                    if (_isClosingInteractMenu)
                    {
                        overheadMenu.DoneInteracting();
                        _shouldCloseInteractMenu = false;
                    }
                    overheadMenu.gameObject.SetActive(true);
                    overheadMenu.BeginInteracting();
                    foreach (Interactable.InteractionDirection direction in _interactingWith.InteractOptions)
                    {
                        overheadMenu.EnableInteractionDirection(direction);
                    }
                    // Single-option interactions without a menu open nothing here. FinishInteract
                    // carries them out later.
                    overheadMenu.Select(Interactable.InteractionDirection.Center);
                }
            }
        }

        public void SetInteractAxis(float horiz, float vertical)
        {
            if (_isClosingInteractMenu)
            {
                return;
            }
            // Reduces each axis to -1, 0 or +1, and the larger magnitude picks the direction.
            // (0.3,-0.8) gives Down, a tie like (0.5,0.5) gives Up, and (0,0) stays Center and
            // does nothing.
            int xOption = Mathf.Abs(horiz) > Mathf.Epsilon ? (int)Mathf.Sign(horiz) : 0;
            int yOption = Mathf.Abs(vertical) > Mathf.Epsilon ? (int)Mathf.Sign(vertical) : 0;

            Interactable.InteractionDirection selectedDirection = Interactable.InteractionDirection.Center;
            if (xOption != 0 || yOption != 0)
            {
                if (Mathf.Abs(horiz) > Mathf.Abs(vertical))
                {
                    selectedDirection = (xOption > 0) ? Interactable.InteractionDirection.Right : Interactable.InteractionDirection.Left;
                }
                else
                {
                    selectedDirection = (yOption > 0) ? Interactable.InteractionDirection.Up : Interactable.InteractionDirection.Down;
                }
            }

            if (selectedDirection != Interactable.InteractionDirection.Center)
            {
                // The menu highlights the direction even when the interactable does not offer it.
                // Only an offered direction is acted on.
                overheadMenu.Select(selectedDirection);
                if (_interactingWith.InteractOptions.Contains(selectedDirection))
                {
                    // With several options the menu stays visible for 0.25 s before closing.
                    // Single-option selections close nothing.
                    if (_interactingWith.InteractOptions.Count > 1)
                    {
                        _isClosingInteractMenu = true;
                        _shouldCloseInteractMenu = true;
                        StartCoroutine(CloseInteraction());
                    }
                    _animator.SetTrigger("Interact");
                    _interactingWith.Interact(gameObject, selectedDirection);
                    _interactingWith = null;
                    IsInteracting = false;
                }
            }
        }

        private IEnumerator CloseInteraction()
        {
            // After the delay the menu is hidden unless BeginInteract or RemoveInteractable
            // cleared _shouldCloseInteractMenu in the meantime. Both flags then return to their
            // idle values.
            yield return new WaitForSeconds(0.25F);
            if (_shouldCloseInteractMenu)
            {
                overheadMenu.DoneInteracting();
                overheadMenu.gameObject.SetActive(false);
            }
            _isClosingInteractMenu = false;
            _shouldCloseInteractMenu = true;
        }

        public void FinishInteract()
        {
            if (IsInteracting)
            {
                // Handles interactions with zero or one option: one option runs at once, zero
                // options just ends. Multi-option interactions finish through SetInteractAxis
                // instead.
                if (_interactingWith.InteractOptions.Count <= 1)
                {
                    if (_interactingWith.InteractOptions.Count == 1)
                    {
                        _animator.SetTrigger("Interact");
                        _interactingWith.Interact(gameObject, _interactingWith.InteractOptions[0]);
                    }
                    _interactingWith = null;
                    IsInteracting = false;
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Setting IsDead makes Update stop after the knockback timers,
        /// freezing movement, facing and aim.
        /// </summary>
        public void Die()
        {
            if (IsDead)
            {
                return;
            }
            _hasCompletedDeathAnimation = false;

            _animator.SetBool("IsDead", true);
            _animator.SetTrigger("Death");

            AudioManager.PlaySFX(DeathSoundEvent);
            // Stops the current weapon and zeroes velocity so the body stays where it died.
            CurrentGun.StopFiring();
            _rb2d.velocity = new Vector2(0f, 0f);
            IsDead = true;
        }

        /// <summary>
        /// Forwards completion to GameplayManager once per death, even if the Animator reports it
        /// several times.
        /// </summary>
        public void DeathAnimationComplete()
        {
            if (!_hasCompletedDeathAnimation)
            {
                GameplayManager.instance.PlayerDeathComplete();
                _hasCompletedDeathAnimation = true;
            }
        }

        /// <summary>
        /// Clears the death state so Update runs fully again. The current gun is stopped so it does
        /// not resume firing on revival.
        /// </summary>
        public void Revive()
        {
            IsDead = false;
            _hasCompletedDeathAnimation = false;
            // Edge case if revived with a grenade explosion still on the player, animator won't exist yet
            if (_animator)
            {
                _animator.SetBool("IsDead", false);
                _animator.ResetTrigger("Death");
            }
            if (CurrentGun)
            {
                CurrentGun.StopFiring();
            }
        }
    }
}
