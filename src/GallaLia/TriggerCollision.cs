/*
 * Fires named events through the trigger system when a 2D collider tagged as the player, or
 * optionally as a monster, enters or leaves this object's trigger volume. Entry and exit are
 * handled separately, and each has its own event name, parameter, fired flag and last-fire time.
 * Both are ignored while the required Powered component reports no power. One-shot limits each
 * side to a single firing; otherwise repeats are spaced by the retrigger delay. Settings and
 * firing state are saved as comma-joined values whose keys are shortened to their index in a fixed
 * field list.
 */
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
	/// <summary>
	/// A trigger that can be activated from various locations in the level.
	/// </summary>
	[RequireComponent(typeof(Powered))]
	public class TriggerCollision : MonoBehaviour, ISavedComponent
	{
		// These properties can be modified per placed instance.
		[Header("Instance Properties")]
		[SerializeField]			// Name of game object to trigger when actived.
		private string 			_enterTriggerName = "";		// Name of actor event
		[SerializeField]
		private string			_enterTriggerParameter = "";
		[SerializeField]
		private string 			_exitTriggerName = "";		// Name of actor event
		[SerializeField]
		private string			_exitTriggerParameter = "";
		/// <summary>
		/// When set, colliders tagged MONSTER can fire the enter and exit events as well as the
		/// player.
		/// </summary>
		[SerializeField]
		private bool			_triggerForEnemy;
		/// <summary>
		/// Limits enter and exit to one firing each, and that single firing also skips the
		/// retrigger delay check.
		/// </summary>
		[SerializeField]
		private bool			_oneShot;
		[SerializeField]
		private string 			_trackName = "";

		[SerializeField]
		private float			_retriggerDelay = 2;

		// These are serialized but they do not need user configuration
		[Header ("Audio")]
		[SerializeField, FMODUnity.EventRef]
		private	string			_activateSoundEvent;

		/// <summary>
		/// True if this entrance has already triggered.
		/// </summary>
		private bool			_enterFired;
		private bool			_exitFired;

		/// <summary>
		/// Time.time of the last enter and exit firings. Both start at zero, so with the default
		/// delay of 2 a side that is not one-shot cannot fire before Time.time passes 2 seconds.
		/// </summary>
		private float			_lastEnterTrigger;
		private float			_lastExitTrigger;

		private Powered			_powered;

		//-----------------------------------------------------------------------//
		//	Methods.																//
		//-----------------------------------------------------------------------//
		//-----------------------------------------------------------------------//

		private void Awake()
		{
			_powered = GetComponent<Powered>();
		}

		void OnTriggerEnter2D(Collider2D c)
		{
			if (_oneShot && _enterFired)
			{
				return;
			}
			if (!_powered.HasPower)
			{
				return;
			}

			// An empty event name disables that side entirely, so a volume can fire only on enter
			// or only on exit.
			if ((c.CompareTag("Player") || (_triggerForEnemy && c.CompareTag("MONSTER"))) && _enterTriggerName.Length > 0) {
				// One-shot bypasses the delay because the fired flag already blocks repeats.
				// Otherwise, with a delay of 2 and a last firing at 10.0, an entry at 11.5 is
				// dropped and one at 12.1 fires.
				if (_oneShot || Time.time > _lastEnterTrigger + _retriggerDelay)
				{
					_enterFired = true;
					_lastEnterTrigger = Time.time;
					TriggerSystem.instance.Trigger(c.gameObject, gameObject, _enterTriggerName, _enterTriggerParameter);
				}
			}
		}

		void OnTriggerExit2D(Collider2D c)
		{
			if (_oneShot && _exitFired)
			{
				return;
			}
			if (!_powered.HasPower)
			{
				return;
			}

			if ((c.CompareTag("Player") || (_triggerForEnemy && c.CompareTag("MONSTER"))) && _exitTriggerName.Length > 0) {
				// Same spacing rule as entry, but timed only from the last exit firing, so enter
				// and exit do not throttle each other.
				if (_oneShot || Time.time > _lastExitTrigger + _retriggerDelay)
				{
					_exitFired = true;
					_lastExitTrigger = Time.time;
					TriggerSystem.instance.Trigger(c.gameObject, gameObject, _exitTriggerName, _exitTriggerParameter);
				}
			}
		}

		#region ISavedComponent implementation
		
		/// <summary>
		/// The position in this list is the saved key, so new entries go at the end; reordering or
		/// removing one would change what existing save data maps to.
		/// </summary>
		private static readonly List<string> SaveKeyLookup = new List<string>()
		{
			"_enterTriggerName",
			"_enterTriggerParameter",
			"_exitTriggerName",
			"_exitTriggerParameter",			
			"_triggerForEnemy",			
			"_oneShot",			
			"_trackName",			
			"_retriggerDelay",			
			"_enterFired",			
			"_exitFired",			
			"_lastEnterTrigger",			
			"_lastExitTrigger",			
			};
		/// <summary>
		/// Returns the field's list index as a string, so "_oneShot" becomes "5"; a name not in the
		/// list is returned unchanged.
		/// </summary>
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
			var data = new List<string>(SaveKeyLookup.Count);

			SaveUtils.AddValue (TranslateKey("_enterTriggerName"), _enterTriggerName, ref data);
			SaveUtils.AddValue (TranslateKey("_enterTriggerParameter"), _enterTriggerParameter, ref data);
			SaveUtils.AddValue (TranslateKey("_exitTriggerName"), _exitTriggerName, ref data);
			SaveUtils.AddValue (TranslateKey("_exitTriggerParameter"), _exitTriggerParameter, ref data);
			SaveUtils.AddValue (TranslateKey("_triggerForEnemy"), _triggerForEnemy, ref data);
			SaveUtils.AddValue (TranslateKey("_oneShot"), _oneShot, ref data);
			SaveUtils.AddValue (TranslateKey("_trackName"), _trackName, ref data);
			SaveUtils.AddValue (TranslateKey("_retriggerDelay"), _retriggerDelay, ref data);
			SaveUtils.AddValue (TranslateKey("_enterFired"), _enterFired, ref data);
			SaveUtils.AddValue (TranslateKey("_exitFired"), _exitFired, ref data);
			SaveUtils.AddValue (TranslateKey("_lastEnterTrigger"), _lastEnterTrigger, ref data);
			SaveUtils.AddValue (TranslateKey("_lastExitTrigger"), _lastExitTrigger, ref data);

			
			return string.Join (",", data);
		}

		public void Restore(int verison, string data)
		{
			SaveUtils.ProcessSavedValues(data,
			                             key => { return SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup); },
			                             (key, value) => {

				// The cases match full field names, so the key lookup passed above has to turn
				// stored index keys back into these names; a key that matches no case is ignored.
				switch (key)
				{
					case "_enterTriggerName": SaveUtils.ParseValue (ref _enterTriggerName, value); break;
					case "_enterTriggerParameter": SaveUtils.ParseValue (ref _enterTriggerParameter, value); break;
					case "_exitTriggerName": SaveUtils.ParseValue (ref _exitTriggerName, value); break;
					case "_exitTriggerParameter": SaveUtils.ParseValue (ref _exitTriggerParameter, value); break;
					case "_triggerForEnemy": SaveUtils.ParseValue (ref _triggerForEnemy, value); break;
					case "_oneShot": SaveUtils.ParseValue (ref _oneShot, value); break;
					case "_trackName": SaveUtils.ParseValue (ref _trackName, value); break;
					case "_retriggerDelay": SaveUtils.ParseValue (ref _retriggerDelay, value); break;
					case "_enterFired": SaveUtils.ParseValue (ref _enterFired, value); break;
					case "_exitFired": SaveUtils.ParseValue (ref _exitFired, value); break;
					case "_lastEnterTrigger": SaveUtils.ParseValue (ref _lastEnterTrigger, value); break;
					case "_lastExitTrigger": SaveUtils.ParseValue (ref _lastExitTrigger, value); break;
				}
			});

		}

		public void PostRestore() {}

		#endregion
	}
}
