/*
 * Drives a boss enemy through a four-phase fight gated by health, built on top of a sibling Enemy
 * component that supplies ranges, movement, damage and events. Once LevelReady has been received,
 * Update regenerates gun energy, runs the state machine in Behave, refreshes walk animation and
 * checks for a phase change. Behave swaps between seven state objects held in _behaviors through
 * End and Begin, and the active state's Update returns the next state. The states share the
 * brain's fields, such as gun energy, the squishy count, the shield counter and the search timer,
 * and hold a Brain reference only between Begin and End, so the forwarded callbacks such as
 * Attack_FireLaunchProjectile do nothing once their state has ended. A battery pack soaks up laser
 * damage until it is destroyed, after which damage passes through to the Enemy, while a counted
 * shield zeroes direct damage during states that raise it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using GallaLia.Core;

namespace GallaLia {
    [RequireComponent(typeof(Enemy))]
    public partial class Boss1Brain : MonoBehaviour
    {
        #region Declerations
        // Constant Elements --------------------------------------------------
        private const float CHASE_TENACITY_TIME = 10.0f;
        /// <summary>
        /// The three RUN multipliers are passed unchanged to Enemy.MoveInDirection each frame that
        /// ApproachHero moves toward the hero.
        /// </summary>
        private const float RUN_MULTIPLIER = 1.0f;
        private const float RUN_ZEROG_MULTIPLIER = 3.0f;
        private const float RUN_HIG_MULTIPLIER = 0.2f;
        /// <summary>
        /// Idle re-evaluates its choice only when _timeToSearchAgain drops below zero and then
        /// resets it to this value, so 0.1 s allows about ten decisions a second.
        /// </summary>
        private const float IDLE_SEARCH_INTERVAL = 0.1f;
        /// <summary>
        /// Used twice by ApproachHero: as the period for refreshing the hero position, and as the
        /// squared-distance arrival threshold, so arrival means being within 0.5 units (0.5² =
        /// 0.25).
        /// </summary>
        private const float APPROACH_SEARCH_INTERVAL = 0.25f;
        private const float THINK_INTERVAL = 0.5f;
        private const float OUT_OF_RANGE_SQ = 30f * 30f;
        private const float TIME_TIL_OUT_OF_RANGE = 0.1f;

        private const int RaycastBufferSize = 5;
        /// <summary>
        /// Static, so the counter is shared by every instance: Awake appends it and then
        /// post-increments it, so successive bosses get the suffixes " 0", " 1" and so on.
        /// </summary>
        private static int _index = 0;
        /// <summary>
        /// Signature of the death-explosion callback; Start binds it to Death_Activate_Explode, and
        /// Update invokes it a single time when the enemy is first seen dead.
        /// </summary>
        private delegate void activateDeathExplosion(float _time);
        
        /// <summary>
        /// Start hands this object to the Enemy as both Eye and FiringSource, and Idle tests its
        /// right axis to decide whether the boss is facing the hero.
        /// </summary>
        [SerializeField]
        private Transform _eye = null;
        [SerializeField]
        private Transform _gunBarrel = null;
        [SerializeField]
        private Transform _shoulderGunBarrel = null;
        /// <summary>
        /// Mirrored together with the body in OrientShell.
        /// </summary>
        [SerializeField]
        private Transform _healthMeter = null;
        [SerializeField]
        private Collider2D _barrelCollider;

        [SerializeField]
        private GameObject _gunBattery;

        [Space(10f)]
        [SerializeField, Tooltip("Bullet used from main gun")]
        private string _bulletName = "HvyEnemy";
        [SerializeField, Tooltip("Rockets used from shoulder gun")]
        private string _shoulderBulletName = "SmlEnemy";
        
        [Space(10f)]
        [Header("Sound Effects")]
        [SerializeField, Tooltip("Sound effect that plays when a rocket is launched"), FMODUnity.EventRef]
        private string[] _rocketSoundEvents;
        [SerializeField, Tooltip("Sound effect that plays when the heavy cannon is fired"), FMODUnity.EventRef]
        private string[] _cannonSoundEvents;
        [SerializeField, Tooltip("Sound effect that plays when a squishy spawns"), FMODUnity.EventRef]
        private string SquishySpawnSoundEvent;
        [SerializeField, Tooltip("Sound effect that plays when the boss roars"), FMODUnity.EventRef]
        private string[] RoarSoundEvents;

        [Space(10f)]
        [SerializeField, Range(1.0f, 5.0f)]
        private float _monsterSpeedMultiplier;
        [SerializeField, Range(1.0f, 5.0f)]
        private float _monsterTurnInterval;
        [SerializeField]
        public float _bulletDrag = 0.01f;
        [SerializeField]
        private int _maxFlyEnemies = 2;
        [SerializeField]
        private int _maxSquishyEnemies;

        [Header("Main Gun Properties")]
        [SerializeField]
        private int _minimumShotsPerAttack;
        [SerializeField]
        private float _maxGunEnergy = 3.0f;
        [SerializeField, Tooltip("Gun energy recovery rate")]
        private float _energyRate = 0.1f;
        [SerializeField, Tooltip("Starting/current gun energy")]
        private float _gunEnergy;

        [Header("Shoulder rockets")]
        [SerializeField, Tooltip("Maximum number of rockets to fire during rocket launch sequence")]
        private int _maxRockets = 5;
        [SerializeField, Tooltip("Maximum rocket range")]
        private float _rocketRange = 20.0f;
        [SerializeField, Range(0.0f, 3.0f), Tooltip("Interval between rockets when firing shoulder gun")]
        private float _maxShoulderGunShootInterval;
        [Header("Approach information")]
        [SerializeField, Tooltip("Max seconds to approach hero")]
        private float _maxApproachTime = 5.0f;

        [SerializeField]
        private float _explodeTime;
        [SerializeField, Tooltip("Max time spent recovering from running out of energy")]
        private float _maxRecoverTime;
        [SerializeField]
        private float _maxRoarTime = 60f;

        [SerializeField]
        private float _maxBatteryHealth = 250.0f;
        private float _currentBatteryPackHealth;
        [SerializeField]
        private Boss1BatteryPack _batteryPack = null;

        [SerializeField]
        private SpawnedChildSpec[] _spawnChildren = new SpawnedChildSpec[0];

        // References
        private readonly Dictionary<BehaviorState, Boss1BehaviorState> _behaviors = new Dictionary<BehaviorState, Boss1BehaviorState>
        {
            { BehaviorState.Idle, new IdleState() },
            { BehaviorState.ApproachHero, new ApproachHeroState() },
            { BehaviorState.FireMainGun, new FireMainGunState() },
            { BehaviorState.LaunchRockets, new LaunchRocketsState() },
            { BehaviorState.Recharge, new RechargeState() },
            { BehaviorState.Melee, new MeleeState() },
            { BehaviorState.Roar, new RoarState() }
        };
        /// <summary>
        /// _behaviors above holds one state object per BehaviorState except None. The objects are
        /// created per brain and reused on every entry, so each state resets its own fields in
        /// Begin.
        /// </summary>
        private Enemy _enemy = null;
        private Rigidbody2D _rbody = null;
        /// <summary>
        /// Body animator; this class drives its Walk, Idle, Melee, IsRecharging and IsRoaring
        /// bools, its WalkSpeed float and its Fire trigger.
        /// </summary>
        protected Animator _animator;
        /// <summary>
        /// Start hides this animator's SpriteRenderer, and the first ActivateShield shows it.
        /// </summary>
        public Animator _shieldAnimator;
        /// <summary>
        /// Receives a Fire trigger per rocket and holds IsFiringSquishies true for the length of a
        /// roar.
        /// </summary>
        public Animator _shoulderGunAnimator;
        /// <summary>
        /// Only read by ChangeBulletHitConditions, which fetches its ChildHitboxBehavior.
        /// </summary>
        public Animator _battery;

        public SpawnedChildSpec[] SpawnChildren { 
            get {
                return _spawnChildren;
            }
        }

        public Vector2 LastKnownHeroPosition { get { return _lastKnownHeroPosition; } }
        public Collider2D BarrelCollider {  get
            {
                return _barrelCollider;
            } }

        /// <summary>
        /// Compares squared distances, so no square root is needed: with an attack range of 8 (64
        /// squared), a hero 7 units away (49) is in range.
        /// </summary>
        public bool IsInMainGunRange {  
            get
            {
                return _enemy.RangeToPlayerSq <= _enemy.AttackRangeSq;
            }
        }

        public bool IsInMeleeRange
        {
            get
            {
                return _enemy.RangeToPlayerSq <= _enemy.MeleeRangeSq;
            }
        }

        /// <summary>
        /// Uses _startAttackRangeSq, which Start derives from Enemy.AttackRange. ApproachHero
        /// requires both this test and IsInMainGunRange before it opens fire.
        /// </summary>
        public bool IsInStartAttackRange
        {
            get
            {
                return _enemy.RangeToPlayerSq <= _startAttackRangeSq;
            }
        }


        public bool IsInRocketRange
        {
            get
            {
                return _enemy.RangeToPlayerSq <= _rocketRangeSq;
            }
        }

        /// <summary>
        /// Registers each child spec and starts an asynchronous prefab load whose callback fills
        /// _spawnPrefabs. InstantiateChild indexes that dictionary directly, so a spawn attempted
        /// before its load completes throws KeyNotFoundException. Because info is declared inside
        /// the loop, each callback captures its own spec.
        /// </summary>
        private void BasicPropertySetUp()
        {
            for (int x = 0; x < _spawnChildren.Length; x++) {
                var info = _spawnChildren [x];
                _spawnTypes.Add(info.Type, info);
                var data = EnemyTypeInfo.Enemies[info.Type];
                AssetBundleManager.Instance.LoadPrefabAsset(data.AssetBundle, AssetBundleManager.ENEMY_ASSET_ROOT + data.Prefab + ".prefab", (GameObject prefab) => { 
                    _spawnPrefabs[info.Type] = prefab;
                });
            }
            
}
        #endregion
        #region Life Cycle

        /// <summary>
        /// Unity runs Awake before OnEnable, which depends on _enemy being cached here. Face and
        /// PropertiesChanged stay subscribed for the object's lifetime, unlike the handlers toggled
        /// in OnEnable.
        /// </summary>
        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            _animator = GetComponent<Animator>();
            _rbody = GetComponent<Rigidbody2D>();
            _enemy.Face += this.Face;
            _enemy.PropertiesChanged += this.PropertiesChanged;
            gameObject.name += " " + _index++;
            _currentBatteryPackHealth = _maxBatteryHealth;
        }

        /// <summary>
        /// Paired with OnDisable so that a disabled boss ignores movement, collisions and battery
        /// hits; _batteryPack must be assigned before the boss is enabled.
        /// </summary>
        private void OnEnable()
        {
            _enemy.updateMovement += this.UpdateMovement;
            _enemy.CollisionEntered += CollisionEntered;
            _enemy.CollisionStayed += CollisionStayed;
            _batteryPack.Damaged += OnBatteryPackDamaged;
        }

        private void OnDisable()
        {
            _batteryPack.Damaged -= OnBatteryPackDamaged;
            _enemy.CollisionEntered -= CollisionEntered;
            _enemy.CollisionStayed -= CollisionStayed;
            _enemy.updateMovement -= this.UpdateMovement;
        }

        /// <summary>
        /// BasicPropertySetUp runs first so the prefab loads start as early as possible. Setting
        /// the current state to None and the next state to Idle makes the first Behave call Begin
        /// on Idle without calling End on anything.
        /// </summary>
        private void Start()
        {
            BasicPropertySetUp();
            
            _enemy.Eye = _eye.gameObject;
            _enemy.FiringSource = _eye.gameObject;

            _previousBehavior = BehaviorState.None;
            _currentBehavior = BehaviorState.None;
            _nextBehavior = BehaviorState.Idle;
            _behaviorTime = 0.0f;

            _aggro = false;
            // Squared in two steps: an AttackRange of 8 gives 64.
            _startAttackRangeSq = _enemy.AttackRange;
            _startAttackRangeSq *= _startAttackRangeSq;
            _rocketRangeSq = _rocketRange * _rocketRange;
            _isMoving = false;
            _isWalking = false;

            _animator.SetBool("Walk", false);
            _shieldAnimator.gameObject.GetComponent<SpriteRenderer>().enabled = false;

        _enemy.IgnoreZeroG = true;
            
            _activateDeathExplosion = new activateDeathExplosion(Death_Activate_Explode);

            // Snapshot used for all phase thresholds, so later changes to the Enemy's maximum
            // health do not move them.
            _maxHealth = _enemy.MaxHealth;

            GameplayManager.instance.CameraControl.CameraShake(0.1f, 0.5f);

            // Subscribed here and removed by Update on death, so shield damage zeroing stops once
            // the boss is dead.
            _enemy.AdjustDamage += AdjustDamageWhileShielded;
            _enemy.Died += OnDeath;
        }

        private void Update()
        {
            // Nothing runs until LevelReady has been received and the level has finished loading.
            if (!_isLevelReady)
            {
                return;
            }
            if (GameplayManager.instance.IsLevelLoading)
            {
                return;
            }
            // _hasExploded latches, so the dissolve and explosion start only once even though
            // IsDead stays true.
            if (_enemy.IsDead && !_hasExploded)
            {
                _hasExploded = true;
                _activateDeathExplosion(3.0f);
                _enemy.AdjustDamage -= AdjustDamageWhileShielded;
            }
            if (_enemy.IsDead)
            {
                return;
            }
            // Regeneration pauses while shooting; LaunchRockets does its own clamped regeneration
            // during that time.
            if (_gunEnergy < _maxGunEnergy && !_isShooting)
            {
                _gunEnergy += _energyRate * Time.deltaTime;
            }
            // CheckPhaseChange runs after UpdateBehavior, so the Recharge it requests through
            // SetState is not overwritten by the active state's return value and is applied on the
            // next Behave.
            UpdateBehavior(Time.deltaTime);
            SetUpAnimations();
            CheckTurn(_enemy.HeroPosition);
            CheckPhaseChange();
        }

        /// <summary>
        /// WalkSpeed is written only above 0.01 units per second, so a stopped boss keeps its last
        /// value; for example, a velocity of 3 against a MonsterSpeed of 6 gives 0.5.
        /// </summary>
        private void UpdateBehavior(float deltaTime)
        {
            Behave(deltaTime);
            float moveMag = Mathf.Abs(_rbody.velocity.x);
            if (moveMag > 0.01f)
            {
                _animator.SetFloat("WalkSpeed", moveMag / this._enemy.MonsterSpeed);
            }
        }
        #endregion
        #region Property and Face
        private void PropertiesChanged()
        {
        }

        /// <summary>
        /// Runs every frame after the behaviour update, so its Walk value replaces any set earlier
        /// in the same frame.
        /// </summary>
        private void SetUpAnimations()
        {
            bool shouldRun = Mathf.Abs(_rbody.velocity.x) > 0.1f;
            _animator.SetBool("Walk", shouldRun);
        }

        /// <summary>
        /// Unsubscribes itself so the stat is recorded only once.
        /// </summary>
        private void OnDeath(Enemy deadEntity)
        {
            GameState.instance.Stats.SetStat(GameStatId.BeatFirstBoss);
            _enemy.Died -= OnDeath;
        }
        /// <summary>
        /// The ±0.1 dead zone keeps a nearly vertical facing vector from flipping the boss, and no
        /// turning happens while it is shooting.
        /// </summary>
        private void Face(Vector3 facing)
        {
            if (_isShooting)
                return;

            if (facing.x < -0.1)
            {
                OrientShell(true);
            }
            else if (facing.x > 0.1)
            {
                OrientShell(false);
            }
        }

        /// <summary>
        /// Sets _isTurning when the hero is within 0.5 units horizontally on either side; for
        /// example, a boss at x = 10 with the hero at 9.7 qualifies, but not with the hero at 9.4.
        /// </summary>
        private void CheckTurn(Vector3 facing)
        {
            if (_isShooting)
                return;

            if (_isTurning)
                return;

            if (facing.x < transform.position.x)
            {
                if (facing.x > transform.position.x - 0.5f)
                {
                    _isTurning = true;
                }
            }
            else
            {
                if (facing.x < transform.position.x + 0.5f)
                {
                    _isTurning = true;
                }
            }
        }
        

        /// <summary>
        /// Mirrors the body by setting a negative x scale rather than rotating it. _isFacingLeft
        /// records the result, and both gun states read it to choose their firing direction.
        /// </summary>
        private void OrientShell(bool isLeft)
        {
            if (_isFacingLeft == isLeft)
                return;

            _isFacingLeft = isLeft;

            if (isLeft) {
                transform.localScale = new Vector3(-1, 1, 1);
                _healthMeter.localScale = new Vector3(-1,1,1);
            }
            else {
                transform.localScale = new Vector3(1, 1, 1);
                _healthMeter.localScale = new Vector3(1, 1, 1);
            }
            
            
        }

        private void SetAim(float angle)
        {
        }
        #endregion
        #region Behavior
        /// <summary>
        /// Only records the request. Behave applies it on its next call, but if the request is made
        /// during a state's Update, that Update's return value overwrites it.
        /// </summary>
        private void SetState(BehaviorState newState)
        {
            _nextBehavior = newState;
        }

        /// <summary>
        /// Every phase entry queues Recharge and clears _isShooting, so a volley in progress cannot
        /// keep the boss locked in its firing state.
        /// </summary>
        private void SetPhaseState(PhaseState newState)
        {
            _phaseState = newState;
            // Change behavior according to new phase
            if (newState == PhaseState.PhaseIII)
            {
                _enemy.UpdateMonsterSpeed(_monsterSpeedMultiplier);
            }
            SetState(BehaviorState.Recharge);
            _isShooting = false;
        }

        /// <summary>
        /// Forwards to the shared FireMainGun state object, which returns at once when that state
        /// is not active.
        /// </summary>
        private void Attack_WindupComplete()
        {
            (_behaviors[BehaviorState.FireMainGun] as FireMainGunState).WindupComplete();
        }

        private void Attack_FireLaunchProjectile()
        {
            (_behaviors[BehaviorState.FireMainGun] as FireMainGunState).FireLaunchProjectile();
        }
        private void Attack_FireChargedProjectile() {
            (_behaviors [BehaviorState.FireMainGun] as FireMainGunState).FireChargedProjectile ();
        }

        /// <summary>
        /// Forward to the Roar state object, which spawns the minions.
        /// </summary>
        private void Roar_SpawnSquishies()
        {
            (_behaviors[BehaviorState.Roar] as RoarState).SpawnSquishies();
        }

        private void Roar_SpawnFlyers() {
            (_behaviors [BehaviorState.Roar] as RoarState).SpawnFlyers ();
        }

        /// <summary>
        /// Unsubscribes so each child decrements the count only once; _squishyCount is the number
        /// of living squishies that Idle, ApproachHero and Roar branch on.
        /// </summary>
        private void ChildMinionDied(Enemy deadEnemy)
        {
            deadEnemy.Died -= ChildMinionDied;
            _squishyCount--;
        }

        /// <summary>
        /// Invoke looks up Death_Explode by its name string, so renaming that method breaks the
        /// explosion without a compile error; the sprite dissolve starts immediately.
        /// </summary>
        private void Death_Activate_Explode(float _time)
        {
            Invoke("Death_Explode", _explodeTime);
            GetComponent<SpriteToParticlesAsset.SpriteToParticles>().enabled = true; // Create dissolve.
            }

        /// <summary>
        /// Runs _explodeTime seconds after the dissolve starts.
        /// </summary>
        private void Death_Explode()
        {
            var effector = GetComponent<SpriteToParticlesAsset.EffectorExplode>();
            effector.ExplodeAt(transform.position, 2f);
        }
        
        #endregion

        #region Spec
        /// <summary>
        /// Serialized per-type spawn settings: Type keys _spawnTypes, SpawnOffset.x is mirrored by
        /// side, and the drop fields are copied onto the spawned Enemy.
        /// </summary>
        [Serializable]
        public class SpawnedChildSpec
        {
            public EnemyType Type;
            public string[] DropPrefabs;
            public Vector2 SpawnOffset;
            public float DropProbability = 1.0f;
        }
        #endregion

        #region Phases
        enum PhaseState
        {
            PhaseI,
            PhaseII,
            PhaseIII,
            PhaseIV
        }

        /// <summary>
        /// Advances at most one phase per call: with a maximum health of 1000, dropping to 200
        /// moves PhaseI to PhaseII on this call, then to PhaseIII and PhaseIV on the next two
        /// calls. Returns true only when a phase changed.
        /// </summary>
        private bool CheckPhaseChange()
        {
            if (_enemy.IsDead)
            {
                return false;
            }

            // When this public flag is set, phase changes are suspended entirely.
            if (_phaseHandicap)
            {
                return false;
            }
            switch (_phaseState)
            {
                case PhaseState.PhaseI:
                    // Thresholds are 75%, 50% and 25% of the health snapshot. Each step refills
                    // battery health and gun energy and resets the pack, so its shielding works
                    // again.
                    if (_enemy.CurrentHealth <= _maxHealth * 0.75f)
                    {
                        SetPhaseState(PhaseState.PhaseII);
                        _currentBatteryPackHealth = _maxBatteryHealth;
                        _gunEnergy = _maxGunEnergy;
                        _batteryPack.Reset();
                        return true;
                    }
                    break;
                case PhaseState.PhaseII:
                    if (_enemy.CurrentHealth <= _maxHealth * 0.5f)
                    {
                        SetPhaseState(PhaseState.PhaseIII);
                        _currentBatteryPackHealth = _maxBatteryHealth;
                        _gunEnergy = _maxGunEnergy;
                        _batteryPack.Reset();
                        return true;
                    }
                    break;
                case PhaseState.PhaseIII:
                    if (_enemy.CurrentHealth <= _maxHealth * 0.25f)
                    {
                        SetPhaseState(PhaseState.PhaseIV);
                        _currentBatteryPackHealth = _maxBatteryHealth;
                        _gunEnergy = _maxGunEnergy;
                        _batteryPack.Reset();
                        return true;
                    }
                    break;
            }
            return false;
        }
        #endregion
        #region SubBehaviors
        /// <summary>
        /// Transitions happen here rather than inside the states: End on the old state, then Begin
        /// on the new one. The new state's first Update receives a zero delta so its timers start
        /// from their Begin values.
        /// </summary>
        private void Behave(float deltaTime)
        {
            _behaviorTime += deltaTime;

            if (_nextBehavior != _currentBehavior)
            {
                if (_currentBehavior != BehaviorState.None)
                {
                    _behaviors[_currentBehavior].End();
                }
                // Idle is never recorded as the previous behaviour, so Idle's decision tree can
                // tell which attack came last and avoid repeating it.
                if (_currentBehavior != BehaviorState.Idle)
                {
                    _previousBehavior = _currentBehavior;
                }
                _currentBehavior = _nextBehavior;
                _behaviorTime = 0.0f;
                if (_currentBehavior != BehaviorState.None)
                {
                    _behaviors[_currentBehavior].Begin(this);
                }
                deltaTime = 0.0f;
            }

            if (_currentBehavior != BehaviorState.None)
            {
                // The state's return value becomes the next request, so returning its own state
                // keeps it active.
                _nextBehavior = _behaviors[_currentBehavior].Update(deltaTime);
            }
        }

       

        /// <summary>
        /// Only the first call has an effect: it clears leftZone, alerts the enemy and turns it
        /// toward the hero; later calls change nothing.
        /// </summary>
        public void TookDamage()
        {
            if (_aggro == false)
            {
                _aggro = true;
                _enemy.leftZone = false;
                _enemy.Alerted();
                _enemy.FaceHero();
            }
        }

        /// <summary>
        /// While the pack is intact, only Laser damage counts, at damage plus twice the environment
        /// damage: for example, 10 + 2×5 = 20 takes 250 down to 230. Once the pack is destroyed,
        /// positive damage goes to the Enemy instead.
        /// </summary>
        private bool OnBatteryPackDamaged(Boss1BatteryPack pack, float damage, float environmentDamage, Vector2 sourcePos, DamageType damageType)
        {
            if (!_batteryPack.Destroyed)
            {
                if (damageType == DamageType.Laser) {
                    float finalDamage = damage + environmentDamage * 2;
                    _currentBatteryPackHealth = Mathf.Max (0, _currentBatteryPackHealth - finalDamage);
                    // The pack is destroyed once its health is clamped to zero.
                    if (_currentBatteryPackHealth < Mathf.Epsilon) {
                        _batteryPack.Destroy ();
                    }
                    return finalDamage > 0;
                } else {
                    // Other damage types only blink the shield and fall through to return false.
                    StartCoroutine(BlinkShield());
                }

            }
            else if (damage > 0)
            {
                _enemy.TakeDamage(damage, environmentDamage, sourcePos, damageType);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Changes nothing in PhaseI or PhaseII. From PhaseIII on, below half health, it makes the
        /// body colliders undamageable and changes the battery hitbox's conditions.
        /// </summary>
        private void ChangeBulletHitConditions()
        {
            if (_phaseState == PhaseState.PhaseI)
            {
                return;
            }

            if (_phaseState == PhaseState.PhaseII)
            {
                return;
            }

            if (_enemy.CurrentHealth < _maxHealth * 0.5f)
            {
                _enemy.CollidersCannotBeDamaged = true;

               _battery.gameObject.GetComponent<ChildHitboxBehavior>().ChangeConditions(true);
            }
        }

        /// <summary>
        /// Raises and lowers the shield through the counter, so a blink that overlaps a state's
        /// shield leaves that shield up.
        /// </summary>
        IEnumerator BlinkShield()
        {
            ActivateShield();
            yield return new WaitForSeconds(0.25f);
            DeactivateShield();
        }

        /// <summary>
        /// _isShielded counts active requests; only the transition from 0 to 1 plays the animation
        /// and shows the sprite.
        /// </summary>
        private void ActivateShield()
        {
            _isShielded++;
            if (_isShielded == 1)
            {
                _shieldAnimator.ResetTrigger("Shield Deactivate");
                _shieldAnimator.SetTrigger("Shield Activate");
                _shieldAnimator.gameObject.GetComponent<SpriteRenderer>().enabled = true;
            }
        }

        /// <summary>
        /// Extra calls at zero are ignored, so a state may call this without having raised the
        /// shield; only the transition from 1 to 0 plays the deactivate animation.
        /// </summary>
        private void DeactivateShield()
        {
            if (_isShielded > 0)
            {
                _isShielded--;
                if(_isShielded == 0)
                {
                    _shieldAnimator.ResetTrigger("Shield Activate");
                    _shieldAnimator.SetTrigger("Shield Deactivate");
                }
            }
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Zeroes direct damage while any shield request is active.
        /// </summary>
        private float AdjustDamageWhileShielded(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            return _isShielded > 0 ? 0f : damage;
        }

        /// <summary>
        /// Before aggro, touching a MONSTER_STOPPER trigger marks the enemy as having left its
        /// zone.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D c)
        {
            if (_aggro == true)
                return;
            if (c.CompareTag("MONSTER_STOPPER"))
            {
                _enemy.leftZone = true;
            }
        }
        #endregion
        #region Movement
        /// <summary>
        /// When moving, Walk is true only up to MonsterSpeed, so faster motion is not shown as a
        /// walk, and the animator is written only when that value changes. When not moving,
        /// velocity is zeroed once on the transition to stopped.
        /// </summary>
        private void UpdateMovement(bool isMoving)
        {
            if (isMoving)
            {
                bool isMovingNow = Mathf.Abs(_rbody.velocity.x) >= 0.01f;
                bool isWalkingNow = isMovingNow && Mathf.Abs(_rbody.velocity.x) <= _enemy.MonsterSpeed;
                _isMoving = isMovingNow;
                if (_isWalking != isWalkingNow)
                {
                    _isWalking = isWalkingNow;
                    _animator.SetBool("Walk", isWalkingNow);
                }
            }
            else if (_isMoving)
            {
                _rbody.velocity = Vector2.zero;
                if (_isWalking)
                {
                    _animator.SetBool("Walk", false);
                    _isWalking = false;
                }
                _isMoving = false;
            }
        }
        #endregion

        #region Search & Sense/Bulletproof
        /// <summary>
        /// Always returns true after copying the hero's current position, so callers' detection
        /// branches are always taken.
        /// </summary>
        public bool DetectHero()
        {
            _lastKnownHeroPosition = _enemy.HeroPosition;
            return true;
            
        }
        #endregion

        #region Collisions
        /// <summary>
        /// Hero contact applies the Enemy's contact damage on entry; CollisionStayed repeats it for
        /// every stay callback while the contact lasts.
        /// </summary>
        void CollisionEntered(Collision2D collision)
        {
            if (_enemy == null)
            {
                return;
            }

            if (collision.gameObject.layer == Layers.HERO)
            {
                if (!_enemy.IsDead)
                {
                    GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
                }
            }
        }

        void CollisionStayed(Collision2D collision)
        {
            if (_enemy == null)
            {
                return;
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
        /// Receives the SendMessage("LevelReady") broadcast, the same message DoLaunchSquishy sends
        /// to each spawned squishy, and releases Update.
        /// </summary>
        void LevelReady()
        {
            _isLevelReady = true;
        }
        #endregion

        #region Behavior States
        /// <summary>
        /// None serves two purposes: the empty starting state in Behave, and the "no forced
        /// transition" value in the gun states.
        /// </summary>
        enum BehaviorState
        {
            None,
            Idle,
            ApproachHero,
            FireMainGun,
            LaunchRockets,
            Melee,
            Recharge,
            Roar
        }

        /// <summary>
        /// Waits and re-evaluates the fight every IDLE_SEARCH_INTERVAL; between evaluations it
        /// keeps returning Idle.
        /// </summary>
        class IdleState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }
            public void Begin(Boss1Brain brain)
            {
                Brain = brain;
                Brain._animator.SetBool("Idle", true);
            }

            public BehaviorState Update(float deltaTime)
            {
                Brain._timeToSearchAgain -= deltaTime;
                if (Brain._timeToSearchAgain < 0.0f)
                {
                    Brain.CheckTurn(Brain._enemy.HeroPosition);
                    Brain._timeToSearchAgain = IDLE_SEARCH_INTERVAL;
                    if (Brain._aggro)
                    {
                        // Make sure we are facing the hero.
                        Vector3 dirToHero = Brain._enemy.VecToHero;
                        dirToHero.Normalize();
                        // A negative dot product means the eye points away from the hero, so the
                        // enemy is turned around.
                        if (Vector3.Dot(Brain._enemy.Eye.transform.right, dirToHero) < 0.0f)
                        {
                            Brain._enemy.FaceHero();
                        }

                    }
                    // Returned explicitly because the Recharge that SetPhaseState requests would
                    // otherwise be overwritten by this method's return value.
                    if (Brain.CheckPhaseChange())
                    {
                        return BehaviorState.Recharge;
                    }
                    if (Brain.DetectHero())
                    {
                        Brain._aggro = true;
                        // Zeroing the timer makes the next frame re-evaluate at once.
                        Brain._timeToSearchAgain = 0.0f;
                        Brain._enemy.Alerted();
                        Brain._enemy.FaceHero();
                    }
                        
                    // Every phase currently uses the same decision tree.
                    switch (Brain._phaseState)
                    {
                        case PhaseState.PhaseI:
                            return UpdatePhaseI();
                        case PhaseState.PhaseII:
                            return UpdatePhaseII();
                        case PhaseState.PhaseIII:
                            return UpdatePhaseIII();
                        case PhaseState.PhaseIV:
                            return UpdatePhaseIV();
                    }
                }

                return BehaviorState.Idle;
            }

            public void End() {
                Brain = null;
            }

            /// <summary>
            /// Out of energy leads to Recharge. Out of rocket range leads to ApproachHero. In both
            /// ranges with enough energy, FireMainGun is chosen unless it was the last attack. For
            /// example, with energy 2.5, a minimum of 2 and Recharge last, the result is
            /// FireMainGun; on the next pass, with FireMainGun last and one living squishy, the
            /// result is LaunchRockets.
            /// </summary>
            public BehaviorState UpdatePhaseI()
            {
                
                if (Brain._gunEnergy > 0f)
                {
                    if (Brain.IsInRocketRange)
                    {
                        if (Brain.IsInMainGunRange)
                        {
                            if (Brain._previousBehavior != BehaviorState.FireMainGun)
                            {
                                if(Brain._gunEnergy >= Brain._minimumShotsPerAttack)
                                {
                                    return BehaviorState.FireMainGun;
                                }
                               
                            }
                            {
                                // Reached when the main gun was the last attack or energy is below
                                // the minimum: rockets are fired if squishies are alive, otherwise
                                // the boss roars to spawn more.
                                if (Brain._squishyCount > 0)
                                {
                                    return BehaviorState.LaunchRockets;
                                }
                                else
                                {
                                    return BehaviorState.Roar;
                                }
                                
                            }
                        }
                        else
                        {
                            // Rockets are repeated only while squishies are alive; a second run in
                            // a row with none alive becomes a roar.
                            if (Brain._previousBehavior != BehaviorState.LaunchRockets || Brain._squishyCount >0)
                            {
                                return BehaviorState.LaunchRockets;
                            }
                            else
                            {
                                return BehaviorState.Roar;
                            }
                        }
                    }
                    else
                    {
                        // A repeated approach is allowed only while squishies are alive, otherwise
                        // the boss roars.
                        if (Brain._previousBehavior != BehaviorState.ApproachHero)
                        {
                            return BehaviorState.ApproachHero;
                        }
                        else{
                            if(Brain._squishyCount>0)
                            {
                                return BehaviorState.ApproachHero;
                            }
                            else
                            {
                                return BehaviorState.Roar;
                            }
                            
                        }
                        
                        
                    }
                }
                else
                {
                    return BehaviorState.Recharge;
                }
            }

            public BehaviorState UpdatePhaseII()
            {

                return UpdatePhaseI();

            }

            public BehaviorState UpdatePhaseIII()
            {

                return UpdatePhaseI();
            }

            public BehaviorState UpdatePhaseIV()
            {
                return UpdatePhaseI();
            }
        }

        /// <summary>
        /// Walks toward the hero until it can fire, until ApproachTimeLimiter expires, until it
        /// arrives, or until CHASE_TENACITY_TIME passes.
        /// </summary>
        class ApproachHeroState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }
            public float ApproachTimeLimiter = 0.0f;
            public void Begin(Boss1Brain brain)
            {
                Brain = brain;
                Brain._animator.SetBool("Walk", true);
                ApproachTimeLimiter = Brain._maxApproachTime;
                // Raises the shield only while the pack is intact; End's DeactivateShield ignores
                // the call when the counter is zero.
                if (!Brain._batteryPack.Destroyed)
                {
                    Brain.ActivateShield();
                }
            }

            public BehaviorState Update(float deltaTime)
            {

                bool isInMainGunRange = Brain.IsInMainGunRange;

                ApproachTimeLimiter -= deltaTime;
                if (ApproachTimeLimiter <= 0.0f)
                {
                    return BehaviorState.Idle;
                }

                // Inside gun range with too little energy the state gives up and returns to Idle.
                // With enough energy outside PhaseI, it roars first when no squishies are alive.
                // It opens fire only inside the start-attack range.
                if (isInMainGunRange)
                {
                    if (Brain._gunEnergy >= Brain._minimumShotsPerAttack)
                    {
                        Brain._enemy.leftZone = false;
                        if (Brain._phaseState != PhaseState.PhaseI)
                        {
                            if (Brain._squishyCount <= 0)
                            {
                                return BehaviorState.Roar;
                            }
                        }
                        if (Brain.IsInStartAttackRange)
                        {
                            Brain._timeToSearchAgain = 0.0f;
                            return BehaviorState.FireMainGun;
                        }
                    }
                    else
                    {
                        return BehaviorState.Idle;
                    }

                }

                // Measured against the last known hero position: the boss counts as arrived within
                // 0.5 units, since the squared threshold is 0.25.
                bool atApproachTarget = ((Vector2)Brain.transform.position - Brain._lastKnownHeroPosition).sqrMagnitude < APPROACH_SEARCH_INTERVAL;
                if (atApproachTarget)
                {
                    Brain._timeToSearchAgain = 0.0f;
                }
                // The hero position is refreshed every APPROACH_SEARCH_INTERVAL, and immediately
                // on arrival.
                Brain._timeToSearchAgain -= deltaTime;
                if (Brain._timeToSearchAgain <= 0.0f)
                {
                    Brain._timeToSearchAgain = APPROACH_SEARCH_INTERVAL;
                    if (Brain.DetectHero())
                    {
                        Brain._approachTargetPosition = Brain.LastKnownHeroPosition;
                    }
                }

                // On arrival, or after 10 s in this state, the boss drops aggro and marks itself
                // out of zone before returning to Idle.
                if (atApproachTarget || Brain._behaviorTime > CHASE_TENACITY_TIME)
                {
                    Brain._timeToSearchAgain = 0.0f;
                    Brain._enemy.leftZone = true;
                    Brain._aggro = false;
                    return BehaviorState.Idle;
                }

                Brain._enemy.FaceHero();
                Brain._enemy.leftZone = false;
                
                // The direction is the raw vector to the hero.
                Brain._enemy.MoveInDirection(Brain._enemy.VecToHero.x, Brain._enemy.VecToHero.y, RUN_MULTIPLIER, RUN_ZEROG_MULTIPLIER, RUN_HIG_MULTIPLIER);
                return BehaviorState.ApproachHero;
            }

            public void End()
            {
                Brain.DeactivateShield();
                Brain = null;
            }
        }

        /// <summary>
        /// Holds the Melee animation while the hero stays in melee range and in front. It switches
        /// to FireMainGun as soon as energy allows, and returns to Idle if the hero leaves range or
        /// gets behind the boss.
        /// </summary>
        class MeleeState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }

            public void Begin(Boss1Brain brain)
            {
                Brain = brain;

                Brain._animator.SetBool("Melee", true);
            }

            public BehaviorState Update(float deltaTime)
            {
                if (!Brain.IsInMeleeRange)
                {
                    Brain._animator.SetBool("Melee", false);
                    return BehaviorState.Idle;
                }

                if (Brain._gunEnergy >= Brain._minimumShotsPerAttack)
                {
                    Brain._animator.SetBool("Melee", false);
                    return BehaviorState.FireMainGun;
                }

                // The hero is behind when its x offset has the opposite sign to the facing.
                if (Brain._isFacingLeft)
                {
                    if (Brain._enemy.VecToHero.x > 0.0f)
                    {
                        return BehaviorState.Idle;
                    }
                }
                else if (Brain._enemy.VecToHero.x < 0.0f)
                {
                    return BehaviorState.Idle;
                }
                return BehaviorState.Melee;
            }

            public void End()
            {
                Brain = null;
            }
        }
        /// <summary>
        /// Stops and fires up to _maxRockets shoulder rockets in the facing direction, one per
        /// _maxShoulderGunShootInterval, then returns to Idle; out of rocket range it hands over to
        /// ApproachHero instead.
        /// </summary>
        [Serializable]
        class LaunchRocketsState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }

            public float ShoulderGunShootTimer = 0.0f;

            public float ShotCounter = 0f;

            /// <summary>
            /// Set in Begin when the state must leave at once; Update returns it on the next frame.
            /// </summary>
            private BehaviorState _forceNextState = BehaviorState.None;

            public void Begin(Boss1Brain brain)
            {
                Brain = brain;

                _forceNextState = BehaviorState.None;
                Brain._animator.SetBool("Idle", false);

                // The timer starts at a full interval, so the first rocket fires one interval
                // after entry.
                ShoulderGunShootTimer = Brain._maxShoulderGunShootInterval;
                ShotCounter = 0.0f;
                bool isInRockerRange = Brain.IsInRocketRange;
                if (Brain.DetectHero() || isInRockerRange)
                {
                    Brain._enemy.FaceHero();
                    Brain._isShooting = true;
                    if (isInRockerRange)
                    {
                        // Stopping the enemy makes the rockets fire from a standing position.
                        Brain._enemy.Stop();
                    }
                    else // Otherwise get ready to approach
                    {
                        Brain._enemy.leftZone = false;

                        Brain._timeToSearchAgain = 0.0f;
                        _forceNextState = BehaviorState.ApproachHero;
                    }
                }
                else
                {
                    Brain._isShooting = false;
                    Brain._timeToSearchAgain = 0.0f;
                    _forceNextState = BehaviorState.Idle;
                }
            }

            public BehaviorState Update(float deltaTime)
            {
                
                if (_forceNextState != BehaviorState.None)
                {
                    Brain._isShooting = false;
                    return _forceNextState;
                }

                // Recover energy while shooting shoulder rockets
                Brain._gunEnergy = Mathf.Min(Brain._maxGunEnergy, Brain._gunEnergy + Brain._energyRate * Time.deltaTime);

                // With 5 rockets and a 0.5 s interval, shots fire at 0.5, 1.0, 1.5, 2.0 and 2.5 s,
                // and Idle is returned at 3.0 s.
                ShoulderGunShootTimer -= deltaTime;
                if (ShoulderGunShootTimer <= 0.0f)
                {
                    if (ShotCounter >= Brain._maxRockets)
                    {
                        return BehaviorState.Idle;
                    }
                    ShoulderGunShootTimer = Brain._maxShoulderGunShootInterval;
                    ShotCounter += 1.0f;
                    FireShoulderGun();
                }
                return BehaviorState.LaunchRockets;
            }

            public void End()
            {

                // Clearing the flag here resumes energy regeneration in Update and lets Face and
                // CheckTurn turn the boss again.
                Brain._isShooting = false;
                Brain = null;
            }

            /// <summary>
            /// Spawns a pooled rocket at the shoulder barrel, aimed straight along the facing, with
            /// speed 25, range 40, light gravity (scale 0.1) and the boss's velocity added, and
            /// deals the Enemy's damage.
            /// </summary>
            private void FireShoulderGun()
            {
                Vector3 fireVec = AttackDirection;
                Vector3 attackPosition = Brain._shoulderGunBarrel.position;

                BulletBehavior bullet = GameplayManager.instance.BulletPool.GetBullet(Brain._shoulderBulletName, attackPosition);
                bullet.BulletSpeed = 25f;
                bullet.MaxDistance = 40f;


                bullet.RigidBody.drag = Brain._bulletDrag;
                bullet.RigidBody.gravityScale = 0.1f;

                bullet.ShootBullet(fireVec, Brain._rbody.velocity, Brain._enemy.Damage);



                Brain._shoulderGunAnimator.SetTrigger("Fire");

                if (Brain._rocketSoundEvents.Length > 0)
                {
                    AudioManager.PlayRandomSFX(Brain._rocketSoundEvents, Brain.gameObject);
                }
            }

            private Vector3 AttackDirection
            {
                get
                {
                    if (Brain._isFacingLeft)
                    {
                        return Vector3.left;
                    }
                    
                    return Vector3.right;
                }
            }

        }

        /// <summary>
        /// Spends energy per shot and chains shots through WindupComplete, FireLaunchProjectile and
        /// FireComplete. Update only waits; the state is left when AimDropped or Begin sets
        /// _forceNextState.
        /// </summary>
        class FireMainGunState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }
            
            private BehaviorState _forceNextState = BehaviorState.None;

            public void Begin(Boss1Brain brain)
            {
                Brain = brain;
                _forceNextState = BehaviorState.None;
                Brain._animator.SetBool("Idle", false);
                bool isInRange = Brain.IsInMainGunRange;
                if (Brain.DetectHero() || isInRange)
                {
                    Brain._enemy.FaceHero();
                    Brain._isShooting = true;
                    if (isInRange)
                    {
                        Brain._enemy.Stop();
                        // Resetting and then counting makes the opening shot the first of the
                        // volley, paid with one unit of energy.
                        Brain._fireCount = 0;
                        Brain._gunEnergy--;
                        Brain._fireCount++;
                        Brain._animator.SetTrigger("Fire");
                    }
                    else // Otherwise get ready to approach
                    {
                        Brain._enemy.leftZone = false;
                        Brain._timeToSearchAgain = 0.0f;
                        _forceNextState = BehaviorState.ApproachHero;
                    }
                }
                else
                {
                    Brain._isShooting = false;
                    Brain._timeToSearchAgain = 0.0f;
                    _forceNextState = BehaviorState.Idle;
                }
            }

            public BehaviorState Update(float deltaTime)
            {
                if (_forceNextState != BehaviorState.None)
                {
                    Brain._isShooting = false;
                    return _forceNextState;
                }

                return BehaviorState.FireMainGun;
            }

            /// <summary>
            /// Clears the Fire trigger and restores Idle so a volley cut short by a transition does
            /// not keep playing the fire animation.
            /// </summary>
            public void End()
            {
                Brain._isShooting = false;
                Brain._animator.ResetTrigger("Fire");
                Brain._animator.SetBool("Idle", true);
                Brain = null;
            }
            /// <summary>
            /// Flattens the direction to horizontal. Flipping through localScale does not change
            /// transform.right, so the x component is negated by hand when the boss faces left.
            /// </summary>
            public Vector3 GetFireVec()
            {
                Vector3 fireVec = Brain.transform.right;
                fireVec.y = 0.0f;
                
                if (Brain._isFacingLeft)
                {
                    fireVec.x = -fireVec.x;
                }
                return fireVec;
            }

            /// <summary>
            /// Spends one more unit of energy and re-arms Fire. It is ignored when the state is
            /// inactive, because End has cleared Brain.
            /// </summary>
            public void WindupComplete()
            {
                if (Brain == null)
                {
                    return;
                }
                Brain._gunEnergy--;
                Brain._fireCount++;
                Brain._animator.SetTrigger("Fire");
            }

            /// <summary>
            /// Fires only if the hero is still in gun range; otherwise the volley ends and the boss
            /// waits for the AimDropped delay.
            /// </summary>
            public void FireLaunchProjectile()
            {
                if (Brain == null)
                {
                    return;
                }

                // After PhaseI, main gun shells get half the gravity and travel flatter.
                float gravMult = Brain._phaseState == PhaseState.PhaseI ? 1.0f : 0.5f;
                if (Brain.IsInMainGunRange)
                {
                    Vector3 fireVec = GetFireVec();
                    Vector3 attackPosition = Brain._gunBarrel.position;
                    
                    BulletBehavior bullet = GameplayManager.instance.BulletPool.GetBullet(Brain._bulletName, attackPosition);

                    bullet.RigidBody.drag = Brain._bulletDrag;
                    bullet.RigidBody.gravityScale = 1.0f * gravMult;

                    if (Brain._cannonSoundEvents.Length > 0)
                    {
                        AudioManager.PlayRandomSFX(Brain._cannonSoundEvents, Brain.gameObject);
                    }


                    bullet.ShootBullet(fireVec, Brain._rbody.velocity, Brain._enemy.Damage);
                    FireComplete();
                }
                else
                {
                    Brain._animator.ResetTrigger("Fire");
                    Brain._animator.SetBool("Idle", true);
                    Brain.StartCoroutine(AimDropped());
                }
            }

            public void FireChargedProjectile() {
                
            }

            /// <summary>
            /// If the brain has left FireMainGun, this only tidies the animator. Otherwise it
            /// chains another shot while energy is above 1 and the count is below _shotsPerAttack:
            /// for example, energy 2.4 at count 3 fires again, leaving 1.4 at count 4, and the next
            /// call fires once more, leaving 0.4 at count 5. At energy 1 or below it ends the
            /// volley.
            /// </summary>
            private void FireComplete()
            {
                if (Brain._currentBehavior != BehaviorState.FireMainGun)
                {
                    Brain._isShooting = false;
                    Brain._animator.ResetTrigger("Fire");
                    Brain._animator.SetBool("Idle", true);
                    return;
                }

                if (Brain._gunEnergy > 1.0f)
                {
                    if (Brain._fireCount < Brain._shotsPerAttack)
                    {
                        Brain._fireCount++;
                        Brain._gunEnergy--;
                        Brain._animator.SetTrigger("Fire");
                    }
                    
                }
                else
                {
                    Brain._animator.ResetTrigger("Fire");
                    Brain._animator.SetBool("Idle", true);
                    Brain.StartCoroutine(AimDropped());
                }
            }

            /// <summary>
            /// The coroutine runs on the brain because the state object is not a MonoBehaviour.
            /// After the wait it checks Brain again, since the state may have ended during it.
            /// </summary>
            IEnumerator AimDropped()
            {
                yield return new WaitForSeconds(Brain._monsterTurnInterval);
                if (Brain == null)
                {
                    yield break;
                }
                Brain._animator.ResetTrigger("Fire");
                Brain._isShooting = false;
                // Leaving through _forceNextState lets the next Update, rather than this
                // coroutine, perform the transition.
                _forceNextState = BehaviorState.Idle;
            }
        }

        /// <summary>
        /// Holds still with the shield up (when the pack is intact) for _maxRecoverTime, then moves
        /// to Roar. _isRecovering tells Roar that it follows a recharge.
        /// </summary>
        class RechargeState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }
            private bool _needsDeactivate;
            public void Begin(Boss1Brain brain)
            {
                Brain = brain;
                Brain._isRecovering = true;
                Brain._animator.SetBool("IsRecharging", true);
                _needsDeactivate = false;
                if(!Brain._batteryPack.Destroyed)
                {
                    Brain.ActivateShield();
                    _needsDeactivate = true;
                }
            }

            public BehaviorState Update(float deltaTime)
            {
                // _recoverTimer lives on the brain and is reset only when the recharge completes.
                Brain._recoverTimer += deltaTime;
                if (Brain._recoverTimer > Brain._maxRecoverTime)
                {
                    Brain._recoverTimer = 0.0f;
                    Brain._animator.SetBool("IsRecharging", false);
                    return BehaviorState.Roar;
                }
                else
                {
                    return BehaviorState.Recharge;
                }
            }

            public void End()
            {
                if (_needsDeactivate)
                {
                    Brain.DeactivateShield();
                }
                Brain = null;
            }
        }

        /// <summary>
        /// Raises the shield, plays the roar and waits for SpawnSquishies to finish spawning. After
        /// a recharge it then keeps roaring until the squishies die, _maxRoarTime passes or the
        /// shield is down; otherwise it leaves at once, for ApproachHero when out of gun range and
        /// for Idle when in range.
        /// </summary>
        class RoarState : Boss1BehaviorState, IBehaviorState<Boss1Brain, BehaviorState>
        {
            public Boss1Brain Brain { get; set; }
            private bool _needDeactivate;
            public void Begin(Boss1Brain brain)
            {
                Brain = brain;
                _needDeactivate = false;
                if (!Brain._batteryPack.Destroyed)
                {
                    Brain.ActivateShield();
                    _needDeactivate = true;
                }
                // The per-roar counts are reset here, so the limits on flyers and squishies apply
                // per roar, not per fight.
                Brain._flyEnemyCount = 0;
                Brain._enemy.FaceHero();
                Brain._spawnedMinionCount = 0;
                Brain._enemiesSpawned = false;
                Brain._shoulderGunAnimator.SetBool("IsFiringSquishies", true);
                Brain._animator.SetBool("Idle", false);
                Brain._animator.SetBool("IsRoaring", true);
                AudioManager.PlayRandomSFX(Brain.RoarSoundEvents, 1);
            }

            public BehaviorState Update(float deltaTime)
            {
                // Nothing is decided until the full wave has been spawned.
                if (Brain._enemiesSpawned == false)
                {
                    return BehaviorState.Roar;
                }

                if (Brain._isRecovering)
                {
                    // With the pack destroyed, Roar never raised the shield, so the counter is
                    // usually zero and the roar ends as soon as the wave is out.
                    if (Brain._squishyCount <= 0 || Brain._behaviorTime >= Brain._maxRoarTime ||  Brain._isShielded == 0)
                    {

                        if (!Brain.IsInMainGunRange)
                        {
                            return BehaviorState.ApproachHero;
                        }
                        else
                        {
                            return BehaviorState.Idle;
                        }
                    }

                }
                else
                {
                    if (!Brain.IsInMainGunRange)
                    {
                        return BehaviorState.ApproachHero;
                    }
                    else
                    {
                        return BehaviorState.Idle;
                    }
                }


                return BehaviorState.Roar;
            }

            /// <summary>
            /// Clears _isRecovering so the next roar that does not follow a recharge leaves at
            /// once.
            /// </summary>
            public void End()
            {
                if (_needDeactivate)
                {
                    Brain.DeactivateShield();
                }
                Brain._isRecovering = false;
                Brain._shoulderGunAnimator.SetBool("IsFiringSquishies", false);
                Brain = null;
            }

            /// <summary>
            /// Returns null for a type that has no spec. The spawn sits at the boss position plus
            /// the spec offset, with x mirrored when left is true and z pushed to 5, and is shifted
            /// one unit right per living squishy.
            /// </summary>
            private Enemy InstantiateChild(EnemyType type, bool left)
            {
                SpawnedChildSpec info;
                if (!Brain._spawnTypes.TryGetValue(type, out info))
                    return null;
                var prefab = Brain._spawnPrefabs[type];
                Enemy enemy = Instantiate(prefab, Brain.transform.parent).GetComponent<Enemy>();
                enemy.SourcePrefab = prefab;
                Vector3 spawnOffset = new Vector3(left ? -info.SpawnOffset.x : info.SpawnOffset.x, info.SpawnOffset.y, 5.0f);
                // For example, with an offset of (3, 1) spawned on the left and two squishies
                // alive, the spawn lands at the boss position plus (-3 + 2, 1, 5).
                enemy.transform.position = Brain.transform.position + spawnOffset + new Vector3(Brain._squishyCount, 0f, 0f);
                enemy.DropProbability = info.DropProbability;
                enemy.DropPrefabPaths = info.DropPrefabs;
                enemy.StartDelay = 0.5f;
                return enemy;
            }
            
            public void SpawnFlyers()
            {
                // Flyers spawn only while gun energy is below 3 and under the per-roar cap, always
                // on the side given by _spawnFlyerLeft.
                if (Brain._gunEnergy < 3 && Brain._flyEnemyCount < Brain._maxFlyEnemies)
                {
                    InstantiateChild(EnemyType.Flyer, Brain._spawnFlyerLeft);
                    ++Brain._flyEnemyCount;
                }

            }

            /// <summary>
            /// Adds one squishy per call; the call that reaches _maxSquishyEnemies stops the roar
            /// animation and releases the Roar state's Update.
            /// </summary>
            public void SpawnSquishies()
            {
                if (!Brain._enemiesSpawned)
                {
                    if (Brain._spawnedMinionCount < Brain._maxSquishyEnemies)
                    {
                        DoLaunchSquishy();
                        Brain._spawnedMinionCount++;
                        Brain._squishyCount++;

                        if(Brain._spawnedMinionCount == Brain._maxSquishyEnemies)
                        {
                           
                            Brain._animator.SetBool("IsRoaring", false);
                            Brain._enemiesSpawned = true;
                        }
                    }
                    
                }
            }

            /// <summary>
            /// Throws each new squishy harder than the last: the impulse is 6 times (living count +
            /// 1), so facing right with two alive gives 18. The offset side is chosen with the
            /// negated facing.
            /// </summary>
            private void DoLaunchSquishy()
            {
                float sideForce = Brain._isFacingLeft ? -6 : 6;
                Enemy child = InstantiateChild(EnemyType.Squishy, !Brain._isFacingLeft);
                if (child != null)
                {
                    child.Died += Brain.ChildMinionDied;
                    child.GetComponent<Rigidbody2D>().AddForce(new Vector2(sideForce * (Brain._squishyCount + 1), 0), ForceMode2D.Impulse);
                    // The squishy is started through the same LevelReady message that releases
                    // this brain's Update; DontRequireReceiver makes a missing handler harmless.
                    child.SendMessage("LevelReady", SendMessageOptions.DontRequireReceiver);
                    AudioManager.PlaySFX(Brain.SquishySpawnSoundEvent);
                }

            }
        }
        #endregion

        #region Declarations
        /// <summary>
        /// Keyed by child type: _spawnTypes holds the specs and _spawnPrefabs holds the prefabs
        /// once their loads complete.
        /// </summary>
        private Dictionary<EnemyType, SpawnedChildSpec> _spawnTypes = new Dictionary<EnemyType, SpawnedChildSpec>();
    private Dictionary<EnemyType, GameObject> _spawnPrefabs = new Dictionary<EnemyType, GameObject>();
    private float _maxHealth = 0.0f;
        private bool _isFacingLeft = false;
        /// <summary>
        /// Last state other than Idle, used by Idle to avoid repeating the same attack.
        /// </summary>
        private BehaviorState _previousBehavior = BehaviorState.None;
        private BehaviorState _currentBehavior = BehaviorState.None;
        private BehaviorState _nextBehavior = BehaviorState.None;
        private PhaseState _phaseState = PhaseState.PhaseI;
        /// <summary>
        /// Seconds since the current state began; Behave zeroes it on every transition.
        /// </summary>
        private float _behaviorTime = 0.0f;
        private Vector3 _approachTargetPosition;
        private bool _aggro = false;
        private float _startAttackRangeSq = 0.0f;
        /// <summary>
        /// Shared between states: Idle and ApproachHero count it down, and the gun states zero it
        /// so the next Idle re-evaluates at once.
        /// </summary>
        private float _timeToSearchAgain = 0.0f;
        private float _rocketRangeSq;
        private bool _enemiesSpawned = false;
        private int _flyEnemyCount = 0;
        private readonly RaycastHit2D[] _raycastBuffer = new RaycastHit2D[RaycastBufferSize];

        private Vector2 _spawnFlyerOffset = Vector2.up * CHASE_TENACITY_TIME;
        private bool _spawnFlyerLeft = true;

        /// <summary>
        /// Squishies spawned in the current roar, reset when the roar begins; _squishyCount instead
        /// tracks living squishies across roars.
        /// </summary>
        private int _spawnedMinionCount;
        private int _squishyCount = 0;

        /// <summary>
        /// Upper bound on shots that FireComplete will chain within one volley.
        /// </summary>
        private int _shotsPerAttack = 10;
        private int _fireCount = 0;
        private bool _isMoving = false;
        private bool _isWalking = false;
        private Vector2 _lastKnownHeroPosition;
        private Vector2 _mapScale;
        private activateDeathExplosion _activateDeathExplosion;

        private bool _hasExploded = false;

        /// <summary>
        /// Set during rocket and gun runs; it pauses regeneration in Update and blocks Face and
        /// CheckTurn.
        /// </summary>
        private bool _isShooting = false;
        private bool _isRecovering = false;
        private bool _isTurning = false;
        private float _recoverTimer = 0.0f;
        private float _shoulderGunShootTimer = 0.0f;

        /// <summary>
        /// Public switch read by CheckPhaseChange; while set, the boss stays in its current phase.
        /// </summary>
        public bool _phaseHandicap;

        /// <summary>
        /// Count of active shield requests rather than a flag, so overlapping blinks and states
        /// nest correctly.
        /// </summary>
        private int _isShielded = 0;
        private bool _isLevelReady = false;
        #endregion
    }
}
