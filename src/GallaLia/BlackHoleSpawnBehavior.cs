/*
 * Opens a portal and releases a wave of one enemy type whenever a named trigger fires. Start loads
 * the enemy prefab asynchronously, and the load callback first registers the trigger handler.
 * OnTrigger starts the SpawnWave coroutine, which drives the Animator and waits on the shared
 * _isSpawning counter. BeginSpawnEnemy creates each enemy and lowers that counter, and that is
 * what lets the coroutine move on to the next enemy. Save and Restore turn the spawn settings into
 * a comma-joined list whose keys are shortened to their index in SaveKeyLookup.
 */
using FMODUnity;
using GallaLia.Core;
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using GallaLia.Data;

namespace GallaLia {
    public class BlackHoleSpawnBehavior : MonoBehaviour, ISavedComponent {

        /// <summary>
        /// The anchor's position is read each time an enemy is created, so moving the anchor during
        /// a wave changes where later enemies appear.
        /// </summary>
        [SerializeField]
        [Tooltip("Spawn anchor for the enemy spawn position")]
        private Transform _spawnAnchor;

        /// <summary>
        /// Assigned directly to each new enemy's Rigidbody2D, replacing the velocity the prefab
        /// starts with. Zero leaves the enemy at rest.
        /// </summary>
        [SerializeField]
        [Tooltip("Enemy launch veclocity")]
        private Vector2 _spawnVelocity = Vector2.zero;

        [SerializeField]
        [Tooltip("Enemy launch activation delay")]
        private float _spawnDelay = 0.25f;

        /// <summary>
        /// Copied into _isSpawning when a wave starts. A value of zero opens and closes the portal
        /// without spawning anything, because the spawn loop never runs.
        /// </summary>
        [SerializeField]
        [Tooltip("Number of enemies per spawn")]
        private int _waveSize = 1;

        [SerializeField]
        [Tooltip("Initial delay before first enemy spawns after the black hole opens")]
        [Min(0)]
        private float _initialDelay = 0.2f;

        [SerializeField]
        [Tooltip("Delay between enemies in a wave (in seconds)")]
        [Min(0)]
        private float _spawnInterval = 0.2f;

        [Header("Enemy Settings")]

        [SerializeField]
        private EnemyType _enemyType = EnemyType.Squishy;

        /// <summary>
        /// If this is an empty string, no handler is ever registered, so the spawner never reacts
        /// to triggers.
        /// </summary>
        [SerializeField]
        [Tooltip("Trigger to cause a spawn")]
        private string _trigger;

        [SerializeField]
        [Range(0f, 1f)]
        private float _dropProbability = 1f;

        [SerializeField]
        private string[] _dropPrefabPaths = new string[0];

        [SerializeField]
        private bool _enemyRespawnAfterDeath;

        [SerializeField]
        private string _enemyDeathTrigger = "";

        [SerializeField]
        private string _enemyDeathTriggerParam = "";

        [SerializeField]
        [EventRef]
        private string _spawnSoundEvent = "";

        // Spawn animator
        private Animator _anim;

        // Cached ref to enemy prefab
        private Enemy _enemyPrefab;

        // The total number of enemies that will spawn from this wave.
        // If positive, the trigger associated with this behavior will be ignored.
        private int _isSpawning;

        // Level ready flag
        bool _levelReady;

        /// <summary>
        /// Setting this after Start has run does not reload the prefab, because the prefab is only
        /// loaded in Start.
        /// </summary>
        public EnemyType EnemyType
        {
            get => _enemyType;
            set => _enemyType = value;
        }

        /// <summary>
        /// SpawnWave uses this Animator without a null check, so the spawner needs an Animator on
        /// the same GameObject.
        /// </summary>
        private void Awake() {
            _anim = GetComponent<Animator>();
        }

        private void Start() {
            // Calling the load callback with null sends the undefined case down the same path as a
            // failed load.
            if (_enemyType == EnemyType.Undefined) {
                Debug.LogErrorFormat("{0}: enemy type is undefined.", gameObject.name);
                OnEnemyPrefabLoaded(null);
            } else {
                // Load the enemy asset
                var entry = EnemyTypeInfo.Enemies[_enemyType];
                var path = AssetBundleManager.ENEMY_ASSET_ROOT + entry.Prefab + ".prefab";
                // The load is asynchronous and OnEnemyPrefabLoaded receives the result. No trigger
                // handler exists until that callback runs.
                AssetBundleManager.Instance.LoadPrefabAsset(entry.AssetBundle, path, OnEnemyPrefabLoaded);
            }
        }

        private void OnEnable() {
            if (_trigger.Length > 0 && _enemyPrefab != null) {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void OnDisable() {
            // Mirrors the registration in OnEnemyPrefabLoaded, so a disabled spawner stops
            // receiving this trigger.
            if (_trigger.Length > 0) {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTrigger);
            }
            _isSpawning = 0;
        }

        private void OnEnemyPrefabLoaded(GameObject prefabObject) {

            if (prefabObject != null) {
                _enemyPrefab = prefabObject.GetComponent<Enemy>();
            } else {
                var entry = EnemyTypeInfo.Enemies[_enemyType];
                Debug.LogErrorFormat("Failed to load enemy prefab {0} from bundle {1} path {2}", _enemyType, entry.AssetBundle, entry.Prefab);
                _enemyPrefab = null;
            }

            // Set up trigger callback
            if (_trigger.Length > 0 && _enemyPrefab != null && isActiveAndEnabled) {
                // Because registration happens here rather than in Start, a trigger cannot start a
                // wave before the prefab request has completed.
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        // Spawn a wave
        private IEnumerator SpawnWave() {
            // Keeps a second coroutine from running alongside an active wave. OnTrigger checks the
            // counter too, but SpawnWave enforces the rule itself.
            if (_isSpawning > 0) {
                yield break;
            }

            // Set the spawning state flag
            _isSpawning = _waveSize;

            // Play open animation
            _anim.ResetTrigger("Sleep");
            // Sleep is reset just before this, so a close left pending from the last wave cannot
            // override the open.
            _anim.SetTrigger("Awake");

            // Wait for initial delay before minions start coming out
            yield return new WaitForSeconds(_initialDelay);

            // Spawn enemies in wave
            while (_isSpawning > 0) {
                // spawnNum takes a snapshot of the counter, and WaitWhile resumes only after
                // BeginSpawnEnemy has lowered it, so each Spawn trigger yields one enemy. With
                // _waveSize 3, the loop sees 3, 2 and 1, then ends at 0. The wave takes about
                // _initialDelay plus three spawns and three _spawnInterval waits.
                int spawnNum = _isSpawning;
                _anim.SetTrigger("Spawn");
                yield return new WaitWhile(() => spawnNum == _isSpawning);
                yield return new WaitForSeconds(_spawnInterval);
            }

            // Clear animation trigger
            _anim.ResetTrigger("Spawn");
            // Leftover Spawn and Awake triggers are cleared before Sleep is set, so a stale
            // trigger cannot fire an extra spawn or reopen the portal.
            _anim.ResetTrigger("Awake");
            _anim.SetTrigger("Sleep");

            // Clear the spawning state
            _isSpawning = 0;
        }

        // Spawn an enemy
        private void BeginSpawnEnemy() {
            // Instiante the game object
            Enemy spawned = Instantiate(_enemyPrefab, transform.parent);

            // Applicable enemy properties
            spawned.SourcePrefab = _enemyPrefab.gameObject;
            // The enemy is instantiated under the spawner's parent, so it is a sibling of the
            // spawner. It receives the spawner's settings as they are at this moment, so changing
            // fields mid-wave only affects enemies created later.
            spawned.transform.position = _spawnAnchor.position;
            spawned.GetComponent<Rigidbody2D>().velocity = _spawnVelocity;
            spawned.StartDelay = _spawnDelay;
            spawned.SpawnerName = gameObject.name;
            spawned.DropProbability = _dropProbability;
            spawned.DropPrefabPaths = _dropPrefabPaths;
            spawned.RespawnAfterDeath = _enemyRespawnAfterDeath;
            spawned.DeathTrigger = _enemyDeathTrigger;
            spawned.DeathTriggerParameter = _enemyDeathTriggerParam;

            // SFX on spawn
            if (_spawnSoundEvent.Length > 0) {
                AudioManager.PlaySFX(_spawnSoundEvent, gameObject);
            }

            // If the level has already readied, make sure the enemy gets readied
            if (_levelReady) {
                // An enemy created after LevelReady was broadcast would miss that message, so it
                // is sent again here. DontRequireReceiver avoids an error for enemies that have no
                // handler. The decrement below is clamped at zero, so a spawn outside a wave
                // cannot push the counter negative, which would block OnTrigger's zero check.
                spawned.gameObject.SendMessage("LevelReady", SendMessageOptions.DontRequireReceiver);
            }

            // Decrement spawning counter
            _isSpawning = Mathf.Max(0, _isSpawning - 1);
        }

        // Trigger handler to start spawn from the pod
        void OnTrigger(GameObject actor, GameObject source, string trigger, object data) {
            // Only an idle spawner starts a wave. Triggers that arrive during a wave are dropped,
            // not queued.
            if (_isSpawning == 0) {
                StartCoroutine(SpawnWave());
            }
        }

        // Called by LevelControl after the level has finished loading and players have joined
        void LevelReady() {
            // BeginSpawnEnemy reads this flag to forward the message to enemies spawned
            // afterwards.
            _levelReady = true;
        }

        // Save implementation

        private static string EncodeKey(string key) {
            // A known key is replaced by its index in SaveKeyLookup, so _waveSize becomes "2".
            // Names not in the list are written unchanged.
            int keyIndex = SaveKeyLookup.IndexOf(key);
            if (keyIndex >= 0) {
                key = keyIndex.ToString();
            }
            return key;
        }

        /// <summary>
        /// Each key is saved as its position in this list, so entries can only be appended.
        /// Reordering or inserting entries would make older saves restore into the wrong fields.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string> {
            "_spawnVelocity",
            "_spawnDelay",
            "_waveSize",
            "_spawnInterval",
            "_enemyType",
            "_trigger",
            "_dropProbability",
            "_dropPrefabPaths",
            "_enemyRespawnAfterDeath",
            "_enemyDeathTrigger",
            "_enemyDeathTriggerParam",
            "_spawnSoundEvent",
            "_initialDelay"
        };

        public int SaveVersion => 2;

        public string Save() {
            // Twelve values are written, so a capacity of sixteen means the list never has to
            // grow.
            const int strListCapacity = 16;
            List<string> strList = new List<string>(strListCapacity);
            SaveUtils.AddValue(EncodeKey(nameof(_spawnVelocity)), _spawnVelocity, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_spawnDelay)), _spawnDelay, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_waveSize)), _waveSize, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_spawnInterval)), _spawnInterval, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_trigger)), _trigger, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_enemyType)), _enemyType, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_dropProbability)), _dropProbability, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_dropPrefabPaths)), _dropPrefabPaths, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_enemyRespawnAfterDeath)), _enemyRespawnAfterDeath, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_enemyDeathTrigger)), _enemyDeathTrigger, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_enemyDeathTriggerParam)), _enemyDeathTriggerParam, ref strList);
            SaveUtils.AddValue(EncodeKey(nameof(_initialDelay)), _initialDelay, ref strList);
            return string.Join(",", strList);
        }

        public void Restore(int version, string data) {
            // The key decoder receives the same SaveKeyLookup list that EncodeKey used. The switch
            // matches field names, so decoded keys must come back as names. Keys with no matching
            // case are ignored.
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) => {
                switch (key) {
                    case nameof(_spawnVelocity):
                        SaveUtils.ParseValue(ref _spawnVelocity, value);
                        break;

                    case nameof(_spawnDelay):
                        SaveUtils.ParseValue(ref _spawnDelay, value);
                        break;

                    case nameof(_waveSize):
                        SaveUtils.ParseValue(ref _waveSize, value);
                        break;

                    case nameof(_spawnInterval):
                        SaveUtils.ParseValue(ref _spawnInterval, value);
                        break;

                    case nameof(_trigger):
                        SaveUtils.ParseValue(ref _trigger, value);
                        break;

                    case nameof(_enemyType):
                        SaveUtils.ParseValue(ref _enemyType, value);
                        break;

                    case nameof(_dropProbability):
                        SaveUtils.ParseValue(ref _dropProbability, value);
                        break;

                    case nameof(_dropPrefabPaths):
                        SaveUtils.ParseValue(ref _dropPrefabPaths, value);
                        break;

                    case nameof(_enemyRespawnAfterDeath):
                        SaveUtils.ParseValue(ref _enemyRespawnAfterDeath, value);
                        break;

                    case nameof(_enemyDeathTrigger):
                        SaveUtils.ParseValue(ref _enemyDeathTrigger, value);
                        break;

                    case nameof(_enemyDeathTriggerParam):
                        SaveUtils.ParseValue(ref _enemyDeathTriggerParam, value);
                        break;
                    case nameof(_initialDelay):
                        SaveUtils.ParseValue(ref _initialDelay, value);
                        break;
                }
            });
        }

        public void PostRestore() {}
    }
}
