/*
 * Runs the behaviour of a heavy gun-carrying enemy as a five-state machine (out of range, idle,
 * wander, approach, attack), driven each frame from Update through Behave. Each state has Begin,
 * Update and End methods; an Update method returns the next state, and Behave applies that change
 * on the following frame. The states share several values: the hero's last seen position and the
 * time since the last sighting (both refreshed by DetectHero), a gun energy pool that refills over
 * time and is spent per shot, and an aggro flag set when the enemy is hit. Events from the Enemy
 * component drive facing, movement animation, contact damage and damage adjustment, and every
 * bullet that hits the enemy sprays a fan of return shots back toward where it came from.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(Enemy))]
    public class HeavyBrain : MonoBehaviour, ISavedComponent
    {
        /// <summary>
        /// Seconds the enemy keeps chasing or staying aggressive after its last sighting of the
        /// hero, and also the longest time it stays in ApproachHero.
        /// </summary>
        private const float CHASE_TENACITY_TIME   = 10f;
        /// <summary>
        /// Speed multipliers passed to Enemy.MoveInDirection while approaching; the zero-gravity
        /// multiplier is three times the normal one.
        /// </summary>
        private const float RUN_MULTIPLIER        = 1;
        private const float RUN_ZEROG_MULTIPLIER  = 3;
        private const float RUN_HIG_MULTIPLIER    = .2f;
        /// <summary>
        /// Seconds between line-of-sight checks while idle or wandering, and while approaching.
        /// </summary>
        private const float IDLE_SEARCH_INTERVAL  = .1f;
        private const float APPROACH_SEARCH_INTERVAL = .25f;
        private const float THINK_INTERVAL = .5f;
        /// <summary>
        /// Squared distance of 30 units, so range checks can use squared lengths and skip square
        /// roots.
        /// </summary>
        private const float OUT_OF_RANGE_SQ = 30f * 30f;
        private const float TIME_TIL_OUT_OF_RANGE = .1f;
        private const int HitBufferSize = 5;
        private const int ShotsPerAttack = 3;

        private enum BehaviorState
        {
            OutOfRange,
            Idle,
            Wander,
            ApproachHero,
            Attacking,
        }
        
        private enum AttackType
        {
            Attack_Standard,
            Attack_Spread_Long,
            Attack_Spread_Short
        }
        
        /// <summary>
        /// Every shot plays one event picked at random from this array; when the array is empty no
        /// sound plays.
        /// </summary>
        [SerializeField] [Tooltip("Sound effect that plays when a shot is launched")] [FMODUnity.EventRef] private string[] ShotSoundEvents;

        /// <summary>
        /// The eye and the barrel are mirrored across the local x axis whenever the sprite flips,
        /// so they must be children placed for the authored facing.
        /// </summary>
        [SerializeField] private   Transform      _eye;
        [SerializeField] private   Transform      _gunBarrel;        // transform that contains the barrel !

        [SerializeField] private BehaviorState _currentBehavior;
        [SerializeField] private float         _wanderPauseTime;
        [SerializeField] private bool          _aggro;
        [SerializeField] private string        _bulletName = "HvyEnemy";
        /// <summary>
        /// Squared distance from which an attack may begin, set in Start to 80% of the enemy's
        /// attack range, squared.
        /// </summary>
        [SerializeField] private float         _startAttackRangeSq;
        [SerializeField] private float         _timeToSearchAgain;
        /// <summary>
        /// Linear drag given to each launched bullet; the gun shoots in an arc because its bullets
        /// keep a gravity scale of 1.
        /// </summary>
        [SerializeField] public float         _bulletDrag = .01f;
        [SerializeField] [Tooltip("Projectile fired when hit")] private string        _reflectedShotName = "Enemy Rifle";
        private                  bool          _outOfRange           = true;
        /// <summary>
        /// Gun energy refills at _energyRate per second up to _maxGunEnergy, and each shot costs
        /// one unit; with the defaults of 3 and 0.1, an empty gun takes 30 seconds to fill again.
        /// </summary>
        [SerializeField] private float         _maxGunEnergy         = 3;
        [SerializeField] private float         _energyRate        = .1f;
        [SerializeField] private float         _gunEnergy;
        
        

        /// <summary>
        /// Holds a single hit, so each raycast in DetectHero reports only the nearest collider on
        /// the mask, and no memory is allocated per cast.
        /// </summary>
        private readonly RaycastHit2D[] _scanBuffer = new RaycastHit2D[1];

        /// <summary>
        /// Shared by every instance, so each newly spawned enemy gets its own numeric suffix on its
        /// name.
        /// </summary>
        private static int _index;

        private Enemy         _enemy;
        private bool          _isFacingLeft;
        /// <summary>
        /// Begins far above CHASE_TENACITY_TIME, so the enemy does not act as if it had just seen
        /// the hero.
        /// </summary>
        private float         _timeSinceLastSawHero = 99999;
        private BehaviorState _nextBehavior;
        private float         _behaviorTime;
        /// <summary>
        /// Time.fixedTime from the last frame the hero was within OUT_OF_RANGE_SQ; used to work out
        /// _outOfRange.
        /// </summary>
        private float         _inRangeTimeStamp;

        /// <summary>
        /// Last sighted hero position that ApproachHero moves toward; it only changes on frames
        /// where a search in that state actually sees the hero.
        /// </summary>
        private Vector3      _approachTargetPosition;

        // caches
        private Rigidbody2D  _rbody;
        private Animator     _animator;
        private SpriteRenderer _sprite;

        
        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            _animator = GetComponent<Animator>();
            _rbody = GetComponent<Rigidbody2D>();
            _sprite = GetComponent<SpriteRenderer>();
            
            // Face and PropertiesChanged are hooked up once for the object's lifetime, while the
            // handlers in OnEnable are removed whenever the component is disabled.
            _enemy.Face              += Face;
            _enemy.PropertiesChanged += PropertiesChanged;

            // Restored enemies keep their saved name; only enemies that were not loaded get the "
            // N" suffix from the static counter.
            if (!_wasLoaded)
            {
                GameObject go = gameObject;
                go.name = go.name + " " + _index++;
            }
        }

        private void OnEnable()
        {
            _enemy.updateMovement += UpdateMovement;
            _enemy.CollisionEntered += CollisionEntered;
            _enemy.CollisionStayed += CollisionStayed;
            _enemy.AdjustDamage += AdjustDamage;
        }

        private void OnDisable()
        {
            _enemy.updateMovement -= UpdateMovement;
            _enemy.CollisionEntered -= CollisionEntered;
            _enemy.CollisionStayed -= CollisionStayed;
            _enemy.AdjustDamage -= AdjustDamage;
        }

        private void Start()
        {
            // DetectHero reads Enemy.Eye for its view direction and FiringSource for its ray
            // origin, so both are pointed at this enemy's eye transform.
            _enemy.Eye = _eye.gameObject;
            _enemy.FiringSource = _eye.gameObject;

            // Clears any state set in the inspector so every enemy starts idle, calm, with no
            // attack in progress, and with walking and aiming animations off.
            _currentBehavior = BehaviorState.Idle;
            _behaviorTime = 0;
            _aggro = false;

            _isAttacking = false;
            
            _timeSinceLastSawHero = 99999f;
            // With an AttackRange of 10 this gives 8, which squares to 64.
            _startAttackRangeSq   = _enemy.AttackRange * .8f;
            _startAttackRangeSq   *= _startAttackRangeSq;

            _isMoving   = false;
            _isWalking  = false;
            _animator.SetBool("Walk", false);
            _animator.SetBool("Aim", false);
            _animator.ResetTrigger("Fire");
            _enemy.IgnoreZeroG = false;
            _enemy.ForceGravity = true;
        }

        private Vector2 _lastKnownHeroPosition;
        private bool _canSeeHero;

        public Vector2 LastKnownHeroPosition => _lastKnownHeroPosition;

        private void Update()
        {
            // Nothing runs while a level is loading, after death, or while the squared distance to
            // the player is above 500.
            if (GameplayManager.instance.IsLevelLoading) return;
            if (_enemy.IsDead) return;
            
            if (_enemy.RangeToPlayerSq > 500) return;
   
            _timeSinceLastSawHero += Time.deltaTime;
            
            if (_enemy.RangeToPlayerSq < OUT_OF_RANGE_SQ)
            {
                // Records when the hero was last close enough; _outOfRange turns true once more
                // than 0.1 s of fixed time has passed since then.
                _inRangeTimeStamp = Time.fixedTime;

                // When the hero comes back into range, a sighting is attempted first so the
                // saw-hero timer and last known position are fresh, and the state is then forced
                // straight to Idle without waiting for Behave.
                if (_currentBehavior == BehaviorState.OutOfRange)
                {
                    DetectHero();

                    EndState(_currentBehavior);
                    _currentBehavior = BehaviorState.Idle;
                    _nextBehavior    = BehaviorState.Idle;
                    BeginState(_currentBehavior);
                }
            }

            _outOfRange = Time.fixedTime - _inRangeTimeStamp > TIME_TIL_OUT_OF_RANGE;
            if (_currentBehavior == BehaviorState.OutOfRange) return;
            
            // Energy can end slightly above the maximum because the step is added before any
            // clamp; every check only asks whether energy is at or above the maximum.
            if (_gunEnergy < _maxGunEnergy)
            {
                _gunEnergy += _energyRate * Time.deltaTime;
            }

            UpdateBehavior(Time.deltaTime);
            SetUpAnimations();
        }

        private void UpdateBehavior(float deltaTime)
        {
            // in zero-g, still pull the body down with the default gravity
            if (Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon)
            {
                // This runs in Update instead of FixedUpdate, so the force is scaled by deltaTime
                // / fixedDeltaTime; the forces added by all frames within one physics step then
                // sum to about one full step of default gravity. For example, at 120 fps with a
                // 0.02 s fixed step, each frame adds about 0.42 of the force.
                _rbody.AddForce(GameplayManager.instance.DefaultGravity * (deltaTime / Time.fixedDeltaTime));
            }

            Behave(deltaTime);
            
            float xSpeed = Mathf.Abs(_rbody.velocity.x);
            // WalkSpeed is only written while moving, so the animator keeps its last value when
            // the body stops; with MonsterSpeed 2 and x speed 3 it becomes 1.5.
            if (xSpeed > 0.001f)
            {
                _animator.SetFloat("WalkSpeed", xSpeed / _enemy.MonsterSpeed);
            } 
        }

        private void PropertiesChanged()
        {
        }
        
        private void SetUpAnimations()
        {
            // Walking and facing follow the horizontal velocity, with a 0.01 dead zone so a
            // resting body keeps its current facing.
            _animator.SetBool("Walk", Mathf.Abs(_rbody.velocity.x) > 0.01f);

            if (Mathf.Abs(_rbody.velocity.x) <= 0.01f) return;
            
            if (_rbody.velocity.x < -0.01f)
            {
                OrientShell(true);
            }
            else if (_rbody.velocity.x > 0.01f)
            {
                OrientShell(false);
            }
        }
        
        /// <summary>
        /// Direction changes smaller than 0.1 on x are ignored, so a near-vertical facing vector
        /// does not flip the sprite.
        /// </summary>
        private void Face(Vector3 facing)
        {
            if (facing.x < -.1)
            {
                OrientShell(true);
            }
            else if (facing.x > .1)
            {
                OrientShell(false);
            }
        }

        private void OrientShell(bool isLeft)
        {
            // The eye and barrel offsets are negated on every change, so they swap between the
            // authored position and its mirror; returning early when nothing changes keeps the
            // offsets matched with _isFacingLeft.
            if(_isFacingLeft == isLeft) return;
            _isFacingLeft = isLeft;

            if (isLeft)
            {
                _sprite.flipX      = true;
                _eye.localPosition = new Vector3(-_eye.localPosition.x,       _eye.localPosition.y, _eye.localPosition.z);
                _gunBarrel.localPosition = new Vector3(-_gunBarrel.localPosition.x, _gunBarrel.localPosition.y, _gunBarrel.localPosition.z);
            }
            else
            {
                _sprite.flipX            = false;
                _eye.localPosition = new Vector3(-_eye.localPosition.x,       _eye.localPosition.y, _eye.localPosition.z);
                _gunBarrel.localPosition = new Vector3(-_gunBarrel.localPosition.x, _gunBarrel.localPosition.y, _gunBarrel.localPosition.z);
            }
        }

        private void SetAim(float angle)
        {
        }

        private void Idle_Begin()
        {
        }
        
        private BehaviorState Idle_Update(float deltaTime)
        {
            bool see = false;
            // Sight checks are limited to one every IDLE_SEARCH_INTERVAL; see stays false on
            // frames without a check.
            _timeToSearchAgain -= deltaTime;
            if (_timeToSearchAgain < 0f)
            {
                _timeToSearchAgain = IDLE_SEARCH_INTERVAL;
                see                = DetectHero();
            }
            
            Vector2 vecToHero;
            if (see) vecToHero = _enemy.VecToHero;
            else     vecToHero = _lastKnownHeroPosition - (Vector2)transform.position;

            if (see)
            {
                // A zero timer makes the next idle frame search again, so the enemy keeps checking
                // every frame while it can see the hero.
                _timeToSearchAgain = 0;
                _enemy.Alerted();
                _enemy.FaceHero();
                
                // Decision order once the hero is visible: beyond attack range means approach, a
                // full gun means attack, beyond 80% of attack range but outside melee range means
                // approach, and otherwise the enemy waits and lets energy refill.
                if (_enemy.RangeToPlayerSq > _enemy.AttackRangeSq)
                {
                    return BehaviorState.ApproachHero;
                }

                bool tooCloseToShoot = _enemy.RangeToPlayerSq < _enemy.MeleeRangeSq;
                if (_gunEnergy >= _maxGunEnergy)
                {
                    return BehaviorState.Attacking;
                }
                
                if (_enemy.RangeToPlayerSq > _startAttackRangeSq && !tooCloseToShoot)
                {
                    return BehaviorState.ApproachHero;
                }
             
                return BehaviorState.Idle;
            }

            if (_aggro)
            {
                // An aggro enemy that has lost sight of the hero keeps acting on the hero's live
                // position for up to CHASE_TENACITY_TIME seconds after its last sighting, and then
                // calms down.
                if (_timeSinceLastSawHero < CHASE_TENACITY_TIME)
                {
                    var vectorToHero = (Vector2)(_enemy.HeroPosition - transform.position);
                    var eyeRight     = (Vector2)_enemy.Eye.transform.right;
                    // The eye's right vector does not mirror with the sprite, so its x is negated
                    // when facing left before testing whether the hero is in front.
                    if (_isFacingLeft) eyeRight.x = -eyeRight.x;
                    var isFacing     = Vector2.Dot(eyeRight, vectorToHero.normalized) >= 0f;
                    if (!isFacing)
                    {
                        _enemy.FaceHero();
                        return BehaviorState.Idle;
                    }

                    // The distance here uses the last known position, while the facing test above
                    // uses the hero's current position.
                    float sqrMagnitude = vecToHero.sqrMagnitude;
                    if (sqrMagnitude < _enemy.MeleeRangeSq && _gunEnergy >= _maxGunEnergy)
                    {
                        return BehaviorState.Attacking;
                    }

                    if (sqrMagnitude > _enemy.MeleeRangeSq)
                    {
                        return BehaviorState.ApproachHero;
                    }
                 
                    if (_gunEnergy >= _maxGunEnergy)
                    {
                        return BehaviorState.Attacking;
                    }
                    
                    return BehaviorState.Idle;
                }
                else
                {
                    _aggro = false;
                }
            }

            if (_outOfRange)
            {
                _aggro = false;
                return BehaviorState.OutOfRange;
            }

            // The wander pause counts down only in Idle; Wander_End sets it again, so the enemy
            // waits PauseTime between walks.
            _wanderPauseTime -= deltaTime;
            if (_wanderPauseTime <= 0)
            {
                return BehaviorState.Wander;
            }
            else
            {
                return BehaviorState.Idle;
            }
        }
        
        private void Idle_End()
        {
        }

        private void Wander_Begin()
        {            
            // Picks a fresh destination each time wandering begins.
            _enemy.ChooseNewWanderingPoint(0f);
        }

        private BehaviorState Wander_Update(float deltaTime)
        {
            _timeToSearchAgain -= deltaTime;
            if (_timeToSearchAgain < 0f)
            {
                _timeToSearchAgain = IDLE_SEARCH_INTERVAL;
                // A sighting hands control back to Idle, which makes the approach or attack
                // decision.
                if (DetectHero())
                {
                    return BehaviorState.Idle;
                }
            }

            // When Enemy.Wander() returns true the walk is over, and the enemy goes back to Idle,
            // or to OutOfRange if the hero is no longer near.
            if (_enemy.Wander())
            {
                if (!_outOfRange)
                {
                    return BehaviorState.Idle;
                }

                return BehaviorState.OutOfRange;
            }
            
            return BehaviorState.Wander;
        }
        
        private void Wander_End()
        {
            // Sets the idle pause before the next walk and stops the body, on every exit from
            // Wander including a sighting.
            _wanderPauseTime = _enemy.PauseTime;
            _enemy.Stop();
        }

        private void ApproachHero_Begin()
        {
            // Makes the first ApproachHero frame search right away instead of waiting out a
            // leftover idle timer.
            _timeToSearchAgain = 0;
        }

        private BehaviorState ApproachHero_Update(float deltaTime)
        {
            _timeToSearchAgain -= deltaTime;
            bool see = false;
            if (_timeToSearchAgain <= 0f)
            {
                _timeToSearchAgain = APPROACH_SEARCH_INTERVAL;
                see                = DetectHero();
                if (see)
                {
                    _approachTargetPosition = _lastKnownHeroPosition;
                }
            }

            // Gives up when the hero has not been seen for CHASE_TENACITY_TIME seconds, even
            // though the target position is still stored.
            if (_timeSinceLastSawHero > CHASE_TENACITY_TIME)
            {
                return BehaviorState.Idle;
            }
            
            var vec = (Vector2)(_approachTargetPosition - transform.position);
            float sqrMagnitude = vec.sqrMagnitude;
                
            // An attack starts only on a frame where a search just saw the hero, the target is
            // within 80% of attack range, and the gun is full; otherwise the enemy keeps closing
            // in.
            var shouldShoot = sqrMagnitude <= _startAttackRangeSq;
            if (see && shouldShoot && _gunEnergy >= _maxGunEnergy)
            {
                _enemy.leftZone = false;
                _timeToSearchAgain = 0;
                return BehaviorState.Attacking;
            }
            
            // Stops the approach at melee distance, or after CHASE_TENACITY_TIME seconds in this
            // state, so Idle can decide again.
            if (sqrMagnitude <= _enemy.MeleeRangeSq
                || _behaviorTime > CHASE_TENACITY_TIME)
            {
                _timeToSearchAgain = 0;
                return BehaviorState.Idle;
            }
            
            Face((Vector3)vec);
            _enemy.leftZone = false;

            // The raw offset vector is passed in, so its length is not normalised here.
            _enemy.MoveInDirection(vec.x, vec.y, RUN_MULTIPLIER, RUN_ZEROG_MULTIPLIER, RUN_HIG_MULTIPLIER);
            return BehaviorState.ApproachHero;
        }
        
        private void ApproachHero_End()
        {
        }
 
        private void Attacking_Begin()
        {
            // The attack stays active until Attacking_AimDropped clears _isAttacking;
            // Attacking_Update only reads that flag.
            _isAttacking = true;
            
            if (DetectHero() && _enemy.RangeToPlayerSq <= _enemy.AttackRangeSq)
            {
                _enemy.FaceHero();
            }
            
            _enemy.Stop();

            // Each attack picks one of the three AttackType values with equal chance.
            var attackTypes = Enum.GetValues(typeof(AttackType));
            _attackType = (AttackType)attackTypes.GetValue(UnityEngine.Random.Range(0, attackTypes.Length));
            _fireCount = 0;
            _animator.SetBool("Aim", true);
        }

        private BehaviorState Attacking_Update(float deltaTime)
        {
            // Attacking has no timeout of its own, so leaving it depends on Attacking_AimDropped
            // being called.
            return _isAttacking ? BehaviorState.Attacking : BehaviorState.Idle ;
        }
        
        private void Attacking_End()
        {
        }

        private Vector3 Attacking_GetFireVec()
        {
            // Sets y to 1 without normalising; for an unrotated body, right is (1,0,0), which
            // gives (1,1,0), a 45° upward shot, mirrored to (-1,1,0) when facing left.
            Vector3 vec = transform.right;
            vec.y = 1f;
            
            if (_isFacingLeft)
            {
                vec.x = -vec.x;
            }

            return vec;
        }
        
        /// <summary>
        /// Starts the volley: spends one energy, counts the first shot and fires the Fire trigger.
        /// </summary>
        private void Attacking_AimComplete()
        {
            _gunEnergy--;
            _fireCount++;
            _animator.SetTrigger("Fire");
        }

        private void Attacking_FireLaunchProjectile()
        {
            Vector3 vec       = Attacking_GetFireVec();
            Vector3 shootFrom = _gunBarrel.position;
            BulletBehavior bullet = GameplayManager.instance.BulletPool.GetBullet(_bulletName, shootFrom);

            bullet.GetComponent<Rigidbody2D>().drag = _bulletDrag;
            bullet.GetComponent<Rigidbody2D>().gravityScale = 1;
            // The spread types scale bullet speed by shot number n from 1 to 3: Short uses n/3,
            // giving 1/3, 2/3 and full speed; Long uses (4-n)/3, giving full speed, then 2/3, then
            // 1/3. Standard keeps the pool's speed.
            switch (_attackType)
            {
                case AttackType.Attack_Spread_Short:
                    bullet.BulletSpeed *= _fireCount/3f;
                    break;
                case AttackType.Attack_Spread_Long:
                    bullet.BulletSpeed *= (3-_fireCount+1) / 3f;
                    break;
                case AttackType.Attack_Standard:
                    break;
            }

            if (ShotSoundEvents.Length > 0)
            {
                AudioManager.PlayRandomSFX(ShotSoundEvents, gameObject);
            }

            // The enemy's own velocity is passed along with the direction and the enemy's damage.
            bullet.ShootBullet(vec, GetComponent<Rigidbody2D>().velocity, _enemy.Damage);
        }

        private AttackType _attackType;
        private int _fireCount;
        /// <summary>
        /// Each call fires again while fewer than ShotsPerAttack shots have gone; together with
        /// Attacking_AimComplete, fireCount goes 1, 2, 3 and energy drops by 3 in all before Aim is
        /// cleared.
        /// </summary>
        private void Attacking_FireComplete()
        {
            if (_fireCount < ShotsPerAttack)
            {
                _fireCount++;
                _gunEnergy--;
                _animator.SetTrigger("Fire");
            }
            else
            {
                _animator.SetBool("Aim", false);
            }
        }

        private bool _isAttacking;
        private void Attacking_AimDropped()
        {
            _isAttacking   = false;
        }

        private void OutOfRange_Begin()
        {
        }

        private BehaviorState OutOfRange_Update(float deltaTime)
        {
            return BehaviorState.OutOfRange;
        }

        private void OutOfRange_End()
        {
        }
        

        /// <summary>
        /// BeginState, UpdateState and EndState send each state to its own methods; OutOfRange has
        /// no work in any of them.
        /// </summary>
        private void BeginState(BehaviorState state)
        {
            switch (state)
            {
                case BehaviorState.Idle:
                    Idle_Begin();
                    break;
                case BehaviorState.ApproachHero:
                    ApproachHero_Begin();
                    break;
                case BehaviorState.Attacking:
                    Attacking_Begin();
                    break;
                case BehaviorState.OutOfRange:
                    OutOfRange_Begin();
                    break;
                case BehaviorState.Wander:
                    Wander_Begin();
                    break;
                
            }
        }

        private void UpdateState(BehaviorState state, float deltaTime)
        {
            switch (state)
            {
                case BehaviorState.Idle:
                    _nextBehavior = Idle_Update(deltaTime);
                    break;
                case BehaviorState.ApproachHero:
                    _nextBehavior = ApproachHero_Update(deltaTime);
                    break;
                case BehaviorState.Attacking:
                    _nextBehavior = Attacking_Update(deltaTime);
                    break;
                case BehaviorState.OutOfRange:
                    _nextBehavior = OutOfRange_Update(deltaTime);
                    break;
                case BehaviorState.Wander:
                    _nextBehavior = Wander_Update(deltaTime);
                    break;
            }
        }

        private void EndState(BehaviorState state)
        {
            switch (state)
            {
                case BehaviorState.Idle:
                    Idle_End();
                    break;
                case BehaviorState.ApproachHero:
                    ApproachHero_End();
                    break;
                case BehaviorState.Attacking:
                    Attacking_End();
                    break;
                case BehaviorState.OutOfRange:
                    OutOfRange_End();
                    break;
                case BehaviorState.Wander:
                    Wander_End();
                    break;
            }
        }
        
        private void Behave(float deltaTime)
        {
            // The state chosen by the previous UpdateState call is applied here, so a change takes
            // effect one frame later: the old state's End runs, the time in state resets, the new
            // state's Begin runs, and the new state then updates in the same frame.
            if (_nextBehavior != _currentBehavior)
            {
                EndState(_currentBehavior);
                _currentBehavior = _nextBehavior;
                _behaviorTime    = 0;
                BeginState(_currentBehavior);
            }

            UpdateState(_currentBehavior, deltaTime);
            _behaviorTime += deltaTime;
        }

        
        /// <summary>
        /// Returns the incoming damage unchanged; for bullet hits above 0.1 it also launches a fan
        /// of reflected shots as a side effect.
        /// </summary>
        public float AdjustDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (damage <= 0.1) return damage;
            
            if (damageType == DamageType.Bullet)
            {
                // Unit vector from the body's centre of mass toward the shooter; the fan is
                // centred on it.
                Vector2 vec = sourcePosition - _rbody.worldCenterOfMass;
                vec.Normalize();
            
                Vector3 offset = sourcePosition;

                // Shot count grows as health drops: at full health the ratio is 1, giving 3 shots
                // 30° apart (at -30, 0 and +30); at zero health it gives 8 shots about 8.6° apart,
                // always covering 60° in all.
                float rand = (1.0f - (_enemy.CurrentHealth / _enemy.MaxHealth)) * 5 + 3;
                
                float angleSep = 60f / ((int)rand - 1);
                float curAngle = -30;

                for (int i=0; i<(int)rand; i++)
                {
                    Vector2 offsetVec = Quaternion.Euler(0, 0, curAngle) * vec;
                    curAngle += angleSep;
                    
                    // The reflected shots spawn at the shooter's position and fly with no drag,
                    // almost no gravity, 1.5 times the pool's speed and 0.5 damage.
                    BulletBehavior bullet = GameplayManager.instance.BulletPool.GetBullet(_reflectedShotName, offset);
                    bullet.GetComponent<Rigidbody2D>().drag = 0;
                    bullet.GetComponent<Rigidbody2D>().gravityScale = .01f;
                    bullet.BulletSpeed *= 1.5f;

                    bullet.ShootBullet(offsetVec, GetComponent<Rigidbody2D>().velocity, .5f);
                }
            }

            return damage;
        }

        public void TookDamage()
        {
            // Only the first hit while calm alerts the enemy and turns it; later hits while aggro
            // change nothing here.
            if (_aggro == false)
            {
                _aggro = true;
                _enemy.leftZone        = false;
                _enemy.Alerted();
                _enemy.FaceHero();
            }
        }

        private void OnTriggerEnter2D(Collider2D c)
        {
            // Stopper zones only mark the enemy as having left its zone while it is calm.
            if (_aggro) return;
            
            if (c.CompareTag("MONSTER_STOPPER"))
            {
                _enemy.leftZone = true;
            }
        }
        
        private bool _isMoving;
        private bool _isWalking;

        /// <summary>
        /// When the enemy reports movement, the Walk animation follows whether horizontal speed is
        /// between 0.01 and MonsterSpeed. When it reports stopping, velocity is zeroed once and
        /// walking is cleared, and nothing more happens until movement starts again.
        /// </summary>
        private void UpdateMovement(bool isMoving)
        {
            if (isMoving)
            {
                bool bIsMoving = Mathf.Abs(_rbody.velocity.x) >= 0.01f;
                bool bIsWalking = bIsMoving && Mathf.Abs(_rbody.velocity.x) <= _enemy.MonsterSpeed;
                
                _isMoving = bIsMoving;

                if (_isWalking != bIsWalking)
                {
                    _isWalking = bIsWalking;
                    _animator.SetBool("Walk", bIsWalking);
                }
                return;
            }
            
            if (_isMoving == false) return;
            
            _rbody.velocity = Vector2.zero;

            if (_isWalking)
            {
                _animator.SetBool("Walk", false);
                _isWalking = false;
            }

            if (_isMoving)
            {
                _isMoving = false;
            }
        }

        /// <summary>
        /// Beyond the range and field-of-view checks, the hero counts as seen if the nearest hit on
        /// a ray toward the body, then the head, then the feet is tagged Player; later rays are
        /// only cast when the earlier ones fail.
        /// </summary>
        public bool DetectHero()
        {
            // Cheap distance test first, so raycasts only happen when the hero is within
            // NearbyRange.
            if (_enemy.RangeToPlayerSq >= _enemy.NearbyRangeSq) return false;
            
            var aimVec = _enemy.Eye != null ?
                (Vector2)_enemy.Eye.transform.right : 
                (Vector2)transform.right;
            
            if(_isFacingLeft)
            {
                aimVec.x = -aimVec.x;
            }

            var angle = Vector2.Angle(_enemy.VecToHero, aimVec);
            // Vector2.Angle never returns a negative value, so this rejects any hero at
            // HalfFieldOfView or more away from the eye's forward direction.
            if (Mathf.Abs(angle) >= Enemy.HalfFieldOfView) return false;

            bool visible = false;
            Vector2 origin = _enemy.FiringSource != null ? (Vector2)_enemy.FiringSource.transform.position : (Vector2)transform.position;
            Vector2 dir = (GameplayManager.instance.Player.BodyPosition - origin).normalized;
            if (Physics2D.RaycastNonAlloc(origin, dir, _scanBuffer, _enemy.NearbyRange, Layers.ENEMY_TARGET_LAYER_MASK) > 0)
            {
                //check first hit
                var hit = _scanBuffer[0];
                if (hit.collider != null) visible = hit.collider.CompareTag("Player");
            }
            if (!visible)
            {
                dir = (GameplayManager.instance.Player.HeadPosition - origin).normalized;
                if (Physics2D.RaycastNonAlloc(origin, dir, _scanBuffer, _enemy.NearbyRange, Layers.ENEMY_TARGET_LAYER_MASK) > 0)
                {
                    //check first hit
                    var hit = _scanBuffer[0];
                    if (hit.collider != null) visible = hit.collider.CompareTag("Player");
                }
            }
            if (!visible)
            {
                dir = (GameplayManager.instance.Player.FootPosition - origin).normalized;
                if (Physics2D.RaycastNonAlloc(origin, dir, _scanBuffer, _enemy.NearbyRange, Layers.ENEMY_TARGET_LAYER_MASK) > 0)
                {
                    //check first hit
                    var hit = _scanBuffer[0];
                    if (hit.collider != null) visible = hit.collider.CompareTag("Player");
                }
            }

            // Only a success updates the sighting time and the last known position; a failed check
            // leaves the old values in place.
            if (visible)
            {
                _timeSinceLastSawHero = 0;
                _lastKnownHeroPosition = _enemy.HeroPosition;
            }

            return visible;
        }
        
        private void CollisionEntered(Collision2D collision)
        {
            if (_enemy == null) return;

            // Touching the hero deals contact damage through GameplayManager on the first contact
            // and, while within squared range 500, on every frame the contact stays.
            if (collision.gameObject.layer == Layers.HERO && !_enemy.IsDead)
            {
                GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
            }
        }
        
        private void CollisionStayed(Collision2D collision)
        {
            if (_enemy == null) return;
            if (_enemy.RangeToPlayerSq > 500) return;
            
            if (collision.gameObject.layer == Layers.HERO && !_enemy.IsDead)
            {
                GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
            }
        }

        public int  SaveVersion  => 1;

        private bool _wasLoaded;
        public string Save()
        {
            // The saved data is a fixed string that Restore does not read; restoring only records
            // that the object came from a save.
            return "Heavy";
        }

        public void Restore(int version, string data)
        {
            // Awake checks this flag to leave the object's name as it is.
            _wasLoaded = true;
        }

        /// <summary>
        /// Turns forced gravity back on after a load, as Start does for new enemies.
        /// </summary>
        public void PostRestore()
        {
            _enemy.ForceGravity = true;
        }
    }
} // namespace GallaLia
