/*
 * Spawns an Item prefab at its own position, either on Start or when a named TriggerSystem event
 * fires, loading the prefab asynchronously from the "pickups" asset bundle. _itemCount counts
 * spawned items not yet collected. SpawnItem raises it before loading, a failed load or the item's
 * PickedUp event lowers it, and no spawn starts while it is above zero. Each item is tagged with
 * the spawner's GameObject name, which BasicPropertySetUp makes position-specific, so PostRestore
 * can find and re-subscribe to it after a saved game loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using GallaLia.Core;
using GallaLia.Data;

namespace GallaLia
{
    public class ItemSpawner : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField] [Tooltip("Trigger that causes a spawn event")]
        private string                          _trigger = "";
        /// <summary>
        /// Ignored once _hasSpawnedItem is true, so a restored spawner that has already spawned
        /// does not spawn again on start.
        /// </summary>
        [SerializeField]                        private bool              _spawnOnStart;
        [Tooltip("Path under WorldObjects to the item prefab")]
        [SerializeField]                        private string            _itemPrefabPath;
        [Tooltip("Force to be applied to the item when spawned")]
        [SerializeField]                        private Vector2           _spawnForce = new Vector2(0.0f, 0.0f);

        [Header("Audio")]
        [FMODUnity.EventRef]
        [SerializeField]
        private string                          _spawnSoundEvent;

        [Serializable]
        public class SaveData
        {
            public string Trigger;
            public bool SpawnOnStart;
            public string ItemPrefabPath;
            public PickupType ItemType;
            public bool HasSpawnedItem;
            public int ItemCount;
        }

        /// <summary>
        /// OverlapPointNonAlloc fills at most this many colliders, so only the first five overlaps
        /// are checked for an existing Item.
        /// </summary>
        private const int                       ColliderBufferSize = 5;
        private readonly Collider2D[]           _colliderBuffer = new Collider2D[ColliderBufferSize];
        private bool                            _hasSpawnedItem;
        /// <summary>
        /// Counts items that are alive or still loading; ItemPresent reads it.
        /// </summary>
        private int                             _itemCount;
        /// <summary>
        /// Guards OnEnable, so that handler registration before Start is left to
        /// BasicPropertySetUp.
        /// </summary>
        private bool                            _started;

        public bool                             ItemPresent { get { return _itemCount > 0; } }

        /// <summary>
        /// Example: at position (12.7, -3.2) the suffix is " @ 12,-4", since FloorToInt rounds
        /// down. The EndsWith check stops the suffix from being added twice if this runs again on
        /// the same object.
        /// </summary>
        protected void BasicPropertySetUp()
        {
            string append = " @ " + Mathf.FloorToInt(transform.position.x) + "," + Mathf.FloorToInt(transform.position.y); 
            if (!this.gameObject.name.EndsWith(append))
            {
                this.gameObject.name = this.gameObject.name + append;
            }

            if (_trigger.Length > 0)
            {
                // Registration for the first enable happens here; OnEnable covers later re-enables
                // and OnDisable removes the handler.
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTriggerSpawn);
            }

            if (string.IsNullOrEmpty(_itemPrefabPath))
            {
                Debug.LogWarningFormat("{0}: item prefab path not set.", this.gameObject.name);
            }
        }

        private void Start()
        {
            BasicPropertySetUp();
            _started = true;

            if (_spawnOnStart && !_hasSpawnedItem)
            {
                SpawnItem();
            }
        }

        /// <summary>
        /// On the first enable Start has not run yet, so registration waits for it and the handler
        /// is not added twice.
        /// </summary>
        private void OnEnable()
        {
            if (_started && !string.IsNullOrEmpty(_trigger))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTriggerSpawn);
            }
        }

        private void OnDisable()
        {
            // Null is checked first because Length would throw on a null string.
            if (_trigger == null) return;
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTriggerSpawn);
            }
        }

        public void SpawnItem()
        {
            if (string.IsNullOrEmpty(_itemPrefabPath))
            {
                return;
            }

            if (ItemPresent)
            {
                return;
            }

            // Any Item collider on the Default layer at the spawner's exact point blocks this
            // spawn, even one from another spawner.
            LayerMask layerMask = LayerMask.GetMask("Default");
            int numColliders = Physics2D.OverlapPointNonAlloc(transform.position, _colliderBuffer, layerMask);

            for (int i = 0; i < numColliders; ++i)
            {
                if (_colliderBuffer[i].GetComponent<Item>() != null)
                {
                    return;
                }
            }

            {
                // Counted before the asynchronous load, so a second request made during loading is
                // rejected by ItemPresent.
                _itemCount++;

                // Position and parent are captured now, so the item appears there even if the
                // spawner moves before the load finishes.
                var spawnPosition = this.transform.position;
                var spawnParent = this.transform.parent;

                if (!string.IsNullOrEmpty(_itemPrefabPath))
                {
                    AssetBundleManager.Instance.LoadPrefabAsset("pickups", AssetBundleManager.WORLD_OBJECT_ROOT + _itemPrefabPath + ".prefab", (GameObject prefab) =>
                    {
                        if (prefab != null)
                        {
                            InternalSpawnItem(prefab.GetComponent<Item>(), spawnPosition, spawnParent);
                        }
                        else
                        {
                            // Undoes the early increment, so a failed load does not block later
                            // spawns.
                            _itemCount--;
                            Debug.LogErrorFormat("Failed to load item prefab {0}", _itemPrefabPath);
                        }
                    });
                }
            }

        }

        private void InternalSpawnItem(Item prefab, Vector3 spawnPosition, Transform spawnParent)
        {
            // Instantiated under the captured parent, then moved to the captured world position.
            Item item = Instantiate(prefab, spawnParent);
            item.transform.position = spawnPosition;
            // This subscription lets OnItemPickedUp lower the count when the item is collected.
            item.PickedUp += OnItemPickedUp;
            item.SpawnerName = this.gameObject.name;
            if (_spawnForce != new Vector2(0.0f, 0.0f))
            {
                item.LootFountain(_spawnForce);
            }

            if (_spawnSoundEvent.Length > 0)
            {
                AudioManager.PlaySFX(_spawnSoundEvent, this.gameObject);
            }

            // Set only after a successful instantiate; it is saved and stops a later Start from
            // spawning again.
            _hasSpawnedItem = true;
        }

        /// <summary>
        /// Unsubscribes so the destroyed item keeps no reference to this spawner.
        /// </summary>
        private void OnItemPickedUp(Item item)
        {
            item.PickedUp -= OnItemPickedUp;
            _itemCount--;
        }

        /// <summary>
        /// The trigger arguments are ignored; any firing of the registered trigger requests a
        /// spawn.
        /// </summary>
        private void OnTriggerSpawn(GameObject actor, GameObject source, string trigger, object data)
        {
            if (!ItemPresent)
            {
                SpawnItem();
            }
        }

        /// <summary>
        /// Keys are saved as indices in this list, for example _itemCount as "4", so its order must
        /// stay fixed.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string>() { "_trigger", "_spawnOnStart", "_itemPrefabPath", "_hasSpawnedItem", "_itemCount" };

        private static string TranslateKey(string key)
        {
            int keyIndex = SaveKeyLookup.IndexOf(key);
            if (keyIndex >= 0)
            {
                key = keyIndex.ToString();
            }
            return key;
        }

        public int SaveVersion
        {
            get
            {
                return 1;
            }
        }

        public string Save()
        {
            List<string> dataFields = new List<string>(SaveKeyLookup.Count);

            SaveUtils.AddValue(TranslateKey(nameof(_trigger)), _trigger, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_spawnOnStart)), _spawnOnStart, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_itemPrefabPath)), _itemPrefabPath, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_hasSpawnedItem)), _hasSpawnedItem, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_itemCount)), _itemCount, ref dataFields);

            return string.Join(",", dataFields);
        }

        /// <summary>
        /// Saved index keys are mapped back to field names for the switch; unrecognised keys are
        /// ignored.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data, (string key) => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) =>
                {
                    switch (key)
                    {
                        case nameof(_trigger):
                            SaveUtils.ParseValue(ref _trigger, value);
                            break;
                        case nameof(_spawnOnStart):
                            SaveUtils.ParseValue(ref _spawnOnStart, value);
                            break;
                        case nameof(_itemPrefabPath):
                            SaveUtils.ParseValue(ref _itemPrefabPath, value);
                            break;
                        case nameof(_hasSpawnedItem):
                            SaveUtils.ParseValue(ref _hasSpawnedItem, value);
                            break;
                        case nameof(_itemCount):
                            SaveUtils.ParseValue(ref _itemCount, value);
                            break;
                        default:
                            break;
                    }
                }
            );
        }

        /// <summary>
        /// A saved count above zero means an item was still alive. Each Item whose restored
        /// SpawnerName equals this spawner's name is subscribed again, so collecting it lowers
        /// _itemCount as before.
        /// </summary>
        public void PostRestore()
        {
            if (_itemCount > 0)
            {
                var allObjects = GameplayManager.instance.WorldObjectContainer.GetComponentsInChildren<Item>();
                string spawnerName = this.gameObject.name;
                for (int i = 0; i < allObjects.Length; i++)
                {
                    if (allObjects[i].SpawnerName == spawnerName)
                    {
                        // This is the item.
                        allObjects[i].PickedUp += OnItemPickedUp;
                    }
                }
            }
        }
    }
}
