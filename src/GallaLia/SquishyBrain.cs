/*
 * Runs a ground enemy's behavior as a frame-driven state machine. The states cover idle, wander,
 * move, attack, rolling, run, uncontrolled and out-of-range, and it works through the Enemy
 * component on the same object, whose events it subscribes to. Update ticks the sight timers,
 * checks player range and gravity, recovers the shield and then calls Behave. Behave either runs
 * the End/Begin pair of a queued transition or runs the current state's Update, whose returned
 * state is queued in _transitionToState for the next frame. Attacks spend shot charge, set a fire
 * direction and trigger the "Fire" animation, and the FireWindUpComplete and FireCoolDownComplete
 * hooks spawn the pooled bullet and pick the follow-up state. Save and Restore write and read the
 * fields as comma-joined SaveUtils entries whose keys are shortened to positions in SaveKeyLookup.
 */
namespace GallaLia
{
    using System;
    using System.Collections.Generic;
    using FMODUnity;
    using GallaLia.Data;
    using UnityEngine;

    /// <summary>
    /// Unity adds an Enemy if one is missing, so the GetComponent&lt;Enemy&gt; in Awake finds one
    /// and the event subscriptions below have a target.
    /// </summary>
    [RequireComponent(typeof(Enemy))]
    public class SquishyBrain : MonoBehaviour, ISavedComponent
    {
        /// <summary>
        /// Rolling_Update re-checks stair contact only when _rollTime reaches this value and then
        /// resets it. Leaving the stairs needs two such checks in a row (first Stopping, then
        /// Move), so a roll continues about 0.5 to 1 second after the stairs end.
        /// </summary>
        private const float RollCheckInterval = 0.5f;

        /// <summary>
        /// Both components are sqrt(0.5), about 0.7071, so the vector has length 1 at 45 degrees.
        /// GetFireVec returns it for the Angle direction, and FireWindUpComplete mirrors its x when
        /// facing left.
        /// </summary>
        private static readonly Vector3 Angle45 = new Vector3(Mathf.Sqrt(0.5f), Mathf.Sqrt(0.5f), 0.0f);

        /// <summary>
        /// BeginState, UpdateState and EndState have no case for OutOfRange or NumStates, so
        /// entering or leaving OutOfRange runs no handlers. Update alone wakes the squishy from it.
        /// </summary>
        private enum BehaviorState : int
        {
            OutOfRange, // Player is far away; stays still
            Uncontrolled, // Falling or otherwise not on the ground
            Idle, // Waits, then attacks or wanders.
            Wander, // Wanders to a chosen point.
            Move, // Moving towards the player's last known location
            Attack, // Attack the player
            Rolling, // Rolls over stairs.
            Run, // Flees the player
            NumStates,
        }

        /// <summary>
        /// PickRandomFireDirection draws uniformly over these values, so each has a one-in-three
        /// chance. GetFireAngle maps Up, Ahead and Angle to 90, 0 and 45 degrees.
        /// </summary>
        private enum FireDirection : int
        {
            Up,
            Ahead,
            Angle
        }
        /// <summary>
        /// Passed to BulletPool.GetBullet to choose which pooled bullet kind is spawned at the
        /// launch anchor.
        /// </summary>
        [SerializeField] private string _bulletName = "SmlEnemy";
        /// <summary>
        /// Cap on _shotCharge. Each attack costs 1, so 1.5 allows one shot plus a half-refilled
        /// next one. For example, after firing from 1.5 the charge is 0.5, and at rate 1 it reaches
        /// 1 about 0.5 s after the 0.5 s cooldown ends.
        /// </summary>
        [SerializeField] private float _shotMaxCharge = 1.5f;
        /// <summary>
        /// Charge only accrues in UpdateBehavior once _shotCooldown has run down to zero or below.
        /// </summary>
        [SerializeField][Tooltip("Rate at which shots recharge. Fire rate per-second.")] private float _shotChargeRate = 1.0f;
        /// <summary>
        /// The six drag/speed values are applied per fire direction in FireWindUpComplete under
        /// normal gravity. In zero gravity every shot uses _bulletSpeedForward1G with zero drag.
        /// </summary>
        public float _bulletDragForward1G = 0.01f;
        public float _bulletSpeedForward1G = 10.0f;
        public float _bulletDragAngled1G = 0.01f;
        public float _bulletSpeedAngled1G = 30.0f;
        public float _bulletDragUp1G = 0.01f;
        public float _bulletSpeedUp1G = 30.0f;
        /// <summary>
        /// Both limits are squared distances: 75 is about 8.66 units and 289 is 17 units. Idle and
        /// Wander only consider attacking a visible player inside 17 units, and Attack_Begin picks
        /// Ahead below 8.66 units and Angle between the two.
        /// </summary>
        private float _minAngleShotRangeSq = 75f;
        private float _maxAngleShotRangeSq = 289f;
        /// <summary>
        /// Reused buffer for CheckCanSeePlayer. Only element 0 is examined, so the player counts as
        /// seen only when it is the first result.
        /// </summary>
        private RaycastHit2D[] _castResults = new RaycastHit2D[4]; //For the RaycastNonAlloc
        /// <summary>
        /// Attack_Begin changes this only when one of its angle/range cases matches, otherwise the
        /// previous direction carries over to the next shot.
        /// </summary>
        private FireDirection _fireDirection = FireDirection.Angle;

        /// <summary>
        /// Serves as both the origin of the sight ray and the bullet spawn point, so line of sight
        /// is tested from where the shot leaves.
        /// </summary>
        [SerializeField] private Transform _launchAnchor;

        /// <summary>
        /// Starting at 600 s means CheckCanSeePlayer's one-second shortcut can't report a sighting
        /// before a real raycast has happened. Restore sets both timers the same way.
        /// </summary>
        private float _timeSinceLastSawPlayer = 600f; // Just to ensure one last look
        private float _timeSinceLastSightCheck = 600f; // Ensure a look

        /// <summary>
        /// Face is hooked here rather than in OnEnable, so Enemy's Face event reaches this brain
        /// even while it is disabled.
        /// </summary>
        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            _enemy.Face += Face;
            // _index is static and shared by all squishies, so each fresh one gets a distinct
            // numbered name. Restore sets _wasLoaded, which skips the suffix for loaded ones.
            if (!_wasLoaded)
            {
                gameObject.name += " " + _index++;
            }
        }

        /// <summary>
        /// Paired with OnDisable so that movement, collision and damage callbacks reach this brain
        /// only while it is enabled. Each += must keep a matching -=, or handlers would pile up
        /// across enable cycles.
        /// </summary>
        void OnEnable()
        {
            _enemy.updateMovement += UpdateMovement;
            _enemy.CollisionEntered += CollisionEntered;
            _enemy.CollisionStayed += CollisionStayed;
            _enemy.AdjustDamage += AdjustDamage;
        }

        void OnDisable()
        {
            _enemy.updateMovement -= UpdateMovement;
            _enemy.CollisionEntered -= CollisionEntered;
            _enemy.CollisionStayed -= CollisionStayed;
            _enemy.AdjustDamage -= AdjustDamage;
        }

        /// <summary>
        /// Current and pending state both start as Uncontrolled, so the first Behave call runs
        /// Uncontrolled_Update directly instead of a transition, and landing then leads to Idle.
        /// </summary>
        void Start()
        {
            _currentBehavior = BehaviorState.Uncontrolled;
            _transitionToState = BehaviorState.Uncontrolled;
            _behaviorTime = 0.0f;
            _aggro = false;
            _animator = GetComponent<Animator>();
            _rbody = GetComponent<Rigidbody2D>();

            // Clears animator parameters that may linger on a reused or restarted object, so no
            // stale fire or motion animation plays.
            _animator.ResetTrigger("Fire");
            _animator.SetFloat("VelX", 0.0f);
            _animator.SetFloat("VelY", 0.0f);
            _animator.SetBool("On Ground", false);
            
            // The shield starts full. With a max of 0 the charge stays 0, and AdjustDamage then
            // passes damage straight through.
            _shieldCurrentCharge = _shieldMaxCharge;
            if (_shield)
            {
                _shield.SetActive(_shieldCurrentCharge > Mathf.Epsilon);
            }
        }

        /// <summary>
        /// Order matters: timers and range first, then the OutOfRange early return, then shield,
        /// gravity, state machine, and finally animator parameters from the velocity the states
        /// just set.
        /// </summary>
        void Update()
        {
            if (GameplayManager.instance.IsLevelLoading)
            {
                return;
            }

            // A dead squishy must not run the state machine, since Attack_Begin would still
            // trigger fire animations and spend charge.
            if (_enemy.IsDead)
            {
                // Do nothing if we're dead. Also, don't remove this or the squishy will start firing its gun when it shouldn't!
                return;
            }
            
            // Both timers grow every live frame. CheckCanSeePlayer zeroes them when it raycasts or
            // actually sees the player.
            _timeSinceLastSawPlayer += Time.deltaTime;
            _timeSinceLastSightCheck += Time.deltaTime;
            // This uses the stamp from before the refresh below, so it reflects whether the player
            // was within 30 units more than 0.1 s ago. Wander_Update reads it on arrival to decide
            // whether to go dormant.
            _outOfRange = Time.fixedTime - _inRangeTimeStamp > TIME_TIL_OUT_OF_RANGE;
            // OUT_OF_RANGE_SQ is 900, a 30-unit radius compared in squared form to avoid a square
            // root.
            if (_enemy.RangeToPlayerSq < OUT_OF_RANGE_SQ)
            {
                _inRangeTimeStamp = Time.time;
                // Waking bypasses Behave's one-frame delay. Idle is queued, the empty OutOfRange
                // end runs, Idle_Begin runs, and the current state is set now, so Idle_Update
                // already runs later this frame.
                if (_currentBehavior == BehaviorState.OutOfRange)
                {
                    SetState(BehaviorState.Idle);
                    EndState(_currentBehavior);
                    BeginState(_transitionToState);
                    _currentBehavior = _transitionToState;
                }
            }

            // While dormant nothing else runs, so shield recovery, shot charging, facing and
            // animator updates all pause.
            if (_currentBehavior == BehaviorState.OutOfRange)
            {
                // If the wake-up whatever fails we don't want the squishy making noise.
                if (_enemy.StartDelay < Mathf.Epsilon && !_is0GTransition)
                {
                    _rbody.velocity = Vector3.zero;
                }
                return;
            }

            float deltaTime = Time.deltaTime;
            RecoverShield(deltaTime);
            
            // Zero gravity is detected as |gravity.y| at most 0.1. Leaving it restores the default
            // orientation, and entering it records the current height in coordinateY.
            bool wasFacing0G = _is0G;
            bool isFacing0G = Mathf.Abs(Physics2D.gravity.y) <= 0.1f;
            if (wasFacing0G && !isFacing0G)
            {
                _is0G = false;
                transform.forward = Vector3.forward;
                transform.up = Vector3.up;
            }
            else if (isFacing0G && !wasFacing0G)
            {
                coordinateY = transform.position.y;
                _is0G = true;
            }
            
            // This is the same frame delta as deltaTime above, and it feeds both shot charging and
            // the state's Update.
            UpdateBehavior(Time.deltaTime);

            SetUpAnimations();
        }

        /// <summary>
        /// Recovery is skipped entirely when the rate is 0 or less. Otherwise _timeUntilRecovery,
        /// which AdjustDamage and TookDamage reset to _shieldRecoverDelay, counts down first. Only
        /// then does charge grow at rate × delta, clamped to [0, max]. For example, with delay 1
        /// and rate 2, a drained shield waits 1 s and then regains 2 points per second.
        /// </summary>
        private void RecoverShield(float deltaTime)
        {
            if (_shieldRecoverRate > 0.0f)
            {
                if (_timeUntilRecovery > 0.0f)
                {
                    _timeUntilRecovery -= Time.deltaTime;
                }
                else
                {
                    // The empty state is captured before adding, so SetActive(true) fires on the
                    // tick where the shield refills from nothing, not while it is already up.
                    bool wasNoShields = _shieldCurrentCharge <= 0.0f;
                    _shieldCurrentCharge += deltaTime * _shieldRecoverRate;
                    _shieldCurrentCharge = Mathf.Clamp(_shieldCurrentCharge, 0f, _shieldMaxCharge);
                    if (wasNoShields && _shield)
                    {
                        _shield.SetActive(true);
                    }
                }
            }
        }
        
        /// <summary>
        /// Cooldown and charge run one after the other. Charge rises only once the 0.5 s post-shot
        /// cooldown is spent, and Math.Min keeps it at _shotMaxCharge. CanFire needs both
        /// conditions.
        /// </summary>
        private void UpdateBehavior(float deltaTime)
        {
            if (_shotCooldown > 0)
            {
                _shotCooldown -= deltaTime;
            }
            else
            {
                if (_shotCharge < _shotMaxCharge)
                {
                    _shotCharge += _shotChargeRate * deltaTime;
                    _shotCharge = Math.Min(_shotCharge, _shotMaxCharge);
                }
            }

            Behave(deltaTime);
        }

        /// <summary>
        /// Called after the state update so the animator sees the velocity the state just set. VelX
        /// is a magnitude because facing is handled by the scale flip.
        /// </summary>
        private void SetUpAnimations()
        {
            _animator.SetFloat("Gravity", GameplayManager.instance.Gravity);
            _animator.SetBool("On Ground", _enemy.OnGround);
            _animator.SetFloat("VelX", Mathf.Abs(_rbody.velocity.x));
            _animator.SetFloat("VelY", _rbody.velocity.y);
        }

        /// <summary>
        /// A ±0.1 dead zone on x leaves facing unchanged for near-vertical vectors, so aiming
        /// straight up or down doesn't flip the sprite back and forth.
        /// </summary>
        private void Face(Vector3 facing)
        {
            if (facing.x < -0.1)
            {
                SetFaceLeft(true);
                return;
            }

            if (facing.x > 0.1)
            {
                SetFaceLeft(false);
                return;
            }

            // Don't flip if facing straight up or down.
            return;
        }

        /// <summary>
        /// Facing is stored as the sign of localScale.x. Using Abs keeps repeated calls from
        /// toggling the scale, and the early return skips work when facing is unchanged. Scale
        /// flips also mirror child transforms.
        /// </summary>
        private void SetFaceLeft(bool left)
        {
            if (_isFacingLeft == left)
            {
                return;
            }

            _isFacingLeft = left;

            Vector3 localScale = transform.localScale;
            if (left)
            {
                transform.localScale = new Vector3(Mathf.Abs(localScale.x) * -1f, localScale.y, localScale.z);
            }
            else
            {
                transform.localScale = new Vector3(Mathf.Abs(localScale.x), localScale.y, localScale.z);
            }
        }

        /// <summary>
        /// Vertical counterpart of SetFaceLeft: it mirrors by the sign of localScale.y, guarded by
        /// _isFacingDown.
        /// </summary>
        private void SetFaceDown(bool down)
        {
            if (_isFacingDown == down)
            {
                return;
            }

            _isFacingDown = down;

            Vector3 localScale = transform.localScale;
            if (down)
            {
                transform.localScale = new Vector3(localScale.x, Mathf.Abs(localScale.y) * -1f, localScale.z);
            }
            else
            {
                transform.localScale = new Vector3(localScale.x, Mathf.Abs(localScale.y), localScale.z);
            }
        }

        /// <summary>
        /// This only queues the state. The switch happens on the next Behave call, which runs the
        /// old state's End and the new state's Begin.
        /// </summary>
        private void SetState(BehaviorState newState)
        {
            if (DebugMe)
            {
                Debug.LogFormat("Setting next state from {0} to: {1}", _currentBehavior, newState);
            }
            _transitionToState = newState;
        }

        private void ForceState(BehaviorState newState)
        {
        }

        /// <summary>
        /// Needs the cooldown finished (within 0.001 s) and at least one whole charge unit, which
        /// Attack_Begin deducts.
        /// </summary>
        private bool CanFire()
        {
            return _shotCooldown <= 0.001f && _shotCharge >= 1f;
        }

        /// <summary>
        /// A sighting within the last second is reused without a raycast unless force is set, which
        /// Attack_Begin uses to get a fresh answer. A hit on a Player-tagged collider updates the
        /// sighting time and _lastKnownPlayerLocation.
        /// </summary>
        private bool CheckCanSeePlayer(bool force = false)
        {
            if (!force && _timeSinceLastSawPlayer < 1.0f)
            {
                return true;
            }

            bool couldSee = false;
            
            // We shoot from our launch anchor, so that must be our source.
            Vector3 source = _launchAnchor.position;
            Vector3 targetVec = _enemy.VecToHero;

            // The ray goes from the launch anchor toward the hero, limited to NearbyRange and to
            // the ENEMY_TARGET layer mask, so anything on those layers in between blocks sight.
            int currSpotCount = Physics2D.RaycastNonAlloc(source, targetVec, _castResults, _enemy.NearbyRange, Layers.ENEMY_TARGET_LAYER_MASK);
            if (currSpotCount > 0 && _castResults[0].collider != null && _castResults[0].collider.CompareTag("Player"))
            {
                couldSee = true;
                _timeSinceLastSawPlayer = 0.0f;
                _lastKnownPlayerLocation = _castResults[0].transform.position;
            }

            // This is reset on every real raycast, whether or not the player was seen.
            _timeSinceLastSightCheck = 0.0f;
            return couldSee;
        }

        /// <summary>
        /// Flee reference point read by the rolling branch of Move_Update and by Run_Update. It is
        /// saved and restored with the other fields.
        /// </summary>
        private Vector3 _targetToStayAway;
        /// <summary>
        /// Grows in CollisionStayed by the frame delta while contacts persist with the player
        /// within range.
        /// </summary>
        private float collisionCheckTimer = 0.0f;

        /// <summary>
        /// Only a calm squishy marks itself as having left its zone when it touches a
        /// MONSTER_STOPPER trigger. TookDamage clears leftZone on first aggro.
        /// </summary>
        void OnTriggerEnter2D(Collider2D c)
        {
            if (_aggro)
            {
                return;
            }
            if (c.CompareTag("MONSTER_STOPPER"))
            {
                _enemy.leftZone = true;
            }
        }

        /// <summary>
        /// Stairs are any ground contact whose normal y is below 0.9, meaning a surface tilted more
        /// than about 25.8 degrees from flat.
        /// </summary>
        private bool CheckStairCollision()
        {
            return _enemy.OnGround && _enemy.FootContactNormal.y < 0.9f;
        }

        /// <summary>
        /// Only acts once already in 0G. It kicks the body up with an impulse of 5 and sets
        /// _is0GTransition, which stops the states from zeroing velocity until
        /// TransitionTo0GComplete.
        /// </summary>
        public void TransitionTo0GBegin()
        {
            if (_is0G)
            {
                _rbody.AddForce(Vector2.up * 5.0f, ForceMode2D.Impulse);
                _is0GTransition = true;
            }
        }

        /// <summary>
        /// Cancels only the vertical part of the lift and keeps horizontal drift, then always
        /// clears the transition flag.
        /// </summary>
        public void TransitionTo0GComplete()
        {
            if (_is0GTransition)
            {
                Vector3 force = _rbody.velocity;
                force.y = 0.0f;
                _rbody.velocity = force;
            }
            
            _is0GTransition = false;
        }

        private void Idle_Begin()
        {
            _animator.SetBool("Idle", true);
        }

        /// <summary>
        /// Leaves for Uncontrolled if airborne in normal gravity. Until the Enemy's StartDelay has
        /// elapsed it stays idle and never attacks or wanders. After that, it attacks a visible
        /// player inside 17 units when a shot is ready. Otherwise it wanders once the pause ends,
        /// or attacks while still paused if a shot is ready, even without sight. For example, with
        /// the player 20 units away, full charge and 1 s of pause left, it returns Attack and
        /// Attack_Begin picks a random direction.
        /// </summary>
        private BehaviorState Idle_Update(float deltaTime)
        {
            if (!_enemy.OnGround && !_is0G)
            {
                return BehaviorState.Uncontrolled;
            }

            bool shouldWander = _enemy.StartDelay < Mathf.Epsilon;

            // Idle holds still once active, unless the 0G lift is in progress.
            if (_rbody.velocity.sqrMagnitude > 0.0f)
            {
                if (shouldWander && !_is0GTransition)
                {
                    _rbody.velocity = Vector3.zero;
                }
            }
            
            // Reset facing to the player for the attack stuff (in 0G)
            if (_is0G)
            {
                if (shouldWander)
                {
                    Face(_enemy.VecToHero);
                }
            }

            // The pause is set by Wander_End from Enemy.PauseTime and only counts down here, so a
            // squishy alternates wandering with resting.
            if (_wanderPauseTime > 0.0f)
            {
                _wanderPauseTime -= deltaTime;
            }

            if (CanFire() && _enemy.RangeToPlayerSq < _maxAngleShotRangeSq)
            {
                bool couldSee = CheckCanSeePlayer();
                if (shouldWander && couldSee)
                {
                    return BehaviorState.Attack;
                }
            }
            
            if (shouldWander)
            {
                if (DebugMe && _wanderPauseTime >= 0.0f)
                {
                    Debug.LogFormat("Would wander, but still have {0} pause time.", _wanderPauseTime);
                }

                if (_wanderPauseTime <= 0.0f)
                {
                    return BehaviorState.Wander;
                }
                else if (CanFire())
                {
                    return BehaviorState.Attack;
                }
            }
            
            return BehaviorState.Idle;
        }

        private void Idle_End()
        {
            _animator.SetBool("Idle", false);
        }

        private void Uncontrolled_Begin()
        {
        }

        /// <summary>
        /// Returns to Idle on landing, or straight away in near-zero gravity where it would
        /// otherwise float and never land.
        /// </summary>
        private BehaviorState Uncontrolled_Update(float deltaTime)
        {
            if (_enemy.OnGround)
            {
                return BehaviorState.Idle;
            }

            // Check if we should be in zero-G
            if (Mathf.Abs(Physics2D.gravity.y) < 0.1f)
            {
                return BehaviorState.Idle;
            }

            return BehaviorState.Uncontrolled;
        }

        private void Uncontrolled_End()
        {
        }

        /// <summary>
        /// Picks a new wander point and faces it: left when its own x is greater than the point's
        /// x. The sub-state stays Starting until Anim_MoveEntryComplete moves it to Moving. Setting
        /// VelX to ±2 starts the blend in its walking pose.
        /// </summary>
        private void Wander_Begin()
        {
            _enemy.ChooseNewWanderingPoint(0.0f);
            
            _moveSubState = MoveSubState.Starting;
            bool facingLeft = transform.position.x - _enemy.WanderPoint.x > 0.0f;
            SetFaceLeft(facingLeft);

            // sets up the blend in anims. We know these without needing the source values (for some reason)
            _animator.SetFloat("VelX", facingLeft ? -2.0f : 2.0f);
            // hit the trigger for the state ENTER anims. Hits a trigger!
            _animator.SetTrigger("StartMoving");
        }
        
        /// <summary>
        /// The checks run in order: a Stopped sub-state or 0G returns Idle, and the warm-up keeps
        /// Wander without moving. Stairs push the body along its velocity with a force of 20 and
        /// start Rolling. Arrival then chooses between dormant, aggro attack, visible-player
        /// attack, a fresh point (50%) or stopping. Stopping sets Stopped, so the following frame
        /// returns Idle.
        /// </summary>
        private BehaviorState Wander_Update(float deltaTime)
        {
            // Move to idle state--you know.
            // And update anims accordingly with the above go-round.
            if (_moveSubState == MoveSubState.Stopped)
            {
                return BehaviorState.Idle;
            }
            
            // Transition out of any possibility of wandering in 0G since they don't support it yet.
            if (_is0G)
            {
                return BehaviorState.Idle;
            }
            
            // Since we want a little "warm up" time (to play anims correctly), and to still be walking during it.
            if (_moveSubState != MoveSubState.Moving)
            {
                return BehaviorState.Wander;
            }

            if (CheckStairCollision())
            {
                // sets roll into a loop.
                _rbody.AddForce(_rbody.velocity.normalized * 20.0f, ForceMode2D.Force);
                return BehaviorState.Rolling;
            }

            // If wander hits the destination its done and provides true
            if (_enemy.Wander())
            { // was wander we are done.
                // A player gone for over 0.1 s sends the squishy dormant only at the end of a
                // walk, never mid-route.
                if (_outOfRange)
                {
                    return BehaviorState.OutOfRange;
                }
                else
                {
                    if (_aggro)
                    {
                        return BehaviorState.Attack;
                    }
                    else if (CanFire() && _enemy.RangeToPlayerSq < _maxAngleShotRangeSq && CheckCanSeePlayer())
                    {
                        _moveSubState = MoveSubState.Stopped;
                        _animator.SetFloat("VelX", 0.0f);
                        _animator.SetFloat("VelY", 0.0f);
                        return BehaviorState.Attack;
                    }
                    else
                    {
                        // Next(100) yields 0–99, so this is an even coin flip between another
                        // wander leg and stopping.
                        if (SharedRng.Next(100) < 50)
                        {
                            _enemy.ChooseNewWanderingPoint(0.0f);
                            return BehaviorState.Wander;
                        }

                        _moveSubState = MoveSubState.Stopped;
                        _animator.SetFloat("VelX", 0.0f);
                        _animator.SetFloat("VelY", 0.0f);
                    }
                }
            }
            else
            {
                // While walking, the animator and facing follow the actual velocity. A zero x
                // velocity counts as facing right.
                _animator.SetFloat("VelX", Mathf.Abs(_rbody.velocity.x));
                _animator.SetFloat("VelY", _rbody.velocity.y);
                SetFaceLeft(_rbody.velocity.x < 0.0f);
            }

            return BehaviorState.Wander;
        }

        /// <summary>
        /// Runs on every exit from Wander, including to Attack or Rolling. It arms the idle pause
        /// and zeroes the walk blend so the next state starts from rest.
        /// </summary>
        private void Wander_End()
        {
            _wanderPauseTime = _enemy.PauseTime;
            _moveSubState = MoveSubState.Stopped;
            _animator.SetFloat("VelX", 0.0f);
            _animator.SetFloat("VelY", 0.0f);
        }

        
        /// <summary>
        /// Clears the roll flag, so Move_Update attacks as soon as the player is inside attack
        /// range instead of taking the flee branch.
        /// </summary>
        private void Move_Begin()
        {
            _isRolling = false;
        }

        /// <summary>
        /// Time in the air accumulates in _leftGroundTime until any collision callback zeroes it.
        /// Stairs start Rolling. Beyond attack range in normal gravity it walks toward the last
        /// sighting at speed 3, or stops and idles if sight is lost. In 0G it stops and idles.
        /// Inside attack range it attacks unless rolling, in which case it moves relative to
        /// _targetToStayAway.
        /// </summary>
        private BehaviorState Move_Update(float deltaTime)
        {
            if (!_enemy.OnGround)
            {
                // Don't let go-go gadget arm trigger
                _leftGroundTime += Time.deltaTime;
            }

            if (CheckStairCollision())
            {
                return BehaviorState.Rolling;
            }

            if (_enemy.RangeToPlayerSq > _enemy.AttackRangeSq)
            {
                // Move closer if you haven't seen the hero recently.
                if (!_is0G)
                {
                    if (CheckCanSeePlayer())
                    {
                        Vector3 nextPos = _lastKnownPlayerLocation - transform.position;
                        _enemy.MoveInDirection(nextPos.x, nextPos.y, 1.0f, ATTACK_APPROACH_SPEED, 0.2f);
                    }
                    else
                    {
                        if (!_is0GTransition)
                        {
                            _rbody.velocity = Vector3.zero;
                        }
                        return BehaviorState.Idle;
                    }
                }
                else
                {
                    if (!_is0GTransition)
                    {
                        _rbody.velocity = Vector3.zero;
                    }
                    return BehaviorState.Idle;
                }
            }
            else
            {
                // If we want to FLEE, we should already be sending a message that we've changed this to flee
                if (!_isRolling)
                {
                    return BehaviorState.Attack;
                }

                _enemy.MoveInDirection(-_targetToStayAway.x, _targetToStayAway.y, 1.0f, ATTACK_APPROACH_SPEED, 0.2f);
            }
            Face(_enemy.VecToHero);

            return BehaviorState.Move;
        }
        
        private void Move_End()
        {
        }

        /// <summary>
        /// An airborne squishy in normal gravity returns before firing, so no charge is spent and
        /// Attack_Update switches to Uncontrolled. Otherwise it chooses a direction, sets the blend
        /// angle, stops, triggers "Fire", deducts one charge and starts the 0.5 s cooldown. The
        /// bullet itself spawns later in FireWindUpComplete.
        /// </summary>
        private void Attack_Begin()
        {
            // If the player got into 0G gravity and didn't trigger this check.
            if (!_enemy.OnGround && !_is0G)
            {
                return;
            }

            if (_enemy.RangeToPlayerSq < _maxAngleShotRangeSq)
            {
                if (CheckCanSeePlayer(true))
                {
                    // Dot with up: above 0.9 means within about 25.8 degrees of vertical, giving
                    // Up. A value between -0.2 and 0.2 is within about 11.5 degrees of level,
                    // giving Ahead when closer than 8.66 units. Above -0.5, meaning no more than
                    // 30 degrees below level, gives Angle between 8.66 and 17 units. For example,
                    // a player at (6,1) has range² 37 and dot 0.164, so Ahead. At (10,3) the
                    // range² is 109 and dot 0.287, so Angle. Anything else keeps the previous
                    // direction.
                    float dot = Vector3.Dot(_enemy.VecToHero.normalized, Vector3.up);
                    if (dot > 0.9f)
                    {
                        _fireDirection = FireDirection.Up;
                    }
                    else if (dot > -0.2f && dot < 0.2f && _enemy.RangeToPlayerSq < _minAngleShotRangeSq)
                    {
                        _fireDirection = FireDirection.Ahead;
                    }
                    else if (dot > -0.5f && _enemy.RangeToPlayerSq >= _minAngleShotRangeSq && _enemy.RangeToPlayerSq < _maxAngleShotRangeSq)
                    {
                        _fireDirection = FireDirection.Angle;
                    }
                    
                    Face(_enemy.VecToHero);
                }
                else
                {
                    PickRandomFireDirection();
                }
            }
            else
            {
                PickRandomFireDirection();
            }
            
            float fireAngle = GetFireAngle();
            _animator.SetFloat("FireAngle", fireAngle);
            _animator.SetBool("Attacking", true);
            _animator.SetFloat("VelX", 0.0f);
            _animator.SetFloat("VelY", 0.0f);
            if (!_is0GTransition)
            {
                _rbody.velocity = Vector3.zero;
            }
            _animator.SetTrigger("Fire");

            _shotCharge -= 1.0f;
            _shotCooldown = 0.5f;
        }

        /// <summary>
        /// Holds position while the fire animation plays. If the player moves out of attack range
        /// it chases when visible and idles when not. Otherwise it stays in Attack until
        /// FireCoolDownComplete queues the next state.
        /// </summary>
        private BehaviorState Attack_Update(float deltaTime)
        {
            if (!_enemy.OnGround && !_is0G)
            {
                return BehaviorState.Uncontrolled;
            }

            if (!_is0GTransition)
            {
                _rbody.velocity = Vector3.zero;
            }
            
            if (_enemy.RangeToPlayerSq > _enemy.AttackRangeSq)
            {
                if (CheckCanSeePlayer())
                {
                    return BehaviorState.Move;
                }
                return BehaviorState.Idle;
            }

            return BehaviorState.Attack;
        }

        private void Attack_End()
        {
            _animator.SetBool("Attacking", false);
        }

        /// <summary>
        /// Random-direction variant of Attack_Begin. Unlike it, this sets neither the Attacking
        /// flag, the charge deduction nor the cooldown.
        /// </summary>
        private void Attack_Random_Begin()
        {
            // If the player got into 0G gravity and didn't trigger this check.
            if (!_enemy.OnGround && !_is0G)
            {
                return;
            }

            PickRandomFireDirection();

            float fireAngle = GetFireAngle();
            _animator.SetFloat("FireAngle", fireAngle);
            if (!_is0GTransition)
            {
                _rbody.velocity = Vector3.zero;
            }
            _animator.SetTrigger("Fire");
        }

        /// <summary>
        /// Each roll starts its check timer at zero and its sub-state at Starting. Rolling_Update
        /// does nothing until _isRolling is set.
        /// </summary>
        private void Rolling_Begin()
        {
            _animator.SetBool("On Stairs", true);
            _rollTime = 0;
            _moveSubState = MoveSubState.Starting;
        }

        /// <summary>
        /// It waits for Rolling_IntroToRoll to set _isRolling, then rolls horizontally toward the
        /// hero at speed 3. Every 0.5 s it re-checks the stairs: off-stairs once marks Stopping,
        /// off-stairs again returns Move, and back on stairs resets to Moving. For example, leaving
        /// the stairs just after a check gives Stopping at about 0.5 s and Move at about 1.0 s.
        /// </summary>
        private BehaviorState Rolling_Update(float deltaTime)
        {
            if (!_isRolling)
            {
                return BehaviorState.Rolling;
            }

            if (_moveSubState == MoveSubState.Starting)
            {
                _moveSubState = MoveSubState.Moving;
            }

            // Still rollin'? Looks like it!
            _rollTime += Time.deltaTime;

            // While rolling, keep moving toward the player.
            _enemy.MoveInDirection(_enemy.VecToHero.x, 0.0f, 1.0f, ATTACK_APPROACH_SPEED, 0.2f);

            // Check if we are STILL rolling
            if (_rollTime >= RollCheckInterval)
            {
                bool onStairs = CheckStairCollision();
                _animator.SetBool("On Stairs", onStairs);
                if (!onStairs)
                {
                    if (_moveSubState == MoveSubState.Stopping)
                    {
                        return BehaviorState.Move;
                    }

                    _moveSubState = MoveSubState.Stopping;
                }
                else
                {
                    _moveSubState = MoveSubState.Moving;
                }

                _rollTime = 0.0f;
            }
            Face(_enemy.VecToHero);

            return BehaviorState.Rolling;
        }
        
        private void Rolling_End()
        {
            _animator.SetBool("On Stairs", false);
        }
        /// <summary>
        /// Sets the flag that Rolling_Update waits on before any roll movement starts.
        /// </summary>
        private void Rolling_IntroToRoll()
        {
            _isRolling = true;
        }
        /// <summary>
        /// Clears the same flag, so a later Move_Update inside attack range attacks instead of
        /// fleeing.
        /// </summary>
        private void Rolling_RollToOutro()
        {
            _isRolling = false;
        }

        private void Run_Begin()
        {
        }

        /// <summary>
        /// Moves using _targetToStayAway's components, with the x sign flipped when the squishy is
        /// left of the point. It leaves for Rolling on stairs, and for Move once more than 8 units
        /// from the point.
        /// </summary>
        private BehaviorState Run_Update(float deltaTime)
        {
            // if we decide to run, let's run to the stored location.
            if (transform.position.x < _targetToStayAway.x)
            {
                _enemy.MoveInDirection(-_targetToStayAway.x, _targetToStayAway.y, 1.0f, ATTACK_APPROACH_SPEED, 0.2f);
            }
            else
            {
                _enemy.MoveInDirection(_targetToStayAway.x, _targetToStayAway.y, 1.0f, ATTACK_APPROACH_SPEED, 0.2f);
            }

            _animator.SetFloat("VelX", Mathf.Abs(_rbody.velocity.x));
            _animator.SetFloat("VelY", _rbody.velocity.y);
            SetFaceLeft(_rbody.velocity.x < 0.0f);

            if (CheckStairCollision())
            {
                // sets roll into a loop.
                return BehaviorState.Rolling;
            }

            // If we've gotten far enough from the target location.
            if (Mathf.Abs(Vector3.Distance(transform.position, _targetToStayAway)) > GOT_DISTANCE_FROM_PLAYER_THRESHOLD)
            {
                return BehaviorState.Move;
            }

            return BehaviorState.Run;
        }

        private void Run_End()
        {
        }

        /// <summary>
        /// Dispatches to the state's Begin. States without a case (OutOfRange, NumStates) do
        /// nothing here.
        /// </summary>
        private void BeginState(BehaviorState state)
        {
            switch (state)
            {
                case BehaviorState.Uncontrolled:
                    Uncontrolled_Begin();
                    break;
                case BehaviorState.Idle:
                    Idle_Begin();
                    break;
                case BehaviorState.Wander:
                    Wander_Begin();
                    break;
                case BehaviorState.Attack:
                    Attack_Begin();
                    break;
                case BehaviorState.Move:
                    Move_Begin();
                    break;
                case BehaviorState.Rolling:
                    Rolling_Begin();
                    break;
                case BehaviorState.Run:
                    Run_Begin();
                    break;
            }
        }

        /// <summary>
        /// States without a case return themselves, so OutOfRange is left only by the wake-up in
        /// Update.
        /// </summary>
        private BehaviorState UpdateState(BehaviorState state, float deltaTime)
        {
            BehaviorState newState = state;
            switch (state)
            {
                case BehaviorState.Uncontrolled:
                    newState = Uncontrolled_Update(deltaTime);
                    break;
                case BehaviorState.Idle:
                    newState = Idle_Update(deltaTime);
                    break;
                case BehaviorState.Wander:
                    newState = Wander_Update(deltaTime);
                    break;
                case BehaviorState.Move:
                    newState = Move_Update(deltaTime);
                    break;
                case BehaviorState.Attack:
                    newState = Attack_Update(deltaTime);
                    break;
                case BehaviorState.Rolling:
                    newState = Rolling_Update(deltaTime);
                    break;
                case BehaviorState.Run:
                    newState = Run_Update(deltaTime);
                    break;
            }
            return newState;
        }

        private void EndState(BehaviorState state)
        {
            switch (state)
            {
                case BehaviorState.Uncontrolled:
                    Uncontrolled_End();
                    break;
                case BehaviorState.Idle:
                    Idle_End();
                    break;
                case BehaviorState.Wander:
                    Wander_End();
                    break;
                case BehaviorState.Attack:
                    Attack_End();
                    break;
                case BehaviorState.Move:
                    Move_End();
                    break;
                case BehaviorState.Rolling:
                    Rolling_End();
                    break;
                case BehaviorState.Run:
                    Run_End();
                    break;
            }
        }

        /// <summary>
        /// Transitions take two steps. A changed state returned by an Update is only stored. The
        /// next call then runs End, switches, zeroes _behaviorTime and runs Begin, and returns
        /// without the new state's Update. A new state's Update therefore first runs the frame
        /// after its Begin, and _behaviorTime grows only on update frames.
        /// </summary>
        private void Behave(float deltaTime)
        {
            if (_currentBehavior != _transitionToState)
            { 
                if (DebugMe)
                {
                    Debug.LogFormat(this.name + " transitioning from {0} to {1}", _currentBehavior, _transitionToState);
                }

                EndState(_currentBehavior);
                _currentBehavior = _transitionToState;
                _behaviorTime = 0;
                BeginState(_transitionToState);
                return;
            }
            else
            {
                BehaviorState newState = UpdateState(_currentBehavior, deltaTime);
                if (_currentBehavior != newState)
                {
                    _transitionToState = newState;
                }
            }
            
            _behaviorTime += deltaTime;
        }
        
        #region Debug
        /// <summary>
        /// When enabled, state queueing and transitions are logged with the object name.
        /// </summary>
        public bool DebugMe = false;

        private Enemy _enemy;
        
        /// <summary>
        /// Starts at 0, so at the default rate of 1 per second the first shot becomes available
        /// after about one second in range.
        /// </summary>
        [SerializeField] private float _shotCharge = 0;
        [SerializeField] [Tooltip("Shield max health - 0 or less means the squishy doesn't have a shield.")] private float _shieldMaxCharge = 0f; 
        [SerializeField] [Tooltip("Shield recovery in points/second - 0 or less means the squishy doesn't have a shield.")] private float _shieldRecoverRate = 0f;
        [SerializeField] [Tooltip("Delay in seconds before a depleted shield starts to recharge.")] private float _shieldRecoverDelay = 0f;
        /// <summary>
        /// Post-shot delay set to 0.5 s by Attack_Begin. It is excluded from Unity serialization
        /// but included in Save.
        /// </summary>
        [System.NonSerialized] private float _shotCooldown = 0f;
        private const float THINK_INTERVAL = 0.5f;
        /// <summary>
        /// 30 units squared. Update compares RangeToPlayerSq against it to keep the in-range
        /// timestamp fresh.
        /// </summary>
        private const float OUT_OF_RANGE_SQ = 30f * 30f;
        /// <summary>
        /// Seconds of absence before _outOfRange turns true.
        /// </summary>
        private const float TIME_TIL_OUT_OF_RANGE = 0.1f;
        /// <summary>
        /// Both states are serialized so they show in the inspector. Save compares them with the
        /// prefab brain's values.
        /// </summary>
        [SerializeField] private BehaviorState _currentBehavior = BehaviorState.Uncontrolled;
        [SerializeField] private BehaviorState _transitionToState = BehaviorState.Uncontrolled;
        private float _behaviorTime = 0.0f;
        [SerializeField] private GameObject _shield = null;
        /// <summary>
        /// Seconds left before RecoverShield may add charge. Each absorbed hit and each TookDamage
        /// call resets it to _shieldRecoverDelay.
        /// </summary>
        private float _timeUntilRecovery;
        /// <summary>
        /// Live shield points, kept within [0, _shieldMaxCharge] by the clamps in RecoverShield and
        /// AdjustDamage.
        /// </summary>
        private float _shieldCurrentCharge;

        // Wander
        private Vector3 _lastKnownPlayerLocation;

        // Follow
        private float _wanderPauseTime = 0.0f;
        /// <summary>
        /// Set by TookDamage and cleared only by Start or by restored data. While true, Wander ends
        /// in Attack and zone triggers are ignored.
        /// </summary>
        private bool _aggro = false;
        private float _inRangeTimeStamp = 0.0f;

        /// <summary>
        /// Walk/roll phase. The Anim_ hooks advance it, and the Wander and Rolling states read and
        /// set it.
        /// </summary>
        [SerializeField] private MoveSubState _moveSubState = MoveSubState.Stopped;
        private Animator _animator;
        private Rigidbody2D _rbody;
        /// <summary>
        /// Starts true until Update has seen the player within range for long enough.
        /// </summary>
        private bool _outOfRange = true;
        private bool _isFacingLeft = false;
        private bool _isFacingDown = false;
        private bool _is0G = false;
        private bool _is0GTransition = false;
        private float _leftGroundTime = 0.0f;
        private bool _isRolling = false;
        private float _rollTime = 0f;
        /// <summary>
        /// Height recorded when zero gravity begins. It is saved and restored.
        /// </summary>
        private float coordinateY;
        
        /// <summary>
        /// While the shield has any charge, the hit is fully absorbed: health damage becomes 0 and
        /// the shield loses max(10% of damage, environmentDamage). For example, with 0.5 charge a
        /// 100-damage hit drains 10, which clamps to 0, and the squishy still takes nothing. Each
        /// hit restarts the recovery delay and flashes the shield.
        /// </summary>
        public float AdjustDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            float adjustedDamage = damage;
            if (_shieldCurrentCharge > 0.0f)
            {
                // This is a bit weird, but fine.
                adjustedDamage = Mathf.Max(damage * 0.1f, environmentDamage);
                bool hideShield = false;
                _shieldCurrentCharge = Mathf.Clamp(_shieldCurrentCharge - adjustedDamage, 0.0f, _shieldMaxCharge);
                if (_shieldCurrentCharge < Mathf.Epsilon && _shield)
                {
                    hideShield = true;
                }

                _timeUntilRecovery = _shieldRecoverDelay;
                adjustedDamage = 0.0f;
                if (_shield)
                {
                    // Tweens the shield's flash amount from 0 to 1 over 0.1 s in a ping-pong loop.
                    // The completion callback hides the shield only if it is still empty, so
                    // charge recovered during the flash keeps it visible.
                    LeanTween.value(_shield, (float val) =>
                    {
                        if (_shield.activeSelf)
                        {
                            _shield.GetComponent<Flasher>().FlashAmount = val;
                        }
                    }, 0f, 1f, 0.1f).setOnComplete(() =>
                    {
                        if (hideShield && _shieldCurrentCharge <= 0.0f)
                        {
                            _shield.SetActive(false);
                        }
                    }).setEaseInOutBounce().setLoopPingPong(1);
                }
            }
            return adjustedDamage;
        }

        /// <summary>
        /// Any damage, shielded or not, restarts the shield recovery delay. Only the first hit
        /// aggroes: it clears leftZone and calls Enemy.Alerted, and later hits skip that block.
        /// </summary>
        public void TookDamage()
        {
            _timeUntilRecovery = _shieldRecoverDelay;
            if (!_aggro)
            {
                _aggro = true;
                _enemy.leftZone = false;
                _enemy.Alerted();
            }
        }

        #endregion

        #region _launchAnchor
        /// <summary>
        /// SharedRng.Next(3) picks an index into the enum's values, giving each direction equal
        /// odds.
        /// </summary>
        void PickRandomFireDirection()
        {
            var enumValues = Enum.GetValues(typeof(FireDirection));
            _fireDirection = (FireDirection)enumValues.GetValue(SharedRng.Next(enumValues.Length));
        }

        /// <summary>
        /// Degrees for the animator's FireAngle blend, matching the direction GetFireVec will
        /// shoot.
        /// </summary>
        float GetFireAngle()
        {
            float angle = 0;
            switch (_fireDirection)
            {
                case FireDirection.Ahead:
                    angle = 0;
                    break;
                case FireDirection.Angle:
                    angle = 45;
                    break;
                case FireDirection.Up:
                    angle = 90;
                    break;
            }
            return angle;
        }
        
        /// <summary>
        /// Directions are for a right-facing squishy, and FireWindUpComplete mirrors x for left.
        /// The (0,1) default covers any value outside the switch.
        /// </summary>
        Vector3 GetFireVec()
        {
            Vector3 vec = new Vector2(0.0f, 1.0f);
            switch (_fireDirection)
            {
                case FireDirection.Ahead:
                    vec = new Vector2(1.0f, 0.0f);
                    break;
                case FireDirection.Angle:
                    vec = Angle45;
                    break;
                case FireDirection.Up:
                    vec = new Vector2(0.0f, 1.0f);
                    break;
            }

            return vec;
        }

        #endregion

        #region _animator Hooks
        /// <summary>
        /// Spawns the pooled bullet at the launch anchor and sets its physics per direction. In
        /// normal gravity, Ahead flies level with no gravity while Angle and Up arc with gravity
        /// scale 1. In zero gravity it aims straight at the hero with no drag or gravity. The
        /// shooter's current velocity is passed to ShootBullet along with the Enemy's damage.
        /// </summary>
        void FireWindUpComplete()
        {
            Vector2 dir = GetFireVec();
            var source = _launchAnchor.position;
            BulletBehavior b = GameplayManager.instance.BulletPool.GetBullet(_bulletName, source);
            b.BulletSpeed = 10f;

            if (!_is0G)
            {
                if (_isFacingLeft)
                {
                    // Direction vectors assume facing right, so the x component is mirrored to
                    // match the flipped sprite.
                    dir.x = -dir.x;
                }

                switch (_fireDirection)
                {
                    case FireDirection.Ahead:
                        b.GetComponent<Rigidbody2D>().drag = _bulletDragForward1G;
                        b.GetComponent<Rigidbody2D>().gravityScale = 0.0f;
                        b.BulletSpeed = _bulletSpeedForward1G;
                        break;
                    case FireDirection.Angle:
                        b.GetComponent<Rigidbody2D>().drag = _bulletDragAngled1G;
                        b.GetComponent<Rigidbody2D>().gravityScale = 1.0f;
                        b.BulletSpeed = _bulletSpeedAngled1G;
                        break;
                    case FireDirection.Up:
                        b.GetComponent<Rigidbody2D>().drag = _bulletDragUp1G;
                        b.GetComponent<Rigidbody2D>().gravityScale = 1.0f;
                        b.BulletSpeed = _bulletSpeedUp1G;
                        break;
                }
            }
            else
            {
                dir = _enemy.VecToHero.normalized;
                b.GetComponent<Rigidbody2D>().drag = 0.0f;
                b.GetComponent<Rigidbody2D>().gravityScale = 0.0f;
                b.BulletSpeed = _bulletSpeedForward1G;
            }

            // An empty array skips audio, so a squishy without configured events fires silently.
            if (ShotSoundEvents.Length > 0)
            {
                // Play SFX
                AudioManager.PlayRandomSFX(ShotSoundEvents, this.gameObject);
            }
            
            b.ShootBullet(dir, _enemy.GetComponent<Rigidbody2D>().velocity, _enemy.Damage, 0f, false);
        }

        /// <summary>
        /// FMOD event references (EventRef) handed to AudioManager.PlayRandomSFX on every shot.
        /// </summary>
        [SerializeField][Header("Audio"), Tooltip("Sound effect that plays when a shot is launched"), EventRef] public string[] ShotSoundEvents;

        /// <summary>
        /// Acts only while still attacking. It queues Idle when the player is inside attack range,
        /// so charge can rebuild before Idle attacks again, and Move when the player is farther
        /// away.
        /// </summary>
        void FireCoolDownComplete()
        {
            if (_currentBehavior == BehaviorState.Attack)
            {
                SetState(
                    _enemy.RangeToPlayerSq < _enemy.AttackRangeSq ? BehaviorState.Idle : BehaviorState.Move);
            }
        }
        #endregion
        
        #region Movement

        /// <summary>
        /// Flow: Starting becomes Moving through Anim_MoveEntryComplete or Rolling_Update.
        /// Rolling_Update sets Stopping, which becomes Stopped through Anim_MoveExitComplete.
        /// Wander code also sets Stopped directly.
        /// </summary>
        enum MoveSubState
        {
            Starting,
            Moving,
            Stopping,
            Stopped
        }

        /// <summary>
        /// Advances only from Starting, so a late callback can't override a sub-state that has
        /// already moved on.
        /// </summary>
        void Anim_MoveEntryComplete()
        {
            if (_moveSubState == MoveSubState.Starting)
            {
                _moveSubState = MoveSubState.Moving;
            }
        }

        /// <summary>
        /// Completes a stop only if one is pending, for the same reason.
        /// </summary>
        void Anim_MoveExitComplete()
        {
            if (_moveSubState == MoveSubState.Stopping)
            {
                _moveSubState = MoveSubState.Stopped;
            }
        }

        #endregion
        
        #region Physics
        void UpdateMovement(bool isMoving)
        {

        }
        
        /// <summary>
        /// Any contact counts as regrounding and clears the airborne timer. Touching the hero layer
        /// while alive reports contact damage through MonsterTouch with the squishy's local
        /// position.
        /// </summary>
        void CollisionEntered(Collision2D collision)
        {
            if (_enemy == null)
            {
                return;
            }
            
            if (_leftGroundTime > 0.0f)
            {
                _leftGroundTime = 0.0f;
            }

            if (collision.gameObject.layer == Layers.HERO)
            {
                if (!_enemy.IsDead)
                {
                    GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
                }
            }
        }

        /// <summary>
        /// Contacts are ignored while the player is more than about 22.4 units away (500 squared),
        /// so distant squishies skip damage checks and the timer.
        /// </summary>
        void CollisionStayed(Collision2D collision)
        {
            if (_enemy == null)
            {
                return;
            }

            if (_enemy.RangeToPlayerSq > 500.0f)
            {
                // we'll get the more proper check on our next frame.
                return;
            }

            if (_leftGroundTime > 0.0f)
            {
                _leftGroundTime = 0.0f;
            }

            if (collision.gameObject.layer == Layers.HERO)
            {
                if (!_enemy.IsDead)
                {
                    GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
                }
            }

            collisionCheckTimer += Time.deltaTime;
        }

        /// <summary>
        /// Separating from a collider also clears the airborne timer.
        /// </summary>
        void OnCollisionExit2D(Collision2D collision)
        {
            if (_leftGroundTime > 0.0f)
            {
                _leftGroundTime = 0.0f;
            }
        }

        #endregion

        /// <summary>
        /// Shared by every instance and incremented in Awake for each unrestored squishy, giving
        /// unique name suffixes.
        /// </summary>
        private static int _index = 0;

        /// <summary>
        /// Speed passed to Enemy.MoveInDirection by Move, Rolling and Run.
        /// </summary>
        private const float ATTACK_APPROACH_SPEED = 3.0f;

        /// <summary>
        /// Run_Update switches to Move once the squishy is more than this many units from
        /// _targetToStayAway.
        /// </summary>
        private const float GOT_DISTANCE_FROM_PLAYER_THRESHOLD = 8;

        private static System.Random _rng;

        /// <summary>
        /// Created lazily on first use and seeded from the clock's tick count cast to int. One
        /// instance serves every squishy for the wander coin flip and random fire directions.
        /// </summary>
        public static System.Random SharedRng
        {
            get
            {
                if (_rng == null)
                {
                    _rng = new System.Random((int)DateTime.Now.Ticks);
                }

                return _rng;
            }
        }
        
        #region ISavedComponent Implementation

        /// <summary>
        /// Each name's position in this list is its short save key, via TranslateKey in Save and
        /// ListIndexKeyLookup in Restore. Reordering or inserting entries would map existing saved
        /// data onto different fields, so new names belong at the end.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string>
        {
            "_shotCharge",
            "_shotMaxCharge",
            "_shotChargeRate",
            "_shotCooldown",
            "_bulletDragForward1G",
            "_bulletSpeedForward1G",
            "_bulletDragAngled1G",
            "_bulletSpeedAngled1G",
            "_bulletDragUp1G",
            "_bulletSpeedUp1G",
            "_minAngleShotRangeSq",
            "_maxAngleShotRangeSq",
            "_fireDirection",
            "_currentBehavior",
            "_transitionToState",
            "_behaviorTime",
            "_moveSubState",
            "_wanderPauseTime",
            "_aggro",
            "_inRangeTimeStamp",
            "_outOfRange",
            "_isFacingLeft",
            "_isFacingDown",
            "_is0G",
            "_leftGroundTime",
            "_isRolling",
            "_rollTime",
            "coordinateY",
            "_targetToStayAway",
            "collisionCheckTimer",
            "_shieldMaxCharge",
            "_shieldCurrentCharge",
            "_shieldRecoverRate",
            "_shieldRecoverDelay",
            "_timeUntilRecovery",
        };

        /// <summary>
        /// Replaces a known field name with its list index as text, for example "_shotCooldown"
        /// becomes "3". Unknown names pass through unchanged.
        /// </summary>
        private static string TranslateKey(string key)
        {
            int keyIndex = SaveKeyLookup.IndexOf(key);
            if (keyIndex >= 0)
            {
                key = keyIndex.ToString();
            }
            return key;
        }

        /// <summary>
        /// Restore receives this number as version but does not branch on it.
        /// </summary>
        public int SaveVersion { get { return 1; } }
        /// <summary>
        /// When the Enemy has a source prefab, each field goes through AddChangedValue together
        /// with the prefab brain's value. Otherwise each one goes through AddValue. The collected
        /// entries are joined with commas.
        /// </summary>
        public string Save()
        {
            var result = new List<string>(SaveKeyLookup.Count);
            if (_enemy.SourcePrefab != null)
            {
                SquishyBrain baseBrain = _enemy.SourcePrefab.GetComponent<SquishyBrain>();
                SaveUtils.AddChangedValue(TranslateKey("_shotCharge"), _shotCharge, baseBrain._shotCharge, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shotMaxCharge"), _shotMaxCharge, baseBrain._shotMaxCharge, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shotChargeRate"), _shotChargeRate, baseBrain._shotChargeRate, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shotCooldown"), _shotCooldown, baseBrain._shotCooldown, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletDragForward1G"), _bulletDragForward1G, baseBrain._bulletDragForward1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletSpeedForward1G"), _bulletSpeedForward1G, baseBrain._bulletSpeedForward1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletDragAngled1G"), _bulletDragAngled1G, baseBrain._bulletDragAngled1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletSpeedAngled1G"), _bulletSpeedAngled1G, baseBrain._bulletSpeedAngled1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletDragUp1G"), _bulletDragUp1G, baseBrain._bulletDragUp1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_bulletSpeedUp1G"), _bulletSpeedUp1G, baseBrain._bulletSpeedUp1G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_minAngleShotRangeSq"), _minAngleShotRangeSq, baseBrain._minAngleShotRangeSq, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_maxAngleShotRangeSq"), _maxAngleShotRangeSq, baseBrain._maxAngleShotRangeSq, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_fireDirection"), _fireDirection, baseBrain._fireDirection, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_currentBehavior"), _currentBehavior, baseBrain._currentBehavior, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_transitionToState"), _transitionToState, baseBrain._transitionToState, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_behaviorTime"), _behaviorTime, baseBrain._behaviorTime, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_moveSubState"), _moveSubState, baseBrain._moveSubState, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_wanderPauseTime"), _wanderPauseTime, baseBrain._wanderPauseTime, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_aggro"), _aggro, baseBrain._aggro, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_inRangeTimeStamp"), _inRangeTimeStamp, baseBrain._inRangeTimeStamp, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_outOfRange"), _outOfRange, baseBrain._outOfRange, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_isFacingLeft"), _isFacingLeft, baseBrain._isFacingLeft, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_isFacingDown"), _isFacingDown, baseBrain._isFacingDown, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_is0G"), _is0G, baseBrain._is0G, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_leftGroundTime"), _leftGroundTime, baseBrain._leftGroundTime, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_isRolling"), _isRolling, baseBrain._isRolling, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_rollTime"), _rollTime, baseBrain._rollTime, ref result);
                SaveUtils.AddChangedValue(TranslateKey("coordinateY"), coordinateY, baseBrain.coordinateY, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_targetToStayAway"), _targetToStayAway, baseBrain._targetToStayAway, ref result);
                SaveUtils.AddChangedValue(TranslateKey("collisionCheckTimer"), collisionCheckTimer, baseBrain.collisionCheckTimer, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shieldMaxCharge"), _shieldMaxCharge, baseBrain._shieldMaxCharge, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shieldCurrentCharge"), _shieldCurrentCharge, baseBrain._shieldCurrentCharge, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shieldRecoverRate"), _shieldRecoverRate, baseBrain._shieldRecoverRate, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_shieldRecoverDelay"), _shieldRecoverDelay, baseBrain._shieldRecoverDelay, ref result);
                SaveUtils.AddChangedValue(TranslateKey("_timeUntilRecovery"), _timeUntilRecovery, baseBrain._timeUntilRecovery, ref result);
            }
            else
            {
                SaveUtils.AddValue(TranslateKey("_shotCharge"), _shotCharge, ref result);
                SaveUtils.AddValue(TranslateKey("_shotMaxCharge"), _shotMaxCharge, ref result);
                SaveUtils.AddValue(TranslateKey("_shotChargeRate"), _shotChargeRate, ref result);
                SaveUtils.AddValue(TranslateKey("_shotCooldown"), _shotCooldown, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletDragForward1G"), _bulletDragForward1G, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletSpeedForward1G"), _bulletSpeedForward1G, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletDragAngled1G"), _bulletDragAngled1G, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletSpeedAngled1G"), _bulletSpeedAngled1G, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletDragUp1G"), _bulletDragUp1G, ref result);
                SaveUtils.AddValue(TranslateKey("_bulletSpeedUp1G"), _bulletSpeedUp1G, ref result);
                SaveUtils.AddValue(TranslateKey("_minAngleShotRangeSq"), _minAngleShotRangeSq, ref result);
                SaveUtils.AddValue(TranslateKey("_maxAngleShotRangeSq"), _maxAngleShotRangeSq, ref result);
                SaveUtils.AddValue(TranslateKey("_fireDirection"), _fireDirection, ref result);
                SaveUtils.AddValue(TranslateKey("_currentBehavior"), _currentBehavior, ref result);
                SaveUtils.AddValue(TranslateKey("_transitionToState"), _transitionToState, ref result);
                SaveUtils.AddValue(TranslateKey("_behaviorTime"), _behaviorTime, ref result);
                SaveUtils.AddValue(TranslateKey("_moveSubState"), _moveSubState, ref result);
                SaveUtils.AddValue(TranslateKey("_wanderPauseTime"), _wanderPauseTime, ref result);
                SaveUtils.AddValue(TranslateKey("_aggro"), _aggro, ref result);
                SaveUtils.AddValue(TranslateKey("_inRangeTimeStamp"), _inRangeTimeStamp, ref result);
                SaveUtils.AddValue(TranslateKey("_outOfRange"), _outOfRange, ref result);
                SaveUtils.AddValue(TranslateKey("_isFacingLeft"), _isFacingLeft, ref result);
                SaveUtils.AddValue(TranslateKey("_isFacingDown"), _isFacingDown, ref result);
                SaveUtils.AddValue(TranslateKey("_is0G"), _is0G, ref result);
                SaveUtils.AddValue(TranslateKey("_leftGroundTime"), _leftGroundTime, ref result);
                SaveUtils.AddValue(TranslateKey("_isRolling"), _isRolling, ref result);
                SaveUtils.AddValue(TranslateKey("_rollTime"), _rollTime, ref result);
                SaveUtils.AddValue(TranslateKey("coordinateY"), coordinateY, ref result);
                SaveUtils.AddValue(TranslateKey("_targetToStayAway"), _targetToStayAway, ref result);
                SaveUtils.AddValue(TranslateKey("collisionCheckTimer"), collisionCheckTimer, ref result);
                SaveUtils.AddValue(TranslateKey("_shieldMaxCharge"), _shieldMaxCharge, ref result);
                SaveUtils.AddValue(TranslateKey("_shieldCurrentCharge"), _shieldCurrentCharge, ref result);
                SaveUtils.AddValue(TranslateKey("_shieldRecoverRate"), _shieldRecoverRate, ref result);
                SaveUtils.AddValue(TranslateKey("_shieldRecoverDelay"), _shieldRecoverDelay, ref result);
                SaveUtils.AddValue(TranslateKey("_timeUntilRecovery"), _timeUntilRecovery, ref result);
            }
            return string.Join(",", result);
        }

        /// <summary>
        /// Each saved key is mapped back from its index to a field name and parsed into the
        /// matching field. Fields whose key is absent keep their current values.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) =>
            {
                switch (key)
                {
                    case "_shotCharge":
                        SaveUtils.ParseValue(ref _shotCharge, value);
                        break;
                    case "_shotMaxCharge":
                        SaveUtils.ParseValue(ref _shotMaxCharge, value);
                        break;
                    case "_shotChargeRate":
                        SaveUtils.ParseValue(ref _shotChargeRate, value);
                        break;
                    case "_shotCooldown":
                        SaveUtils.ParseValue(ref _shotCooldown, value);
                        break;
                    case "_bulletDragForward1G":
                        SaveUtils.ParseValue(ref _bulletDragForward1G, value);
                        break;
                    case "_bulletSpeedForward1G":
                        SaveUtils.ParseValue(ref _bulletSpeedForward1G, value);
                        break;
                    case "_bulletDragAngled1G":
                        SaveUtils.ParseValue(ref _bulletDragAngled1G, value);
                        break;
                    case "_bulletSpeedAngled1G":
                        SaveUtils.ParseValue(ref _bulletSpeedAngled1G, value);
                        break;
                    case "_bulletDragUp1G":
                        SaveUtils.ParseValue(ref _bulletDragUp1G, value);
                        break;
                    case "_bulletSpeedUp1G":
                        SaveUtils.ParseValue(ref _bulletSpeedUp1G, value);
                        break;
                    case "_minAngleShotRangeSq":
                        SaveUtils.ParseValue(ref _minAngleShotRangeSq, value);
                        break;
                    case "_maxAngleShotRangeSq":
                        SaveUtils.ParseValue(ref _maxAngleShotRangeSq, value);
                        break;
                    case "_fireDirection":
                        SaveUtils.ParseValue(ref _fireDirection, value);
                        break;
                    case "_currentBehavior":
                        SaveUtils.ParseValue(ref _currentBehavior, value);
                        break;
                    case "_transitionToState":
                        SaveUtils.ParseValue(ref _transitionToState, value);
                        break;
                    case "_behaviorTime":
                        SaveUtils.ParseValue(ref _behaviorTime, value);
                        break;
                    case "_moveSubState":
                        SaveUtils.ParseValue(ref _moveSubState, value);
                        break;
                    case "_wanderPauseTime":
                        SaveUtils.ParseValue(ref _wanderPauseTime, value);
                        break;
                    case "_aggro":
                        SaveUtils.ParseValue(ref _aggro, value);
                        break;
                    case "_inRangeTimeStamp":
                        SaveUtils.ParseValue(ref _inRangeTimeStamp, value);
                        break;
                    case "_outOfRange":
                        SaveUtils.ParseValue(ref _outOfRange, value);
                        break;
                    case "_isFacingLeft":
                        SaveUtils.ParseValue(ref _isFacingLeft, value);
                        break;
                    case "_isFacingDown":
                        SaveUtils.ParseValue(ref _isFacingDown, value);
                        break;
                    case "_is0G":
                        SaveUtils.ParseValue(ref _is0G, value);
                        break;
                    case "_leftGroundTime":
                        SaveUtils.ParseValue(ref _leftGroundTime, value);
                        break;
                    case "_isRolling":
                        SaveUtils.ParseValue(ref _isRolling, value);
                        break;
                    case "_rollTime":
                        SaveUtils.ParseValue(ref _rollTime, value);
                        break;
                    case "coordinateY":
                        SaveUtils.ParseValue(ref coordinateY, value);
                        break;
                    case "_targetToStayAway":
                        SaveUtils.ParseValue(ref _targetToStayAway, value);
                        break;
                    case "collisionCheckTimer":
                        SaveUtils.ParseValue(ref collisionCheckTimer, value);
                        break;
                    case "_shieldMaxCharge":
                        SaveUtils.ParseValue(ref _shieldMaxCharge, value);
                        break;
                    case "_shieldCurrentCharge":
                        SaveUtils.ParseValue(ref _shieldCurrentCharge, value);
                        break;
                    case "_shieldRecoverRate":
                        SaveUtils.ParseValue(ref _shieldRecoverRate, value);
                        break;
                    case "_shieldRecoverDelay":
                        SaveUtils.ParseValue(ref _shieldRecoverDelay, value);
                        break;
                    case "_timeUntilRecovery":
                        SaveUtils.ParseValue(ref _timeUntilRecovery, value);
                        break;
                }
            });
            // Sight timers are not saved. Setting them to 600 s forces a real raycast on the next
            // check instead of trusting a stale sighting.
            _timeSinceLastSightCheck = 600.0f;
            _timeSinceLastSawPlayer = 600.0f;
            // Marks this brain as restored, which makes Awake skip appending a numbered suffix to
            // the name.
            _wasLoaded = true;
        }

        public void PostRestore()
        {
        }

        private bool _wasLoaded = false;
        #endregion
    }
}
