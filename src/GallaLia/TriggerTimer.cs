/*
 * Fires a named trigger event from a per-frame timer, first after an initial delay and then at a
 * fixed interval, while the required Powered component has power. Start derives a squared
 * activation range from the map's visible tile area. It also launches a coroutine that caches the
 * player's transform once LevelReady has been called and a player exists, and Update does nothing
 * until both have happened. Each frame then measures the squared distance to the player and
 * decides separately whether the timer advances and whether it may fire, based on the two
 * out-of-range flags. Settings and timer progress are saved as comma-joined values keyed by field
 * index.
 */
using System.Collections;
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia
{
	[RequireComponent(typeof(Powered))]
	public class TriggerTimer : MonoBehaviour, ISavedComponent
	{
		public string TriggerName
		{
			get { return _triggerName; }
		}
		
		// These properties are modified per placed instance.	
		[Header("Instance Parameters")]
		[SerializeField, Tooltip("Which object is triggered")]
		private string 			_triggerName = "";			// Name of actor event
		[SerializeField]
		private string			_triggerParameter = "";
		[SerializeField, Tooltip("Seconds between trigger firing")]
		private float  			_triggerInterval = 1;
		[SerializeField, Tooltip("Seconds before first trigger")]
		private float  			_triggerDelay;
		[SerializeField]
		private bool			_runWhenOutOfRange = true;			// If false, pauses timer when > max range.
		[SerializeField]
		private bool			_triggerWhenOutOfRange;			// If false, only fires when in range.
		/// <summary>
		/// When set, Update never advances the cycle time, so the timer only moves on if its delay
		/// or interval is already met by the current cycle time.
		/// </summary>
		[SerializeField, Tooltip("This is to minimize errors for boss rooms")]
		private bool			_dontCountDown;
		/// <summary>
		/// When set, the player counts as always in range and Update skips the distance check.
		/// </summary>
		[SerializeField]
		private bool			_distanceNotRequired;
		[SerializeField, Tooltip("Extra tiles beyond the max visible screen area")]	
		private	float			_additionalMinRange = 2;
		/// <summary>
		/// Start replaces this serialized value with the range derived from the visible tiles.
		/// </summary>
		[SerializeField, Tooltip("20 tile radius")]
		private	float			_minRangeSquared = 20*20;

		[Header ("Audio")]
		[SerializeField, FMODUnity.EventRef]
		private	string			_triggerSoundEvent;

		private		bool		_activated;
		/// <summary>
		/// Seconds accumulated toward the delay before activation, then toward each interval; reset
		/// to zero at each step.
		/// </summary>
		private		float		_cycleTime;
		private		float		_distanceToHeroSq;
		private		bool		_inRange;

		private		Transform	_player;			// The game's player.

		private Powered			_powered;

		/// <summary>
		/// Set only by LevelReady; it gates both Update and the player lookup coroutine.
		/// </summary>
		private bool			_levelReady;

		//-----------------------------------------------------------------------//
		//	Methods.
		//-----------------------------------------------------------------------//
		//-----------------------------------------------------------------------//

		void Awake()
		{
			_powered = GetComponent<Powered>();
		}

		void Start() 
		{
			_inRange = false;

			// Crude minimum range calculation here.  Could use nav grid for more accurate distance 
			// calculation, or raytrace from the proposed monster location to the player to ensure that line of sight exists
			_minRangeSquared = Mathf.Max (GameplayManager.instance.DeltaMap.VisibleTiles.x, GameplayManager.instance.DeltaMap.VisibleTiles.y) + _additionalMinRange;
			// Squaring once here lets Update compare against a squared distance with no square
			// root. For example, visible tiles of 24 by 14 plus the default 2 give 26, stored as
			// 676.
			_minRangeSquared *= _minRangeSquared;

			StartCoroutine (WaitForPlayerReady());

			// Update never recomputes _inRange in this mode, so it stays true.
			if (_distanceNotRequired)
			{
				_inRange = true;
			}
		}
		
		//-----------------------------------------------------------------------//

		void Update()
		{
			if (!_levelReady)
				return;						// There is a once-per-level cost here.
			if (!_player)
				return;

			if (!_distanceNotRequired)
			{
				// The cast to Vector2 drops depth, so z offsets do not affect range.
				Vector2 dimensions = (Vector2) (_player.position - transform.position);
				_distanceToHeroSq = dimensions.sqrMagnitude;
				_inRange = _distanceToHeroSq < _minRangeSquared;
			}
			
			// Advancing and firing are gated separately. With run-when-out-of-range on and
			// trigger-when-out-of-range off, time keeps accumulating away from the player, so an
			// event already due fires on the first in-range frame.
			if (_runWhenOutOfRange || _inRange)
			{
				if (_powered.HasPower && !_dontCountDown)
					_cycleTime += Time.deltaTime;
			}
			
			if (_triggerWhenOutOfRange || _inRange)					// Fire when in range.
			{
				if (_powered.HasPower)
				{
					// Example with delay 3 and interval 1: when the cycle time reaches 3 the timer
					// activates and resets, the first Act comes about 1 second later, and then one
					// follows every second. Any overshoot past a threshold is discarded by the
					// reset to zero.
					if (_activated && _cycleTime >= _triggerInterval)
					{	
						Act();
						_cycleTime = 0;
					}
					else if (!_activated && _cycleTime >= _triggerDelay)
					{
						_activated = true;
						_cycleTime = 0;
					}
				}
			}
		}

		//-----------------------------------------------------------------------//
		private IEnumerator WaitForPlayerReady()
		{
			// wait for level ready
			while (!_levelReady)
			{
				yield return null;
			}

			// wait for player to exist
			while (!GameplayManager.instance.PlayerExists)
			{
				yield return null;
			}

			// wait for player to have a transform
			while (_player == null)
			{
				// Polled each frame until the player transform is non-null; Update stays idle
				// until _player is set.
				_player = GameplayManager.instance.Player.transform;
				yield return null;
			}

		}
		
		//-----------------------------------------------------------------------//

		public void LevelReady()
		{
			_levelReady = true;
		}

		//-----------------------------------------------------------------------//
		/// <summary>
		/// Send out events when the switch is acted on.
		/// </summary>
		public void Act()
		{
			// A null or empty trigger name falls back to this GameObject's name as the event name.
			string triggerName = string.IsNullOrEmpty(_triggerName) ? name : _triggerName;
			
			// Deliver an event to target element indicating how to act.
			TriggerSystem.instance.Trigger(null, gameObject, triggerName, _triggerParameter);
				
			// Play sound effect.
			
			AudioManager.PlaySFX(_triggerSoundEvent);	
		}

		#region ISavedComponent implementation
		/// <summary>
		/// The index in this list is the stored key, so new fields are appended to keep older saves
		/// readable.
		/// </summary>
		private static readonly List<string> SaveKeyLookup = new List<string>()
		{
			"_triggerName",
			"_triggerParameter",
			"_triggerInterval",
			"_triggerDelay",
			"_runWhenOutOfRange",
			"_triggerWhenOutOfRange",
			"_dontCountDown",
			"_distanceNotRequired",
			"_triggerSoundEvent",
			"_activated",
			"_cycleTime",
			"_additionalMinRange",
			"_minRangeSquared",
			};
		private static string TranslateKey(string key)
		{
			int newKeyIdx = SaveKeyLookup.IndexOf(key);
			if (newKeyIdx >= 0)
				key = newKeyIdx.ToString();
			return key;
		}
		public int SaveVersion 
		{
			get { return 1; }
		}

		public string Save()
		{
			var data = new List<string>(16);

			SaveUtils.AddValue (TranslateKey("_triggerName"), _triggerName, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerParameter"), _triggerParameter, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerInterval"), _triggerInterval, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerDelay"), _triggerDelay, ref data);
			SaveUtils.AddValue (TranslateKey("_runWhenOutOfRange"), _runWhenOutOfRange, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerWhenOutOfRange"), _triggerWhenOutOfRange, ref data);
			SaveUtils.AddValue (TranslateKey("_dontCountDown"), _dontCountDown, ref data);
			SaveUtils.AddValue (TranslateKey("_distanceNotRequired"), _distanceNotRequired, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerSoundEvent"), _triggerSoundEvent, ref data);
			SaveUtils.AddValue (TranslateKey("_activated"), _activated, ref data);
			SaveUtils.AddValue (TranslateKey("_cycleTime"), _cycleTime, ref data);
			SaveUtils.AddValue (TranslateKey("_additionalMinRange"), _additionalMinRange, ref data);
			SaveUtils.AddValue (TranslateKey("_minRangeSquared"), _minRangeSquared, ref data);
			
			return string.Join(",", data);
		}

		public void Restore(int version, string data)
		{
			SaveUtils.ProcessSavedValues(data,
			                             key => { return SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup); },
			                             (key, value) => {

				// The cases use full field names, so stored index keys must be turned back into
				// them by the lookup above; keys matching no case are ignored.
				switch (key)
				{
					case "_triggerName": SaveUtils.ParseValue (ref _triggerName, value); break;
					case "_triggerParameter": SaveUtils.ParseValue (ref _triggerParameter, value); break;
					case "_triggerInterval": SaveUtils.ParseValue (ref _triggerInterval, value); break;
					case "_triggerDelay": SaveUtils.ParseValue (ref _triggerDelay, value); break;
					case "_runWhenOutOfRange": SaveUtils.ParseValue (ref _runWhenOutOfRange, value); break;
					case "_triggerWhenOutOfRange": SaveUtils.ParseValue (ref _triggerWhenOutOfRange, value); break;
					case "_dontCountDown": SaveUtils.ParseValue (ref _dontCountDown, value); break;
					case "_distanceNotRequired": SaveUtils.ParseValue (ref _distanceNotRequired, value); break;
					case "_triggerSoundEvent": SaveUtils.ParseValue (ref _triggerSoundEvent, value); break;
					case "_activated": SaveUtils.ParseValue (ref _activated, value); break;
					case "_cycleTime": SaveUtils.ParseValue (ref _cycleTime, value); break;
					case "_additionalMinRange": SaveUtils.ParseValue (ref _additionalMinRange, value); break;
					case "_minRangeSquared": SaveUtils.ParseValue (ref _minRangeSquared, value); break;
				}
			});
		}

		public void PostRestore() {}

		#endregion
	}
}
