using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaLia {
[RequireComponent (typeof (Enemy))]
public class MidTierBrain : MonoBehaviour, ISavedComponent {
    [Header ("Subobjects")]
    [SerializeField] GameObject _shell = null;
    [SerializeField] GameObject _headPivot = null;
    [SerializeField] GameObject _gunPivot = null;
    [SerializeField] EnemyGunBehavior _gunPrefab = null;

    [Header ("Misc")]
    [SerializeField] bool _isFacingLeft = false;
    [SerializeField] bool _debug = false;

    #region states
    enum BehaviorState {
        OutOfRange,
        Idle,
        ApproachHero,
        Attacking,
        Wander
    }
    #endregion

    #region properties
    public EnemyGunBehavior gun => _gun;
    public Quaternion HeadRot { get => _headPivot.transform.rotation; set => _headPivot.transform.rotation = value; }
    public Transform GunTransform { get => _gunPivot.transform; }
    public Quaternion GunPivot {
        get => _gunPivot.transform.rotation;
        set => _gunPivot.transform.rotation = value;
    }
    public Vector2 LastKnownHeroPosition => _lastKnownHeroPosition;
    #endregion

    #region member variables
    private static int _index = 0;
    private static readonly float CHASE_TENACITY_TIME = 10f;
    private static readonly float RUN_MULTIPLIER = 5f;
    private static readonly float RUN_ZEROG_MULTIPLIER = 3f;
    private static readonly float RUN_HIG_MULTIPLIER = 1f;
    private static readonly float IDLE_SEARCH_INTERVAL = 0.1f;
    private static readonly float APPROACH_SEARCH_INTERVAL = 0.1f;
    private static readonly float OUT_OF_RANGE_SQ = 30f * 30f;
    private static readonly float TIME_TIL_OUT_OF_RANGE = 0.10f;
    private static readonly float WANDER_DIR_TIME = 2.5f;
    private static readonly float HOLD_AGGRO_TIME = 5f;
    private static readonly float ATTACK_NEAR_HERO_TIME = 1f;
    private static readonly float BURST_COOLDOWN = 3f;
    private static readonly float BURST_FIRE_RATE = 0.2f;
    private static readonly float SLOW_FIRE_RATE = 1f;
    private Enemy _enemy;
    protected EnemyGunBehavior _gun = null;
    private GameObject _gunBarrel;
    private SpriteRenderer _gunRenderer;
    private BehaviorState _currentBehavior;
    private BehaviorState _nextBehavior;
    private float _burstCooldown;
    private float _burstTime;
    private float _behaviorTime;       // elapsed time since we transitioned to this state
    private float _wanderPauseTime;    // countdown before we wander again
    private float _aggroTime;          // countdown to exit aggro state
    private float _startAttackRangeSq; // When to open fire
    private Vector3 _approachTargetPosition; // Last known position of hero
    private float _timeToSearchAgain;  // throttle done-ness check
    private float _inRangeTimeStamp;   // When did we last approach the hero?
    private Rigidbody2D _rbody = null;
    private Animator _animator = null;
    private SpriteRenderer _sprite = null;
    private bool _isMoving;
    private bool _isWalking;
    private bool _outOfRange = true;
    private float _timeSinceLastSawHero;
    private Vector2 _lastKnownHeroPosition;
    private Vector2 _standingGunHeight;
    private float _wanderDir;
    private bool _wasLoaded = false;
    #endregion

    #region Unity event functions

    // Setup
    void Awake () {

        _enemy = GetComponent<Enemy> ();
        _animator = GetComponent<Animator> ();
        _rbody = GetComponent<Rigidbody2D> ();
        _sprite = GetComponent<SpriteRenderer> ();

        _enemy.Face += Face;
        _enemy.PropertiesChanged += PropertiesChanged;

        if (!_wasLoaded) {
            name = name + " " + _index++;
        }
        _wanderDir = _index % 2 == 1 ? -1f : 1f;

        // Create gun
        if (_gunPrefab == null) {
            return;
        }
        _gun = Instantiate<EnemyGunBehavior> (_gunPrefab, _gunPivot.transform, false);
        _gun.enemy = _enemy;
        _gun.transform.SetAsFirstSibling ();
        _gunBarrel = _gun.transform.Find ("Barrel").gameObject;
        _gunRenderer = _gun.GetComponent<SpriteRenderer> ();
        _enemy.FiringSource = _gunBarrel;
        _enemy.Eye = _headPivot;

        _gun.AimToward += SetAim;
    }

    void OnEnable () {
        _enemy.updateMovement += UpdateMovement;
        _enemy.CollisionEntered += CollisionEntered;
        _enemy.CollisionStayed += CollisionStayed;
        _timeSinceLastSawHero = 99999f;
    }

    void OnDisable () {
        _enemy.updateMovement -= UpdateMovement;
        _enemy.CollisionEntered -= CollisionEntered;
        _enemy.CollisionStayed -= CollisionStayed;
    }

    void Start () {
        _currentBehavior = BehaviorState.Idle;
        _behaviorTime = 0;
        _aggroTime = 0;
        _startAttackRangeSq = _enemy.AttackRange * 1.1f;
        _startAttackRangeSq *= _startAttackRangeSq;
        _gun.Damage = _enemy.Damage;
        _isMoving = false;
        _isWalking = false;
        _animator.SetBool ("Moving Horizontally", false);
        _animator.SetBool ("Walking", false);
        _animator.SetBool ("XBackwards", false);
        _animator.SetBool ("On Ground", true);
        _animator.SetFloat ("VelX", 0f);
        _animator.SetFloat ("VelY", 0f);
        if (_enemy.FiringSource != null) {
            _standingGunHeight = new Vector2 (0, _enemy.FiringSource.transform.position.y - transform.position.y);
        }

        _burstCooldown = BURST_COOLDOWN;
        _burstTime = 0;
    }

    void Update () {

        // not ready?
        if (GameplayManager.instance.IsLevelLoading) {
            return;
        }

        // don't operate if dead
        if (_enemy.IsDead) {
            return;
        }

        _timeSinceLastSawHero += Time.deltaTime;

        // If we're back in range, look right away otherwise time out 
        if (_enemy.RangeToPlayerSq <= OUT_OF_RANGE_SQ) {
            _inRangeTimeStamp = Time.fixedTime;
            if (_currentBehavior == BehaviorState.OutOfRange) {
                _nextBehavior = BehaviorState.Idle;
            }
        }
        _outOfRange = (Time.time - _inRangeTimeStamp) > TIME_TIL_OUT_OF_RANGE;
        if (_outOfRange && _nextBehavior != BehaviorState.OutOfRange) {
            _nextBehavior = BehaviorState.OutOfRange;
        }

        // Handle burst-fire
        if (_burstCooldown > 0) {
            _burstCooldown -= Time.deltaTime;
            if (_burstCooldown <= 0) {
                _gun.TimeBetweenShots = BURST_FIRE_RATE;
                _burstCooldown = BURST_COOLDOWN;
                _burstTime = BURST_FIRE_RATE * 4;
            }
        }
        if (_burstTime > 0) {
            _burstTime -= Time.deltaTime;
            if (_burstTime < 0) {
                _gun.TimeBetweenShots = SLOW_FIRE_RATE;
                _burstCooldown = BURST_COOLDOWN;
            }
        }

        if (_currentBehavior == BehaviorState.OutOfRange && _nextBehavior == BehaviorState.OutOfRange) {
            return;
        }

        // Behavior
        Behave (Time.deltaTime);

        // Visuals
        SetUpAnimations ();
    }

    // Our Stats changed, update the gun
    void PropertiesChanged () {
        _gun.Damage = _enemy.Damage;
    }

    #endregion

    #region visuals

    // Called every frame
    void SetUpAnimations () {
        _animator.SetBool ("On Ground", _enemy.OnGround);
        _animator.SetFloat ("VelX", _rbody.velocity.x);
        _animator.SetFloat ("VelY", _rbody.velocity.y);
        _gun.Target = _enemy.VecToHero;

        // Sort out left/right
        if (Mathf.Abs (_rbody.velocity.x) > 0.01f) {
            if (_rbody.velocity.x < -0.01f) {
                OrientShell (true);
            } else if (_rbody.velocity.x > 0.01f) {
                OrientShell (false);
            }
        }
    }

    // When told to face a vector
    void Face (Vector3 facing) {
        if (facing.x < -0.1) {
            OrientShell (true);
        } else if (facing.x > 0.1) {
            OrientShell (false);
        }
    }

    // Point left/right
    void OrientShell (bool isLeft) {
        if (_isFacingLeft == isLeft) {
            return;
        }

        _isFacingLeft = isLeft;
        var s = _shell.transform.localScale;
        if (isLeft) {
            _sprite.flipX = true;
            _shell.transform.localScale = new Vector3 (Mathf.Abs (s.x) * -1.0f, s.y, s.z);
            _gunRenderer.sortingOrder = 1;
        } else {
            _sprite.flipX = false;
            _shell.transform.localScale = new Vector3 (Mathf.Abs (s.x), s.y, s.z);
            _gunRenderer.sortingOrder = 5;
        }
    }

    void SetAim (float angle) {
        GunPivot = Quaternion.AngleAxis (angle, Vector3.forward);
        HeadRot = Quaternion.AngleAxis (Mathf.Clamp (angle, -27.0f, 40.0f), Vector3.forward);
    }

    #endregion

    #region StateMachineBehaviors

    // Our behavior state machinery
    void SetState (BehaviorState newState) {
        _currentBehavior = newState;
        _behaviorTime = 0;
    }

    // Hero isn't around - do nothing, and wait for him
    void Idle_Begin () { }
    void Idle_End () { }
    BehaviorState Idle_Update (float deltaTime) {

        if (_aggroTime > 0) {
            _aggroTime -= deltaTime;
            _enemy.FaceHero ();
        }

        _timeToSearchAgain -= deltaTime;
        if (_timeToSearchAgain < 0 || _aggroTime > 0) {
            _timeToSearchAgain = IDLE_SEARCH_INTERVAL;
            if (DetectHero ()) {
                // We can see the hero, if we're close, start approaching, or start attacking
                _aggroTime = HOLD_AGGRO_TIME;
                _timeToSearchAgain = 0; // when we leave idle, we have to remember to search for the hero the next approach frame
                _enemy.Alerted ();

                // We just detected the hero - attack or approach or stop
                if (_enemy.RangeToPlayerSq < _startAttackRangeSq && !_gun.IsShooting && !_gun.IsCoolingDown) {
                    if (_debug) {
                        Debug.LogFormat ("Mid enemy: detected the hero, in attack range - attack");
                    }
                    return BehaviorState.Attacking;
                }

                if (_enemy.RangeToPlayerSq > _enemy.MeleeRangeSq) {
                    if (_debug) {
                        Debug.LogFormat ("Mid enemy: detected the hero, approaching");
                    }
                    return BehaviorState.ApproachHero;
                }

                return BehaviorState.Idle; // no actions we can do - keep searching
            }

            // Check cached hero position
            if (_aggroTime > 0 && (_lastKnownHeroPosition - (Vector2)(transform.position)).sqrMagnitude > _enemy.MeleeRangeSq) {
                if (_debug) {
                    Debug.LogFormat ("Mid enemy: can't see hero but aggro, approaching");
                }
                return BehaviorState.ApproachHero;
            }
        }

        // Nobody to approach, can't see the hero, can we wander?
        _wanderPauseTime -= deltaTime;
        if (_wanderPauseTime <= 0) {
            if (_debug) {
                Debug.LogFormat ("Idle: time to wander to target {0}", _enemy.WanderPoint);
            }
            return BehaviorState.Wander;
        }

        // Not time to wander yet - just keep idling
        _gun.EnableRotation = false;
        _enemy.Stop ();
        return BehaviorState.Idle;
    }

    // Wander around
    void Wander_Begin () {
        // Pick a wandering direcion to go
        _wanderDir = -_wanderDir; // flip on every entry
        if (_debug) {
            Debug.LogFormat ("Wander direction = {0}", _wanderDir);
        }
        _enemy.ChooseNewWanderingPoint (_wanderDir);
        if (_debug) {
            Debug.LogFormat ("Wander: new wander point is {0}", _enemy.WanderPoint);
        }
        _gun.EnableRotation = false;
        _timeToSearchAgain = APPROACH_SEARCH_INTERVAL;
    }

    void Wander_End () {
        _wanderPauseTime = _enemy.PauseTime;
    }

    // Return Idle if we found the hero, or want to go back to idle
    BehaviorState Wander_Update (float deltaTime) {

        // Search for the hero
        _timeToSearchAgain -= deltaTime;
        if (_timeToSearchAgain <= 0) {
            if (DetectHero ()) {
                // We can see the hero, stop wandering
                _aggroTime = HOLD_AGGRO_TIME;
                if (_debug) {
                    Debug.LogFormat ("Wander: see the hero - got to Idle");
                }
                return BehaviorState.Idle;
            }
        }

        // Cancel wander if we're aggro
        if (_aggroTime > 0) {
            if (_debug) {
                Debug.LogFormat ("Wander: aggro");
            }
            return BehaviorState.Idle;
        }

        // If we've wandered long enough, change state
        if (_behaviorTime > WANDER_DIR_TIME) {
            if (_debug) {
                Debug.LogFormat ("Wander: exceeded wander time");
            }
            return BehaviorState.Idle;
        }

        // Hit something - choose a new direction
        if (_enemy.TouchingWall) {
            if (_debug) {
                Debug.LogFormat ("Wander: Touching wall - pick a new wander direction.");
            }
            _enemy.leftZone = false;
            _wanderDir = -_wanderDir; // turn around
            _enemy.ChooseNewWanderingPoint (_wanderDir);
            if (_debug) {
                Debug.LogFormat ("New wander direction {0} wander point {1}", _wanderDir, _enemy.WanderPoint);
            }
            _enemy.Wander ();
            return BehaviorState.Wander;
        }

        // Try to wander
        if (_enemy.Wander ()) {
            // Check for leaving zone
            if (_outOfRange) {
                if (_debug) {
                    Debug.LogFormat ("Mid enemy: wandered out of range heading toward {0}", _enemy.WanderPoint);
                }
                return BehaviorState.OutOfRange;
            }
            // Wander return to Idle
            if (_debug) {
                Debug.LogFormat ("Wander: can't wander - idle");
            }
            return BehaviorState.Idle;
        }

        return BehaviorState.Wander; // stay in state
    }

    // Hero is around - approach him
    void Approach_Begin () {
        _timeToSearchAgain = 0f; // when we get to Idle, we'll check if we need to start approaching again
    }

    void Approach_End () { }

    BehaviorState Approach_Update (float deltaTime) {
        // Occasionally check where the hero is
        bool heroVisible = false;
        _timeToSearchAgain -= deltaTime;
        if (_timeToSearchAgain <= 0) {
            heroVisible = DetectHero ();
            _approachTargetPosition = _lastKnownHeroPosition; // Even if we can't see him, we're still approaching his last known position
        }

        // If we can't see the hero anymore or have reached him, go back Idle
        if (_timeSinceLastSawHero > CHASE_TENACITY_TIME) {
            if (_debug) {
                Debug.LogFormat ("Approach: exceeded chase time");
            }
            _enemy.Stop ();
            return BehaviorState.Idle;
        }

        // Face the hero, stop if we're close enough
        _enemy.FaceTarget (_lastKnownHeroPosition);

        var distance = transform.position - _approachTargetPosition;
        var arrived = distance.sqrMagnitude < 0.01f; // arrived at approach point
        if (arrived) {
            _timeToSearchAgain = 0f;
            if (_debug) {
                Debug.LogFormat ("Approach: reached target");
            }
            _enemy.Stop ();
            return BehaviorState.Idle;
        }

        // If we get close to the hero and can see him, attack
        if (_enemy.TouchingWall) {
            if (_timeSinceLastSawHero < ATTACK_NEAR_HERO_TIME && !_gun.IsShooting && !_gun.IsCoolingDown) {
                if (_debug) {
                    Debug.LogFormat ("Approach: touching wall - try to attack");
                }
                return BehaviorState.Attacking;
            }

            _timeToSearchAgain = 0;
            _enemy.leftZone = true;
            _gun.EnableRotation = false;
            if (_debug) {
                Debug.LogFormat ("Approach: enemy touching wall.");
            }
            _enemy.Stop ();
            return BehaviorState.Idle;
        }

        // See if we can see the hero and are close enough to attack before moving
        if (_enemy.RangeToPlayerSq < _startAttackRangeSq) {
            // Check if we can hit the hero
            heroVisible |= DetectHero ();
            // If we can shoot and we're in range - attack
            if (heroVisible) {
                _timeToSearchAgain = 0;
                _enemy.leftZone = true;
                _gun.EnableRotation = false;
                if (_debug) {
                    Debug.LogFormat ("Approach: reached attack range.");
                }
                return BehaviorState.Idle;
            }
        }

        // Give up if we've reached the target or chased too long
        if (arrived || _behaviorTime > CHASE_TENACITY_TIME) {
            _timeToSearchAgain = 0;
            _enemy.leftZone = true;
            _gun.EnableRotation = false;
            if (_debug) {
                Debug.LogFormat ("Approach: reached target or exceeded chase time.");
            }
            _enemy.Stop ();
            return BehaviorState.Idle;
        }

        // Keep approaching the hero
        _enemy.leftZone = false;
        _gun.EnableRotation = false;
        _enemy.MoveInDirection (-distance.x, -distance.y, RUN_MULTIPLIER, RUN_ZEROG_MULTIPLIER, RUN_HIG_MULTIPLIER);
        return BehaviorState.ApproachHero;
    }

    // Attacking - shoot the hero
    void Attack_Begin () {
        // Cache hero position when we started attacking
        DetectHero ();
    }

    void Attack_End () { }

    BehaviorState Attack_Update (float deltaTime) {

        _gun.EnableRotation = true;
        _enemy.FaceTarget (_lastKnownHeroPosition);
        var toHero = _lastKnownHeroPosition - (Vector2)(transform.position);
        var distSq = toHero.sqrMagnitude;
        toHero.Normalize ();
        _gun.Target = toHero;
        _gun.RotateGunHead ();
        if (distSq < 0.5f) {
            _enemy.Stop ();
        } else {
            _enemy.SlowDown ();
        }

        _gun.EnableRotation = true;

        if (!_gun.CanFireFromPivot (_gunPivot.transform.position)) {
            if (_debug) {
                Debug.LogFormat ("Attack: can't fire from pivot");
            }
            return BehaviorState.Idle;
        }

        if (_gun.IsShooting && _debug) {
            Debug.LogFormat ("Attack: already shooting.");
        }
        var heroIsLeft = _lastKnownHeroPosition.x < transform.position.x;
        if (heroIsLeft && _sprite.flipX) {
            // heroIsLeft and we're pointed left - shoot
            _gun.Shoot ();
        } else if (!heroIsLeft && !_sprite.flipX) {
            // heroIsRight and we're pointed right - shoot
            _gun.Shoot ();
        }

        // If we're too far away to attack, approach the hero
        if (distSq > _enemy.MeleeRangeSq) {
            if (_debug) {
                Debug.LogFormat ("Attack: outside melee range - approach");
            }
            return BehaviorState.ApproachHero;
        }

        if (_debug) {
            Debug.LogFormat ("Attack: done - idle");
        }
        return BehaviorState.Idle; // Go back to idle and search for the player, and approach or attack again
    }

    // Out of range
    void OutOfRange_Begin () {
        _enemy.Stop ();
    }

    void OutOfRange_End () { }

    BehaviorState OutOfRange_Update (float deltaTime) {
        // stay out of range until we come back
        return BehaviorState.OutOfRange;
    }

    void Behave (float deltaTime) {
        _behaviorTime += deltaTime;
        if (_nextBehavior != _currentBehavior) {
            // change states
            switch (_currentBehavior) {
                case BehaviorState.Idle: Idle_End (); break;
                case BehaviorState.ApproachHero: Approach_End (); break;
                case BehaviorState.Attacking: Attack_End (); break;
                case BehaviorState.OutOfRange: OutOfRange_End (); break;
                case BehaviorState.Wander: Wander_End (); break;
            }

            if (_debug) {
                Debug.LogFormat ("Transition from {0} to {1}", _currentBehavior, _nextBehavior);
            }

            _currentBehavior = _nextBehavior;
            _behaviorTime = 0f;

            switch (_currentBehavior) {
                case BehaviorState.Idle: Idle_Begin (); break;
                case BehaviorState.ApproachHero: Approach_Begin (); break;
                case BehaviorState.Attacking: Attack_Begin (); break;
                case BehaviorState.OutOfRange: OutOfRange_Begin (); break;
                case BehaviorState.Wander: Wander_Begin (); break;
            }
        }
        switch (_currentBehavior) {
            case BehaviorState.Idle: _nextBehavior = Idle_Update (deltaTime); break;
            case BehaviorState.ApproachHero: _nextBehavior = Approach_Update (deltaTime); break;
            case BehaviorState.Attacking: _nextBehavior = Attack_Update (deltaTime); break;
            case BehaviorState.OutOfRange: _nextBehavior = OutOfRange_Update (deltaTime); break;
            case BehaviorState.Wander: _nextBehavior = Wander_Update (deltaTime); break;
        }
    }
    #endregion

    #region used by the Enemy script
    public void TookDamage () {
        if (_aggroTime <= 0) {
            // We were just damaged, or just now detected nearby hero, make sure we're facing him
            _enemy.Alerted ();
            _enemy.FaceHero ();
        }
        _aggroTime = HOLD_AGGRO_TIME;
        _enemy.leftZone = false;
    }
    #endregion

    #region trigger handling

    // left the room trigger
    private void OnTriggerEnter2D (Collider2D c) {
        // Cancel leaving zone if we're engaged with the hero
        if (_aggroTime > 0) {
            return;
        }

        if (c.CompareTag ("MONSTER_STOPPER")) {
            _enemy.leftZone = true;
        }
    }
    #endregion

    #region updatoMovement

#pragma warning disable IDE0051 // called by Enemy
    void UpdateMovement (bool isMoving) {
        if (isMoving) {
            bool isMovingH = Mathf.Abs (_rbody.velocity.x) >= 0.01f;
            bool isWalking = isMovingH && Mathf.Abs (_rbody.velocity.x) <= _enemy.MonsterSpeed;

            if (_isMoving != isMovingH) {
                _isMoving = isMovingH;
                _animator.SetBool ("Moving Horizontally", isMovingH);
            }

            if (_isWalking != isWalking) {
                _isWalking = isWalking;
                _animator.SetBool ("Walking", isWalking);
            }
        } else if (_isMoving) {
            _rbody.velocity = Vector2.zero;

            if (_isWalking) {
                _animator.SetBool ("Walking", false);
                _isWalking = false;
            }

            if (_isMoving) {
                _animator.SetBool ("Moving Horizontally", false);
                _isMoving = false;
            }
        }
    }
#pragma warning restore IDE0051 // Remove unused private members

    // Check if we can see the hero
    public bool DetectHero () {
        // Simple checks first - is he in range?
        if (_enemy.RangeToPlayerSq >= _enemy.NearbyRangeSq) {
            return false;
        }

        // Simple checks first - is he near the direction we're facing?
        Vector2 gunDir = _enemy.Eye != null ? _enemy.Eye.transform.right : transform.right; // don't get angry if you've forgotten to set an Eye
        if (_isFacingLeft) {
            gunDir.x = -gunDir.x;
        }
        var angle = Mathf.Abs (Vector2.Angle (_enemy.VecToHero, gunDir));
        if (angle >= Enemy.HalfFieldOfView) { // half gun pivot coverage
            return false;
        }

        // Simple linecast check from body to gun barrel
        if (_enemy.FiringSource != null) {
            RaycastHit2D hit = Physics2D.Linecast (_rbody.worldCenterOfMass, _enemy.FiringSource.transform.position, Layers.HARD_SURFACES_MASK);
            if (hit.collider != null) {
                return false;
            }
        }

        // Fancier checks check raycast from height of gun barrel to hero
        Vector2 standing = _enemy.FiringSource.transform.position;
        standing.y = transform.position.y + _standingGunHeight.y;

        // Target the closest part of the hero
        Vector2 crouching = Vector2.Min (_standingGunHeight, _enemy.HeroCapsuleHeight);
        RaycastHit2D heroHit = Physics2D.Raycast (standing, (Vector2)_enemy.HeroPosition + crouching - standing, _enemy.NearbyRange, Layers.ENEMY_TARGET_LAYER_MASK);

        // Did not hit - bail out
        if (heroHit.collider == null) {
            return false;
        }

        // Did not hit the hero - bail out
        if (!heroHit.collider.CompareTag ("Player")) {
            return false;
        }

        _timeSinceLastSawHero = 0;
        _lastKnownHeroPosition = _enemy.HeroPosition;

        return true;
    }
    #endregion

    #region collisions
    private void CollisionEntered (Collision2D collision) {
        if (_enemy == null)
            return;

        // The Enemy implements a MonsterStopper that listens for hero collsions
        if (collision.gameObject.layer == Layers.HERO && !_enemy.IsDead) {
            // Hurt the hero
            GameplayManager.instance.MonsterTouch (_enemy.EnemyGivesDamage (), transform.localPosition);
        }
        // Hop up against boxes while approaching
        else if (collision.collider.CompareTag ("BOX")) {
            if (_currentBehavior == BehaviorState.ApproachHero) {
                _rbody.AddForce (new Vector2 (0f, 1f), ForceMode2D.Impulse);
            }
        }
    }

    private void CollisionStayed (Collision2D collision) {
        if (_enemy == null)
            return;

        if (collision.gameObject.layer == Layers.HERO) {
            // Hurt the hero
            if (!_enemy.IsDead) {
                GameplayManager.instance.MonsterTouch (_enemy.EnemyGivesDamage (), transform.localPosition);
            }
        }
    }
    #endregion

    #region ISavedComponent implementation
    public int SaveVersion => 1;
    public string Save () {
        return "Mid-Tier";
    }
    public void Restore (int version, string data) {
        _wasLoaded = true;
    }
    public void PostRestore () { }
    #endregion
}
}
