/*
 * Relays an input trigger to an output trigger only when GameState's LevelSource equals a
 * configured level name, passing the incoming data through unchanged. The handler is registered in
 * Start, added again on later enables and removed on disable. The three names are saved as JSON.
 */
using System;
using UnityEngine;

using FMODUnity;
using FMOD.Studio;
using EventCallback = FMOD.Studio.EVENT_CALLBACK;

namespace GallaLia
{
    public class PreviousLevelFilter : MonoBehaviour
        , ISavedComponent
    {
        [Header("Source Triggers")]
        [SerializeField] private string _inputTrigger;

        [Header("Output Triggers")]
        [SerializeField] private string _outputTrigger = "";
        [SerializeField] private string _requiredLevel = "";


        private bool _started;


        private void Start()
        {
            _started = true;
            if( !string.IsNullOrEmpty( _inputTrigger ) )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _inputTrigger, OnTrigger );
            }
        }


        private void OnEnable()
        {
            // After the first Start, re-running Start re-adds the handler that OnDisable removed.
            // Before that first Start it does nothing, so the handler is not registered twice.
            if( _started ) { Start(); }
        }


        private void OnDisable()
        {
            if( !string.IsNullOrEmpty( _inputTrigger ) )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _inputTrigger, OnTrigger );
            }
        }


        private void OnTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            // Both names must be set. An empty required level blocks forwarding entirely rather
            // than matching every level.
            if( !string.IsNullOrEmpty( _outputTrigger ) && !string.IsNullOrEmpty( _requiredLevel ) )
            {
                if (_requiredLevel == GameState.instance.LevelSource)
                {
                    // This object is passed as both actor and source, and the original data is
                    // forwarded as-is.
                    TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputTrigger, data );
                }
            }
        }

		[System.Serializable]
		private class SavedData
		{
			public string I, O, L;
		}

        public int SaveVersion { get { return 1; } }

        public string Save()
        {
			var data = new SavedData() { I=_inputTrigger, O=_outputTrigger, L=_requiredLevel };
			return JsonUtility.ToJson(data);
        }

        public void Restore( int version, string json )
        {
			var data = JsonUtility.FromJson<SavedData>( json );
			_inputTrigger = data.I;
			_outputTrigger = data.O;
			_requiredLevel = data.L;
        }

        public void PostRestore()
        {
        }
    }
}
