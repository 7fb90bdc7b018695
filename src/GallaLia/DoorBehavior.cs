/*
 * Controls a powered door that may be locked by a key or tied to an elevator floor. _stayOpen
 * records whether the door should be open, and _open records whether it is. Auto-collision
 * contacts, triggers, elevator updates, power changes and unlock events write _stayOpen, and
 * Update calls TryOpen or TryClose to bring _open in line while the door is unlocked. TryOpen
 * needs power, the lock released and, for elevators, the right floor. TryClose refuses while
 * something on the blocker layer overlaps the doorway. Lock state comes from the child
 * LockBehavior and the level keys already used. The door saves its state as compact comma-joined
 * values, and PostRestore rebuilds the visuals from them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using GallaLia.Data;
using UnityEngine.Events;

namespace GallaLia
{
    [RequireComponent(typeof(Powered))]
    public class DoorBehavior : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("Is the door unlocked by default")]
        private bool _startOpen;

        [SerializeField]
        [Tooltip("The name of the elevator connected to the door")]
        private string _elevatorName;
        [SerializeField]
        [Tooltip("The floor number the elevator must reach to open the door")]
        private int _elevatorFloor;

        [Header("Object Hookups")]
		[SerializeField]
		private Powered _powered = null;

        [SerializeField]
        private SpriteRenderer _gradientRenderer = null;

        [SerializeField]
        private Collider2D _blocker = null;
        [SerializeField]
        private Collider2D _activationCollider = null;

        [SerializeField]
        private Animator _anim = null;

        [Header("Audio")]
		[SerializeField]
        [EventRef]
		private string OpenSoundEvent;

        [SerializeField]
        [EventRef]
        private string CloseSoundEvent;

        [Header("Lock Variables")]
		[SerializeField]
        private LockBehavior _lockBehavior = null;

		[SerializeField]
        private int _keyIndex = 0;
        [SerializeField]
        private Color _doorColor;

		private bool _unlocked = false;
        private ContactFilter2D _enemyOrPlayerFilter;
        private ContactFilter2D _blockingObjectFilter;
        /// <summary>
        /// Shared result buffer for GetContacts and OverlapCollider. At most 4 results are stored,
        /// which is enough for the checks that only test whether the count is above zero.
        /// </summary>
        private Collider2D[] _activeColliders = new Collider2D[4];

		[Header("Triggers")]
        [SerializeField]
        private string _openTrigger = "";
		[SerializeField]
        private string _closeTrigger = "";
		[SerializeField]
		private string _toggleTrigger = "";

		[SerializeField]
		[Tooltip("Use the built-in collision volumes to open and close.")]
        private bool _useAutoCollision = true;
        
        private bool _isElevator = false;
        
        /// <summary>
        /// Whether the door is open right now. _stayOpen is whether it should be, and Update works
        /// to make the two match.
        /// </summary>
        private bool _open = false;
        private bool _stayOpen = false;
        /// <summary>
        /// Contacts from the last auto-collision check. UpdatePowered reuses it when power changes.
        /// </summary>
        private int _colliderCount = 0;
        private bool _isAtElevatorFloor = false;
        private bool _started = false;

        public bool StartsOpen { get { return _startOpen; } }
        public string ElevatorName { get { return _elevatorName; } }
        public int ElevatorFloor { get { return _elevatorFloor; } }
        public bool HasPower { get { return _powered.HasPower; } }
        public bool Unlocked { get { return _unlocked; } }

		// Optimization to store data compactly
		private static readonly List<string> SaveKeyLookup = new()
        {
            "_startOpen",
            "_elevatorName",
            "_elevatorFloor",
            "_unlocked",
            "_doorColor",
            "_open",
            "_stayOpen",
            "_keyIndex",
            "_openTrigger",
            "_closeTrigger",
            "_toggleTrigger",
            "_useAutoCollision",
        };

        /// <summary>
        /// Returns the key's list index as a string, for example "_open" gives "5". A key not in
        /// the list is returned unchanged.
        /// </summary>
        static string TranslateKey(string key)
        {
            int index = SaveKeyLookup.IndexOf(key);
            if (index >= 0)
            {
                key = index.ToString();
            }
            return key;
        }

        public int SaveVersion { get { return 2; } }
		/// <summary>
		/// Writes every saved field under its compact key and joins the values with commas.
		/// SaveUtils.AddValue decides how each value is formatted.
		/// </summary>
		public string Save()
        {
            var values = new List<string>(SaveKeyLookup.Count);
            SaveUtils.AddValue(TranslateKey("_startOpen"), _startOpen, ref values);
            SaveUtils.AddValue(TranslateKey("_elevatorName"), _elevatorName, ref values);
            SaveUtils.AddValue(TranslateKey("_elevatorFloor"), _elevatorFloor, ref values);
            SaveUtils.AddValue(TranslateKey("_unlocked"), _unlocked, ref values);
            SaveUtils.AddValue(TranslateKey("_doorColor"), _doorColor, ref values);
            SaveUtils.AddValue(TranslateKey("_open"), _open, ref values);
            SaveUtils.AddValue(TranslateKey("_stayOpen"), _stayOpen, ref values);
            SaveUtils.AddValue(TranslateKey("_keyIndex"), _keyIndex, ref values);
            SaveUtils.AddValue(TranslateKey("_openTrigger"), _openTrigger, ref values);
            SaveUtils.AddValue(TranslateKey("_closeTrigger"), _closeTrigger, ref values);
            SaveUtils.AddValue(TranslateKey("_toggleTrigger"), _toggleTrigger, ref values);
            SaveUtils.AddValue(TranslateKey("_useAutoCollision"), _useAutoCollision, ref values);
            return string.Join(",", values);
		}
		public void Restore(int version, string data)
		{
            // The lookup turns index keys back into field names so the switch can match them. The
            // switch skips keys it doesn't recognise.
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) =>
            {
                switch (key)
                {
                    case "_startOpen": SaveUtils.ParseValue(ref _startOpen, value); break;
                    case "_elevatorName": SaveUtils.ParseValue(ref _elevatorName, value); break;
                    case "_elevatorFloor": SaveUtils.ParseValue(ref _elevatorFloor, value); break;
                    case "_unlocked": SaveUtils.ParseValue(ref _unlocked, value); break;
                    case "_doorColor": SaveUtils.ParseValue(ref _doorColor, value); break;
                    case "_open": SaveUtils.ParseValue(ref _open, value); break;
                    case "_stayOpen": SaveUtils.ParseValue(ref _stayOpen, value); break;
                    case "_keyIndex": SaveUtils.ParseValue(ref _keyIndex, value); break;
                    case "_openTrigger": SaveUtils.ParseValue(ref _openTrigger, value); break;
                    case "_closeTrigger": SaveUtils.ParseValue(ref _closeTrigger, value); break;
                    case "_toggleTrigger": SaveUtils.ParseValue(ref _toggleTrigger, value); break;
                    case "_useAutoCollision": SaveUtils.ParseValue(ref _useAutoCollision, value); break;
                }
            });
        }
		public void PostRestore()
		{
			// Since startOpen is based on the state of the key we can now set it here in post-restore
			if (_lockBehavior != null && _lockBehavior.KeyIndex != 0)
			{
				// A nonzero KeyIndex means the door has a keyed lock. If that key has been used in
				// this level, the door counts as starting open, whatever value was saved.
				_startOpen = GameplayManager.instance.HasUsedLevelKey(_lockBehavior.KeyIndex);
			}

			// Update visual state from restored values
			if (_open)
			{
                _anim.SetBool("Start Open", true);
                _anim.SetBool("Opening", true);
                _anim.SetBool("Unlocked", true);
				_gradientRenderer.enabled = false;
			}
			else if (_unlocked || _startOpen)
			{
				_anim.SetBool("Start Open", true);
                _anim.SetBool("Unlocked", true);
				_gradientRenderer.enabled = false;
				_unlocked = true;
			}
			else if  (_keyIndex != 0)
			{
				_anim.SetBool("Unlocked", false);
				_unlocked = false;
            }
			else 
			{
				_anim.SetBool("Unlocked", true);
				_gradientRenderer.enabled = false;
				_unlocked = true;
			}

            // A door with no key that doesn't use auto collision and starts open wants to be open
            // at once. Update opens it once power allows.
            if(!_useAutoCollision && (_unlocked && _keyIndex == 0))
            {
                _stayOpen = _startOpen; // Doors that are automatically unlocked should immediately open.
            }
            _anim.SetBool("Has Power", _powered.HasPower);
			// Brings the gradient and _stayOpen in line with the current power state after
			// restoring.
			UpdatePowered();
        }

        void Awake()
        {
            // The LockBehavior is looked up here and overwrites any assigned in the Inspector, so
            // it may be null for a door without a lock child.
            _lockBehavior = GetComponentInChildren<LockBehavior>();

            _enemyOrPlayerFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = Layers.HERO_OR_MONSTER_MASK,
                useTriggers = true
            };

            _blockingObjectFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = Layers.DOOR_BLOCKER_LAYER_MASK,
                useTriggers = true
            };

            _anim = GetComponent<Animator>();

			if (_lockBehavior != null)
			{
				// The key index picks the door color. An index below 0 or at or past the end of
				// KeyColors leaves it black, so index -1 gives black.
				Color[] keyColors = StaticGameData.KeyColors;
                int keyIndex = _lockBehavior.KeyIndex;
				_doorColor = Color.black; // Black if we can't find a color index
				if (keyIndex >= 0 && keyIndex < keyColors.Length)
				{
                    _doorColor = keyColors[keyIndex];
				}
			}

			GetComponent<SpriteRenderer>().sortingOrder = 5;
			_gradientRenderer.color = _doorColor;
            _anim = GetComponent<Animator>();
        }
        
        void Start()
        {
			_powered.PowerApplied.AddListener(PowerApplied);
			_powered.PowerRemoved.AddListener(PowerRemoved);
			// A door counts as an elevator door only when it has an elevator name and a floor of 0
			// or more. A floor of -1 turns elevator behavior off.
			_isElevator = !string.IsNullOrEmpty(_elevatorName) && (_elevatorFloor >= 0);

			if (_lockBehavior != null)
			{
				if (_lockBehavior.KeyIndex != 0)
				{
					_startOpen = GameplayManager.instance.HasUsedLevelKey(_lockBehavior.KeyIndex);
				}
			}

			if (_lockBehavior != null)
            {
                if (_lockBehavior.KeyIndex != 0)
                {
                    // A nonzero key index on the lock takes priority. Otherwise SetLockValues
                    // gives the lock the door's own _keyIndex.
                    _keyIndex = _lockBehavior.KeyIndex;
                }
                else
                {
                    SetLockValues();
                }
            }

			// Same priority as in PostRestore, minus the already-open case. A keyed door that is
			// still locked also shows its key color, or black without power.
			if(_startOpen || _unlocked)
			{
				_anim.SetBool("Start Open", true);
                _anim.SetBool("Unlocked", true);
                _gradientRenderer.enabled = false;
                _unlocked = true;
            }
            else if(_keyIndex != 0)
            {
                _anim.SetBool("Unlocked", false);
                _gradientRenderer.enabled = true;
                SetToLockedColor();
                _unlocked = false;
            }
            else 
            {
                _anim.SetBool("Start Open", true);
                _anim.SetBool("Unlocked", true);
                _gradientRenderer.enabled = false;
                _unlocked = true;
            }

			// Cleared before the check below, so only doors that start open with no key and no
			// auto collision begin wanting to be open.
			_stayOpen = false;
            if(!_useAutoCollision && (_unlocked && _keyIndex == 0))
            {
                _stayOpen = _startOpen; // Doors that are automatically unlocked should immediately open.
            }

            _anim.SetBool("Has Power", _powered.HasPower);

			// Set up Triggers

			if (!string.IsNullOrEmpty(_openTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_openTrigger, OnOpenTrigger);
			}

			if (!string.IsNullOrEmpty(_closeTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_closeTrigger, OnCloseTrigger);
			}

			if (!string.IsNullOrEmpty(_toggleTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_toggleTrigger, OnToggleTrigger);
			}

			UpdatePowered();
			_started = true;
		}

		private void OnEnable()
		{
			// Start registers on first enable; later enables restore what OnDisable removed.
			if (!_started)
			{
				return;
			}

			if (!string.IsNullOrEmpty(_openTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_openTrigger, OnOpenTrigger);
			}

			if (!string.IsNullOrEmpty(_closeTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_closeTrigger, OnCloseTrigger);
			}

			if (!string.IsNullOrEmpty(_toggleTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_toggleTrigger, OnToggleTrigger);
			}

			_powered.PowerApplied.AddListener(PowerApplied);
			_powered.PowerRemoved.AddListener(PowerRemoved);
			UpdatePowered();
		}

		private void OnDisable()
        {
            if (!string.IsNullOrEmpty(_openTrigger))
			{
				TriggerSystem.instance.RemoveTriggerHandler(_openTrigger, OnOpenTrigger);
			}

			if (!string.IsNullOrEmpty(_closeTrigger))
			{
				TriggerSystem.instance.RemoveTriggerHandler(_closeTrigger, OnCloseTrigger);
			}

			if (!string.IsNullOrEmpty(_toggleTrigger))
			{
				TriggerSystem.instance.RemoveTriggerHandler(_toggleTrigger, OnToggleTrigger);
			}

			_powered.PowerApplied.RemoveListener(PowerApplied);
			_powered.PowerRemoved.RemoveListener(PowerRemoved);
        }
        
        void CheckCollisionOpen()
        {
            // Elevator doors and doors without auto collision skip this, so their _stayOpen comes
            // only from triggers, floors and unlock events.
            if (_useAutoCollision && !_isElevator && _activationCollider != null)
            {
                // Check if the activation collider overlaps with an object (e.g., player, enemy) meeting the enemyOrPlayerFilter criteria.
                int count = _activationCollider.GetContacts(_enemyOrPlayerFilter, _activeColliders);

                // If an object overlaps, set the door to stay open.
                bool collidersPresent = count > 0;
                _colliderCount = count;
                // The door wants to open only when it has power and at least one hero or monster
                // touches the activation collider. The count is kept either way.
                _stayOpen = _powered.HasPower & collidersPresent;
            }
        }

        private void Update()
        {
            CheckCollisionOpen();
            // Locked doors are left alone until Unlock. A failed TryOpen leaves _stayOpen true, so
            // an unpowered door is retried every frame until power returns. A blocked TryClose
            // leaves _open true, so the close is retried until the doorway is clear.
            if (_unlocked && _open != _stayOpen)
            {
                if (_stayOpen)
                {
                    TryOpen();
                }
                else
                {
                    TryClose();
                }
            }
        }

        void PowerApplied(GameObject actor, GameObject source, string triggerName)
        {
            UpdatePowered();
        }

        void PowerRemoved(GameObject actor, GameObject source, string triggerName)
        {
            UpdatePowered();
        }

        void SetLockValues()
        {
			if (_lockBehavior != null)
            {
                _lockBehavior.SetKeyIndex(_keyIndex);
            }
        }

        /// <summary>
        /// Shows the key color only while the door has power, and black otherwise.
        /// </summary>
        public void SetToLockedColor()
        {
            _gradientRenderer.color = _powered.HasPower ? _doorColor : Color.black;
        }

        // Updates visual representation of power and lock state
        void UpdatePowered()
        {
            _anim.SetBool("Has Power", _powered.HasPower);
            if (_powered.HasPower)
            {
                if (!_unlocked)
                {
                    _gradientRenderer.enabled = true;
                    _gradientRenderer.color = _doorColor;
                } else
                {
                    _gradientRenderer.enabled = false;
                    // When power returns, an unlocked auto-collision door wants to be open again
                    // if anything was touching the activation collider at the last check.
                    if(_useAutoCollision)
                        _stayOpen = _colliderCount > 0;
                }
            }
            else
            {
                // On door blocking condition, check for remaining objects in open door area before setting stayOpen to false.
                // This mitigates collider blinking pitfalls.
                if (_useAutoCollision)
                {
                    _stayOpen = _colliderCount > 0;
                }

                // Without power, the black gradient shows only while the door is closed.
                _gradientRenderer.enabled = !_open;
                _gradientRenderer.color = Color.black;
            }
        }

		public void Unlock()
		{
            // Clears a pending Lock trigger first, so the Animator can't run a lock right after
            // this unlock.
            _anim.ResetTrigger("Lock");
            _anim.SetBool("Unlocked", true);
            _anim.SetTrigger("Unlock");
            _unlocked = true;

            // Opening still goes through TryOpen's checks, so an unpowered door or one waiting for
            // its elevator only records that it wants to open.
            TryOpen();
		}

		/// <summary>
		/// Leaves _open unchanged. Update stops reconciling a locked door, so an open door stays
		/// open until something calls TryClose.
		/// </summary>
		public void Lock()
		{
            _anim.ResetTrigger("Unlock");
            _anim.SetTrigger("Lock");
			_anim.SetBool("Unlocked", false);
            _unlocked = false;
		}
        
		public void UnlockFailed(int keyIndex)
		{
			// The failure animation plays only when the door has power.
			if (_powered.HasPower)
			{
                _anim.SetTrigger("Unlock Failed");
            }
		}
        
        public void UnlockFailedComplete()
        {
			// Restores the key color after the failure animation.
			_gradientRenderer.color = _doorColor;
        }

		public void UnlockComplete()
		{
			// Opens directly, without TryOpen's power and elevator checks, only when no open was
			// already wanted. In either case the gradient is hidden.
			if(!_stayOpen)
			{
				_stayOpen = true;
				_open = true;
				AudioManager.PlaySFX(OpenSoundEvent, gameObject);
				_anim.SetBool("Opening", true);
			}

            _gradientRenderer.enabled = false;
		}

		public void SetElevatorAtCurrentFloor(bool isAtCurrentFloor)
        {
			// Calls are ignored unless the door is an elevator door, as decided in Start.
			if (!_isElevator)
			{
				return;
			}

            _isAtElevatorFloor = isAtCurrentFloor;
			if(_isAtElevatorFloor)
			{
				TryOpen();
			}
            else
            {
                TryClose();
            }
        }

        void OnOpenTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            TryOpen();
		}

		void OnCloseTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            TryClose();
        }

        void OnToggleTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            // Flips only the wish to be open. Update acts on it on the next frame if the door is
            // unlocked. For auto-collision doors, the next contact check overwrites it.
            _stayOpen = !_stayOpen;
        }

        public void TryOpen()
        {
			// The wish is recorded before the checks, so an open that fails here is retried from
			// Update once the blocking condition clears.
			_stayOpen = true;
			if (!_powered.HasPower)
			{
				return;
			}

			if (!_unlocked)
			{
				return;
			}

			if (_isElevator && !_isAtElevatorFloor)
			{
				return;
			}

			if(_open)
			{
				return; // Don't replay open sound!
			}

			_open = true;
			// Play the Open sound
			if (!string.IsNullOrEmpty(OpenSoundEvent))
			{
                AudioManager.PlaySFX(OpenSoundEvent, gameObject);
			}

			// Trigger any animation
			if (_anim != null)
			{
				_anim.SetBool("Opening", true);
			}
		}

		public void TryClose()
		{
			_stayOpen = false;
			if (!_open)
			{
				return;
			}
			// Briefly switches on the blocker as a trigger to test for overlaps on the
			// door-blocker layer. If anything overlaps, the blocker is switched off again and the
			// door stays open.
			_blocker.isTrigger = true;
			_blocker.enabled = true;
			if(_blocker.OverlapCollider(_blockingObjectFilter, _activeColliders) > 0)
			{
				_blocker.enabled = false;
				_blocker.isTrigger = false;
				return; // Can't close: Blocked
			}
            // When the doorway is clear, the blocker stays enabled and becomes solid.
            _blocker.isTrigger = false;
            _open = false;
			// Play the Close sound
			if (!string.IsNullOrEmpty(CloseSoundEvent))
			{
				AudioManager.PlaySFX(CloseSoundEvent, gameObject);
			}
			if (_anim != null)
			{
				_anim.SetBool("Opening", false);
			}
		}

		void EnableColliders()
		{
			if(!_blocker.enabled)
            {
                _blocker.enabled = true;
            }

			// An unpowered door with colliders on shows its gradient so it looks closed.
			if(!_powered.HasPower)
			{
				// Make sure the door is opaque when it's enabled
				_gradientRenderer.enabled = true;
			}
		}

		void DisableColliders()
		{
			if(_blocker.enabled)
			{
				_blocker.enabled = false;
			}
		}
    }
}
