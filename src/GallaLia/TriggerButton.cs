using System.Collections;
using GallaLia.Data;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
	[RequireComponent(typeof(Animator))]
	[RequireComponent(typeof(Interactable))]
	public class TriggerButton : MonoBehaviour, ISavedComponent
	{
	
		// These properties can be modified per placed instance.
		[Header("Instance Parameters")]	
		[SerializeField, Tooltip("Used to control specific elevator")]	// Name of game object to trigger when actived.
		private string 			_triggerName = "";			// Name of actor event
		[SerializeField]
		private string			_triggerParameter = "";
		[SerializeField]
		private bool			_oneShot;
		[SerializeField]
		private float			_workingTime;

		[Header ("Audio")]
		[SerializeField, FMODUnity.EventRef]
		private	string			_pressSoundEvent;

		private Animator		_animator;			// The local animator.
		private Powered			_powered;
		private bool 			_wantsInteraction;
		private bool			_isInteracting;

		private bool			_isWorking;

		private bool			_fired;
	
		//-----------------------------------------------------------------------//
		//	Methods.																//
		//-----------------------------------------------------------------------//
		//-----------------------------------------------------------------------//

		/// <summary>
		/// On awake, get component references and add the necessary interaction
		/// listener.
		/// </summary>
		void Awake()
		{
			_animator		= GetComponent<Animator>();
			var intrct		= GetComponent<Interactable>();
			intrct.activate.AddListener(ActivateForActor);
			intrct.deactivate.AddListener (DeactivateForActor);
			intrct.AddInteraction(Interactable.InteractionDirection.Center, Act);
			intrct.ShowOnSingleOption = false;
			_powered = GetComponent<Powered>();
			_wantsInteraction = false;
			_isInteracting = false;
			_isWorking = false;
		}

		void Start()
		{
			_animator.SetBool ("Working", false);
			if (_powered != null)
			{
				_powered.PowerApplied.AddListener(PowerChanged);
				_powered.PowerRemoved.AddListener(PowerChanged);
				_animator.SetBool ("Power", _powered.HasPower);
			}
			else
			{
				_animator.SetBool ("Power", true);
			}
		}

		//-----------------------------------------------------------------------//

		/// <summary>
		/// Send out events when the switch is acted on.
		/// </summary>
		/// <param name="actor">The actor that invoked the event.</param>
		/// <param name="dir">The direction of the interaction.</param>
		public void Act(GameObject actor, Interactable.InteractionDirection dir)
		{	
			if (_oneShot && _fired)
			{
				return;
			}
			if (_powered != null && !_powered.HasPower)
				return;
			if (_isWorking)
				return;

			_fired = true;
			
			// Deliver an event to target element indicating how to act.
			TriggerSystem.instance.Trigger(actor, gameObject, _triggerName, _triggerParameter);
				
			// Play sound when pressing the button.
			AudioManager.PlaySFX(_pressSoundEvent);	

			_isWorking = _workingTime > Mathf.Epsilon;
			_animator.SetBool ("Working", _isWorking);

			// Animate the light.
			_animator.SetTrigger ("Pressed");

			if (_oneShot)
			{
				_animator.SetTrigger ("Hide");

				DeactivateForActor (actor);
			}

			if (_isWorking)
			{
				StartCoroutine (WorkingState());
			}
		}

		private IEnumerator	WorkingState()
		{
			yield return new WaitForSeconds (_workingTime);

			_isWorking = false;

			_animator.SetBool ("Working", false);
		}

		//-----------------------------------------------------------------------//

		/// <summary>
		/// When the player is near, make the switch interactable.
		/// </summary>
		/// <param name="actor">
		/// If this is the player, make the switch interactable.
		/// </param>
		private void ActivateForActor(GameObject actor)
		{
			if (_oneShot && _fired)
			{
				return;
			}
			// If this is the player, start listening for the interacion event.
			if (actor.CompareTag("Player"))
			{
				_wantsInteraction = true;

				if (_powered != null && !_powered.HasPower)
					return;

				GetComponent<Interactable>().BecomeActive(actor);
				_isInteracting = true;
			}
		}

		//-----------------------------------------------------------------------//

		/// <summary>
		/// When the player leaves range, remove the interaction listener.
		/// </summary>
		/// <param name="actor">
		/// If this is the player, remove the interaction.
		/// </param>
		private void DeactivateForActor(GameObject actor)
		{
			if (actor.CompareTag("Player"))
			{
				_wantsInteraction = false;
				_isInteracting = false;
				GetComponent<Interactable>().BecomeInactive(actor);
			}
		}

		//-----------------------------------------------------------------------//
		private void PowerChanged (GameObject actor, GameObject source, string trigger)
		{
			_animator.SetBool("Power", _powered.HasPower);

			if (_wantsInteraction && _powered.HasPower)
			{
				ActivateForActor(GameplayManager.instance.Player.gameObject);
			}
			else if (_isInteracting && !_powered.HasPower)
			{
				bool wants = _wantsInteraction;
				_isInteracting = false;
				DeactivateForActor (GameplayManager.instance.Player.gameObject);
				_wantsInteraction = wants;
			}
		}

		//-----------------------------------------------------------------------//	
		
		#region ISavedComponent implementation

		[System.Serializable]
		private class SavedData
		{
			public string 	T;
			public string	P;
			public bool 	O;
			public bool 	F;
			public float	W;
		}

		public int SaveVersion 
		{
			get { return 1; }
		}

		public string Save()
		{
			SavedData	save = new SavedData {
				T = _triggerName,
				P = _triggerParameter,
				O = _oneShot,
				F = _fired,
				W = _workingTime
			};

			return JsonUtility.ToJson(save);
		}

		public void Restore(int version, string data)
		{
			SavedData parsed = JsonUtility.FromJson<SavedData>(data);
			
			_triggerName = parsed.T;
			_triggerParameter = parsed.P;
			_oneShot = parsed.O;
			_fired = parsed.F;
			if (version >= 1)
			{
				_workingTime = parsed.W;
			}
			else
			{
				_workingTime = 0;
			}
		}

		public void PostRestore()
		{
			if (_fired && _oneShot)
			{
				_animator.SetTrigger ("Hide");
			}
		}

		#endregion
		
		//-----------------------------------------------------------------------//
	}
}
