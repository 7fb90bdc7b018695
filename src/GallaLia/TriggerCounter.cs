/*
 * Keeps an integer count that named incoming trigger events raise or lower. It sends its own
 * output event when the count reaches a threshold on the way up, or drops to zero or below on the
 * way down. Handlers are registered with the trigger system on Start and again on each later
 * enable, and removed on disable. Counting happens only while the required Powered component has
 * power. Act sends the output event directly along with its sound, and settings, count and the
 * fired flag are saved as JSON.
 */
using GallaLia.Data;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
	/// <summary>
	/// Counts incoming trigger events and sends an event when the count is
	/// reached.
	/// </summary>
	[RequireComponent(typeof(Powered))]
	public class TriggerCounter : MonoBehaviour, ISavedComponent
	{
		// These properties can be modified per placed instance.
		[Header("Output")]
		[SerializeField, Tooltip("Emitted trigger")]
		private string 			_triggerName = "";			// Name of actor event
		[SerializeField]
		private string			_triggerParameter = "";
		[SerializeField, Tooltip("Trigger when count is reached")]
		private float			_triggerCount = 3;
		[SerializeField, Tooltip("Repeat count after trigger")]
		private bool			_triggerRepeat;
		[Header("Inputs")]
		[SerializeField, Tooltip("Event that increments the counter")]
		private string			_incrementTrigger = "";
		[SerializeField, Tooltip("Event that decrements the counter")]
		private string			_decrementTrigger = "";
	
		/// <summary>
		/// With the default count of 3 and the default threshold of 3, the first increment already
		/// reaches the threshold and fires.
		/// </summary>
		[Header("Other Properties")]
		[SerializeField, Tooltip("Initial/current count")]
		private int				_count = 3;

		[Header ("Audio")]
		[SerializeField, FMODUnity.EventRef]
		private	string			_triggerSoundEvent;

		private Powered _powered;
		/// <summary>
		/// Set after the first upward firing; without repeat it blocks any further upward firing.
		/// </summary>
		public bool _triggered;
		/// <summary>
		/// Marks that Start has registered the handlers at least once.
		/// </summary>
		private bool _started;
		
		[System.Serializable]
		private class SavedData
		{
			public string 	T;
			public string	P;
			public float	C;
			public bool		R;
			public string 	I;
			public string	D;
			public int		Count;
			public string 	E;
			public bool		G;
		}
		//-----------------------------------------------------------------------//
		//	Methods.																//
		//-----------------------------------------------------------------------//
		//-----------------------------------------------------------------------//

		/// <summary>
		/// On awake, get component references.
		/// </summary>
		void Awake()
		{
			_powered = GetComponent<Powered>();
		}

		void Start()
		{
			if (_incrementTrigger.Length > 0)
			{

				TriggerSystem.instance.RegisterTriggerHandler(_incrementTrigger,OnIncrementTrigger);
			}
			if (_decrementTrigger.Length > 0)
				TriggerSystem.instance.RegisterTriggerHandler(_decrementTrigger, OnDecrementTrigger);
			_started = true;
		}

		private void OnEnable() {
			// On the first enable Start has not run yet and will register the handlers itself. On
			// later re-enables the engine does not call Start again, so it is called here.
			if (_started)
				Start();
		}

		private void OnDisable() {
			// Mirrors Start, so a disabled counter stops receiving increment and decrement events.
			if (_incrementTrigger.Length > 0)
			{
				TriggerSystem.instance.RemoveTriggerHandler(_incrementTrigger,OnIncrementTrigger);
			}
			if (_decrementTrigger.Length > 0)
				TriggerSystem.instance.RemoveTriggerHandler(_decrementTrigger, OnDecrementTrigger);
		}
	
		#region Callbacks for Trigger Events
		private void OnIncrementTrigger (GameObject actor, GameObject source, string trigger, object data)
		{
			// Events that arrive without power are dropped, not queued, so the count does not
			// change.
			if (_powered.HasPower)
			{
				_count += 1;
				if (_count >= _triggerCount)
				{
					// Example with count 0, threshold 3 and repeat on: the third increment reaches
					// 3, fires and resets the count to 0. With repeat off, the count keeps
					// climbing past 3 but no further event is sent.
					if (!_triggered || _triggerRepeat)
					{
						TriggerSystem.instance.Trigger(gameObject, gameObject, _triggerName, _triggerParameter);
						_triggered = true;
						if (_triggerRepeat)
							_count = 0;
					}
				}
			}
		}
		
		private void OnDecrementTrigger (GameObject actor, GameObject source, string trigger, object data)
		{
			if (_powered.HasPower)
			{
				_count -= 1;
				// There is no fired-flag check here, so each decrement that leaves the count at or
				// below zero fires. Starting from 1, two decrements give 0 and -1 and fire twice.
				if (_count <= 0)
				{
					TriggerSystem.instance.Trigger(gameObject, gameObject, _triggerName, _triggerParameter);
				}
			}
		}
		#endregion

		//-----------------------------------------------------------------------//
		/// <summary>
		/// Send out events when the switch is acted on.
		/// </summary>
		public void Act()
		{	
			// Deliver an event to target element indicating how to act.
			TriggerSystem.instance.Trigger(null, gameObject, _triggerName, _triggerParameter);
				
			// Trigger sound
			
			AudioManager.PlaySFX(_triggerSoundEvent);
		}
		
		//-----------------------------------------------------------------------//
		#region ISavedComponent implementation
		
		public int SaveVersion 
		{
			get { return 1; }
		}

		public string Save()
		{
			var save = new SavedData {
				T = _triggerName,
				P = _triggerParameter,
				C = _triggerCount,
				R = _triggerRepeat,
				I = _incrementTrigger,
				D = _decrementTrigger,
				Count = _count,
				E = _triggerSoundEvent,
				G = _triggered
			};
			return JsonUtility.ToJson(save);
		}

		public void Restore(int version, string data)
		{
			// Every field is overwritten from the JSON whatever the version. The SavedData field
			// names are the JSON keys, so renaming them changes how existing saves are read.
			var parsed = JsonUtility.FromJson<SavedData>(data);
			_triggerName = parsed.T;
			_triggerParameter = parsed.P;
			_triggerCount = parsed.C;
			_triggerRepeat = parsed.R;
			_incrementTrigger = parsed.I;
			_decrementTrigger = parsed.D;
			_count = parsed.Count;
			_triggerSoundEvent = parsed.E;
			_triggered = parsed.G;
		}

		public void PostRestore() {}

		#endregion
	}
}
