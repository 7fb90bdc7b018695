/*
 * Runs a save station that opens as the player comes near and saves the game when used. Each
 * frame, Update sets the Animator's IsActivated bool from the player's horizontal distance, but
 * only after LevelReady has been called. The Interactable's activate and deactivate callbacks
 * record whether the player wants to interact, and the animation callbacks record whether the door
 * is open. The interaction is offered only when both are true. Using the station starts
 * DoCheckpoint, which plays the saving animation, saves, keeps the overlay up for at least 1.5
 * real seconds, then fires an optional trigger.
 */
using GallaLia.Data;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.U2D;
using UnityEngine.Rendering;

namespace GallaLia
{
	[RequireComponent(typeof(Interactable))]
    [RequireComponent(typeof(Animator))]
    public class CheckpointBehavior : MonoBehaviour
    {
		[Header("Instance Parameters")]
        [SerializeField]
        private float _radius = 5.0f;
        [SerializeField]
        [Tooltip("Does this start in the open-and-ready state")]
        private bool _startOpened = false;

		[Header("Hookups")]
		[SerializeField]
		private SpriteRenderer _glassRenderer = null;

		[Header("Triggers")]
        [SerializeField]
        private string _triggerOnUse;
        [SerializeField]
        private string _triggerOnUseParameter;

		private Animator _anim = null;
		/// <summary>
		/// True while the station is open. OnActivateAnimationComplete sets it,
		/// OnDeactivateAnimationStarted clears it, and DoCheckpoint also sets it.
		/// </summary>
		private bool _isActivated = false;
		/// <summary>
		/// True while the player is inside the Interactable's range. This lets an open or close
		/// that happens later offer or withdraw the interaction.
		/// </summary>
		private bool _interactionWanted = false;
		private Interactable _interactable = null;
		private bool _levelReady = false;
		private int _glassSortingOrder;

		// Start is called before the first frame update
		void Start()
		{
			_anim = GetComponent<Animator>();
			_interactable = GetComponent<Interactable>();
			_glassSortingOrder = _glassRenderer.sortingOrder;

            _interactable.activate.AddListener(ActivateForActor);
			_interactable.deactivate.AddListener(DeactivateForActor);
            _interactable.AddInteraction(Interactable.InteractionDirection.Center, Act);
			_interactable.ShowOnSingleOption = false;
			_isActivated = false;

			// Jumps straight to the opened idle state without playing the opening animation, and
			// marks the station activated so the first approach can interact at once.
			if(_startOpened)
			{
				_isActivated = true;
				_anim.Play("saveOpenedIdle");
			}

			_interactionWanted = false;
		}

		private void Update()
		{
			// Update does nothing until LevelReady has run, a player exists and no level is
			// loading. This keeps it from reading a player that is missing or being replaced.
			if(!_levelReady || GameplayManager.instance == null || !GameplayManager.instance.PlayerExists || GameplayManager.instance.IsLevelLoading)
			{
				return;
			}

			// Only horizontal distance counts. With a radius of 5, a player 4.9 units to the side
			// is in range at any height, and one at exactly 5 is not.
			bool playerIsInRange = Mathf.Abs(GameplayManager.instance.Player.transform.position.x - transform.position.x) < _radius;
			_anim.SetBool("IsActivated", playerIsInRange);
		}

		private void OnActivateAnimationComplete()
		{
			_isActivated = true;
			// If the player reached the Interactable before the opening finished, the interaction
			// was deferred, and it is offered here.
			if(_interactionWanted)
			{
				_interactable.BecomeActive(GameplayManager.instance.Player.gameObject);
			}
		}

		private void OnDeactivateAnimationStarted()
		{
			_isActivated = false;
			// Withdraws the interaction as the station starts closing, so a player who is still
			// nearby can't use a closing station.
			if(_interactionWanted)
			{
                _interactable.BecomeInactive(GameplayManager.instance.Player.gameObject);
            }
		}

		private void ActivateForActor(GameObject actor)
		{
			if(actor.CompareTag("Player"))
			{
				_interactionWanted = true;
				// If the station isn't open yet, the interaction waits for
				// OnActivateAnimationComplete.
				if(_isActivated)
				{
					_interactable.BecomeActive(actor);
				}
			}
		}

		private void DeactivateForActor(GameObject actor)
        {
            if(actor.CompareTag("Player"))
            {
                _interactionWanted = false;
                if(_isActivated)
                {
                    _interactable.BecomeInactive(actor);
                }
            }
        }

		private void Act(GameObject actor, Interactable.InteractionDirection dir)
		{
			// Runs as a coroutine because the save finishes through a callback, which may come on
			// a later frame.
			StartCoroutine(DoCheckpoint(actor));
		}

		IEnumerator DoCheckpoint(GameObject actor)
		{
			_anim.SetTrigger("Activate");
			ContextualAnimationManager.instance.ActivateAnimation(ContextualAnimationType.SAVING);
            // Raises the glass to sorting order 32, so it draws over sprites with a lower order
            // during the saving animation.
            _glassRenderer.sortingOrder = 32;
			_isActivated = true;

			bool isSaving = true;
            GameState.instance.Stats.IncrementStat(GameStatId.NumCheckpointsActivated);
            
            float saveStartTime = Time.unscaledTime;
            GameplayManager.instance.UI.ShowSavingOverlay();

            // The completion callback clears isSaving, and the WaitWhile below checks it every
            // frame until then.
            SaveGameManager.Instance.SaveGame("checkpoint", () => 
			{
				isSaving = false;
			});

			yield return new WaitWhile(() => isSaving);

			// The time is unscaled, so time scale doesn't affect it. If saving took 0.4 s, the
			// coroutine waits another 1.1 s. If it took 2 s, it doesn't wait.
			float saveElapsedTime = Time.unscaledTime - saveStartTime;
			if (saveElapsedTime < 1.5f)
			{
				yield return new WaitForSecondsRealtime(1.5f - saveElapsedTime);
			}

			GameplayManager.instance.UI.HideSavingOverlay();
			_glassRenderer.sortingOrder = _glassSortingOrder;

			// The trigger fires only after the overlay is hidden, and only when a trigger name is
			// set.
			if (!string.IsNullOrEmpty(_triggerOnUse))
			{
				TriggerSystem.instance.Trigger(actor, gameObject, _triggerOnUse, _triggerOnUseParameter);
			}
		}

		/// <summary>
		/// Shows the station already open with the player inside, and plays the emerge animation
		/// for a player who starts at this checkpoint.
		/// </summary>
		public void InitAsPlayerStartLocation()
		{
			_anim.SetBool("IsActivated", true);
            _anim.Play("saveOpenDoorOccupied");

			ContextualAnimationManager.instance.ActivateAnimation(ContextualAnimationType.EMERGE_FROM_CHECKPOINT);
		}

		public void DeactivateCheckpoint(bool disable)
		{
			// Disabled is set before the Deactivate trigger fires, so the close transition can
			// read it in the same update.
			_anim.SetBool("Disabled", disable);
			_anim.SetTrigger("Deactivate");
        }

		/// <summary>
		/// Turns on the range check in Update.
		/// </summary>
		void LevelReady()
		{
			_levelReady = true;
		}
    }
}
