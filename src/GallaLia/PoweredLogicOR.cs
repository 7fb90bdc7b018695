/*
 * Combines several named inputs into one OR-gate output driven by TriggerSystem. Each input keeps
 * an on/off flag, and a running count tracks how many are on. The output enable trigger fires when
 * that count rises from zero to one, and the output disable trigger fires when it drops back to
 * zero. Awake builds name-to-index maps for the three kinds of input trigger, Start registers the
 * handlers and seeds the count, and OnEnable/OnDisable re-add and remove the handlers. Save and
 * Restore move the inputs and output names through JSON, and PostRestore rebuilds the maps and the
 * count from the restored inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using FMODUnity;
using FMOD.Studio;
using EventCallback = FMOD.Studio.EVENT_CALLBACK;

namespace GallaLia
{
    public class PoweredLogicOR : MonoBehaviour
        , ISavedComponent
    {
        /// <summary>
        /// One input of the gate. StartsEnabled is more than the initial value: the handlers
        /// overwrite it with the live on/off state, which is why saving the array captures the
        /// current state.
        /// </summary>
        [System.Serializable]
        public class TriggerSpec
        {
            public bool StartsEnabled;
            /// <summary>
            /// Any of the three names may be left empty, which leaves that kind of control unused
            /// for this input.
            /// </summary>
            public string EnableTriggerName = "";
            public string DisableTriggerName = "";
            public string ToggleTriggerName = "";
        }

        [Header("Source Triggers")]
        [SerializeField] private TriggerSpec[] _inputs;
        /// <summary>
        /// Maps a trigger name to its index in _inputs. If two inputs share a name, the later index
        /// overwrites the earlier one, so only the last input with that name is driven.
        /// </summary>
        private Dictionary<string, int> _enableTriggerSpecLookup = new Dictionary<string, int>();
        private Dictionary<string, int> _disableTriggerSpecLookup = new Dictionary<string, int>();
        private Dictionary<string, int> _toggleTriggerSpecLookup = new Dictionary<string, int>();
        /// <summary>
        /// Number of inputs whose flag is true. The output counts as on whenever this is above
        /// zero.
        /// </summary>
        private int _enabledCount;
        /// <summary>
        /// Set at the end of Start so OnEnable can tell the first activation apart from later
        /// re-enables.
        /// </summary>
        private bool _started;


        [Header("Output Triggers")]
        [SerializeField] private string _outputEnableTriggerName = "";
        [SerializeField] private string _outputEnableTriggerParameter = "";
        [SerializeField] private string _outputDisableTriggerName = "";
        [SerializeField] private string _outputDisableTriggerParameter = "";


        /// <summary>
        /// Builds the lookups once from the serialized inputs, skipping empty names. PostRestore
        /// repeats this work after a load.
        /// </summary>
        private void Awake()
        {
            for (int i=0; i<_inputs.Length; ++i)
            {
                if( !string.IsNullOrEmpty( _inputs[i].EnableTriggerName ) )
                {
                    _enableTriggerSpecLookup[ _inputs[i].EnableTriggerName ] = i;
                }
                if( !string.IsNullOrEmpty( _inputs[i].DisableTriggerName ) )
                {
                    _disableTriggerSpecLookup[ _inputs[i].DisableTriggerName ] = i;
                }
                if( !string.IsNullOrEmpty( _inputs[i].ToggleTriggerName ) )
                {
                    _toggleTriggerSpecLookup[ _inputs[i].ToggleTriggerName ] = i;
                }
            }
        }


        /// <summary>
        /// Registers a handler for every non-empty name and recomputes the count from scratch. For
        /// example, flags true, false, true give a count of 2. No output trigger is sent here.
        /// </summary>
        private void Start()
        {
            _enabledCount = 0;
			for (int i=0; i<_inputs.Length; ++i)
			{
				if( !string.IsNullOrEmpty( _inputs[i].EnableTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].EnableTriggerName, OnEnableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].DisableTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].DisableTriggerName, OnDisableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].ToggleTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].ToggleTriggerName, OnToggleTrigger );
				}
				if (_inputs[i].StartsEnabled) { ++_enabledCount; }
			}
            _started = true;
        }


        /// <summary>
        /// Unity calls OnEnable before Start on first activation, so this returns until Start has
        /// run, which avoids registering twice. On later enables it restores the handlers that
        /// OnDisable removed.
        /// </summary>
        private void OnEnable()
        {
            if (!_started) { return; }
			for (int i=0; i<_inputs.Length; ++i)
			{
				if( !string.IsNullOrEmpty( _inputs[i].EnableTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].EnableTriggerName, OnEnableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].DisableTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].DisableTriggerName, OnDisableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].ToggleTriggerName ) )
				{
                    TriggerSystem.instance.RegisterTriggerHandler( _inputs[i].ToggleTriggerName, OnToggleTrigger );
				}
			}
        }


        /// <summary>
        /// Broadcasts the current output state. The enable trigger is sent if any input is on,
        /// otherwise the disable trigger is sent; each is sent only if its name is set.
        /// </summary>
        private void LevelReady()
        {
			if (_enabledCount > 0)
			{
				if( !string.IsNullOrEmpty( _outputEnableTriggerName ) )
				{
					TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputEnableTriggerName, _outputEnableTriggerParameter );
				}
			}
			else
			{
				if( !string.IsNullOrEmpty( _outputDisableTriggerName ) )
				{
					TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputDisableTriggerName, _outputDisableTriggerParameter );
				}
			}
        }


        private void OnDisable()
        {
			for (int i=0; i<_inputs.Length; ++i)
			{
				if( !string.IsNullOrEmpty( _inputs[i].EnableTriggerName ) )
				{
                    TriggerSystem.instance.RemoveTriggerHandler( _inputs[i].EnableTriggerName, OnEnableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].DisableTriggerName ) )
				{
                    TriggerSystem.instance.RemoveTriggerHandler( _inputs[i].DisableTriggerName, OnDisableTrigger );
				}
				if( !string.IsNullOrEmpty( _inputs[i].ToggleTriggerName ) )
				{
                    TriggerSystem.instance.RemoveTriggerHandler( _inputs[i].ToggleTriggerName, OnToggleTrigger );
				}
			}
        }


        private void OnEnableTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
			int spec;
			// An enable for an input that is already on is ignored, so repeated enable triggers
			// cannot push the count past the number of inputs.
			if( _enableTriggerSpecLookup.TryGetValue( trigger, out spec ) && !_inputs[spec].StartsEnabled )
			{
				_inputs[spec].StartsEnabled = true;
				++_enabledCount;
				// Only the zero-to-one transition fires the output. With two inputs already on, a
				// third enable moves the count from 2 to 3 and sends nothing.
				if (_enabledCount == 1)
				{
					TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputEnableTriggerName, _outputEnableTriggerParameter );
				}
			}
        }


        private void OnDisableTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
			int spec;
			// A disable for an input that is already off is ignored, so the count cannot go below
			// zero.
			if( _disableTriggerSpecLookup.TryGetValue( trigger, out spec ) && _inputs[spec].StartsEnabled )
			{
				_inputs[spec].StartsEnabled = false;
				--_enabledCount;
				if (_enabledCount == 0)
				{
					TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputDisableTriggerName, _outputDisableTriggerParameter );
				}
			}
        }


        private void OnToggleTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
			int spec;
			if( _toggleTriggerSpecLookup.TryGetValue( trigger, out spec ) )
			{
                // The flip and the count change always move together: turning an input on adds one
                // and turning it off removes one. The same edge rules as the enable and disable
                // handlers then apply.
                bool newValue = !_inputs[ spec ].StartsEnabled;
				_inputs[spec].StartsEnabled = newValue;

				if (newValue)
				{
					++_enabledCount;
					if (_enabledCount == 1)
					{
						TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputEnableTriggerName, _outputEnableTriggerParameter );
					}
				}
				else
				{
					--_enabledCount;
					if (_enabledCount == 0)
					{
						TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputDisableTriggerName, _outputDisableTriggerParameter );
					}
				}
			}
        }


		[System.Serializable]
		private class SavedData
		{
			public TriggerSpec[] I;
			public string OET, OEP;
			public string ODT, ODP;
		}

        public int SaveVersion { get { return 1; } }

        public string Save()
        {
			// The live _inputs array goes into the payload and is serialized right away, so the
			// current flags are what gets written.
			var data = new SavedData() { I=_inputs, OET=_outputEnableTriggerName, OEP=_outputEnableTriggerParameter, ODT=_outputDisableTriggerName, ODP=_outputDisableTriggerParameter };
			return JsonUtility.ToJson(data);
        }

        public void Restore( int version, string json )
        {
			var data = JsonUtility.FromJson<SavedData>( json );
			_outputEnableTriggerName = data.OET;
			_outputEnableTriggerParameter = data.OEP;
			_outputDisableTriggerName = data.ODT;
			_outputDisableTriggerParameter = data.ODP;

			// Make a COPY of the saved data (so we don't share lists)
			_inputs = new TriggerSpec[ data.I.Length ];
			for (var i=0; i<_inputs.Length; ++i)
			{
				// Each spec is rebuilt field by field from the deserialized data.
				_inputs[i] = new TriggerSpec()
				{
					EnableTriggerName = data.I[i].EnableTriggerName,
					DisableTriggerName = data.I[i].DisableTriggerName,
					ToggleTriggerName = data.I[i].ToggleTriggerName,
					StartsEnabled = data.I[i].StartsEnabled,
				};
			}
        }

        /// <summary>
        /// Clears the maps first so names from the pre-load setup do not linger, then re-indexes
        /// the restored inputs and recounts the flags. It neither fires an output nor touches the
        /// handler registrations.
        /// </summary>
        public void PostRestore()
        {
            _enableTriggerSpecLookup.Clear();
            _disableTriggerSpecLookup.Clear();
            _toggleTriggerSpecLookup.Clear();

			_enabledCount = 0;
			for (int i=0; i<_inputs.Length; ++i)
            {
                if( !string.IsNullOrEmpty( _inputs[i].EnableTriggerName ) )
                {
                    _enableTriggerSpecLookup[ _inputs[i].EnableTriggerName ] = i;
                }
                if( !string.IsNullOrEmpty( _inputs[i].DisableTriggerName ) )
                {
                    _disableTriggerSpecLookup[ _inputs[i].DisableTriggerName ] = i;
                }
                if( !string.IsNullOrEmpty( _inputs[i].ToggleTriggerName ) )
                {
                    _toggleTriggerSpecLookup[ _inputs[i].ToggleTriggerName ] = i;
                }
				if (_inputs[i].StartsEnabled) { ++_enabledCount; }
            }
        }
    }
}
