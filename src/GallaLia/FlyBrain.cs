/*
 * Drives a flying enemy through a state machine of behaviours such as idling, diving, hovering,
 * attacking, climbing and stunned falling or rolling. Update guards against death, start delay,
 * level loading and distance, and tracks the global high-gravity mode. It then calls Behave, which
 * ends the old state and begins the new one when the previous frame's update chose a different
 * state, and runs the current state's update. Each update returns the next state into
 * _transitionToState. The Enemy component forwards facing, collision and damage events through
 * delegates. Those handlers set _onCeiling, _hitWall, _stunTime and _aggro, which the state
 * updates read to pick transitions.
 */
using System;
using UnityEngine;
using Rewired;
using FMODUnity;

namespace GallaLia
{
	[RequireComponent(typeof(Rigidbody2D))]
	[RequireComponent(typeof(Enemy))]
	public class FlyBrain : MonoBehaviour, ISavedComponent
	{
		/// <summary>
		/// Set by Restore; when it is already true at Awake, the numeric name suffix is skipped.
		/// </summary>
		private bool _wasLoaded;
		/// <summary>
		/// Compared with squared distances, so the cutoff is 30 units.
		/// </summary>
		private static readonly float OUT_OF_RANGE_SQ = 900f;
		/// <summary>
		/// At most four overlapping colliders are reported per OverlapCircleNonAlloc call into
		/// _colliderBuffer.
		/// </summary>
		private static readonly int COLLIDER_BUFFER_SIZE = 4;
		/// <summary>
		/// Seconds used both for how long Hover keeps going without sight and for how long a last
		/// sighting still steers it.
		/// </summary>
		private static readonly float GIVE_UP_PURSUIT_TIME = 5f;

		/// <summary>
		/// Static, so one counter is shared by every instance and each one gets a distinct suffix.
		/// </summary>
		private static int _index = 0;

		// Move this first so it shows up at the top of the list in the editor
		[SerializeField] BehaviorState _currentBehavior;

		/// <summary>
		/// Per-axis half-extents of a box, not a radius. An offset of (7, -15) to the player's body
		/// allows a dive, while (9, 0) does not.
		/// </summary>
		static readonly Vector2 DIVE_RANGE = new Vector2(8f, 20f);
		/// <summary>
		/// Scales diving impulses. With MonsterSpeed 8, each impulse is 2.
		/// </summary>
		static readonly float DIVE_SPEED_FACTOR = .25f;

		static readonly float _environmentCheckRadius = 5f;
		static readonly float _maintainDistance = 1f;
		static readonly float MinDiveFlyTime = 0.25f;
		/// <summary>
		/// Idle climbs back up after one second if it has not perched on a ceiling.
		/// </summary>
		static readonly float MinIdleTime = 1f;

		/// <summary>
		/// Written each frame by the current state's update. Behave applies it at the start of the
		/// next frame.
		/// </summary>
		[SerializeField] BehaviorState _transitionToState;
		// Used for reducing the number of raycasts done.
		static readonly float _timeBetweenEnvDetection = 0.25f;

		[SerializeField, Tooltip("Radius of the shock attack")]
		float _flyerAttackRange;

		static readonly float _maxAttackCooldown = 1f;

		/// <summary>
		/// Hover with no recent sighting moves left for this many seconds of the state, then right.
		/// </summary>
		static readonly float HOVER_DIR_TIME = 2f;
		/// <summary>
		/// Each value except OutOfRange maps to a Begin, Update and End method in the three switch
		/// methods. OutOfRange has no begin or end work, and its update keeps the current state.
		/// </summary>
		enum BehaviorState
		{
			OutOfRange = 0,
			Uncontrolled,
			Idle,
			Dive,
			Hover,
			Attack,
			FlyUp,
			StunnedFall,
			StunnedGround
		}

		#region Sine Wave Fields

		/// <summary>
		/// Hover adds sin(Time.time * _frequency) * _amplitude to the y of its heading before
		/// normalising it.
		/// </summary>
		[Header("Sine Wave Variables")]
		[SerializeField]
		private float _amplitude;

		[SerializeField]
		private float _frequency;

		#endregion


		/// <summary>
		/// Advanced only by the animation callbacks, from Starting to Moving and from Stopping to
		/// Stopped.
		/// </summary>
		enum MoveSubState
		{
			Starting,
			Moving,
			Stopping,
			Stopped
		}

		[SerializeField]
		MoveSubState _moveSubState = MoveSubState.Stopped;

		[SerializeField, Tooltip("Range to check for obstacles when moving")]
		float _environmentCheckRange = 2f;

		/// <summary>
		/// Played through AudioManager.PlayRandomSFX only when the array has entries.
		/// </summary>
		[SerializeField, Tooltip("Sound effect that plays when attacking")]
		[EventRef]
		public string[] AttackSoundEvents;

		[SerializeField, Tooltip("In-editor debugging")]
		public bool _debug;

		/// <summary>
		/// Reused query buffers, so physics checks do not allocate each frame. This one is shared
		/// by Attack_DetectPlayer and FindClosestObstacle.
		/// </summary>
		readonly Collider2D[] _colliderBuffer = new Collider2D[COLLIDER_BUFFER_SIZE];
		readonly RaycastHit2D[] _environmentObstacles = new RaycastHit2D[10];
		/// <summary>
		/// Has a single slot, so linecasts keep only one hit. The hero counts as visible only when
		/// that hit is tagged Player.
		/// </summary>
		readonly RaycastHit2D[] _attackHitResults = new RaycastHit2D[1];
		Enemy _enemy;
		Animator _animator;
		Rigidbody2D _rbody;
		CircleCollider2D _collider;
		/// <summary>
		/// Seconds spent in the current state. Behave resets it on each transition and adds
		/// deltaTime after each update, so the first update sees 0.
		/// </summary>
		float _behaviorTime;
		bool _isFacingLeft;
		bool _isFacingDown;
		bool _isHighGravity;
		/// <summary>
		/// Set by TookDamage and consumed by Idle_Update, which forces a Dive. While set, stopper
		/// triggers are ignored.
		/// </summary>
		bool _aggro;
		/// <summary>
		/// Raised by the collision handlers on contacts above the body. It is cleared in
		/// FixedUpdate within range and in Update whenever Enemy is not OnGround.
		/// </summary>
		bool _onCeiling;
		/// <summary>
		/// _hitWall is set by collisions and cleared by StunnedGround_Update. _touchingWall
		/// remembers an ongoing contact, so one wall reverses the roll only once.
		/// </summary>
		bool _hitWall;
		bool _touchingWall;
		/// <summary>
		/// Set to 5 by AdjustDamage. It is counted down only in the two stunned states, and other
		/// states divert to stun while it is positive.
		/// </summary>
		float _stunTime;
		/// <summary>
		/// Spacing between rolling contact hits, 0.25 s after each hit.
		/// </summary>
		float _rollHitDelay;
		/// <summary>
		/// Either -1 or 1, giving the roll's horizontal push and torque sign.
		/// </summary>
		float _rollDirection = -1f;

		public float _maximumSightDistance;
		/// <summary>
		/// Grows every unpaused Update and is reset only by CanSeeHero on a confirmed sighting.
		/// </summary>
		float _timeSinceLastSawHero;
		/// <summary>
		/// Hover steers toward this point rather than the hero's live position.
		/// </summary>
		Vector3 _lastKnownHeroLocation;
		Vector2 _vecToHeroHead;
		float _curEnvDetectionTime;
		Vector2 environmentVel;
		float _attackCoolDown = _maxAttackCooldown;
		/// <summary>
		/// Set on leaving Attack, and blocks every transition into Attack until Update's countdown
		/// clears it.
		/// </summary>
		bool _coolingDown;
		/// <summary>
		/// Set by Attack_Begin and cleared by the AttackCoolDownComplete animation event. Attack
		/// waits for it.
		/// </summary>
		bool _isAttacking;
		/// <summary>
		/// A committed detour heading and its remaining seconds (0.37 s when chosen), used by Hover
		/// to get round rounded edges.
		/// </summary>
		Vector2 _avoidObstructionDirection;
		float _avoidObstructionTime;

		private void DebugMe(string fmt, params object[] args)
		{
		}

		private void DrawDebugCircle(Vector2 position, float radius, int numSegments)
		{
		}

		/// <summary>
		/// Caches sibling components and zeroes gravity so the flyer hovers. Face is subscribed
		/// here rather than in OnEnable, so it stays attached while the component is disabled.
		/// </summary>
		void Awake()
		{
			_enemy = GetComponent<Enemy>();
			_rbody = GetComponent<Rigidbody2D>();
			_animator = GetComponent<Animator>();
			_collider = GetComponent<CircleCollider2D>();

			_enemy.Face += Face;

			if (!_wasLoaded)
			{
				// Example: two fresh flyers named "Flyer" become "Flyer 0" and "Flyer 1".
				gameObject.name = gameObject.name + " " + _index++;
			}

			_rbody.gravityScale = 0;
		}

		void OnEnable()
		{
			// These are paired with the removals in OnDisable, so a disabled flyer gets no
			// collision, damage or movement callbacks.
			_enemy.updateMovement += UpdateMovement;
			_enemy.CollisionEntered += CollisionEntered;
			_enemy.CollisionStayed += CollisionStayed;
			_enemy.AdjustDamage += AdjustDamage;
		}

		void OnDisable()
		{
			_enemy.CollisionEntered -= CollisionEntered;
			_enemy.CollisionStayed -= CollisionStayed;
			_enemy.updateMovement -= UpdateMovement;
			_enemy.AdjustDamage -= AdjustDamage;
		}

		void Start()
		{
			// Current and transition start equal, so Behave runs no Begin method for this first
			// state.
			_currentBehavior = BehaviorState.FlyUp;
			_transitionToState = BehaviorState.FlyUp;
			_behaviorTime = 0f;
			_animator.ResetTrigger("Attack");
			_animator.SetTrigger("Idle");
		}

		void Update()
		{
			if (_enemy.IsDead)
			{
				return;
			}
			if (_enemy.StartDelay > 0f)
			{
				return;
			}

			// Don't swing when level is loading.
			if (GameplayManager.instance.IsLevelLoading)
			{
				return;
			}

			// Counted before the range check, so it keeps growing while the flyer is far away.
			_timeSinceLastSawHero += Time.deltaTime;

			// The ceiling flag survives only while Enemy still reports ground contact.
			_onCeiling &= _enemy.OnGround;

			// When the player comes within range of a dormant flyer, this switches it straight to
			// Idle and runs Idle's Begin. Current and transition now match, so Behave does not
			// repeat the begin. _behaviorTime is not reset here.
			if (_enemy.RangeToPlayerSq < OUT_OF_RANGE_SQ)
			{
				if (_currentBehavior == BehaviorState.OutOfRange)
				{
					SetState(BehaviorState.Idle);
					EndState(_currentBehavior);
					_currentBehavior = _transitionToState;
					BeginState(_currentBehavior);
				}
			}

			// Wait until player is close enough to bother.
			if (_currentBehavior == BehaviorState.OutOfRange)
			{
				return;
			}

			if (GameplayManager.instance.Player == null)
			{
				return;
			}

			// The flag makes the orientation reset and gravity change happen once per switch.
			// Leaving High gravity returns gravityScale to 0.
			if (GameplayManager.instance.currentGravityLevel == GravityLevel.High)
			{
				if (!_isHighGravity)
				{
					DebugMe("Entering High Gravity");
					_isHighGravity = true;
					transform.forward = Vector3.forward;
					transform.up = Vector3.up;
					_rbody.gravityScale = 1f;
				}
			}
			else if (_isHighGravity)
			{
				DebugMe("Exiting High Gravity");
				_isHighGravity = false;
				_rbody.gravityScale = 0f;
			}

			Behave(Time.deltaTime);
			// The zero check runs before the decrement. Starting from 1, the flag clears on the
			// frame after the countdown reaches zero, and the timer is restored to 1.
			if (_coolingDown)
			{
				if (_attackCoolDown <= 0)
				{
					_attackCoolDown = _maxAttackCooldown;
					_coolingDown = false;
				}
				_attackCoolDown -= Time.deltaTime;
			}
		}

		/// <summary>
		/// FixedUpdate runs before the physics step, whose collision callbacks set _onCeiling again
		/// while contact persists. Beyond 30 units the flag is left untouched.
		/// </summary>
		void FixedUpdate()
		{
			if (_enemy.IsDead)
			{
				return;
			}

			//If we are not far away, then check the ceiling condition.
			if (_enemy.RangeToPlayerSq >= OUT_OF_RANGE_SQ)
			{
				return;
			}
			_onCeiling = false;
		}

		/// <summary>
		/// Linecast from the centre of mass to the player's transform position, limited to the
		/// enemy target layers.
		/// </summary>
		bool CanSeeHeroFoot()
		{
			if (GameplayManager.instance.Player == null)
			{
				return false;
			}
			if (Physics2D.LinecastNonAlloc(_rbody.worldCenterOfMass, GameplayManager.instance.Player.transform.position, _attackHitResults,
					Layers.ENEMY_TARGET_LAYER_MASK) > 0)
			{
				if (_attackHitResults[0].collider != null && _attackHitResults[0].collider.CompareTag("Player"))
				{
					return true;
				}
			}
			return false;
		}

		bool CanSeeHeroBody()
		{
			if (GameplayManager.instance.Player == null)
			{
				return false;
			}
			if (Physics2D.LinecastNonAlloc(_rbody.worldCenterOfMass, GameplayManager.instance.Player.BodyPosition, _attackHitResults,
				Layers.ENEMY_TARGET_LAYER_MASK) > 0)
			{
				if (_attackHitResults[0].collider != null && _attackHitResults[0].collider.CompareTag("Player"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Also stores the offset to the head, measured from the transform rather than the centre
		/// of mass used for the cast.
		/// </summary>
		bool CanSeeHeroHead()
		{
			if (GameplayManager.instance.Player == null)
			{
				return false;
			}
			Vector2 start = _rbody.worldCenterOfMass;
			Vector2 headPosition = GameplayManager.instance.Player.HeadPosition;
			_vecToHeroHead = headPosition - (Vector2)transform.position;
			int rayCastCount = Physics2D.LinecastNonAlloc(start, headPosition, _attackHitResults, Layers.ENEMY_TARGET_LAYER_MASK);
			if (rayCastCount > 0)
			{
				if (_attackHitResults[0].collider != null && _attackHitResults[0].collider.CompareTag("Player"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Casts from the transform position to a caller-given point. No player lookup is needed
		/// here.
		/// </summary>
		bool CanSeeHeroBody(Vector2 bodyPosition)
		{
			int rayCastCount = Physics2D.LinecastNonAlloc(transform.position, bodyPosition, _attackHitResults, Layers.ENEMY_TARGET_LAYER_MASK);
			if (rayCastCount > 0)
			{
				if (_attackHitResults[0].collider != null && _attackHitResults[0].collider.CompareTag("Player"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Throttled. Within 0.25 s of the last sighting it returns true without casting. Seen at
		/// t=0, a call at t=0.1 skips the cast and one at t=0.3 casts. Until a sighting succeeds
		/// the timer keeps growing, so every call casts.
		/// </summary>
		bool CanSeeHero()
		{
			if (GameplayManager.instance.Player == null)
			{
				return false;
			}
			bool canSeeHero = true;
			if (_timeSinceLastSawHero > 0.25f)
			{
				canSeeHero = CanSeeHeroBody();
				if (canSeeHero)
				{
					_lastKnownHeroLocation = GameplayManager.instance.Player.BodyPosition;
					_timeSinceLastSawHero = 0f;
				}
			}
			return canSeeHero;
		}

		void SetUpAnimations()
		{
		}

		/// <summary>
		/// X values within ±0.1 leave the facing unchanged.
		/// </summary>
		void Face(Vector3 facing)
		{
			if (facing.x < -0.1)
			{
				SetFaceLeft(true);
			}
			else if (facing.x > 0.1)
			{
				SetFaceLeft(false);
			}
		}

		/// <summary>
		/// Flips by forcing the sign of the x scale, with Abs keeping repeated calls stable. The
		/// early return skips work when the facing already matches.
		/// </summary>
		void SetFaceLeft(bool left)
		{
			if (_isFacingLeft == left)
			{
				return;
			}
			_isFacingLeft = left;
			Vector3 localScale = transform.localScale;
			if (left)
			{
				transform.localScale = new Vector3(Mathf.Abs(localScale.x) * -1, localScale.y, localScale.z);
			}
			else
			{
				transform.localScale = new Vector3(Mathf.Abs(localScale.x), localScale.y, localScale.z);
			}
		}

		/// <summary>
		/// Same as SetFaceLeft, applied to the y scale.
		/// </summary>
		void SetFaceDown(bool down)
		{
			if (_isFacingDown == down)
			{
				return;
			}
			_isFacingDown = down;
			Vector3 localScale = transform.localScale;
			if (down)
			{
				transform.localScale = new Vector3(localScale.x, Mathf.Abs(localScale.y) * -1, localScale.z);
			}
			else
			{
				transform.localScale = new Vector3(localScale.x, Mathf.Abs(localScale.y), localScale.z);
			}
		}

		/// <summary>
		/// Snaps each axis to -1, 0 or 1, then scales by MonsterSpeed and a multiplier chosen by
		/// the magnitude of GameplayManager's Gravity. Velocity is replaced, not added. With dir
		/// (0.3, -0.8), speed 4 and gravity 1 at multiplier 1, velocity becomes (4, -4). In high
		/// gravity only x is scaled.
		/// </summary>
		void MoveInDirection(Vector2 dir, float speedMultiplier, float zeroGSpeedMultiplier, float hiGSpeedMultiplier)
		{
			// Force the direction to be a maximum if more than almost zero.
			dir.x = Mathf.Abs(dir.x) > Mathf.Epsilon ? Mathf.Sign(dir.x) : 0;
			dir.y = Mathf.Abs(dir.y) > Mathf.Epsilon ? Mathf.Sign(dir.y) : 0;

			Vector2 vel = dir * _enemy.MonsterSpeed;
			float gravity = GameplayManager.instance.Gravity;
			if (Mathf.Abs(gravity) < 0.01f)
			{
				vel *= zeroGSpeedMultiplier;
			}
			else if (Mathf.Abs(gravity) > 1.25f)
			{
				vel.x *= hiGSpeedMultiplier;
			}
			else
			{
				vel *= speedMultiplier;
			}
			_rbody.velocity = vel;
		}

		/// <summary>
		/// Only records the request. Behave performs the switch on its next run.
		/// </summary>
		void SetState(BehaviorState newState)
		{
			_transitionToState = newState;
		}

		/// <summary>
		/// Requires the player's body inside the DIVE_RANGE box, then a circle cast of the
		/// collider's radius along the full line to it. Any hard surface on the way blocks the
		/// dive.
		/// </summary>
		bool CanDive()
		{
			if (GameplayManager.instance == null)
			{
				return false;
			}

			if (GameplayManager.instance.Player == null)
			{
				return false;
			}

			Vector2 playerEyes = GameplayManager.instance.Player.BodyPosition;
			Vector2 vecToPlayerEyes = playerEyes - (Vector2)transform.position;
			bool shouldDive =
				Mathf.Abs(vecToPlayerEyes.x) < DIVE_RANGE.x &&
				Mathf.Abs(vecToPlayerEyes.y) < DIVE_RANGE.y;

			if (shouldDive)
			{
				// See if there is anything between the bug and the player's position.
				var distance = vecToPlayerEyes.magnitude;
				vecToPlayerEyes /= distance;

				// Check to see if we will hit any obstacles along the way.
				bool obstacleInTheWay = FindObstacleInDirection(vecToPlayerEyes, distance, out Vector2 obstaclePosition);
				shouldDive &= !obstacleInTheWay;
			}
			return shouldDive;
		}

		/// <summary>
		/// A flyer perched on a ceiling hides its health meter until Idle_End shows it again.
		/// </summary>
		void Idle_Begin()
		{
			_animator.SetTrigger("Idle");

			if (_onCeiling)
			{
				_enemy._healthMeter.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Checks run in priority order: stun, high gravity, distance, aggro, dive, hover, then the
		/// idle timeout. Velocity is zeroed every frame while idle.
		/// </summary>
		BehaviorState Idle_Update(float deltaTime)
		{
			if (_rbody.velocity.sqrMagnitude > 0f)
			{
				_rbody.velocity = Vector2.zero;
			}
			if (_stunTime > 0)
			{
				return BehaviorState.StunnedFall;
			}

			if (_isHighGravity)
			{
				Face(_enemy.VecToHero);
				if (!_enemy.OnGround)
				{
					return BehaviorState.StunnedFall;
				}
				else
				{
					return BehaviorState.StunnedGround;
				}
			}

			// Far away, it climbs unless already perched, in which case it goes dormant as
			// OutOfRange.
			if (_enemy.RangeToPlayerSq > OUT_OF_RANGE_SQ)
			{
				if (!_onCeiling)
				{
					return BehaviorState.FlyUp;
				}
				return BehaviorState.OutOfRange;
			}

			if (_aggro)
			{
				_aggro = false;
				return BehaviorState.Dive;
			}

			if (CanDive())
			{
				DebugMe("Idle, transitioning to dive with player vec at {0}", _enemy.VecToHero);
				return BehaviorState.Dive;
			}
			if (CanSeeHero())
			{
				DebugMe("Hovering towards player instead");
				return BehaviorState.Hover;
			}

			if (_behaviorTime >= MinIdleTime && !_onCeiling)
			{
				return BehaviorState.FlyUp;
			}

			return BehaviorState.Idle;
		}

		/// <summary>
		/// Behave calls EndState before changing state, so _transitionToState still holds the
		/// destination here. The meter is shown again except when heading to OutOfRange or FlyUp.
		/// </summary>
		void Idle_End()
		{
			if (_transitionToState != BehaviorState.OutOfRange && _transitionToState != BehaviorState.FlyUp)
			{
				_enemy._healthMeter.gameObject.SetActive(true);
			}
		}

		void Uncontrolled_Begin()
		{
		}

		/// <summary>
		/// On the ground it rolls if stunned, otherwise idles when perched or climbs. In the air it
		/// idles once world gravity is near zero, and otherwise stays uncontrolled.
		/// </summary>
		BehaviorState Uncontrolled_Update(float deltaTime)
		{
			if (_enemy.OnGround)
			{
				if (_stunTime > 0)
				{
					return BehaviorState.StunnedGround;
				}
				else
				{
					if (_onCeiling)
					{
						return BehaviorState.Idle;
					}
					return BehaviorState.FlyUp;
				}
			}
			else if (Mathf.Abs(Physics2D.gravity.y) < 0.1f)
			{
				return BehaviorState.Idle;
			}
			return BehaviorState.Uncontrolled;
		}

		void Uncontrolled_End()
		{
		}

		/// <summary>
		/// When touching a surface, it kicks away from it: down off a ceiling, up off a floor.
		/// </summary>
		void Dive_Begin()
		{
			_animator.SetTrigger("Awake");

			if (_enemy.OnGround)
			{
				_rbody.AddForce((_onCeiling ? Vector2.down : Vector2.up) * _enemy.MonsterSpeed * DIVE_SPEED_FACTOR, ForceMode2D.Impulse);
			}
		}

		/// <summary>
		/// An impulse is added every frame while the head is visible, so speed accumulates. After
		/// MinDiveFlyTime the dive hands off to Hover or FlyUp.
		/// </summary>
		BehaviorState Dive_Update(float deltaTime)
		{
			//Stunned
			if (_stunTime > 0)
			{
				return BehaviorState.Idle;
			}

			if (_isHighGravity)
			{
				return BehaviorState.Idle;
			}

			if (GameplayManager.instance == null || GameplayManager.instance.Player == null)
			{
				return BehaviorState.Idle;
			}

			Vector2 vecToPlayerFoot = GameplayManager.instance.Player.BodyPosition - (Vector2)transform.position;
			//Aproaching player's body for melee attack
			if (vecToPlayerFoot.sqrMagnitude < _enemy.AttackRangeSq && !_coolingDown)
			{
				return BehaviorState.Attack;
			}

			if (_behaviorTime > MinDiveFlyTime)
			{
				if (CanSeeHero())
				{
					DebugMe("Setting state to Hover from Dive");
					return BehaviorState.Hover;
				}
				DebugMe("Setting state to FlyUp from Dive");
				return BehaviorState.FlyUp;
			}

			//Keep diving
			if (CanSeeHeroHead())
			{
				Vector2 playerVec = vecToPlayerFoot.normalized;
				DebugMe("Diving toward hero in direction {0} speed {1}", playerVec, _enemy.MonsterSpeed);
				var diveVec = playerVec;
				diveVec *= _enemy.MonsterSpeed * DIVE_SPEED_FACTOR;//Scale our dive speed
				_rbody.AddForce(diveVec, ForceMode2D.Impulse);
			}
			else
			{
				//Can't see Hero's head while Diving, switch to Hover.
				DebugMe("Can't see hero head at {0} - switch to hover.", GameplayManager.instance.Player.HeadPosition);
				return BehaviorState.Hover;
			}
			return BehaviorState.Dive;
		}

		void Dive_End()
		{
		}

		/// <summary>
		/// Moving sounds start here and stop in Hover_End.
		/// </summary>
		void Hover_Begin()
		{
			_animator.SetTrigger("Awake");
			_enemy.StartMovingSounds();
		}

		BehaviorState Hover_Update(float deltaTime)
		{
			if (_stunTime > 0)
			{
				return BehaviorState.StunnedFall;
			}
			if (_isHighGravity)
			{
				return BehaviorState.Idle;
			}


			bool canSeeHero = CanSeeHero();
			// The && binds tighter than ||, so an attack also triggers whenever the hero is
			// exactly level vertically, with or without sight.
			if (canSeeHero && _enemy.RangeToPlayerSq < _enemy.AttackRangeSq ||
				Mathf.Approximately(_enemy.VecToHero.y, 0f))
			{
				if (!_coolingDown)
				{
					return BehaviorState.Attack;
				}
			}
			if (CanDive())
			{
				return BehaviorState.Dive;
			}

			// CanSeeHero reports true for 0.25 s after a sighting, so giving up needs 5 s in Hover
			// with no recent confirmation.
			if (!canSeeHero && _behaviorTime > GIVE_UP_PURSUIT_TIME)
			{
				return BehaviorState.FlyUp;
			}

			Vector2 moveDir;
			if (canSeeHero || _timeSinceLastSawHero < GIVE_UP_PURSUIT_TIME)
			{
				moveDir = _lastKnownHeroLocation - transform.position;
				moveDir.Normalize();
				// For the first second of Hover the direction is reversed, so it backs away before
				// approaching. At _behaviorTime 0.5 it moves away; at 1.2 it moves toward the
				// target.
				float towardSign = _behaviorTime > 1f ? 1f : -1f;
				moveDir *= towardSign;
			}
			else
			{
				moveDir = _behaviorTime > HOVER_DIR_TIME ? Vector2.right : Vector2.left;
			}

			Vector2 dir = Vector2.zero;
			bool obstacleInWay = true;
			Vector2 obstaclePosition;
			// During a committed detour it keeps the stored heading, checking at most
			// _maintainDistance ahead, or less when the player is closer. If blocked, it cancels
			// the detour and stops dead for this frame.
			if (_avoidObstructionTime > 0)
			{
				_avoidObstructionTime -= deltaTime;

				// We know what direction we wanted to go, just go there until the timer is over.
				Vector2 tooCloseDir = _avoidObstructionDirection;
				dir = _avoidObstructionDirection;

				// How far to check
				float distance = Mathf.Min(_maintainDistance, Mathf.Sqrt(_enemy.RangeToPlayerSq));
				obstacleInWay = FindObstacleInDirection(tooCloseDir, distance, out obstaclePosition);
				if (obstacleInWay)
				{
					_avoidObstructionTime = 0;
					_rbody.velocity = Vector2.zero;
				}
			}
			else
			{
				//Wave code to go towards the player
				Vector2 waveVec = moveDir;
				waveVec.y += Mathf.Sin(Time.time * _frequency) * _amplitude;
				if(waveVec.sqrMagnitude > Mathf.Epsilon)
                {
					waveVec.Normalize();
				}

				// Default to the current direction, we need to find a way to avoid getting stuck.
				float distance = Mathf.Min(_environmentCheckRange, Mathf.Sqrt(_enemy.RangeToPlayerSq));
				obstacleInWay = FindObstacleInDirection(waveVec, distance, out obstaclePosition);
				if (obstacleInWay)
				{
					// Distance to react, this keeps the bug within an arbitrary distance to the target.
					float avoidDistance = Mathf.Max(_maintainDistance, (obstaclePosition - (Vector2)transform.position).magnitude);

					// Look 90 degrees on both sides of our direction to see if there is a viable route;
					float[] angles = new float[] { 10, -10, 15, -15, 20, -20, 30, -30, 45, -45, 60, -60, 90, -90 };
					float sqMinDistance = avoidDistance * avoidDistance;
					for (int i = 0; i < angles.Length; i++)
					{
						//Circle around which way we are headed until we find a proper direction we can head.
						waveVec = Quaternion.Euler(0, 0, angles[i]) * moveDir;
						obstacleInWay = FindObstacleInDirection(waveVec, distance, out obstaclePosition);
						if (!obstacleInWay)
						{
							//No obstical in our way, continue to head in this direction.
							dir = waveVec;
							break;
						}
						else if ((obstaclePosition - (Vector2)transform.position).sqrMagnitude > sqMinDistance)
						{
							//Obstical is not too close though, continue to overshoot the obsticle to deal with rounded edges leading to sliding to the side.
							dir = waveVec;
							obstacleInWay = false;
							_avoidObstructionDirection = waveVec;
							_avoidObstructionTime = 0.37f;
							break;
						}
					}
				}
				else
				{
					dir = waveVec;
				}
			}

			// If every probed angle is blocked close by, no velocity is set and the previous
			// velocity carries over.
			if (!obstacleInWay)
			{
				// The multipliers are 1 at normal gravity, 3 in zero gravity, and 0.5 on the
				// horizontal axis in high gravity.
				MoveInDirection(dir, 1, 3, 0.5f);
			}

			return BehaviorState.Hover;
		}

		void Hover_End()
		{
			_enemy.StopMovingSounds();
		}

		/// <summary>
		/// With gravityScale at 0, falling is simulated by adding Physics2D.gravity as a force here
		/// and on every fall update. In high gravity the rigidbody's own gravity is left to do it.
		/// </summary>
		void StunnedFall_Begin()
		{
			_animator.SetTrigger("Idle");
			_animator.ResetTrigger("Awake");
			_enemy._healthMeter.gameObject.SetActive(false);

			if (!_isHighGravity)
			{
				Vector2 gravity = Physics2D.gravity;
				_rbody.AddForce(gravity, ForceMode2D.Force);
			}
		}

		BehaviorState StunnedFall_Update(float deltaTime)
		{
			_stunTime -= deltaTime;
			// Stun expiry returns to Idle only outside high gravity. In high gravity it keeps
			// falling.
			if (_stunTime <= 0f && !_isHighGravity)
			{
				return BehaviorState.Idle;
			}

			if (_enemy.OnGround && !_onCeiling)
			{
				return BehaviorState.StunnedGround;
			}
			else if (!_isHighGravity)
			{
				Vector2 gravity = Physics2D.gravity;
				_rbody.AddForce(gravity, ForceMode2D.Force);
			}

			return BehaviorState.StunnedFall;
		}

		void StunnedFall_End()
		{
			_animator.ResetTrigger("Idle");
			_rbody.velocity = Vector2.zero;
		}

		/// <summary>
		/// The first torque uses the previous direction. Random.Range(0, 2) on ints yields 0 or 1,
		/// mapped to -1 or 1 for the next pushes.
		/// </summary>
		void StunnedGround_Begin()
		{
			_animator.SetTrigger("Idle");

			//Starts the rolling
			_rbody.freezeRotation = false;
			_rbody.AddTorque(5f * _rollDirection);
			_rollHitDelay = 0f;
			_rollDirection = UnityEngine.Random.Range(0, 2) * 2 - 1;
			_hitWall = false;
			_touchingWall = false;
		}

		BehaviorState StunnedGround_Update(float deltaTime)
		{
			_stunTime -= deltaTime;
			_rollHitDelay -= deltaTime;
			// Recovery restores the health meter hidden when the fall began and climbs away.
			if (_stunTime <= 0f && !_isHighGravity)
			{
				_enemy._healthMeter.gameObject.SetActive(true);
				return BehaviorState.FlyUp;
			}

			if (!_enemy.OnGround)
			{
				return BehaviorState.StunnedFall;
			}

			// Melee attack if close enough
			if (_enemy.RangeToPlayerSq < _enemy.MeleeRangeSq && _rollHitDelay <= 0f)
			{
				_animator.SetTrigger("Attack");
				if (AttackSoundEvents.Length > 0)
				{
					AudioManager.PlayRandomSFX(AttackSoundEvents, gameObject);
				}
				GameplayManager.instance.PlayerReceivesDamage(_enemy.Damage, false, transform.localPosition, DamageType.Energy);
				Attack_DetectPlayer();
				_rollHitDelay = 0.25f;
			}

			// Dealing with rough terrain changes direction for unexpected bugs
			if (_hitWall)
			{
				_hitWall = false;
				if (!_touchingWall)
				{
					_touchingWall = true;
					_rollDirection = _rollDirection * -1f;
				}
			}
			else if (_touchingWall)
			{
				_touchingWall = false;
			}
			// Pushes only while horizontal speed is below MonsterSpeed. The force is 1.5 times the
			// speed normally and 1 times in high gravity.
			if (Mathf.Abs(_rbody.velocity.x) < _enemy.MonsterSpeed)
			{
				Vector2 rollVel = new Vector2(_rollDirection, 0);
				rollVel *= _enemy.MonsterSpeed * (_isHighGravity ? 1f : 1.5f);
				_rbody.AddForce(rollVel, ForceMode2D.Force);
				_rbody.AddTorque(5f * _rollDirection);
			}

			return BehaviorState.StunnedGround;
		}

		/// <summary>
		/// Restores the rotation lock and upright pose that rolling released.
		/// </summary>
		void StunnedGround_End()
		{
			_animator.ResetTrigger("Idle");
			_rbody.freezeRotation = true;
			_rbody.rotation = 0f;
		}

		/// <summary>
		/// The cooldown flag is cleared on entry and set again by Attack_End, so the countdown runs
		/// only after the attack ends.
		/// </summary>
		void Attack_Begin()
		{
			DebugMe("Attack");
			Face(_enemy.VecToHero);
			_animator.SetTrigger("Attack");
			_rbody.velocity = Vector2.zero;
			_coolingDown = false;
			_isAttacking = true;
		}

		BehaviorState Attack_Update(float deltaTime)
		{
			if (_stunTime > 0)
			{
				return BehaviorState.StunnedFall;
			}

			_rbody.velocity = Vector2.zero;

			// A fallback for when the AttackCoolDownComplete event never arrives: after 4 seconds
			// the flyer climbs away.
			if (_behaviorTime > 4f)
			{
				Debug.LogErrorFormat("Flyer exceeded maximum attack time (never received attack animation callback?) - forcing exit from attack state. Did the attack animation get interrupted?");
				return BehaviorState.FlyUp;
			}
			if (!_isAttacking)
			{
				return BehaviorState.Idle;
			}
			return BehaviorState.Attack;
		}

		void Attack_End()
		{
			_coolingDown = true;
		}

		/// <summary>
		/// Animation event. Damage is checked at this moment of the swing, not when the state
		/// begins.
		/// </summary>
		void AttackWindUpComplete()
		{
			DebugMe("Attack Windup Complete called");
			if (AttackSoundEvents.Length > 0)
			{
				AudioManager.PlayRandomSFX(AttackSoundEvents, gameObject);
			}
			Attack_DetectPlayer();
		}

		void AttackCoolDownComplete()
		{
			DebugMe("Attack Windup Complete called");
			_isAttacking = false;
		}

		/// <summary>
		/// Any hero-layer collider within _flyerAttackRange deals damage once, however many
		/// overlap.
		/// </summary>
		bool Attack_DetectPlayer()
		{
			if (GameplayManager.instance.Player == null)
			{
				return false;
			}

			int count = Physics2D.OverlapCircleNonAlloc(transform.position, _flyerAttackRange, _colliderBuffer, Layers.HERO_ONLY_LAYER_MASK);

			if (count <= 0)
			{
				DebugMe("Player at {0} in not in range {1} of {2}", GameplayManager.instance.Player.transform.position, _flyerAttackRange, transform.position);
				return false;
			}

			GameplayManager.instance.PlayerReceivesDamage(_enemy.Damage, false, transform.localPosition, DamageType.Energy);
			return true;
		}

		/// <summary>
		/// Check in a direction to see if there is anything in the way.
		/// </summary>
		/// <param name="direction">The direction you are traveling.</param>
		/// <param name="distance">The distance you are trying to travel.</param>
		/// <param name="obstaclePosition">The obstacle in the way.</param>
		bool FindObstacleInDirection(Vector2 direction, float distance, out Vector2 obstaclePosition)
		{
			bool foundObstacle = false;
			obstaclePosition = Vector2.zero;
			float checkRadius = _collider.radius;
			int count = Physics2D.CircleCastNonAlloc(transform.position, checkRadius, direction, _environmentObstacles, distance, Layers.HARD_SURFACES_MASK);
			if (count > 0)
			{
				obstaclePosition = _environmentObstacles[0].point;
				foundObstacle = true;
			}
			return foundObstacle;
		}

		// Looking around self to try to find clsoest obstacle. Currently not used.
		bool FindClosestObstacle(LayerMask mask, float radius, out Vector2 obstaclePosition)
		{
			DebugMe("Looking for obstacles");
			bool obstacleFound = false;
			obstaclePosition = Vector2.zero;
			float closestDistance = float.MaxValue;
			int colliderCount = Physics2D.OverlapCircleNonAlloc(transform.position, radius, _colliderBuffer, mask);
			if (colliderCount > 0)
			{
				for (int i = 0; i < colliderCount; i++)
				{
					var colliderPos = (Vector2)_colliderBuffer[i].transform.position;
					var direction = colliderPos - (Vector2)transform.position;
					direction.Normalize();
					int obstacleCount = Physics2D.CircleCastNonAlloc(transform.position, radius, direction, _environmentObstacles, 0f, mask);
					if (obstacleCount > 0)
					{
						foreach (var obstacle in _environmentObstacles)
						{
							//Set closest as default.
							float sqDistance = (obstacle.point - (Vector2)transform.position).sqrMagnitude;
							if (sqDistance < closestDistance)
							{
								closestDistance = sqDistance;
								obstacleFound = true;
								obstaclePosition = obstacle.point;
							}
						}
					}
				}
			}
			return obstacleFound;
		}

		/// <summary>
		/// Update environment detection to see if we are getting too close to a wall.
		/// </summary>
		void UpdateEnvDetection()
		{
			_curEnvDetectionTime += Time.deltaTime;
			if (_curEnvDetectionTime >= _timeBetweenEnvDetection)
			{
				_curEnvDetectionTime = 0;
				MoveAwayFromObstacle();
			}
		}

		/// <summary>
		/// Sets a velocity pointing away from the given point.
		/// </summary>
		void MoveAwayFrom(Vector2 point)
		{
			environmentVel.y = (point.y < transform.position.y) ? 2 : ((point.y > transform.position.y) ? -2 : 0);
			environmentVel.x = (point.x < transform.position.x) ? 2 : ((point.x > transform.position.x) ? -2 : 0);
		}

		void MoveAwayFromObstacle()
		{
			if (FindClosestObstacle(Layers.HARD_SURFACES_MASK, _environmentCheckRadius, out Vector2 closestPoint))
			{
				MoveAwayFrom(closestPoint);
			}
		}

		void FlyUp_Begin()
		{
		}

		/// <summary>
		/// Priority is stun, high gravity, then ceiling. Otherwise it stops early when the hero is
		/// within 20 units and visible over a floor 1 to 10 units below, letting Idle choose the
		/// next move. A floor at 12 units keeps it climbing.
		/// </summary>
		BehaviorState FlyUp_Update(float deltaTime)
		{
			//Stunned check affects falling.
			if (_stunTime > 0)
			{
				return BehaviorState.StunnedFall;
			}

			if (_isHighGravity)
			{
				return BehaviorState.Idle;
			}

			if (_onCeiling)
			{
				DebugMe("Reached the ceiling: {0} > {1}", _behaviorTime, MinDiveFlyTime);
				DebugMe("Setting state to Idle from Fly Up");
				// Zero multipliers zero the velocity outside high gravity, so it settles on the
				// ceiling.
				MoveInDirection(Vector2.up, 0, 0, 0);
				return BehaviorState.Idle;
			}

			var hit = Physics2D.Raycast(transform.position, Vector2.down, 15, Layers.HARD_SURFACES_MASK);
			float surfaceDistance = hit.collider != null ? hit.distance : float.MaxValue;
			if (_enemy.RangeToPlayerSq < 20f * 20f &&
				surfaceDistance > 1f && surfaceDistance < 10f &&
				CanSeeHero())
			{
				DebugMe("Setting state to Idle from Fly Up (so it can choose)");
				return BehaviorState.Idle;
			}

			Vector2 force = Vector2.up;
			force.Scale(new Vector2(_enemy.MonsterSpeed, _enemy.MonsterSpeed));
			_rbody.AddForce(force, ForceMode2D.Force);
			return BehaviorState.FlyUp;
		}

		void FlyUp_End()
		{
		}

		/// <summary>
		/// Keeps OutOfRange in place. Only Update's range check leaves it.
		/// </summary>
		BehaviorState DoNothing(float deltaTime)
		{
			return _currentBehavior;
		}

		void BeginState(BehaviorState state)
		{
			switch (state)
			{
				case BehaviorState.Uncontrolled:
					Uncontrolled_Begin();
					break;

				case BehaviorState.Idle:
					_animator.SetTrigger("Idle");
					Idle_Begin();
					break;

				case BehaviorState.Dive:
					Dive_Begin();
					break;

				case BehaviorState.Hover:
					Hover_Begin();
					break;

				case BehaviorState.Attack:
					Attack_Begin();
					break;

				case BehaviorState.FlyUp:
					FlyUp_Begin();
					break;

				case BehaviorState.StunnedFall:
					StunnedFall_Begin();
					break;

				case BehaviorState.StunnedGround:
					StunnedGround_Begin();
					break;

				case BehaviorState.OutOfRange:
					break;
			}
		}

		void UpdateState(BehaviorState state, float deltaTime)
		{
			switch (state)
			{
				case BehaviorState.Uncontrolled:
					_transitionToState = Uncontrolled_Update(deltaTime);
					break;

				case BehaviorState.Idle:
					_transitionToState = Idle_Update(deltaTime);
					break;

				case BehaviorState.Dive:
					_transitionToState = Dive_Update(deltaTime);
					break;

				case BehaviorState.Hover:
					_transitionToState = Hover_Update(deltaTime);
					break;

				case BehaviorState.FlyUp:
					_transitionToState = FlyUp_Update(deltaTime);
					break;

				case BehaviorState.Attack:
					_transitionToState = Attack_Update(deltaTime);
					break;

				case BehaviorState.StunnedFall:
					_transitionToState = StunnedFall_Update(deltaTime);
					break;

				case BehaviorState.StunnedGround:
					_transitionToState = StunnedGround_Update(deltaTime);
					break;

				case BehaviorState.OutOfRange:
					_transitionToState = DoNothing(deltaTime);
					break;
			}
		}

		void EndState(BehaviorState state)
		{
			switch (state)
			{
				case BehaviorState.Uncontrolled:
					Uncontrolled_End();
					break;

				case BehaviorState.Idle:
					_animator.ResetTrigger("Idle");
					Idle_End();
					break;

				case BehaviorState.Hover:
					Hover_End();
					break;

				case BehaviorState.Dive:
					Dive_End();
					break;

				case BehaviorState.Attack:
					Attack_End();
					break;

				case BehaviorState.FlyUp:
					FlyUp_End();
					break;

				case BehaviorState.StunnedFall:
					StunnedFall_End();
					break;

				case BehaviorState.StunnedGround:
					StunnedGround_End();
					break;

				case BehaviorState.OutOfRange:
					break;
			}
		}

		/// <summary>
		/// A state chosen by an update takes effect at the start of the next frame, after End of
		/// the old state and Begin of the new one.
		/// </summary>
		void Behave(float deltaTime)
		{
			if (_currentBehavior != _transitionToState)
			{
				DebugMe("Transitioning from {0} to {1}", _currentBehavior, _transitionToState);
				EndState(_currentBehavior);
				_currentBehavior = _transitionToState;
				_behaviorTime = 0;
				BeginState(_transitionToState);
			}

			UpdateState(_currentBehavior, deltaTime);
			_behaviorTime += deltaTime;
		}

		/// <summary>
		/// Environment-only damage is cancelled and stuns for 5 s. The stat is counted only when
		/// not already stunned. Arguments (0, 3) return 0 and stun; (2, 3) return 2.
		/// </summary>
		public float AdjustDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
		{
			if (environmentDamage > Mathf.Epsilon && damage < Mathf.Epsilon)
			{
				if (_stunTime <= 0)
				{
					GameState.instance.Stats.IncrementStat(GameStatId.ShotFlyerWithLaser);
					_stunTime = 5;
				}
				return 0f;
			}
			return damage;
		}

		/// <summary>
		/// Runs its body only on the first hit while not aggressive: it clears leftZone, alerts the
		/// Enemy, and makes the next Idle update dive.
		/// </summary>
		public void TookDamage()
		{
			if (!_aggro)
			{
				_aggro = true;
				_enemy.leftZone = false;
				_enemy.Alerted();
			}
		}

		/// <summary>
		/// A stopper trigger flags the flyer as having left its zone, unless it is already
		/// aggressive.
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

		void Anim_MoveEntryComplete()
		{
			if (_moveSubState == MoveSubState.Starting)
			{
				_moveSubState = MoveSubState.Moving;
			}
		}

		void Anim_MoveExitComplete()
		{
			if (_moveSubState == MoveSubState.Stopping)
			{
				_moveSubState = MoveSubState.Stopped;
			}
		}

		void UpdateMovement(bool isMoving)
		{
		}

		/// <summary>
		/// During a stunned fall, a collider whose transform lies below clears the ceiling flag.
		/// Foot contacts then mark the ceiling when at least the foot's half-height above the
		/// centre of mass, and a wall when more sideways than vertical. An offset of (0.5, 0.1) is
		/// a wall; (0.1, 0.6) with half-height 0.4 is a ceiling.
		/// </summary>
		void CollisionEntered(Collision2D collision)
		{
			int otherLayer = collision.collider.gameObject.layer;
			if (_currentBehavior == BehaviorState.StunnedFall)
			{
				if (collision.collider.gameObject.transform.position.y < transform.position.y)
				{
					_onCeiling = false;
				}
			}
			//Ignore characters
			if (otherLayer == Layers.HERO || otherLayer == Layers.MONSTER || otherLayer == Layers.BULLET)
			{
				return;
			}

			for (int i = 0; i < collision.contacts.Length; i++)
			{
				if (collision.contacts[i].otherCollider == _enemy.FootCollider)
				{
					Vector2 diff = collision.contacts[i].point - _rbody.worldCenterOfMass;
					//Catching above the other collider so we reset our trigger for Falling to StunnedGround
					if (diff.y >= collision.contacts[i].otherCollider.bounds.extents.y)
					{
						_onCeiling = true;
					}
					_hitWall |= Mathf.Abs(diff.y) < Mathf.Abs(diff.x);
				}
			}
		}

		/// <summary>
		/// Like CollisionEntered, but any foot contact above the transform also marks the ceiling.
		/// The checks are skipped beyond a squared range of 500, about 22.4 units.
		/// </summary>
		void CollisionStayed(Collision2D collision)
		{
			int otherLayer = collision.collider.gameObject.layer;
			//Ignore characters
			if (otherLayer == Layers.HERO || otherLayer == Layers.MONSTER || otherLayer == Layers.BULLET || otherLayer == Layers.MONSTER)
			{
				return;
			}

			//Back to off screen code of skipping extra checks if flyer is off screen.
			if (_enemy.RangeToPlayerSq > 500)
			{
				return;
			}

			for (int i = 0; i < collision.contacts.Length; i++)
			{
				if (collision.contacts[i].otherCollider == _enemy.FootCollider)
				{
					if (collision.contacts[i].point.y > transform.position.y)
					{
						_onCeiling = true;
					}
					Vector2 diff = collision.contacts[i].point - _rbody.worldCenterOfMass;
					//Catching above the other collider so we reset our trigger for Falling to StunnedGround
					if (diff.y >= collision.contacts[i].otherCollider.bounds.extents.y)
					{
						_onCeiling = true;
					}
					_hitWall |= Mathf.Abs(diff.y) < Mathf.Abs(diff.x);
				}
			}
		}

		public string Save()
		{
			return "Flyer";
		}

		/// <summary>
		/// The data string is ignored. Restoring only marks the flyer as loaded.
		/// </summary>
		public void Restore(int version, string data)
		{
			_wasLoaded = true;
		}

		public void PostRestore()
		{
		}

		public int SaveVersion
		{
			get
			{ return 1; }
		}


	}
}
