/*
 * Shows a status dialog when a named trigger fires, using gamepad text when a gamepad is in use
 * and such text exists, and a second trigger can hide it early. Shows are limited by
 * _triggerCount, suppressed while this component's own message is still up, and optionally
 * filtered by parameter. _isShowing tracks this component's message and is cleared by the UI's
 * done callback or the hide trigger. _shownText remembers which array was shown so the same one
 * can be removed. The show count is saved, so the limit carries across reloads.
 */
using System;
using UnityEngine;

using FMODUnity;
using FMOD.Studio;
using EventCallback = FMOD.Studio.EVENT_CALLBACK;

namespace GallaLia
{
    public class StatusMessageTrigger : MonoBehaviour
        , ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField] private string[] _dialogText;
        [SerializeField] private string[] _dialogControllerText;
        [SerializeField] private string _trigger = "";
        [SerializeField, Tooltip("Trigger to immediately hide the status message")] private string _hideTrigger = "";
        [SerializeField] private string[] _requiredParameters;
        /// <summary>
        /// Zero or a negative value means unlimited. With 1, the message shows only once.
        /// </summary>
        [SerializeField, Tooltip("How many times will this trigger")] private int _triggerCount;
        
        /// <summary>
        /// Counts actual shows, not trigger arrivals. Triggers rejected by any check below are not
        /// counted.
        /// </summary>
        private int _numTriggers;
        private bool _isShowing;
        private bool _started;
        /// <summary>
        /// The exact array passed to ShowStatusDialog, passed back to RemoveStatusMessage when
        /// hiding.
        /// </summary>
        private string[] _shownText;

        [Header("Audio")]
        [EventRef]
        [SerializeField] private string[] TriggerSoundEvents;

        private void Start()
        {
            if( !string.IsNullOrEmpty( _trigger ) )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _trigger, OnTrigger );
            }
            if( !string.IsNullOrEmpty( _hideTrigger ) )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _hideTrigger, OnHideTrigger );
            }
            _started = true;
        }

        private void OnEnable()
        {
            if( _started ) { Start(); }
        }

        private void OnDisable()
        {
            if( !string.IsNullOrEmpty( _trigger ) )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _trigger, OnTrigger );
            }
            if( !string.IsNullOrEmpty( _hideTrigger ) )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _hideTrigger, OnHideTrigger );
            }
            // The manager, its UI and the UI's GameObject are each checked before removing the
            // message still on screen.
            if( _isShowing 
            && GameplayManager.instance != null 
            && GameplayManager.instance.UI != null 
            && GameplayManager.instance.UI.gameObject != null )
            {
                GameplayManager.instance.UI.RemoveStatusMessage( _shownText );
            }
        }

        /// <summary>
        /// Passed to ShowStatusDialog, so the UI clears the flag when the message finishes.
        /// </summary>
        private void OnMessageDone()
        {
            _isShowing = false;
        }

        private void DoTrigger( string param )
        {
            // With _triggerCount 2, the third qualifying trigger returns here.
            if( _triggerCount > 0 && _numTriggers >= _triggerCount )
            {
                return;
            }
            // Both conditions must hold. If _isShowing is set but the UI reports no visible
            // dialog, the message is shown again.
            if( _isShowing && GameplayManager.instance.UI.IsStatusDialogVisible() )
            {
                return;
            }
            if( _requiredParameters != null && _requiredParameters.Length > 0 )
            {
                bool requirementFound = false;
                for( int i=0; i<_requiredParameters.Length; ++i )
                {
                    if( _requiredParameters[i] == param )
                    {
                        requirementFound = true;
                        break;
                    }
                }
                if( !requirementFound ) { return; }
            }

            // Updated only after every check passes, and before the dialog is shown.
            _numTriggers++;
            _isShowing = true;

            AudioManager.PlayRandomSFX( TriggerSoundEvents, 1f );

            // If using a controller, and controller text has been specified, use it
            if( LocalizationManager.Instance.IsUsingGamepad )
            {
                // On a gamepad with no controller text configured, this falls through to the
                // regular _dialogText.
                if( _dialogControllerText.Length > 0 )
                {
                    _shownText = _dialogControllerText;
                    GameplayManager.instance.UI.ShowStatusDialog( _dialogControllerText, OnMessageDone );
                    return;
                }
            }

            _shownText = _dialogText;
            GameplayManager.instance.UI.ShowStatusDialog( _dialogText, OnMessageDone );
        }

        private void OnTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            // The trigger data is used as the string parameter for the filter.
            DoTrigger( (string)data );
        }

        private void OnHideTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            // Only removes a message this component is showing, so hide triggers arriving at other
            // times do nothing.
            if( _isShowing )
            {
                GameplayManager.instance.UI.RemoveStatusMessage( _shownText );
                _isShowing = false;
            }
        }

		[System.Serializable]
		private class SavedData
		{
			public string[] DT;
			public string[] DCT;
			public string T;
			public string HT;
			public string[] RP;
			/// <summary>
			/// C is the configured limit and N the number of shows so far.
			/// </summary>
			public int C, N;
		}

        public int SaveVersion { get { return 1; } }

        public string Save()
        {
			// _numTriggers is saved so remaining uses survive a reload. _isShowing and _shownText
			// are not saved.
			var data = new SavedData() { DT=_dialogText, DCT=_dialogControllerText, T=_trigger, HT=_hideTrigger, RP = _requiredParameters, C=_triggerCount, N=_numTriggers };
			return JsonUtility.ToJson(data);
        }

        public void Restore( int version, string json )
        {
			var data = JsonUtility.FromJson<SavedData>( json );
			// Each array is copied element by element into a new array.
			_dialogText = new string[ data.DT.Length ];
			for (int i=0; i<data.DT.Length; ++i)
			{
				_dialogText[i] = data.DT[i];
			}
			_dialogControllerText = new string[ data.DCT.Length ];
			for (int i=0; i<data.DCT.Length; ++i)
			{
				_dialogControllerText[i] = data.DCT[i];
			}
			_trigger = data.T;
			_hideTrigger = data.HT;
			_requiredParameters = new string[ data.RP.Length ];
			for (int i=0; i<data.RP.Length; ++i)
			{
				_requiredParameters[i] = data.RP[i];
			}
			_triggerCount = data.C;
            _numTriggers = data.N;
        }

        public void PostRestore()
        {
        }
    }
}
