/*
 * Saves the game to the "checkpoint" slot each time a named trigger fires, keeping a saving
 * overlay up for at least 1.5 seconds of real time. The handler follows the same
 * Start/OnEnable/OnDisable registration pattern as the other trigger components.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    public class SaveTrigger : MonoBehaviour
    {
        [Header("Instance Parameters")]
        [SerializeField] private string _triggerName = "";

        private bool _started;

        private void Start()
        {
            if( !string.IsNullOrEmpty( _triggerName ) )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _triggerName, OnTrigger );
            }
            _started = true;
        }

        private void OnEnable()
        {
            if( _started ) { Start(); }
        }

		private void OnDisable()
		{
            if( !string.IsNullOrEmpty( _triggerName ) )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _triggerName, OnTrigger );
            }
		}

        private void OnTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            // Every trigger starts its own coroutine, so two triggers close together run two saves
            // with overlapping overlay show/hide calls.
            StartCoroutine( DoSave() );
        }

        /// <summary>
        /// The completion callback clears isSaving, and WaitWhile polls that flag each frame.
        /// Unscaled time keeps the minimum unaffected by Time.timeScale. For example, a save taking
        /// 0.4s is followed by a 1.1s wait, while a save taking 2s hides the overlay at once.
        /// </summary>
        private IEnumerator DoSave()
        {
            bool isSaving = true;
			var saveStart = Time.unscaledTime;
            GameplayManager.instance.UI.ShowSavingOverlay();
            SaveGameManager.Instance.SaveGame( "checkpoint",
                () =>
                {
                    isSaving = false;
                } );
            yield return new WaitWhile( () => { return isSaving; } );

            var duration = Time.unscaledTime - saveStart;
            var minTime = 1.5f;
            if (duration < minTime)
            {
                yield return new WaitForSecondsRealtime( minTime-duration );
            }

            GameplayManager.instance.UI.HideSavingOverlay();
        }
    }
}
