/*
 * Spawns enemy prefabs next to this object and tracks how many it has made and how many are still
 * alive. LevelReady registers the trigger handlers and starts an asynchronous asset-bundle load of
 * the prefab for the configured enemy type. The load callback OnEnemyPrefabLoaded renames the
 * object, hooks this object's own Enemy events and may spawn once. Spawns come from external
 * triggers, the self-trigger timer or the start-up call; they go through SpawnMonster, and either
 * through an animator spawn trigger or straight to DoSpawnMonster. Save and Restore serialise the
 * settings and counters. PostRestore then reloads the prefab and re-attaches death listeners to
 * enemies that were already spawned.
 */
using GallaLia.Core;
using GallaLia.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
    public class EnemySpawner : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("The name of the trigger to use for the timer / trigger events. Overrides the default name for triggering the spawn from an external game system.")]
        string _trigger = "";

        [SerializeField]
        [Tooltip("True to use a timer to trigger spawns.")]
        bool _selfTrigger;

        /// <summary>
        /// A value of zero or less means no total limit; SpawnMonster and OnTriggerSpawn skip the
        /// count check in that case.
        /// </summary>
        [SerializeField]
        [Tooltip("The total number of monsters that the spawner can ever create")]
        int _spawnLimit = 1;

        /// <summary>
        /// A negative value turns off the concurrent cap, because SpawnMonster only compares counts
        /// when this is zero or more.
        /// </summary>
        [SerializeField]
        [Tooltip("The maximum number of living enemies the spawner will have around at any time")]
        int _activeSpawnLimit = 20;

        [SerializeField]
        [Tooltip("Offset for initial positioning of spawned monsters")]
        Vector2 _spawnOffset = Vector2.zero;

        [SerializeField]
        [Tooltip("Velocity at which enemies are spawned")]
        Vector2 _spawnVelocity = Vector2.zero;

        [SerializeField]
        [Tooltip("Delay in seconds on enemy before it starts acting when spawned")]
        float _spawnTime;

        [SerializeField]
        [Tooltip("The trigger to set off when all creatures are dead.")]
        string _creaturesDeadTrigger = "";

        [SerializeField]
        [Tooltip("The parameter to send with the trigger when all creatures are dead.")]
        string _creaturesDeadTriggerParameter = "";

        [SerializeField]
        [Tooltip("Spawn immediately when the Start function runs.")]
        bool _spawnOnStart = true;

        /// <summary>
        /// Both counters are raised in DoSpawnMonster; the active count is lowered in
        /// SpawnedCreatureDied. Save and Restore persist them so the limits hold across a reload.
        /// </summary>
        [Header("Observable Properties")]
        [SerializeField]
        int _spawnCount;

        [SerializeField]
        int _activeSpawnCount;

        [Header("Enemy Properties")]
        [SerializeField]
        [Tooltip("Enemy type - determines which prefab to use")]
        EnemyType _enemyType;

        [SerializeField]
        [Range(0f, 1f)]
        float _dropProbability = 1f;

        [SerializeField]
        string[] _dropPrefabPaths = new string[0];

        [SerializeField]
        bool _enemyRespawnAfterDeath = false;

        [SerializeField]
        string _enemyDeathTrigger = "";

        [SerializeField]
        string _enemyDeathTriggerParam = "";

        [SerializeField]
        string _enemyKillTrigger = "";

        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef]
        string _spawnSoundEvent;

        public string[] DropPrefabPaths { get { return _dropPrefabPaths; } set { _dropPrefabPaths = value; } }

        /// <summary>
        /// Stays null until OnEnemyPrefabLoaded receives a loaded asset; SpawnMonster refuses to
        /// spawn while it is null.
        /// </summary>
        Enemy _enemyPrefab;
        /// <summary>
        /// Set just before an asset load starts and cleared in OnEnemyPrefabLoaded; DelayedSpawn
        /// polls it.
        /// </summary>
        bool _enemyPrefabLoading = false;
        Animator _animator;
        /// <summary>
        /// Enemy component on the spawner object itself, if there is one; used for damage hooks,
        /// touch damage and the dead check in SpawnMonster.
        /// </summary>
        Enemy _enemy;
        /// <summary>
        /// Identifier from GameplayManager that is handed to a start-up spawn, so GameState can
        /// tell whether that enemy already exists in the level.
        /// </summary>
        int _enemyID;
        /// <summary>
        /// Chooses the mirrored side and the animator trigger for the next spawn; it flips after
        /// every spawn.
        /// </summary>
        bool _spawnLeft = true;
        bool _levelReady;
        /// <summary>
        /// Set by Restore; it suppresses the renaming, the start-up spawn and the extra prefab load
        /// in LevelReady.
        /// </summary>
        bool _wasLoaded;

        [Serializable]
        public class MonsterTypePrefab
        {
            public EnemyType MonsterType;
            public Enemy Prefab;
        }

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Appends the floored world position to the object name so the name can serve as a trigger
        /// and spawner key. For example, a position of (12.7, -3.2) gives " @ 12,-4", because
        /// FloorToInt rounds the negative value down.
        /// </summary>
        protected void BasicPropertySetUp()
        {
            // Check if appended name has worldpos, add if it doesnt
            if (!_wasLoaded)
            {
                string posString = " @ " + Mathf.FloorToInt(transform.position.x) + "," + Mathf.FloorToInt(transform.position.y);
                if (!gameObject.name.EndsWith(posString))
                {
                    if (_selfTrigger)
                    {
                        RemoveTriggerHandlers();
                    }

                    gameObject.name += posString;

                    // Handlers are removed and registered again so that the self-trigger
                    // registration, which uses the object name, picks up the renamed value.
                    if (_selfTrigger)
                    {
                        RegisterTriggerHandlers();
                    }
                }
            }
        }

        private void Start()
        {
            // With no enemy type no load is ever started, so the load callback runs directly with
            // null. That skips the asset load but still performs the setup.
            if (_enemyType == EnemyType.Undefined)
            {
                Debug.LogErrorFormat("{0}: enemy type is undefined.", gameObject.name);
                OnEnemyPrefabLoaded(null);
            }
        }

        /// <summary>
        /// The explicit trigger is registered whenever it is set. Self-triggering also reuses an
        /// existing TriggerTimer or adds one, and listens on the timer's trigger name, falling back
        /// to the object name.
        /// </summary>
        void RegisterTriggerHandlers()
        {
            if (! string.IsNullOrEmpty(_trigger))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTriggerSpawn);
            }

            if (_selfTrigger)
            {
                TriggerTimer timer = GetComponent<TriggerTimer>();
                if (timer == null)
                {
                    timer = gameObject.AddComponent<TriggerTimer>();
                    // A timer that is added after LevelReady has already run would otherwise never
                    // receive that call, so it is forwarded here.
                    if (_levelReady)
                    {
                        timer.LevelReady();
                    }
                    TriggerSystem.instance.RegisterTriggerHandler(name, OnTriggerSpawn);
                }
                else
                {
                    string triggerName = timer.TriggerName;
                    if (string.IsNullOrEmpty(triggerName))
                    {
                        triggerName = name;
                    }
                    TriggerSystem.instance.RegisterTriggerHandler(triggerName, OnTriggerSpawn);
                }
            }
        }

        /// <summary>
        /// Self-trigger removal uses the timer's TriggerName, falling back to the current object
        /// name, as registration does.
        /// </summary>
        void RemoveTriggerHandlers()
        {
            if (!string.IsNullOrEmpty(_trigger))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTriggerSpawn);
            }

            if (_selfTrigger)
            {
                TriggerTimer timer = GetComponent<TriggerTimer>();
                string triggerName = timer != null ? timer.TriggerName : null;
                if (string.IsNullOrEmpty(triggerName))
                {
                    triggerName = gameObject.name;
                }
                TriggerSystem.instance.RemoveTriggerHandler(triggerName, OnTriggerSpawn);
            }
        }

        /// <summary>
        /// Runs after every prefab load, whether from LevelReady, PostRestore or Start. It must run
        /// before any spawn can happen, because it sets _enemyPrefab and clears the loading flag
        /// that DelayedSpawn waits on.
        /// </summary>
        void OnEnemyPrefabLoaded(GameObject prefabObject)
        {
            _enemyPrefabLoading = false;

            if (prefabObject != null)
            {
                _enemyPrefab = prefabObject.GetComponent<Enemy>();
            }
            else
            {
                EnemyTypeInfo info = EnemyTypeInfo.Enemies[_enemyType];
                Debug.LogErrorFormat("Failed to load enemy prefab {0} from bundle {1} path {2}", _enemyType, info.AssetBundle, info.Prefab);
                _enemyPrefab = null;
            }

            BasicPropertySetUp();

            _enemy = GetComponent<Enemy>();
            if (_enemy != null)
            {
                _enemy.Died += Died;
                _enemy.Dying += Dying;
                _enemy.AdjustDamage += AdjustDamage;
            }

            // The start-up spawn only happens on a fresh level, and only if GameState has no
            // record of an enemy with this ID in the current level.
            if (_spawnOnStart && ! _wasLoaded)
            {
                _enemyID = GameplayManager.instance.GetEnemyID();
                if (!GameState.instance.HasEnemy(SceneManager.instance.CurrentLevel, _enemyID))
                    SpawnMonster();
            }
        }

        void OnEnable()
        {
            if (_levelReady)
            {
                RegisterTriggerHandlers();
            }
        }

        void OnDisable()
        {
            RemoveTriggerHandlers();
        }

        /// <summary>
        /// Subscribed to each spawned enemy in DoSpawnMonster and PostRestore, and unsubscribed
        /// here so the handler fires once per enemy. Only the active count is lowered.
        /// </summary>
        void SpawnedCreatureDied(Enemy deadEnemy)
        {
            deadEnemy.Died -= SpawnedCreatureDied;
            _activeSpawnCount--;

            // The all-dead trigger fires when the active count reaches zero after the
            // decrement. It is skipped when no trigger name is set.
            if(_activeSpawnCount == 0 && !string.IsNullOrEmpty(_creaturesDeadTrigger))
            {
                TriggerSystem.instance.Trigger(null, gameObject, _creaturesDeadTrigger, _creaturesDeadTriggerParameter);
            }
        }

        /// <summary>
        /// Waits frame by frame until the pending load finishes. If the load failed the prefab is
        /// still null, and nothing spawns.
        /// </summary>
        IEnumerator DelayedSpawn()
        {
            yield return new WaitWhile(() => _enemyPrefabLoading);
            if (_enemyPrefab != null)
            {
                SpawnMonster();
            }
        }

        /// <summary>
        /// The checks run in this order: prefab availability, concurrent cap, then this object's
        /// own death. With an Animator the method only sets a spawn trigger and returns, so the
        /// total-limit check below is never reached on that path. OnTriggerSpawn applies that check
        /// before calling.
        /// </summary>
        public void SpawnMonster()
        {
            if (_enemyPrefab == null)
            {
                // In Start, the prefab isn't loaded yet. If that's the case wait until loading finishes.
                if (_enemyPrefabLoading)
                {
                    StartCoroutine(DelayedSpawn());
                    return;
                }

                Debug.LogFormat("{0} can't spawn: prefab isn't loaded yet and isn't loading.", gameObject.name);
                return;
            }

            if (_activeSpawnLimit >= 0 && _activeSpawnCount >= _activeSpawnLimit)
                return;
            if (_enemy != null && _enemy.IsDead)
                return;

            if (_animator != null)
            {
                // The trigger is chosen from the side the next spawn will use: "Spawn2" when
                // spawning to the left.
                _animator.SetTrigger(_spawnLeft ?  "Spawn2" : "Spawn1");
                return;
            }

            if (_spawnLimit <= 0 || _spawnCount < _spawnLimit)
            {
                DoSpawnMonster();
            }
        }

        /**
        * Called as an animation event, instantiates the monster.
        */
        public void DoSpawnMonster()
        {
            // The enemy is parented to the spawner's parent rather than to the spawner, so its
            // transform is independent of the spawner.
            Enemy enemy = Instantiate<Enemy>(_enemyPrefab, transform.parent);
            enemy.SourcePrefab = _enemyPrefab.gameObject;

            // The horizontal offset and velocity are mirrored for left spawns. With _spawnOffset
            // (2, 1), a left spawn is placed at (-2, 1, 0) from the spawner and the next spawn at
            // (2, 1, 0).
            Vector3 spawnOffset = new Vector3(_spawnLeft ? -_spawnOffset.x : _spawnOffset.x, _spawnOffset.y, 0f);
            enemy.transform.position = transform.position + spawnOffset;
            enemy.GetComponent<Rigidbody2D>().velocity = new Vector2(_spawnLeft ? -_spawnVelocity.x : _spawnVelocity.x, _spawnVelocity.y);
            enemy.StartDelay = _spawnTime;
            // Uses the position-suffixed object name; PostRestore matches on this value to find
            // this spawner's enemies again.
            enemy.SpawnerName = gameObject.name;
            enemy.Died += SpawnedCreatureDied;
            
            _spawnCount++;
            _activeSpawnCount++;

            // Alternate facing left or right on spawn
            _spawnLeft = !_spawnLeft;

            SpriteRenderer sRenderer = enemy.GetComponent<SpriteRenderer>();
            // Only start-up spawners give the enemy the stored ID, so every triggered spawn from
            // such a spawner also carries that same ID.
            if (_spawnOnStart)
                enemy.SetID(_enemyID);
            if (sRenderer.sprite == null)
                Debug.LogError("Enemy spawner: sprite is null");
            enemy.DropProbability = _dropProbability;
            enemy.DropPrefabPaths = _dropPrefabPaths;
            enemy.RespawnAfterDeath = _enemyRespawnAfterDeath;
            enemy.DeathTrigger = _enemyDeathTrigger;
            enemy.DeathTriggerParameter = _enemyDeathTriggerParam;
            enemy.KillTrigger = _enemyKillTrigger;

            if (_spawnSoundEvent.Length > 0)
            {
                AudioManager.PlaySFX(_spawnSoundEvent, gameObject);
            }

            // Enable the enemy if LevelReady was already received, otherwise wait for the level system to do it.
            if (_levelReady)
            {
                enemy.gameObject.SendMessage("LevelReady", SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>
        /// Subscribed to this object's own Enemy. It ignores the first damage argument and passes
        /// on only the environment damage.
        /// </summary>
        public float AdjustDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            return environmentDamage;
        }

        public void TookDamage()
        {
            _animator.SetTrigger("NxtDmgLvl");
        }

        /// <summary>
        /// Runs when this object's own Enemy starts dying. Removing the handlers stops further
        /// triggered spawns, and disabling the colliders ends touch damage and blocking.
        /// </summary>
        public void Dying() 
        { 
            RemoveTriggerHandlers();

            // Turn off collision for the carcass
            Collider2D[] colliders = GetComponents<Collider2D>();
            foreach (var collider in colliders)
                collider.enabled = false;
        }

        public void Died(Enemy deadEnemy) { }

        void TriggerScreenShake()
        {
            GameplayManager.instance.CameraControl.CameraShake(0.2f, 0.75f);
        }

        /// <summary>
        /// The trigger's actor, source and data are ignored; any firing attempts one spawn if the
        /// total limit allows it.
        /// </summary>
        void OnTriggerSpawn(GameObject actor, GameObject source, string trigger, object data)
        {
            if (_spawnLimit <= 0 || _spawnCount < _spawnLimit)
                SpawnMonster();
        }

        /// <summary>
        /// MonsterTouch is called once for each contact point, so a collision with several contacts
        /// reports touch damage several times.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (_enemy == null)
                return;

            for (int i = 0; i < collision.contacts.Length; i++)
            {
                if (collision.gameObject.layer == Layers.HERO && !_enemy.IsDead)
                    GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
            }
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            if (_enemy == null)
                return;

            // Contact damage while staying in contact is only applied while the squared range to
            // the player is at most 500.
            if (_enemy.RangeToPlayerSq > 500)
                return;

            for (int i = 0; i < collision.contacts.Length; i++)
            {
                if (collision.gameObject.layer == Layers.HERO && !_enemy.IsDead)
                    GameplayManager.instance.MonsterTouch(_enemy.EnemyGivesDamage(), transform.localPosition);
            }
        }

        /// <summary>
        /// Called by the level system. It is needed before any spawn, because it registers the
        /// triggers and starts the prefab load; later spawns also send LevelReady to each enemy
        /// once this flag is set.
        /// </summary>
        void LevelReady()
        {
            _levelReady = true;

            RegisterTriggerHandlers();

            // We don't know the ID before the LevelReady call because WorldObjectContainer may not exist yet.
            if (!_wasLoaded)
            {
                // Load prefab
                var info = EnemyTypeInfo.Enemies[_enemyType];
                _enemyPrefabLoading = true;
                AssetBundleManager.Instance.LoadPrefabAsset(
                    info.AssetBundle,
                    AssetBundleManager.ENEMY_ASSET_ROOT + info.Prefab + ".prefab",
                    OnEnemyPrefabLoaded
                );
            }
        }

        /// <summary>
        /// Save keys are stored as their index in this list to shorten the save string.
        /// "_activeSpawnLimit" appears twice, and IndexOf always returns the first position for it.
        /// </summary>
        static readonly List<string> SaveKeyLookup = new List<string>()
        { "_trigger", "_selfTrigger", "_spawnLimit", "_activeSpawnLimit", "_spawnOffset", "_activeSpawnLimit", "_spawnVelocity", "_spawnTime", "_creaturesDeadTrigger", "_creaturesDeadTriggerParameter", "_spawnOnStart", "_spawnCount", "_activeSpawnCount", "_enemyType", "_dropProbability", "_dropPrefabPaths", "_enemyRespawnAfterDeath", "_enemyDeathTrigger", "_enemyDeathTriggerParam", "_enemyKillTrigger", "_spawnLeft", "_enemyID"};

        /// <summary>
        /// Keys in the list become their index, for example "_spawnLimit" becomes "2". Keys not in
        /// the list are kept as they are.
        /// </summary>
        static string EncodeKey(string key)
        {
            int encoded = SaveKeyLookup.IndexOf(key);
            if (encoded >= 0)
            {
                key = encoded.ToString();
            }
            return key;
        }

        public int SaveVersion => 1;

        /// <summary>
        /// Each value is added as an encoded key and value pair, and the parts are joined with
        /// commas. The same key list must be used in Restore for the indices to map back.
        /// </summary>
        public string Save()
        {
            List<string> parts = new List<string>(16);

            SaveUtils.AddValue(EncodeKey("_trigger"), _trigger, ref parts);
            SaveUtils.AddValue(EncodeKey("_selfTrigger"), _selfTrigger, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnLimit"), _spawnLimit, ref parts);
            SaveUtils.AddValue(EncodeKey("_activeSpawnLimit"), _activeSpawnLimit, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnOffset"), _spawnOffset, ref parts);
            SaveUtils.AddValue(EncodeKey("_activeSpawnLimit"), _activeSpawnLimit, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnVelocity"), _spawnVelocity, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnTime"), _spawnTime, ref parts);
            SaveUtils.AddValue(EncodeKey("_creaturesDeadTrigger"), _creaturesDeadTrigger, ref parts);
            SaveUtils.AddValue(EncodeKey("_creaturesDeadTriggerParameter"), _creaturesDeadTriggerParameter, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnOnStart"), _spawnOnStart, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnCount"), _spawnCount, ref parts);
            SaveUtils.AddValue(EncodeKey("_activeSpawnCount"), _activeSpawnCount, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyType"), _enemyType, ref parts);
            SaveUtils.AddValue(EncodeKey("_dropProbability"), _dropProbability, ref parts);
            SaveUtils.AddValue(EncodeKey("_dropPrefabPaths"), _dropPrefabPaths, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyRespawnAfterDeath"), _enemyRespawnAfterDeath, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyDeathTrigger"), _enemyDeathTrigger, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyDeathTriggerParam"), _enemyDeathTriggerParam, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyKillTrigger"), _enemyKillTrigger, ref parts);
            SaveUtils.AddValue(EncodeKey("_spawnLeft"), _spawnLeft, ref parts);
            SaveUtils.AddValue(EncodeKey("_enemyID"), _enemyID, ref parts);

            return string.Join(",", parts);
        }

        /// <summary>
        /// Encoded keys are turned back into field names through the same lookup list. Keys that
        /// match no case are ignored, and fields missing from the data keep their current values.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) => {
                switch (key)
                {
                    case "_trigger": SaveUtils.ParseValue(ref _trigger, value); break;
                    case "_selfTrigger": SaveUtils.ParseValue(ref _selfTrigger, value); break;
                    case "_spawnLimit": SaveUtils.ParseValue(ref _spawnLimit, value); break;
                    case "_activeSpawnLimit": SaveUtils.ParseValue(ref _activeSpawnLimit, value); break;
                    case "_spawnOffset": SaveUtils.ParseValue(ref _spawnOffset, value); break;
                    case "_spawnVelocity": SaveUtils.ParseValue(ref _spawnVelocity, value); break;
                    case "_spawnTime": SaveUtils.ParseValue(ref _spawnTime, value); break;
                    case "_creaturesDeadTrigger": SaveUtils.ParseValue(ref _creaturesDeadTrigger, value); break;
                    case "_creaturesDeadTriggerParameter": SaveUtils.ParseValue(ref _creaturesDeadTriggerParameter, value); break;
                    case "_spawnOnStart": SaveUtils.ParseValue(ref _spawnOnStart, value); break;
                    case "_spawnCount": SaveUtils.ParseValue(ref _spawnCount, value); break;
                    case "_activeSpawnCount": SaveUtils.ParseValue(ref _activeSpawnCount, value); break;
                    case "_enemyType": SaveUtils.ParseValue(ref _enemyType, value); break;
                    case "_dropProbability": SaveUtils.ParseValue(ref _dropProbability, value); break;
                    case "_dropPrefabPaths": SaveUtils.ParseValue(ref _dropPrefabPaths, value); break;
                    case "_enemyRespawnAfterDeath": SaveUtils.ParseValue(ref _enemyRespawnAfterDeath, value); break;
                    case "_enemyDeathTrigger": SaveUtils.ParseValue(ref _enemyDeathTrigger, value); break;
                    case "_enemyDeathTriggerParam": SaveUtils.ParseValue(ref _enemyDeathTriggerParam, value); break;
                    case "_enemyKillTrigger": SaveUtils.ParseValue(ref _enemyKillTrigger, value); break;
                    case "_spawnLeft": SaveUtils.ParseValue(ref _spawnLeft, value); break;
                    case "_enemyID": SaveUtils.ParseValue(ref _enemyID, value); break;
                }
            });

            // Marks the spawner as restored; OnEnemyPrefabLoaded and LevelReady check this flag to
            // skip first-time setup and the start-up spawn.
            _wasLoaded = true;
        }

        /// <summary>
        /// Must run after Restore, so that _enemyType and _spawnCount are already set. Because
        /// _wasLoaded is true, the load callback neither renames the object nor spawns.
        /// </summary>
        public void PostRestore()
        {
            // Equivalent to LevelReady
            // Load prefab: wasLoaded is true, so this doesn't differ from LevelReady, mostly.
            var info = EnemyTypeInfo.Enemies[_enemyType];
            _enemyPrefabLoading = true;
            AssetBundleManager.Instance.LoadPrefabAsset(
                info.AssetBundle,
                AssetBundleManager.ENEMY_ASSET_ROOT + info.Prefab + ".prefab",
                OnEnemyPrefabLoaded
            );

            // Listen for death: this can now occur between save/restore, as we try to restore enemies too!
            if (_spawnCount > 0)
            {
                Enemy[] spawnedEnemies = GameplayManager.instance.WorldObjectContainer.GetComponentsInChildren<Enemy>();
                string myName = gameObject.name;

                for (int i = 0; i < spawnedEnemies.Length; i++)
                {
                    if (spawnedEnemies[i].SpawnerName == myName)
                    {
                        spawnedEnemies[i].Died += SpawnedCreatureDied;
                    }
                }
            }
        }
    }
}
