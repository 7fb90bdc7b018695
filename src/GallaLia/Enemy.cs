/*
 * Runs a 2D enemy: it tracks the hero each frame, switches its own physics simulation on and off
 * by distance, wanders and steers along slopes or in zero gravity, plays positional sounds,
 * filters and applies damage, and handles death, item drops and save/restore. Update and
 * FixedUpdate do nothing until LevelReady sets _levelReady, and Update also waits until the player
 * exists. Collision callbacks record ground and wall contact, FixedUpdate expires stale ground
 * contact, and MoveInDirection and Wander read that state. Damage passes through TakeDamage,
 * ApplyDamageMultiplier, AdjustDamage and TakeUnfilteredDamage before Die, and
 * DeathAnimationComplete then spawns drops, raises events and destroys the object. Save writes
 * field names as indices into SaveKeyLookup, and Restore reads them back through the same list.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using GallaLia.Data;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
    public class Enemy : MonoBehaviour, ISavedComponent
    {
        public const float HalfFieldOfView = 67.5f;

        /// <summary>
        /// FixedUpdate clears _onGround once this many seconds pass without a foot contact, so
        /// brief gaps in contact between physics steps do not count as leaving the ground.
        /// </summary>
        private const float GroundDepartureDelay = 0.06f;
        /// <summary>
        /// In Wander, a grounded enemy moving vertically faster than this is treated as riding a
        /// moving platform, and it skips horizontal wandering for that call.
        /// </summary>
        private const float ElevatorSpeedDetectionThreshold = 5.0f;
        /// <summary>
        /// A contact whose normal has an absolute y below this counts as a wall. Because acos(0.6)
        /// is about 53 degrees, surfaces steeper than that are walls and gentler ones are ground.
        /// </summary>
        private const float TooSteepNormalY = 0.6f;

        [Serializable]
        public class DropSpec
        {
            public string PrefabPath;

            [Range(0f, 1f)]
            [SerializeField]
            public float Probability;
        }

        [SerializeField] private float _speed = 2.0f;
        [SerializeField] private float _health = 4.0f;
        [SerializeField] private float _damage = 0.5f;
        [SerializeField] private float _nearbyRange = 15.0f;
        [SerializeField] private float _attackRange = 10.0f;
        [SerializeField] private float _meleeRange = 5.0f;
        [SerializeField] private float _pauseTime = 2.0f;

        [Header("Instance Properties")]
        [SerializeField] private EnemyType _type;
        /// <summary>
        /// Chance that SpawnPickups drops anything at all. One roll covers every entry in
        /// DropPrefabPaths.
        /// </summary>
        public float DropProbability = 1f;
        public string[] DropPrefabPaths = new string[0];
        public bool RespawnAfterDeath;
        /// <summary>
        /// When not empty, this trigger is fired through TriggerSystem together with
        /// DeathTriggerParameter after the death animation completes.
        /// </summary>
        public string DeathTrigger = "";
        public string DeathTriggerParameter = "";

        [Tooltip("Dies when this trigger is emitted")]
        public string KillTrigger = "";

        // This serializable dictionary specifies a damage multiplier to apply to the damage enemies take.
        // This is the first step during TakeDamage.
        [Serializable]
        public class DamageMultipliers : SerializableDictionaryBase<DamageType, float> { }

        /// <summary>
        /// When set, CheckShouldSimulate never turns the rigidbody off because of the hero's
        /// distance.
        /// </summary>
        public bool AlwaysSimulate;

        /// <summary>
        /// Every damage type starts with a multiplier of 1, so damage is unchanged until a
        /// multiplier is edited in the inspector. Types missing from the dictionary are also left
        /// unscaled.
        /// </summary>
        [SerializeField] private DamageMultipliers _damageMultipliers = new DamageMultipliers
        {
            { DamageType.Bullet, 1f },
            { DamageType.Crushing, 1f },
            { DamageType.Energy, 1f },
            { DamageType.Explosion, 1f },
            { DamageType.Laser, 1f },
            { DamageType.Melee, 1f },
            { DamageType.Structural, 1f },
            { DamageType.Piercing, 1f },
        };

        [Header("Hookups")]
        [SerializeField] private Collider2D _footCollider;

        [Header("Audio")]
        [EventRef] [SerializeField] private string[] _hitSoundEvents;
        [EventRef] [SerializeField] private string[] _deathSoundEvents;
        [EventRef] [SerializeField] private string[] _footstepSoundEvents;
        [EventRef][SerializeField] private string _loopedMovementSoundEvent;
        [EventRef][SerializeField] [Tooltip("Sounds that may play when the enemy is idle")]
        private string[] _idleSoundEvents;
        /// <summary>
        /// Chance, checked on each IdleGrunt call, that an idle sound plays. At 0.02 that is about
        /// one call in fifty while the hero is within hearing range.
        /// </summary>
        [SerializeField] float _gruntProb = 0.02f;
        [EventRef][SerializeField] [Tooltip("Sounds that play when the enemy becomes alerted")]
        private string[] _alertedSoundEvents;
        [SerializeField] private bool _debug = false;

        /// <summary>
        /// Prefab this instance was created from. When set, Save compares each field against this
        /// prefab's Enemy component.
        /// </summary>
        [NonSerialized] public GameObject SourcePrefab;

        private bool _onGround = false;
        /// <summary>
        /// Handle of the looping movement sound returned by AudioManager, with -1 meaning none is
        /// playing. StartMovingSounds and StopMovingSounds both rely on this sentinel so neither
        /// one runs twice.
        /// </summary>
        private int _loopedMovementEventIdx = -1;
        /// <summary>
        /// Working speed used by MoveInDirection. Awake and Restore set it from _speed or saved
        /// data, and UpdateMonsterSpeed scales it cumulatively.
        /// </summary>
        private float _monsterSpeed = 0;
        [NonSerialized] public float CurrentHealth;
        public EnemyHealthMeter _healthMeter;
        /// <summary>
        /// Spawner-assigned identifier. Only values above zero are recorded in GameState when a
        /// non-respawning enemy dies.
        /// </summary>
        private int SpawnId;
        [NonSerialized] public Vector2 HeroCapsuleHeight;
        protected Vector3 _vecToHero;
        protected Vector3 _vecToSpawn;
        protected bool _isFacingLeft = false;
        /// <summary>
        /// Starts at the maximum float, so every range test fails until Update has measured the
        /// hero's distance.
        /// </summary>
        private float _distanceToHeroSq = float.MaxValue;
        /// <summary>
        /// Squared hearing range for footsteps, idle grunts and movement loops. 625 is 25 units
        /// squared, which is compared against _distanceToHeroSq without a square root.
        /// </summary>
        private float _footstepRangeSq = 625f;
        /// <summary>
        /// Largest vertical gap to the hero, in units, at which the hero can still hear footsteps
        /// and movement sounds.
        /// </summary>
        private float _footstepMaxHeightDiff = 12f;
        private Transform _player;

        private bool _playerSet = false;

        /// <summary>
        /// Optional hook that receives the scaled direct and environmental damage and returns the
        /// amount actually taken. Without it, only the direct damage is applied.
        /// </summary>
        public delegate float AdjustDamageHandler(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType);
        public delegate void DyingHandler();
        public delegate void DiedHandler(Enemy deadEntity);

        /// <summary>
        /// Called with true on every UpdateWalking pass and with false from Stop.
        /// </summary>
        public Action<bool> updateMovement;
        public AdjustDamageHandler AdjustDamage;
        public DyingHandler Dying;
        public DiedHandler Died;
        public Action<Collision2D> CollisionEntered;
        public Action<Collision2D> CollisionStayed;
        public delegate void ChangeFacingHandler(Vector3 target);
        /// <summary>
        /// Receives an offset from this enemy to the target, not an absolute position. FaceTarget
        /// and FaceHero return early when no handler is assigned.
        /// </summary>
        public ChangeFacingHandler Face;
        private Vector3 _wanderPoint;
        private Vector3 _spawnPos;
        [NonSerialized] public bool leftZone;
        /// <summary>
        /// While true, Wander treats the enemy as already at its wander point and stops instead of
        /// moving.
        /// </summary>
        bool _msTrigger = false;
        protected Rigidbody2D _rbody;
        protected Animator _animator;
        float _lastAlerted = 0f;
        public bool IgnoreZeroG;
        /// <summary>
        /// One slot per drop path. SpawnPickups uses a slot's Item directly when it is filled and
        /// loads the prefab asynchronously when it is empty.
        /// </summary>
        private Item[] _dropCache;

        /// <summary>
        /// The two ranges form a hysteresis band: simulation resumes only inside 30 by 20 units and
        /// stops only outside 32 by 24. An enemy near one edge therefore does not toggle every
        /// frame.
        /// </summary>
        private readonly Vector2 _simulateRange = new Vector2(30, 20);
        private readonly Vector2 _stopSimulatingRange = new Vector2(32, 24);

        public bool _forceGravity = false;
        public bool ControlYMovement;
        protected bool _isDead = false;
        private bool _isMoving = false;
        [NonSerialized] public string SpawnerName;
        private GameObject _firingSource;
        private GameObject _eye;
        private float _footContactLastDetected;
        [NonSerialized] public bool CollidersCannotBeDamaged;

        public delegate void PropertiesChangedHandler();
        public PropertiesChangedHandler PropertiesChanged;

        private bool _levelReady;

        /// <summary>
        /// True only when a Rigidbody2D is present. Every physics-dependent path checks it first.
        /// </summary>
        private bool _isMobile;

        public EnemyType Type => _type;
        public float Speed => _speed;
        public float MaxHealth => _health;
        public float Damage => _damage;
        public float NearbyRange => _nearbyRange;
        public float AttackRange => _attackRange;
        public float MeleeRange => _meleeRange;
        public float PauseTime => _pauseTime;
        public bool TouchingWall { get; set; }
        public float MonsterSpeed => _monsterSpeed;
        /// <summary>
        /// Squared ranges are kept so distance checks can compare against squared magnitudes. Awake
        /// computes them, and Restore recomputes each one whenever its range is restored.
        /// </summary>
        public float AttackRangeSq { get; set; }
        public float MeleeRangeSq { get; set; }
        public float NearbyRangeSq { get; set; }
        public Vector3 HeroPosition => _player.position;
        public Vector3 VecToHero => _vecToHero;
        public Vector3 WanderPoint => _wanderPoint;
        public Collider2D FootCollider => _footCollider;
        public bool OnGround => _onGround;
        /// <summary>
        /// Squared distance to the hero, refreshed each Update once the level is ready.
        /// </summary>
        public float RangeToPlayerSq => _distanceToHeroSq;
        /// <summary>
        /// Seconds that Update waits before calling UpdateWalking. Distance tracking and the
        /// simulation toggle keep running during the wait.
        /// </summary>
        public float StartDelay;
        private bool _hasFoot;

        public bool ForceGravity
        {
            get { return _forceGravity; }
            set { _forceGravity = value; }
        }

        public bool IsDead
        {
            get { return _isDead; }
        }

        public GameObject FiringSource
        {
            get { return _firingSource; }
            set { _firingSource = value; }
        }

        public GameObject Eye
        {
            get { return _eye; }
            set { _eye = value; }
        }

        public float FootContactLastDetected
        {
            get { return _footContactLastDetected; }
        }

        public Vector2 FootContactNormal { get; private set; }

        public void SetID(int newID)
        {
            SpawnId = newID;
        }

        /// <summary>
        /// Mask for the "Environmental" and "Default" layers, set in Awake.
        /// </summary>
        public int FixtureLayerMask { get; private set; }

        /// <summary>
        /// Save keys are written as their index in this list, so the order matters. Appending keeps
        /// older saves readable, but inserting, removing or reordering entries changes which field
        /// an index means.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string> {
            "_type",
            "_speed",
            "_health",
            "_damage",
            "_nearbyRange",
            "_attackRange",
            "_meleeRange",
            "_pauseTime",
            "DropProbability",
            "DropPrefabPaths",
            "RespawnAfterDeath",
            "DeathTrigger",
            "DeathTriggerParameter",
            "KillTrigger",
            "_gruntProb",
            "_onGround",
            "_monsterSpeed",
            "CurrentHealth",
            "SpawnId",
            "_spawnPos",
            "_isFacingLeft",
            "_wanderPoint",
            "leftZone",
            "_msTrigger",
            "_footstepRangeSq",
            "_footstepMaxHeightDiff",
            "_lastAlerted",
            "IgnoreZeroG",
            "_isDead",
            "_isMoving",
            "_footContactLastDetected",
            "CollidersCannotBeDamaged",
            "SpawnerName",
            "_distanceToHeroSq",
            "_vecToHero",
            "_vecToSpawn",
        };

        /// <summary>
        /// Turns a field name into its list index as a string, for example "_type" into "0" and
        /// "_speed" into "1". Names not in the list pass through unchanged.
        /// </summary>
        static string EncodeKey(string key)
        {
            int index = SaveKeyLookup.IndexOf(key);
            if (index >= 0) {
                key = index.ToString();
            }
            return key;
        }

        public int SaveVersion => 1; // increment when save data fields added or removed

        /// <summary>
        /// Collects comma-joined key/value entries. With a source prefab, each field is passed to
        /// AddChangedValue together with the prefab component's value as a baseline. Without one,
        /// every field goes through AddValue with no baseline. Any field added here needs a
        /// matching entry in SaveKeyLookup and a matching case in Restore.
        /// </summary>
        public string Save()
        {
            List<string> saveData = new List<string>(32);
            if (SourcePrefab != null) {
                Enemy source = SourcePrefab.GetComponent<Enemy>();
                SaveUtils.AddChangedValue(EncodeKey("_type"), _type, source._type, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_speed"), _speed, source._speed, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_health"), _health, source._health, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_damage"), _damage, source._damage, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_nearbyRange"), _nearbyRange, source._nearbyRange, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_attackRange"), _attackRange, source._attackRange, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_meleeRange"), _meleeRange, source._meleeRange, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_pauseTime"), _pauseTime, source._pauseTime, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("DropProbability"), DropProbability, source.DropProbability, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("DropPrefabPaths"), DropPrefabPaths, source.DropPrefabPaths, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("RespawnAfterDeath"), RespawnAfterDeath, source.RespawnAfterDeath, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("DeathTrigger"), DeathTrigger, source.DeathTrigger, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("DeathTriggerParameter"), DeathTriggerParameter, source.DeathTriggerParameter, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("KillTrigger"), KillTrigger, source.KillTrigger, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_gruntProb"), _gruntProb, source._gruntProb, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_onGround"), _onGround, source._onGround, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_monsterSpeed"), _monsterSpeed, source._monsterSpeed, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("CurrentHealth"), CurrentHealth, source.CurrentHealth, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("SpawnId"), SpawnId, source.SpawnId, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_spawnPos"), _spawnPos, source._spawnPos, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_isFacingLeft"), _isFacingLeft, source._isFacingLeft, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_wanderPoint"), _wanderPoint, source._wanderPoint, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("leftZone"), leftZone, source.leftZone, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_msTrigger"), _msTrigger, source._msTrigger, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_footstepRangeSq"), _footstepRangeSq, source._footstepRangeSq, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_footstepMaxHeightDiff"), _footstepMaxHeightDiff, source._footstepMaxHeightDiff, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_lastAlerted"), _lastAlerted, source._lastAlerted, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("IgnoreZeroG"), IgnoreZeroG, source.IgnoreZeroG, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_isDead"), _isDead, source._isDead, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_isMoving"), _isMoving, source._isMoving, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_footContactLastDetected"), _footContactLastDetected, source._footContactLastDetected, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("CollidersCannotBeDamaged"), CollidersCannotBeDamaged, source.CollidersCannotBeDamaged, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("SpawnerName"), SpawnerName, source.SpawnerName, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_distanceToHeroSq"), _distanceToHeroSq, source._distanceToHeroSq, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_vecToHero"), _vecToHero, source._vecToHero, ref saveData);
                SaveUtils.AddChangedValue(EncodeKey("_vecToSpawn"), _vecToSpawn, source._vecToSpawn, ref saveData);
            }
            else {
                SaveUtils.AddValue(EncodeKey("_type"), _type, ref saveData);
                SaveUtils.AddValue(EncodeKey("_speed"), _speed, ref saveData);
                SaveUtils.AddValue(EncodeKey("_health"), _health, ref saveData);
                SaveUtils.AddValue(EncodeKey("_damage"), _damage, ref saveData);
                SaveUtils.AddValue(EncodeKey("_nearbyRange"), _nearbyRange, ref saveData);
                SaveUtils.AddValue(EncodeKey("_attackRange"), _attackRange, ref saveData);
                SaveUtils.AddValue(EncodeKey("_meleeRange"), _meleeRange, ref saveData);
                SaveUtils.AddValue(EncodeKey("_pauseTime"), _pauseTime, ref saveData);
                SaveUtils.AddValue(EncodeKey("DropProbability"), DropProbability, ref saveData);
                SaveUtils.AddValue(EncodeKey("DropPrefabPaths"), DropPrefabPaths, ref saveData);
                SaveUtils.AddValue(EncodeKey("RespawnAfterDeath"), RespawnAfterDeath, ref saveData);
                SaveUtils.AddValue(EncodeKey("DeathTrigger"), DeathTrigger, ref saveData);
                SaveUtils.AddValue(EncodeKey("DeathTriggerParameter"), DeathTriggerParameter, ref saveData);
                SaveUtils.AddValue(EncodeKey("KillTrigger"), KillTrigger, ref saveData);
                SaveUtils.AddValue(EncodeKey("_gruntProb"), _gruntProb, ref saveData);
                SaveUtils.AddValue(EncodeKey("_onGround"), _onGround, ref saveData);
                SaveUtils.AddValue(EncodeKey("_monsterSpeed"), _monsterSpeed, ref saveData);
                SaveUtils.AddValue(EncodeKey("CurrentHealth"), CurrentHealth, ref saveData);
                SaveUtils.AddValue(EncodeKey("SpawnId"), SpawnId, ref saveData);
                SaveUtils.AddValue(EncodeKey("_spawnPos"), _spawnPos, ref saveData);
                SaveUtils.AddValue(EncodeKey("_isFacingLeft"), _isFacingLeft, ref saveData);
                SaveUtils.AddValue(EncodeKey("_wanderPoint"), _wanderPoint, ref saveData);
                SaveUtils.AddValue(EncodeKey("leftZone"), leftZone, ref saveData);
                SaveUtils.AddValue(EncodeKey("_msTrigger"), _msTrigger, ref saveData);
                SaveUtils.AddValue(EncodeKey("_footstepRangeSq"), _footstepRangeSq, ref saveData);
                SaveUtils.AddValue(EncodeKey("_footstepMaxHeightDiff"), _footstepMaxHeightDiff, ref saveData);
                SaveUtils.AddValue(EncodeKey("_lastAlerted"), _lastAlerted, ref saveData);
                SaveUtils.AddValue(EncodeKey("IgnoreZeroG"), IgnoreZeroG, ref saveData);
                SaveUtils.AddValue(EncodeKey("_isDead"), _isDead, ref saveData);
                SaveUtils.AddValue(EncodeKey("_isMoving"), _isMoving, ref saveData);
                SaveUtils.AddValue(EncodeKey("_footContactLastDetected"), _footContactLastDetected, ref saveData);
                SaveUtils.AddValue(EncodeKey("CollidersCannotBeDamaged"), CollidersCannotBeDamaged, ref saveData);
                SaveUtils.AddValue(EncodeKey("SpawnerName"), SpawnerName, ref saveData);
                SaveUtils.AddValue(EncodeKey("_distanceToHeroSq"), _distanceToHeroSq, ref saveData);
                SaveUtils.AddValue(EncodeKey("_vecToHero"), _vecToHero, ref saveData);
                SaveUtils.AddValue(EncodeKey("_vecToSpawn"), _vecToSpawn, ref saveData);
            }
            return String.Join(",", saveData);
        }

        /// <summary>
        /// Decodes index keys back to field names through SaveKeyLookup and parses each value into
        /// its field. Keys missing from the data keep the values Awake and the prefab gave them.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) => {
                    switch(key) {
                        case "_type":
                            SaveUtils.ParseValue(ref _type, value);
                            break;
                        case "_speed":
                            SaveUtils.ParseValue(ref _speed, value);
                            break;
                        case "_health":
                            SaveUtils.ParseValue(ref _health, value);
                            break;
                        case "_damage":
                            SaveUtils.ParseValue(ref _damage, value);
                            break;
                        case "_nearbyRange":
                            SaveUtils.ParseValue(ref _nearbyRange, value);
                            // Awake derived the squared range from the prefab value, so it has to
                            // be recomputed after the range is restored.
                            NearbyRangeSq = _nearbyRange * _nearbyRange;
                            break;
                        case "_attackRange":
                            SaveUtils.ParseValue(ref _attackRange, value);
                            AttackRangeSq = _attackRange * _attackRange;
                            break;
                        case "_meleeRange":
                            SaveUtils.ParseValue(ref _meleeRange, value);
                            MeleeRangeSq = _meleeRange * _meleeRange;
                            break;
                        case "_pauseTime":
                            SaveUtils.ParseValue(ref _pauseTime, value);
                            break;
                        case "DropProbability":
                            SaveUtils.ParseValue(ref DropProbability, value);
                            break;
                        case "DropPrefabPaths":
                            SaveUtils.ParseValue(ref DropPrefabPaths, value);
                            break;
                        case "RespawnAfterDeath":
                            SaveUtils.ParseValue(ref RespawnAfterDeath, value);
                            break;
                        case "DeathTrigger":
                            SaveUtils.ParseValue(ref DeathTrigger, value);
                            break;
                        case "DeathTriggerParameter":
                            SaveUtils.ParseValue(ref DeathTriggerParameter, value);
                            break;
                        case "KillTrigger":
                            SaveUtils.ParseValue(ref KillTrigger, value);
                            break;
                        case "_gruntProb":
                            SaveUtils.ParseValue(ref _gruntProb, value);
                            break;
                        case "_onGround":
                            SaveUtils.ParseValue(ref _onGround, value);
                            break;
                        case "_monsterSpeed":
                            SaveUtils.ParseValue(ref _monsterSpeed, value);
                            break;
                        case "CurrentHealth":
                            SaveUtils.ParseValue(ref CurrentHealth, value);
                            break;
                        case "SpawnId":
                            SaveUtils.ParseValue(ref SpawnId, value);
                            break;
                        case "_spawnPos":
                            SaveUtils.ParseValue(ref _spawnPos, value);
                            break;
                        case "_isFacingLeft":
                            SaveUtils.ParseValue(ref _isFacingLeft, value);
                            break;
                        case "_wanderPoint":
                            SaveUtils.ParseValue(ref _wanderPoint, value);
                            break;
                        case "leftZone":
                            SaveUtils.ParseValue(ref leftZone, value);
                            break;
                        case "_msTrigger":
                            SaveUtils.ParseValue(ref _msTrigger, value);
                            break;
                        case "_footstepRangeSq":
                            SaveUtils.ParseValue(ref _footstepRangeSq, value);
                            break;
                        case "_footstepMaxHeightDiff":
                            SaveUtils.ParseValue(ref _footstepMaxHeightDiff, value);
                            break;
                        case "_lastAlerted":
                            SaveUtils.ParseValue(ref _lastAlerted, value);
                            break;
                        case "IgnoreZeroG":
                            SaveUtils.ParseValue(ref IgnoreZeroG, value);
                            break;
                        case "_isDead":
                            SaveUtils.ParseValue(ref _isDead, value);
                            break;
                        case "_isMoving":
                            SaveUtils.ParseValue(ref _isMoving, value);
                            break;
                        case "_footContactLastDetected":
                            SaveUtils.ParseValue(ref _footContactLastDetected, value);
                            break;
                        case "CollidersCannotBeDamaged":
                            SaveUtils.ParseValue(ref CollidersCannotBeDamaged, value);
                            break;
                        case "SpawnerName":
                            SaveUtils.ParseValue(ref SpawnerName, value);
                            break;
                        case "_distanceToHeroSq":
                            SaveUtils.ParseValue(ref _distanceToHeroSq, value);
                            break;
                        case "_vecToHero":
                            SaveUtils.ParseValue(ref _vecToHero, value);
                            break;
                        case "_vecToSpawn":
                            SaveUtils.ParseValue(ref _vecToSpawn, value);
                            break;
                    }
                });
            // Syncs the meter once, after all keys are parsed, so both maximum and current health
            // reflect the restored values. Negative values are shown as zero.
            if (_healthMeter != null) {
                _healthMeter.MaxHealth = Mathf.Max(0, MaxHealth);
                _healthMeter.Health = Mathf.Max(0, CurrentHealth);
            }
        }

        public void PostRestore()
        {
        }

        /// <summary>
        /// Derives runtime values from the serialized settings. Current health starts full, speed
        /// starts at _speed, squared ranges are cached, and the spawn position is taken from where
        /// the object is placed.
        /// </summary>
        private void Awake()
        {
            CurrentHealth = MaxHealth;
            _isDead = false;
            _monsterSpeed = _speed;
            AttackRangeSq = AttackRange * AttackRange;
            NearbyRangeSq = NearbyRange * NearbyRange;
            MeleeRangeSq = MeleeRange * MeleeRange;
            _rbody = GetComponent<Rigidbody2D>();
            _animator = GetComponent<Animator>();
            // Enemies without a Rigidbody2D are treated as stationary: they always simulate and
            // never walk.
            _isMobile = _rbody != null;
            _spawnPos = transform.position;
            FixtureLayerMask = LayerMask.GetMask("Environmental", "Default");
            _hasFoot = _footCollider != null;
        }

        // Use this for initialization
        private void Start()
        {
            // Clears any pending death trigger left on the animator so a freshly started enemy
            // does not play its death animation.
            _animator.ResetTrigger("Death");
            if(_healthMeter != null)
            {
                _healthMeter.MaxHealth = Mathf.Max(0, MaxHealth);
                _healthMeter.Health = Mathf.Max(0, CurrentHealth);
            }
            _distanceToHeroSq = float.MaxValue;
            // The array is sized to match DropPrefabPaths with every slot empty, so SpawnPickups
            // loads each prefab when it is needed.
            if(DropPrefabPaths.Length > 0)
            {
                _dropCache = new Item[DropPrefabPaths.Length];
                for(int i = 0; i < DropPrefabPaths.Length; i++)
                {
                    _dropCache[i] = null;
                }
            }
            // Registers a handler so that emitting KillTrigger anywhere calls Die on this enemy.
            if(!String.IsNullOrEmpty(KillTrigger))
            {
                TriggerSystem.instance.RegisterTriggerHandler(KillTrigger, OnKillTrigger);
            }
        }

        /// <summary>
        /// Also runs when DeathAnimationComplete deactivates the object, so a looping movement
        /// sound cannot outlive the enemy.
        /// </summary>
        private void OnDisable()
        {
            StopMovingSounds();
        }

        // Update is called once per frame
        protected void Update()
        {
            if (!_levelReady) return;
            if (IsDead) return;
            // The player is looked up lazily and only once. LevelReady caches the transform but
            // leaves _playerSet false, so the capsule center is still read here.
            if (!_playerSet)
            {
                if (!GameplayManager.instance.PlayerExists) return;
                Player player = GameplayManager.instance.Player;
                _player = player.transform;
                HeroCapsuleHeight = player.CapsuleCenter;
                _playerSet = true;
            }
            // The z component is zeroed so the squared distance and facing checks work in the 2D
            // plane only.
            _vecToHero = _player.position - transform.position;
            _vecToHero.z = 0f;
            _distanceToHeroSq = _vecToHero.sqrMagnitude;

            // Runs before the StartDelay check, so simulation is switched on or off by distance
            // even while the start delay counts down.
            var shouldSimulate = CheckShouldSimulate();

            if(StartDelay > 0)
            {
                StartDelay -= Time.deltaTime;
                return;
            }
            if (shouldSimulate)
            {
                UpdateWalking();
            }
        }

        private void FixedUpdate()
        {
            if (!_levelReady) return;
            if (IsDead) return;
            // Only an awake, grounded, mobile body is checked. When no contact has been recorded
            // for more than GroundDepartureDelay, for example at 0.1 s against 0.06 s, the enemy
            // is considered airborne.
            if(_isMobile && _onGround && _rbody.IsAwake() && Time.time - _footContactLastDetected > GroundDepartureDelay)
            {
                _onGround = false;
            }
        }

        #region Initialization, Saving, and Restoring
        /// <summary>
        /// Enables Update and FixedUpdate and adds the enemy to the minimap. If the player already
        /// exists, its transform is cached right away.
        /// </summary>
        public void LevelReady()
        {
            MiniMap.Track(transform, Color.red);
            _levelReady = true;
            if (GameplayManager.instance.PlayerExists) {
                _player = GameplayManager.instance.Player.transform;
            }
        }
        #endregion
        /// <summary>
        /// Returns whether this enemy should run its walking logic this frame and sets
        /// rigidbody.simulated to match. For example, a hero 31 units away horizontally leaves the
        /// current state unchanged because 31 lies between 30 and 32. At 33 units a simulating
        /// enemy stops, and at 29 units a stopped enemy restarts. AlwaysSimulate only blocks the
        /// stop branch.
        /// </summary>
        private bool CheckShouldSimulate()
        {
            if (!_isMobile) return true;
            var shouldSimulate = _rbody.simulated;
            if(shouldSimulate && !AlwaysSimulate)
            {
                if(Math.Abs(_vecToHero.x) > _stopSimulatingRange.x || Math.Abs(_vecToHero.y) > _stopSimulatingRange.y)
                {
                    shouldSimulate = false;
                    _rbody.simulated = shouldSimulate;
                }
            }
            if(!shouldSimulate && Math.Abs(_vecToHero.x) < _simulateRange.x && Math.Abs(_vecToHero.y) < _simulateRange.y)
            {
                shouldSimulate = true;
                _rbody.simulated = shouldSimulate;
            }
            return shouldSimulate;
        }

        #region Sound State Interface
        /// <summary>
        /// Sends the offset to the Face handler, then updates _isFacingLeft. Offsets within 0.1
        /// units horizontally, such as x = 0.05, keep the previous facing so the enemy does not
        /// flip when the target is directly above or below.
        /// </summary>
        public void FaceTarget(Vector3 target)
        {
            if (Face == null) return;
            var offset = target - transform.position;
            Face(offset);
            if (offset.x < -0.1)
            {
                _isFacingLeft = true;
            }
            else if (offset.x > 0.1)
            {
                _isFacingLeft = false;
            }
        }

        /// <summary>
        /// Same as FaceTarget, but uses the hero vector cached in Update.
        /// </summary>
        public void FaceHero()
        {
            if (Face == null) return;
            Face(_vecToHero);
            if (_vecToHero.x < -0.1)
            {
                _isFacingLeft = true;
            }
            else if (_vecToHero.x > 0.1)
            {
                _isFacingLeft = false;
            }
        }

        /// <summary>
        /// Plays a random footstep only when the hero is within 25 units and less than 12 units
        /// above or below.
        /// </summary>
        public void FootFall()
        {
            if (_distanceToHeroSq < _footstepRangeSq
               && _footstepSoundEvents.Length > 0
                && Mathf.Abs(_vecToHero.y) < _footstepMaxHeightDiff)
            {
                AudioManager.PlayRandomSFX(_footstepSoundEvents, gameObject);
            }
        }

        /// <summary>
        /// Uses the same hearing test as FootFall and then rolls against _gruntProb.
        /// </summary>
        public void IdleGrunt()
        {
            if (_distanceToHeroSq < _footstepRangeSq
               && _idleSoundEvents.Length > 0
                && Mathf.Abs(_vecToHero.y) < _footstepMaxHeightDiff
                && UnityEngine.Random.value <= _gruntProb)
            {
                AudioManager.PlayRandomSFX(_idleSoundEvents, gameObject);
            }

        }

        /// <summary>
        /// Plays at most once every 10 seconds of game time. Because _lastAlerted starts at 0,
        /// nothing plays before Time.time passes 10. The timestamp is updated even when no alert
        /// sounds are assigned.
        /// </summary>
        public void Alerted()
        {
            if (Time.time - _lastAlerted > 10f)
            {
                _lastAlerted = Time.time;
                if (_alertedSoundEvents.Length > 0)
                {
                    AudioManager.PlayRandomSFX(_alertedSoundEvents, gameObject);
                }
            }
        }
        #endregion

        /// <summary>
        /// Scales both damage values by the multiplier for this damage type. Negative multipliers
        /// clamp to zero and never heal. For example, a Bullet multiplier of 0.5 turns 2 damage
        /// into 1. A type missing from the dictionary leaves both values unchanged.
        /// </summary>
        public void ApplyDamageMultiplier(ref float damage, ref float environmentalDamage, DamageType damageType)
        {
            if (_damageMultipliers.TryGetValue(damageType, out var multiplier))
            {
                damage = damage * Mathf.Max(0, multiplier);
                environmentalDamage = environmentalDamage * Mathf.Max(0, multiplier);
            }
        }

        #region Damage and Health interface
        public void TakeDamage(DamageEventData damageInfo)
        {
            TakeDamage(damageInfo.damageAmount, 0, damageInfo.sourcePosition, damageInfo.damageType);
        }

        public void TakeDamage(float damage, Vector2 sourcePosition, DamageType damageType)
        {
            TakeDamage(damage, 0, sourcePosition, damageType);
        }

        /// <summary>
        /// Environmental damage enters with a token direct amount of 0.01. Without an AdjustDamage
        /// handler, only that token, scaled by the multiplier, reduces health. For example, 3
        /// environmental damage costs 0.01 health. A handler can use the environmental value
        /// instead.
        /// </summary>
        public void TakeEnvironmentDamage(DamageEventData damageInfo)
        {
            TakeEnvironmentDamage(damageInfo.damageAmount, damageInfo.sourcePosition, damageInfo.damageType);
        }

        public void TakeEnvironmentDamage(float damage, Vector2 sourcePosition, DamageType damageType)
        {
            TakeDamage(0.01f, damage, sourcePosition, damageType);
        }

        /// <summary>
        /// Filtering order is: ignore when dead, ignore when CollidersCannotBeDamaged is set, scale
        /// by the type multiplier, let AdjustDamage choose the final amount, then apply it.
        /// </summary>
        public void TakeDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (_isDead) return;
            if (CollidersCannotBeDamaged) {
                return;
            }

            ApplyDamageMultiplier(ref damage, ref environmentDamage, damageType);

            float actualDamage = damage;
            if (AdjustDamage != null)
            {
                actualDamage = AdjustDamage(damage, environmentDamage, sourcePosition, damageType);
            }
            TakeUnfilteredDamage(actualDamage, sourcePosition, damageType);
        }

        /// <summary>
        /// Applies damage with no multipliers or handler. Amounts at or below Mathf.Epsilon,
        /// including zero and negative values, are ignored, so this never heals. Dropping to zero
        /// or below records a non-respawning, spawner-tracked enemy in GameState for the current
        /// level before calling Die. Otherwise the hit sound plays and "TookDamage" is sent to
        /// other components on this object.
        /// </summary>
        public void TakeUnfilteredDamage(float actualDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (actualDamage > Mathf.Epsilon)
            {
                _animator.SetTrigger("Damage");
                CurrentHealth -= actualDamage;
                if (_healthMeter != null) {
                    _healthMeter.Health = Mathf.Max(0, CurrentHealth);
                }
                if (CurrentHealth <= 0)
                {
                    // The enemy is recorded only when it should not respawn and has a positive
                    // SpawnId.
                    if (!RespawnAfterDeath && SpawnId > 0)
                    {
                        GameState.instance.AddEnemy(SceneManager.instance.CurrentLevel, SpawnId);
                    }
                    Die();
                }
                else
                {
                    AudioManager.PlayRandomSFX(_hitSoundEvents, gameObject);
                    SendMessage("TookDamage", SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        /// <summary>
        /// Used for damage that arrives through child parts. Unlike TakeDamage, it skips both the
        /// type multipliers and the CollidersCannotBeDamaged check, then applies the result the
        /// same way TakeUnfilteredDamage does.
        /// </summary>
        public void ChildTakeDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (_isDead) return;
            float actualDamage = damage;
            if (AdjustDamage != null) {
                actualDamage = AdjustDamage(damage, environmentDamage, sourcePosition, damageType);
            }
            if (actualDamage > Mathf.Epsilon)
            {
                _animator.SetTrigger("Damage");
                CurrentHealth -= actualDamage;
                if (_healthMeter != null) {
                    _healthMeter.Health = Mathf.Max(0, CurrentHealth);
                }
                if (CurrentHealth <= 0)
                {
                    if (!RespawnAfterDeath && SpawnId > 0)
                    {
                        GameState.instance.AddEnemy(SceneManager.instance.CurrentLevel, SpawnId);
                    }
                    Die();
                }
                else
                {
                    AudioManager.PlayRandomSFX(_hitSoundEvents, gameObject);
                    SendMessage("TookDamage", SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        public float EnemyGivesDamage()
        {
            return Damage;
        }

        /// <summary>
        /// First stage of death. It returns immediately if already dead, so repeated lethal hits
        /// count the kill statistic only once. It freezes the rigidbody, disables this object's own
        /// colliders so it cannot be hit again, and raises Dying last. Drops, Died and object
        /// removal wait for DeathAnimationComplete.
        /// </summary>
        public virtual void Die()
        {
            if (_isDead) return;
            GameState.instance.Stats.IncrementStat(GameStatId.EnemiesKilled);
            _isDead = true;
            AudioManager.PlayRandomSFX(_deathSoundEvents, gameObject);
            _animator.SetTrigger("Death");
            StopMovingSounds();
            MiniMap.StopTracking(transform);
            if(_isMobile)
            {
                _rbody.constraints = RigidbodyConstraints2D.FreezeAll;
            }
            // GetComponents only returns colliders on this GameObject, so colliders on child
            // objects stay enabled.
            Collider2D[] colliders = GetComponents<Collider2D>();
            for(int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
            }

            Dying?.Invoke();
        }

        /// <summary>
        /// Second stage of death. Drops spawn first and Died listeners run while the object is
        /// still active. Then the optional death trigger fires, and finally the object is
        /// deactivated and destroyed.
        /// </summary>
        public void DeathAnimationComplete()
        {
            SpawnPickups();
            Died?.Invoke(this);
            if(DeathTrigger.Length > 0)
            {
                TriggerSystem.instance.Trigger(null, gameObject, DeathTrigger, DeathTriggerParameter);
            }
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
        #endregion

        #region Locomotion
        /// <summary>
        /// The multiplier compounds with earlier calls. For example, a speed of 2 scaled by 0.5
        /// twice becomes 0.5. Only Awake or Restore set it back to a base value.
        /// </summary>
        public void UpdateMonsterSpeed(float multiplier)
        {
            _monsterSpeed *= multiplier;
        }

        /// <summary>
        /// Starts sounds that play while _isMoving is true. Typically called when walking / running starts.
        /// Requires _loopedMovementSoundEvent be set.
        /// </summary>
        public void StartMovingSounds()
        {
            if (!String.IsNullOrEmpty(_loopedMovementSoundEvent) && _loopedMovementEventIdx == -1)
            {
                _loopedMovementEventIdx = AudioManager.PlayLoopingSFX(_loopedMovementSoundEvent, gameObject);
            }
        }

        /// <summary>
        /// Stops sounds that play while _isMoving is true. Typically called when walking / running stops.
        /// </summary>
        public void StopMovingSounds()
        {
            if (!String.IsNullOrEmpty(_loopedMovementSoundEvent) && _loopedMovementEventIdx != -1)
            {
                AudioManager.StopLoopingSFX(_loopedMovementSoundEvent, gameObject, _loopedMovementEventIdx);
                _loopedMovementEventIdx = -1;
            }
        }

        /// <summary>
        /// Marks the enemy as moving when its horizontal speed is at least 0.01, and notifies
        /// updateMovement. Despite its name, canSeeHero is purely a distance and height test using
        /// the footstep hearing range. The looping movement sound runs only while the enemy is both
        /// moving and within that range, and it stops as soon as the hero leaves it.
        /// </summary>
        private void UpdateWalking()
        {
            if (!_isMobile) return;
            var isMoving = !(Mathf.Abs(_rbody.velocity.x) < 0.01f);
            var wasMoving = _isMoving;
            _isMoving = isMoving;
            if (updateMovement != null) updateMovement(true);
            var canSeeHero = (_distanceToHeroSq < _footstepRangeSq
                               && Mathf.Abs(_vecToHero.y) < _footstepMaxHeightDiff);
            if (canSeeHero && _isMoving != wasMoving)
            {
                if (_isMoving)
                {
                    StartMovingSounds();
                }
                else
                {
                    StopMovingSounds();
                }
            }
            if (!canSeeHero)
            {
                StopMovingSounds();
            }
            else if (canSeeHero && _isMoving)
            {
                StartMovingSounds();
            }

        }

        /// <summary>
        /// Zeroes velocity only when the enemy was moving, but always notifies updateMovement with
        /// false.
        /// </summary>
        public void Stop()
        {
            if (_isMoving)
            {
                _rbody.velocity = Vector2.zero;
                if (_isMoving) _isMoving = false;
            }

            updateMovement?.Invoke(false);
        }

        /// <summary>
        /// Eases velocity toward zero by a random fraction of each frame. At 60 fps the Lerp factor
        /// ranges from 0 to about 0.25 per call. Once horizontal speed falls below 0.01 the enemy
        /// is fully stopped.
        /// </summary>
        public void SlowDown()
        {
            if (_isMoving)
            {
                _rbody.velocity = Vector2.Lerp(_rbody.velocity, Vector2.zero, Time.deltaTime * UnityEngine.Random.Range(0f, 15f));
            }

            if (Mathf.Abs(_rbody.velocity.x) < 0.01f)
            {
                Stop();
            }
            else
            {
                UpdateWalking();
            }
        }

        /// <summary>
        /// Sets the velocity in a specified direction either horizontally or vertically based on the ControlYMovement option.
        /// Vertical movement is instant, so this may include gravity to slow down / stop.
        /// </summary>
        public void MoveInDirection(float xDir, float yDir, float speedMultiplier, float zeroGSpeedMultiplier = 1f, float hiGSpeedMultiplier = 1f)
        {
            // Only the sign of each input is used, so magnitude never changes speed. For example,
            // xDir -3.7 becomes -1, and anything within Mathf.Epsilon of zero becomes 0.
            xDir = Mathf.Abs(xDir) > Mathf.Epsilon ? Mathf.Sign(xDir) : 0;
            yDir = Mathf.Abs(yDir) > Mathf.Epsilon ? Mathf.Sign(yDir) : 0;

            Vector2 newVelocity;

            if (!ControlYMovement)
            {
                newVelocity = new Vector2(xDir * _monsterSpeed, _rbody.velocity.y);
            }
            else
            {
                newVelocity = new Vector2(xDir, yDir) * _monsterSpeed;
            }

            // The gravity magnitude selects one of four cases: near zero, above 1.25, grounded at
            // normal gravity, or airborne at normal gravity. Only the last two apply
            // speedMultiplier.
            var g = GameplayManager.instance.Gravity;
            bool isZeroG = Mathf.Abs(g) < 0.01f;

            if (isZeroG)
            {
                // In zero gravity, yDir drives vertical speed even when ControlYMovement is off,
                // unless IgnoreZeroG is set.
                if (!IgnoreZeroG)
                {
                    newVelocity.y = yDir * _monsterSpeed;
                }
                newVelocity *= zeroGSpeedMultiplier;
            }
            else if (Mathf.Abs(g) > 1.25f)
            {
                newVelocity.x *= hiGSpeedMultiplier;
            }
            else if (_onGround)
            {
                // Projects the motion onto the ground surface. For a contact normal of (0.6, 0.8),
                // xDir 1 and speed 2, vx = 2 × 0.8 = 1.6 and vy = -1 × 2 × 0.6 = -1.2, which
                // follows the slope instead of pushing into or off it.
                newVelocity.x *= FootContactNormal.y;
                newVelocity.y = -xDir * _monsterSpeed * FootContactNormal.x;
                newVelocity *= speedMultiplier;
            }
            else
            {
                newVelocity.x *= speedMultiplier;
                if (ControlYMovement)
                {
                    newVelocity.y *= speedMultiplier;
                }
            }

            // With ForceGravity in zero gravity, the current vertical velocity is kept and a
            // DefaultGravity impulse is added on every call, so the enemy still falls.
            if (ForceGravity && isZeroG)
            {
                newVelocity.y = _rbody.velocity.y;
            }
            _rbody.velocity = newVelocity;
            if (ForceGravity && isZeroG)
            {
                _rbody.AddForce(GameplayManager.instance.DefaultGravity, ForceMode2D.Impulse);
            }

            UpdateWalking();
        }

        /// <summary>
        /// Returns true when there is nothing to walk toward this call: riding a moving platform,
        /// or arrived at or held at the wander point, where the enemy is stopped. Returns false
        /// while it is still travelling, including while returning to spawn.
        /// </summary>
        public bool Wander()
        {
            // ignore x movement if not on a steep incline or falling / rising disconnected from a slope
            // and just moving around on the y axis on a vertical elevation
            if (_onGround && Mathf.Abs(_rbody.velocity.y) > ElevatorSpeedDetectionThreshold)
            {
                if (_debug)
                {
                    Debug.Log("Not wandering: y velocity and on ground");
                }
                return true;
            }
            if (leftZone)
            {
                if (_debug)
                {
                    Debug.Log("Outside of wander zone: returning to spawn");
                }
                ReturnToSpawnPoint();
                return false;
            }
            if (TouchingWall && Mathf.Abs(_rbody.velocity.x) < 1f)
            {
                if (_debug)
                {
                    Debug.Log("Ran into a wall - reversing direction");
                }
                // try to get unstuck by going the other way
                var preferredDir = _wanderPoint.x > transform.position.x ? -1 : 1;
                ChooseNewWanderingPoint(preferredDir);
            }

            // Arrival uses a 2-unit horizontal tolerance, and the vertical gap is ignored here.
            // The 0.2 high-gravity multiplier makes the enemy wander slowly when gravity is
            // strong.
            if (Mathf.Abs(transform.position.x - _wanderPoint.x) >= 2.0f && !_msTrigger)
            {
                if (_debug)
                {
                    Debug.LogFormat("Wander: moving from {0} toward {1}", transform.position, _wanderPoint);
                }
                MoveInDirection(_wanderPoint.x - transform.position.x, 0, 1f, 1f, 0.2f);
            }
            else
            {
                if (_debug)
                {
                    Debug.Log("Reached wander point");
                }
                Stop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses a point up to 10 units away horizontally: to the right for a positive direction,
        /// to the left for a negative one, and either side for zero. The vertical position stays
        /// the same unless the physics gravity is near zero.
        /// </summary>
        public void ChooseNewWanderingPoint(float preferredDir)
        {
            // allow vertical motion when no gravity
            var center = transform.position;
            if (preferredDir > 0f)
            {
                _wanderPoint = new Vector3(UnityEngine.Random.Range(center.x, center.x + 10f), center.y, center.z);
            }
            else if (preferredDir < 0f)
            {
                _wanderPoint = new Vector3(UnityEngine.Random.Range(center.x - 10f, center.x), center.y, center.z);                
            }
            else
            {
                _wanderPoint = new Vector3(UnityEngine.Random.Range(center.x - 10f, center.x + 10f), center.y, center.z);
            }

            // In zero gravity, the vertical offset leans back toward the spawn height. For
            // example, at y 12 with the spawn at y 10, the new y falls in the range 7 to 12.
            if (Mathf.Abs(Physics2D.gravity.y) < 0.01f)
            {
                if ((center - _spawnPos).y > 0f)
                {
                    _wanderPoint = new Vector3(_wanderPoint.x, UnityEngine.Random.Range(_wanderPoint.y - 5f, _wanderPoint.y), transform.position.z);
                } else
                {
                    _wanderPoint = new Vector3(_wanderPoint.x, UnityEngine.Random.Range(_wanderPoint.y, _wanderPoint.y + 5f), _wanderPoint.z);
                }
            }
        }

        /// <summary>
        /// The enemy counts as home within 1 unit horizontally and 6 vertically. It then clears
        /// leftZone and picks its next wander point in the direction it was already moving.
        /// Otherwise it targets the spawn point and keeps moving. The vertical direction only takes
        /// effect under ControlYMovement or zero gravity.
        /// </summary>
        private void ReturnToSpawnPoint()
        {
            _vecToSpawn = _spawnPos - transform.position;
            if (Mathf.Abs(_vecToSpawn.x) < 1.0f && Mathf.Abs(_vecToSpawn.y) < 6f)
            {
                leftZone = false;
                // decide which way to go when we get to the spawn point, but don't actually go there.
                ChooseNewWanderingPoint(_rbody.velocity.x);
            }
            else
            {
                _wanderPoint = _spawnPos;
                MoveInDirection(_vecToSpawn.x, _vecToSpawn.y, 1f, 1f, 0.2f);
            }
        }

        /// <summary>
        /// Reads up to five contacts from wall or floor collisions. If any contact is gentle
        /// enough, the enemy is marked grounded at the current fixed time, and the last such normal
        /// is stored for slope steering. TouchingWall is set from this collision alone. Because the
        /// test uses the absolute y of the normal, a contact with normal y of -0.8 also counts as
        /// ground.
        /// </summary>
        private void ProcessCollisions(Collision2D collision)
        {
            if (!_hasFoot) return;
            var discoveredSteepIncline = false;
            var discoveredShallowGround = false;
            var isPlatform = Layers.IsWallOrFloor(collision.gameObject.layer);
            var count = collision.GetContacts(_contactBuffer);
            if (isPlatform)
            {
                for (int i = 0; i < count; i++)
                {
                    var contact = _contactBuffer[i];
                    if(Mathf.Abs(contact.normal.y) < TooSteepNormalY)
                    {
                        discoveredSteepIncline = true;
                    }
                    else
                    {
                        discoveredShallowGround = true;
                        FootContactNormal = contact.normal;
                    }
                    // Once both kinds of contact are found, further contacts cannot change either
                    // flag, so the loop ends early.
                    if(discoveredSteepIncline && discoveredShallowGround)
                    {
                        break;
                    }
                }
                if(discoveredShallowGround)
                {
                    _onGround = true;
                    _footContactLastDetected = Time.fixedTime;
                }
                TouchingWall = discoveredSteepIncline;
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            ProcessCollisions(collision);
            CollisionEntered?.Invoke(collision);
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            ProcessCollisions(collision);
            CollisionStayed?.Invoke(collision);
        }

        public void Recover()
        {
        }

        /// <summary>
        /// GetContacts fills at most the array length, so contacts beyond the fifth in a single
        /// collision are not examined.
        /// </summary>
        private readonly ContactPoint2D[] _contactBuffer = new ContactPoint2D[5];
        #endregion

        /// <summary>
        /// Rolls once against DropProbability for all drops. Drops spawn 0.5 units above the ground
        /// found by a 4-unit downward ray, or at the enemy's own height if the ray hits nothing.
        /// Horizontal launch forces fan out from the center: 0, 1, -1, 2, -2, 3 for successive
        /// entries. Empty path entries are skipped.
        /// </summary>
        private void SpawnPickups()
        {
            if(DropPrefabPaths.Length == 0)
            {
                return;
            }
            var top = transform.position;
            top.y += 0.5f;
            RaycastHit2D hit = Physics2D.Raycast(top, Vector2.down, 4f);
            var startPosition = transform.position;
            if(hit.collider)
            {
                startPosition.y = hit.point.y + 0.5f;
            }
            var dropParent = transform.parent;
            if (UnityEngine.Random.Range(0f, 1f) <= DropProbability)
            {
                float directionAmount = 0;
                for(int i = 0; i < DropPrefabPaths.Length; i++)
                {
                    directionAmount = -directionAmount;
                    if(i % 2 == 1)
                    {
                        directionAmount += 1f;
                    }
                    // Declared inside the loop so each asynchronous load callback captures its own
                    // force rather than a shared one.
                    var spawnForce = new Vector2(directionAmount, 2f);
                    if(_dropCache == null || _dropCache.Length < DropPrefabPaths.Length)
                    {
                        _dropCache = new Item[DropPrefabPaths.Length];
                    }
                    if(_dropCache[i] == null)
                    {
                        if(String.IsNullOrEmpty(DropPrefabPaths[i]))
                        {
                            continue;
                        }
                        string prefabPath = Core.AssetBundleManager.PICKUP_ASSET_ROOT + DropPrefabPaths[i] + ".prefab";
                        // The callback can run after this method returns and after the object is
                        // destroyed. That is why it uses the captured position, force and parent
                        // instead of reading this transform.
                        Core.AssetBundleManager.Instance.LoadPrefabAsset("pickups", prefabPath, (prefab) => {
                            if(prefab != null)
                            {
                                Item item = prefab.GetComponent<Item>();
                                if(item != null)
                                {
                                    SpawnDropPrefab(item, startPosition, spawnForce, dropParent);
                                }
                            }
                            else
                            {
                                Debug.LogErrorFormat("Failed to load prefab {0} for item drop", prefabPath);
                            }
                        });
                    }
                    else
                    {
                        SpawnDropPrefab(_dropCache[i], startPosition, spawnForce, dropParent);
                    }
                }
            }
        }

        /// <summary>
        /// Instantiates the item under the given parent at the given position and launches it with
        /// the given force.
        /// </summary>
        private void SpawnDropPrefab(Item prefab, Vector3 startPosition, Vector2 spawnForce, Transform parent)
        {
            var item = Instantiate(prefab, startPosition, Quaternion.identity, parent);
            item.LootFountain(spawnForce);
        }

        /// <summary>
        /// Ignores every argument, so any emission of KillTrigger kills the enemy.
        /// </summary>
        private void OnKillTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            Die();
        }
    }
}
