/*
 * Runs a powered bridge made of separate block objects that slide out one at a time when power is
 * applied and pull back in reverse order when power is removed. Awake takes the starting state
 * from the power level unless saved data was already restored, and can add a magnetic surface with
 * a box collider sized to the extended span. Start loads the block prefab asynchronously, and
 * OnBlockPrefabLoaded spawns any missing blocks one unit apart along the extend direction. Power
 * events set the target state and start one coroutine, ExtendRetractBridge, which moves one block
 * per delay and resizes the collider. Save, Restore and PostRestore keep the state and reconnect
 * existing blocks by bridge id and block index.
 */
using GallaLia.Core;
using GallaLia.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    /// <summary>
    /// Awake fetches Powered without a null check, and its PowerApplied and PowerRemoved events
    /// drive the bridge.
    /// </summary>
    [RequireComponent(typeof(Powered))]
    public class ExtendingBridge : MonoBehaviour, ISavedComponent
    {
        [Serializable]
        public enum Direction
        {
            Left,
            Right,
            Up,
            Down,
        }

        /// <summary>
        /// These magnetic settings are copied onto the added MetalSurfaceBehavior.
        /// _attractDirection also sets the rotation of every block in SetupBlock.
        /// </summary>
        [SerializeField] private Direction _extendDirection = Direction.Right;
        [SerializeField] private bool _isMagneticSurface = true;
        [SerializeField] private MetalSurfaceBehavior.AttractDirection _attractDirection = MetalSurfaceBehavior.AttractDirection.Above;
        [SerializeField] private float _attractRange = 5f;

        /// <summary>
        /// Sets both the length of _blocks and the bridge length in world units, because block i
        /// sits i units from the bridge origin.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("Number of blocks in the bridge")] private int _numberOfBlocks = 4;
        /// <summary>
        /// Wait between coroutine steps. The same wait is used before retrying when a block slot is
        /// empty.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Delay between each block extending/retracting")] private float _blockDelay = 0.25f;
        /// <summary>
        /// Resolved as WORLD_OBJECT_ROOT + path + ".prefab" inside the "world-objects" bundle.
        /// </summary>
        [SerializeField] private String _blockPrefabPath = "RetractableBlock";

        /// <summary>
        /// Blocks extend at index _numExtendedBlocks and retract at index _numExtendedBlocks - 1,
        /// so the extended blocks always form the prefix 0 .. _numExtendedBlocks-1.
        /// </summary>
        private int _numExtendedBlocks = 0;
        /// <summary>
        /// _isExtended is the target state, not the current one. _isLoaded is set by Restore, so an
        /// Awake that runs after Restore keeps the restored values.
        /// </summary>
        private bool _isExtended = false, _isLoaded = false;
        private Powered _powered = null;
        private MetalSurfaceBehavior _metalSurface = null;
        private BoxCollider2D _boxCollider = null;
        private GameObject _blockPrefab = null;
        /// <summary>
        /// OnEnable runs before Start on the first enable. Without this flag, the listeners would
        /// be added once there and again in Start.
        /// </summary>
        private bool _started = false;
        private Vector2 _surfaceSize, _surfaceOffset;
        /// <summary>
        /// Slot i holds block i. Slots can be null until the prefab loads or after restore.
        /// </summary>
        GameObject[] _blocks;
        /// <summary>
        /// Copied onto every spawned block so PostRestore can find this bridge's blocks among all
        /// blocks in the scene.
        /// </summary>
        string _bridgeId;
        /// <summary>
        /// Handle of the running ExtendRetractBridge, or null. Every start site checks it, so at
        /// most one runs at a time.
        /// </summary>
        Coroutine _extendRetractRoutine;

        public string BridgeId => _bridgeId;

        private void Awake()
        {
            _powered = GetComponent<Powered>();

            if(!_isLoaded)
            {
                // A fresh bridge snaps straight to its powered state with no animation. For
                // example, 4 blocks with power gives _numExtendedBlocks = 4, and without power it
                // gives 0.
                _isExtended = _powered.HasPower;
                _numExtendedBlocks = (_isExtended) ? _numberOfBlocks : 0;
                _bridgeId = Guid.NewGuid().ToString();
            }

            if (_isMagneticSurface)
            {
                // The surface and collider start disabled with zero size. UpdateMetalSurface
                // enables and sizes them once blocks are extended.
                _metalSurface = gameObject.AddComponent<MetalSurfaceBehavior>();
                _metalSurface.Range = _attractRange;
                _metalSurface.Attract = _attractDirection;
                _metalSurface.enabled = false;

                _boxCollider = gameObject.AddComponent<BoxCollider2D>();
                _boxCollider.enabled = false;
                _boxCollider.size = Vector2.zero;

                _surfaceSize = new Vector2();
                _surfaceOffset = new Vector2();
            }
        }

        private void Start()
        {
            // Blocks exist only after this async load calls OnBlockPrefabLoaded.
            AssetBundleManager.Instance.LoadPrefabAsset("world-objects", AssetBundleManager.WORLD_OBJECT_ROOT + _blockPrefabPath + ".prefab", OnBlockPrefabLoaded);
            _powered.PowerApplied.AddListener(OnExtend);
            _powered.PowerRemoved.AddListener(OnRetract);
            _started = true;
        }

        private void OnEnable()
        {
            if (_started)
            {
                _powered.PowerApplied.AddListener(OnExtend);
                _powered.PowerRemoved.AddListener(OnRetract);
            }

            // OnDisable stops the coroutine, so a bridge disabled mid-move resumes here. The
            // condition is the same one the coroutine loop uses.
            if (_extendRetractRoutine == null && (_isExtended && _numExtendedBlocks != _numberOfBlocks || !_isExtended && _numExtendedBlocks > 0))
            {
                _extendRetractRoutine = StartCoroutine(ExtendRetractBridge());
            }
        }

        private void OnDisable()
        {
            if (_started)
            {
                _powered.PowerApplied.RemoveListener(OnExtend);
                _powered.PowerRemoved.RemoveListener(OnRetract);
            }

            if (_extendRetractRoutine != null)
            {
                // Clearing the handle lets OnEnable or a power event start a new routine later.
                StopCoroutine(_extendRetractRoutine);
                _extendRetractRoutine = null;
            }
        }

        /// <summary>
        /// Places a block blockIndex units from the bridge origin along the extend direction. For
        /// example, Right with index 2 gives x + 2. The block's own attraction is set across the
        /// bridge axis: Vertical for Left and Right, Horizontal for Up and Down. The block's
        /// rotation comes from the bridge's _attractDirection: Below 0°, Right 90°, Above 180°,
        /// Left −90°, and identity for the rest.
        /// </summary>
        private void SetupBlock(RetractableBlock block, int blockIndex)
        {
            Vector3 blockPosition = transform.position;

            MetalSurfaceBehavior metal = block.GetComponent<MetalSurfaceBehavior>();

            switch (_extendDirection)
            {                
                case Direction.Down:
                    blockPosition.y -= blockIndex;

                    if (metal != null)
                    {
                        metal.Attract = MetalSurfaceBehavior.AttractDirection.Horizontal;
                    }
                    break;
                case Direction.Left:
                    blockPosition.x -= blockIndex;

                    if (metal != null)
                    {
                        metal.Attract = MetalSurfaceBehavior.AttractDirection.Vertical;
                    }
                    break;
                case Direction.Right:
                    blockPosition.x += blockIndex;

                    if (metal != null)
                    {
                        metal.Attract = MetalSurfaceBehavior.AttractDirection.Vertical;
                    }
                    break;
                case Direction.Up:
                    blockPosition.y += blockIndex;

                    if (metal != null)
                    {
                        metal.Attract = MetalSurfaceBehavior.AttractDirection.Horizontal;
                    }
                    break;
            }

            Quaternion blockRotation = Quaternion.identity;

            switch (_attractDirection)
            {
                case MetalSurfaceBehavior.AttractDirection.Below:
                    blockRotation = Quaternion.identity;
                    break;
                case MetalSurfaceBehavior.AttractDirection.Right:
                    blockRotation = Quaternion.Euler(0, 0, 90f);
                    break;
                case MetalSurfaceBehavior.AttractDirection.Above:
                    blockRotation = Quaternion.Euler(0, 0, 180f);
                    break;
                case MetalSurfaceBehavior.AttractDirection.Left:
                    blockRotation = Quaternion.Euler(0, 0, -90f);
                    break;

                case MetalSurfaceBehavior.AttractDirection.Horizontal:
                    blockRotation = Quaternion.identity;
                    break;
                case MetalSurfaceBehavior.AttractDirection.Vertical:
                    blockRotation = Quaternion.identity;
                    break;
                case MetalSurfaceBehavior.AttractDirection.Omni:
                    blockRotation = Quaternion.identity;
                    break;
            }
            block.transform.rotation = blockRotation;
            block.transform.position = blockPosition;
            // Keeps a newly spawned block in step with the current extent. With 4 blocks and 2
            // extended, indices 0 and 1 are powered and indices 2 and 3 are not.
            block.GetComponent<Powered>().SetHasPower(blockIndex < _numExtendedBlocks);
        }

        /// <summary>
        /// Called from Start and again from PostRestore. It returns early if loading failed or if
        /// every slot already holds a live block. Otherwise it copies the existing entries into a
        /// fresh array of _numberOfBlocks slots and instantiates blocks only into the empty slots.
        /// </summary>
        private void OnBlockPrefabLoaded(GameObject blockPrefab)
        {
            if(blockPrefab == null)
            {
                Debug.LogErrorFormat("Failed to load retractable block {0}", _blockPrefabPath);
                return;
            }

            _blockPrefab = blockPrefab;

            int numActive = 0;

            if(_blocks != null)
            {
                for(int i = 0; i < _blocks.Length; ++i)
                {
                    if(_blocks[i] != null)
                    {
                        ++numActive;
                    }
                }
            }

            if(_blocks != null && numActive >= _numberOfBlocks)
            {
                return; // Already loaded the block
            }

            int startIndex = 0;

            if(_blocks != null)
            {
                GameObject[] temp = _blocks;
                _blocks = new GameObject[_numberOfBlocks];
                for(int i = 0; i < temp.Length; ++i)
                {
                    _blocks[i] = temp[i];
                }
                startIndex = 0;
            }
            else
            {
                startIndex = 0;
                _blocks = new GameObject[_numberOfBlocks];
            }

            Vector3 position = transform.position;

            for (int i = startIndex; i < _numberOfBlocks; ++i)
            {
                if (_blocks[i] != null)
                {
                    continue;
                }
                // Spawned under the bridge's parent, not as a child, at the bridge position.
                // SetupBlock then moves each block to its slot.
                _blocks[i] = Instantiate(_blockPrefab, position, transform.rotation, transform.parent);
                _blocks[i].name = string.Format("{0}: block {1}", name, i);

                RetractableBlock block = _blocks[i].GetComponent<RetractableBlock>();
                // The id and index stamped here are what PostRestore matches on.
                block.BridgeId = _bridgeId;
                block.BlockIndex = i;
                SetupBlock(block, i);
            }

            UpdateMetalSurface();
        }

        /// <summary>
        /// A repeated power-on is ignored. If a routine is already running, it picks up the new
        /// target because its loop re-reads _isExtended every step.
        /// </summary>
        private void OnExtend(GameObject actor, GameObject source, string trigger)
        {
            if (_isExtended)
            {
                return;
            }
            _isExtended = true;

            if (_extendRetractRoutine == null)
            {
                _extendRetractRoutine = StartCoroutine(ExtendRetractBridge());
            }
        }

        /// <summary>
        /// Mirrors OnExtend. Flipping the target mid-move makes the running routine reverse
        /// direction.
        /// </summary>
        private void OnRetract(GameObject actor, GameObject source, string trigger)
        {
            if (!_isExtended)
            {
                return;
            }

            _isExtended = false;

            if (_extendRetractRoutine == null)
            {
                _extendRetractRoutine = StartCoroutine(ExtendRetractBridge());
            }
        }

        /// <summary>
        /// Disables the surface when no block is out. Otherwise it sizes the collider to cover the
        /// extended blocks and offsets it to centre on them. For example, Right with 3 extended
        /// gives size (3,1) and offset (1,0), which spans x from −0.5 to 2.5 over the blocks at 0,
        /// 1 and 2. Down with 3 gives offset (0,−1).
        /// </summary>
        private void UpdateMetalSurface()
        {
            if (!_isMagneticSurface)
            {
                return;
            }

            if (_numExtendedBlocks == 0)
            {
                _metalSurface.enabled = false;
                _boxCollider.enabled = false;
                return;
            }

            _metalSurface.enabled = true;
            _boxCollider.enabled = true;

            switch (_extendDirection)
            {
                case Direction.Down:
                    _surfaceSize.Set(1f, _numExtendedBlocks);
                    _surfaceOffset.Set(0f, (-_numExtendedBlocks * 0.5f) + 0.5f);
                    break;
                case Direction.Up:
                    _surfaceSize.Set(1f, _numExtendedBlocks);
                    _surfaceOffset.Set(0f, (_numExtendedBlocks * 0.5f) - 0.5f);
                    break;
                case Direction.Left:
                    _surfaceSize.Set(_numExtendedBlocks, 1f);
                    _surfaceOffset.Set((-_numExtendedBlocks * 0.5f) + 0.5f, 0f);
                    break;
                case Direction.Right:
                    _surfaceSize.Set(_numExtendedBlocks, 1f);
                    _surfaceOffset.Set((_numExtendedBlocks * 0.5f) - 0.5f, 0f);
                    break;
            }

            // Range and direction are reapplied on every call, so values loaded by Restore take
            // effect.
            _metalSurface.Range = _attractRange;
            _metalSurface.Attract = _attractDirection;
            _boxCollider.size = _surfaceSize;
            _boxCollider.offset = _surfaceOffset;
        }

        private IEnumerator ExtendRetractBridge()
        {
            /*
             * This part prevent bug here where power doesn't properly show
             */ 
            yield return new WaitUntil(() => _blockPrefab != null);

            if (_isMagneticSurface)
            {
                _metalSurface.enabled = true;
                _boxCollider.enabled = true;
                _boxCollider.size = Vector2.zero;
            }
            UpdateMetalSurface();

            // TryExtend and TryRetract can fail. In that case the count stays the same and the
            // same block is tried again after _blockDelay.
            while (_isExtended && _numExtendedBlocks != _numberOfBlocks
                || _numExtendedBlocks > 0 && !_isExtended)
            {
                if (_isExtended && _numExtendedBlocks != _numberOfBlocks)
                {
                    if (_numExtendedBlocks >= _numberOfBlocks)
                    {
                        break;
                    }

                    if (_blocks[_numExtendedBlocks] == null)
                    {
                        Debug.LogFormat("Block is null");
                        yield return new WaitForSeconds(_blockDelay);
                        continue;
                    }

                    // The surface is updated before the count goes up, so during extension it
                    // shows the extent before this block. The update after the loop brings it to
                    // the final extent.
                    bool extended = _blocks[_numExtendedBlocks].GetComponent<RetractableBlock>().TryExtend();
                    if (extended)
                    {
                        UpdateMetalSurface();
                        _numExtendedBlocks++;
                    }
                }
                else if (!_isExtended && _numExtendedBlocks > 0)
                {
                    if (_numExtendedBlocks <= 0)
                    {
                        break;
                    }

                    if (_blocks[_numExtendedBlocks - 1] == null)
                    {
                        Debug.LogFormat("Block is null");
                        yield return new WaitForSeconds(_blockDelay);
                        continue;
                    }

                    bool retracted = _blocks[_numExtendedBlocks - 1].GetComponent<RetractableBlock>().TryRetract();
                    if (retracted)
                    {
                        // On retraction the count drops first, so the collider shrinks as soon as
                        // the block is back.
                        _numExtendedBlocks--;
                        UpdateMetalSurface();
                    }
                }

                yield return new WaitForSeconds(_blockDelay);
            }

            UpdateMetalSurface();
            // Clearing the handle lets the next power change start a fresh routine.
            _extendRetractRoutine = null;
        }

        #region Save/Restore
        /// <summary>
        /// A key's position in this list is saved in place of its name. For example,
        /// "_numberOfBlocks" is written as "1" and "_bridgeId" as "6". Reordering the list changes
        /// how existing saves decode. Keys not in the list, such as "_isMagneticSurface" and
        /// "_attractDirection", are written under their full names.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string>
        {
            "_extendDirection",
            "_numberOfBlocks",
            "_blockDelay",
            "_isExtended",
            "_blockPrefabPath",
            "_numExtendedBlocks",
            "_bridgeId",
        };

        /// <summary>
        /// Returns the list index as a string when the key is listed, and the key unchanged
        /// otherwise.
        /// </summary>
        private static string EncodeKey(string key)
        {
            int index = SaveKeyLookup.IndexOf(key);
            if (index >= 0)
            {
                key = index.ToString();
            }
            return key;
        }

        public int SaveVersion => 3;

        /// <summary>
        /// Each value goes through EncodeKey, and the results are joined with commas into one
        /// string.
        /// </summary>
        public string Save()
        {
            List<string> saveData = new List<string>(16);
            SaveUtils.AddValue(EncodeKey("_extendDirection"), _extendDirection, ref saveData);
            SaveUtils.AddValue(EncodeKey("_numberOfBlocks"), _numberOfBlocks, ref saveData);
            SaveUtils.AddValue(EncodeKey("_blockDelay"), _blockDelay, ref saveData);
            SaveUtils.AddValue(EncodeKey("_isExtended"), _isExtended, ref saveData);
            SaveUtils.AddValue(EncodeKey("_numExtendedBlocks"), _numExtendedBlocks, ref saveData);
            SaveUtils.AddValue(EncodeKey("_isMagneticSurface"), _isMagneticSurface, ref saveData);
            SaveUtils.AddValue(EncodeKey("_attractDirection"), _attractDirection, ref saveData);
            SaveUtils.AddValue(EncodeKey("_bridgeId"), _bridgeId, ref saveData);

            return string.Join(",", saveData);
        }

        /// <summary>
        /// Keys are decoded against the same SaveKeyLookup, so numeric keys map back to field
        /// names. Keys the switch does not match are skipped.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data,
                key => { return SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup); },
                (key, value) =>
                {
                    switch (key)
                    {
                        case "_extendDirection":
                            SaveUtils.ParseValue(ref _extendDirection, value);
                            break;

                        case "_numberOfBlocks":
                            SaveUtils.ParseValue(ref _numberOfBlocks, value);
                            break;

                        case "_blockDelay":
                            SaveUtils.ParseValue(ref _blockDelay, value);
                            break;

                        case "_isExtended":
                            SaveUtils.ParseValue(ref _isExtended, value);
                            break;

                        case "_numExtendedBlocks":
                            SaveUtils.ParseValue(ref _numExtendedBlocks, value);
                            break;

                        case "_isMagneticSurface":
                            SaveUtils.ParseValue(ref _isMagneticSurface, value);
                            break;

                        case "_attractDirection":
                            SaveUtils.ParseValue(ref _attractDirection, value);
                            break;

                        case "_bridgeId":
                            SaveUtils.ParseValue(ref _bridgeId, value);
                            break;
                    }
                });
            // Tells Awake not to overwrite these values with the power-derived defaults.
            _isLoaded = true;
        }

        /// <summary>
        /// Rebuilds _blocks, destroying the old blocks, when its size no longer matches
        /// _numberOfBlocks. It then adopts every scene RetractableBlock whose BridgeId matches,
        /// placing each one by BlockIndex.
        /// </summary>
        public void PostRestore()
        {
            if (_blocks == null || _blocks.Length != _numberOfBlocks)
            {
                if (_blocks != null)
                {
                    for (int i = 0; i < _blocks.Length; ++i)
                    {
                        if (_blocks[i] != null)
                        {
                            Destroy(_blocks[i]);
                        }
                    }
                }

                _blocks = new GameObject[_numberOfBlocks];
            }

            RetractableBlock[] allBlocks = FindObjectsOfType<RetractableBlock>();
            for (int i = 0; i < allBlocks.Length; ++i)
            {
                if(allBlocks[i].BridgeId == _bridgeId)
                {
                    int target = allBlocks[i].BlockIndex;

                    if(_blocks[target] != null)
                    {
                        if(_blocks[target] == allBlocks[i].gameObject)
                        {
                            continue;
                        }

                        // A different object already holding this index is destroyed, so each
                        // index keeps one block.
                        Destroy(_blocks[target]);
                    }

                    _blocks[target] = allBlocks[i].gameObject;
                }
            }

            // Reloading the prefab lets OnBlockPrefabLoaded spawn blocks for any index that no
            // surviving block filled.
            AssetBundleManager.Instance.LoadPrefabAsset("world-objects", AssetBundleManager.WORLD_OBJECT_ROOT + _blockPrefabPath + ".prefab", OnBlockPrefabLoaded);

            UpdateMetalSurface();

            // Resumes movement only when the restored count differs from the restored target.
            if (_extendRetractRoutine == null)
            {
                if (_isExtended && _numExtendedBlocks != _numberOfBlocks)
                {
                    _extendRetractRoutine = StartCoroutine(ExtendRetractBridge());
                }
                else if (!_isExtended && _numExtendedBlocks > 0)
                {
                    _extendRetractRoutine = StartCoroutine(ExtendRetractBridge());
                }
            }
        }
        #endregion // Save/Restore
    }
}
