/*
 * Plays a sound and shakes the camera once when a named trigger arrives while the sibling Powered
 * component reports power, optionally only for listed parameter values. The _hasShaken flag makes
 * the effect one-shot. Because it is saved, a restored game that has already shaken will not shake
 * again.
 */
using System;
using UnityEngine;

using FMODUnity;
using FMOD.Studio;
using EventCallback = FMOD.Studio.EVENT_CALLBACK;

namespace GallaLia
{
    /// <summary>
    /// Guarantees the Powered component that Awake fetches and OnTrigger reads.
    /// </summary>
    [RequireComponent( typeof( Powered ) )]
    public class ScreenShakeTrigger : MonoBehaviour
        , ISavedComponent
    {
        [Header("InstanceParameters")]
        [SerializeField] private string _trigger = "";
        [SerializeField] private float _duration = 1f;
        [SerializeField] private float _strength = 1f;
        [SerializeField] private string[] _requiredParameters;

        [Header("Audio")]
        [EventRef]
        [SerializeField] private string _triggerSoundEvent;

        private Powered _powered;
        /// <summary>
        /// Latches to true after the first shake and is never cleared here, except by Restore.
        /// </summary>
        private bool _hasShaken;
        private bool _started;

        private void Awake()
        {
            _powered = GetComponent<Powered>();
        }

        private void Start()
        {
            _started = true;
            if( _trigger.Length > 0 )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _trigger, OnTrigger );
            }
        }

        private void OnEnable()
        {
            // Skips the first activation, which Start handles, and any null trigger name.
            if( !_started || _trigger == null ) { return; }

            if( _trigger.Length > 0 )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _trigger, OnTrigger );
            }
        }

        private void OnDisable()
        {
            if (_trigger == null) { return; }

            if( _trigger.Length > 0 )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _trigger, OnTrigger );
            }
        }

        /// <summary>
        /// A null or empty _requiredParameters list accepts any parameter. Otherwise the parameter
        /// must equal one entry exactly. For example, with {"a","b"}, "b" passes and "c" returns
        /// early.
        /// </summary>
        private void DoTrigger( string param )
        {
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

            // Checked after the parameter filter, so filtered-out triggers do not use up the
            // single shake.
            if( !_hasShaken )
            {
                AudioManager.PlaySFX(_triggerSoundEvent, 1f);
                GameplayManager.instance.CameraControl.CameraShake(_strength, _duration);
                _hasShaken = true;
            }
        }

        private void OnTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            // Triggers that arrive without power are dropped entirely and also leave the one-shot
            // available.
            if (!_powered.HasPower) { return; }

            // The trigger data is cast to string for the parameter filter. A null data value
            // matches only a null entry.
            DoTrigger( (string)data );
        }

		[System.Serializable]
		private class SavedData
		{
            public string T;
            public float D, S;
			public string[] RP;
            public bool HS;
		}

        public int SaveVersion { get { return 1; } }

        public string Save()
        {
			var data = new SavedData() { T=_trigger, D=_duration, S=_strength, RP=_requiredParameters, HS=_hasShaken };
			return JsonUtility.ToJson(data);
        }

        public void Restore( int version, string json )
        {
			var data = JsonUtility.FromJson<SavedData>( json );
			_trigger = data.T;
			_duration = data.D;
			_strength = data.S;
			// Required parameters are copied into a fresh array rather than kept as the
			// deserialized instance.
			_requiredParameters = new string[ data.RP.Length ];
			for (int i=0; i<data.RP.Length; ++i)
			{
				_requiredParameters[i] = data.RP[i];
			}
            _hasShaken = data.HS;
        }

        public void PostRestore()
        {
        }
    }
}
