/*
 * Combines several trigger-driven inputs into one AND output: it fires an output enable trigger
 * when every input becomes enabled, and an output disable trigger when that full set is broken.
 * Each input's StartsEnabled field holds its live on/off state, and _enabledCount caches how many
 * are on, so handlers compare that count with the input total instead of scanning again. Awake
 * builds name-to-index lookups, Start registers the handlers and counts the starting inputs, and
 * OnEnable and OnDisable add and remove the handlers. Save writes the inputs with their current
 * states; Restore rebuilds them, and PostRestore must then rebuild the lookups and the count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{

    public class PoweredLogicAND : MonoBehaviour, ISavedComponent
    {

        [Header("Source Triggers")]
        [SerializeField]
        private TriggerSpec[] _inputs;

        [Header("Output Triggers")]
        [SerializeField]
        private string _outputEnableTriggerName = "";

        [SerializeField]
        private string _outputEnableTriggerParameter = "";

        [SerializeField]
        private string _outputDisableTriggerName = "";

        [SerializeField]
        private string _outputDisableTriggerParameter = "";

        /// <summary>
        /// These map trigger names to input indices; if two inputs share a name, the later index
        /// wins, so only that input reacts.
        /// </summary>
        private Dictionary<string, int> _enableTriggerSpecLookup = new Dictionary<string, int>();
        private Dictionary<string, int> _disableTriggerSpecLookup = new Dictionary<string, int>();
        private Dictionary<string, int> _toggleTriggerSpecLookup = new Dictionary<string, int>();

        /// <summary>
        /// Number of inputs whose StartsEnabled is true; it must stay in step with the array, so
        /// every handler changes it only together with a flag flip.
        /// </summary>
        private int _enabledCount;
        private bool _started;

        void Awake()
        {
            _enabledCount = 0;
            // The lookups are filled here, before Start registers any handler, because the
            // handlers need them to find the input index.
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (!string.IsNullOrEmpty(_inputs[i].EnableTriggerName))
                {
                    _enableTriggerSpecLookup[_inputs[i].EnableTriggerName] = i;
                }
                if (!string.IsNullOrEmpty(_inputs[i].DisableTriggerName))
                {
                    _disableTriggerSpecLookup[_inputs[i].DisableTriggerName] = i;
                }
                if (!string.IsNullOrEmpty(_inputs[i].ToggleTriggerName))
                {
                    _toggleTriggerSpecLookup[_inputs[i].ToggleTriggerName] = i;
                }
            }
        }

        // Use this for initialization
        void Start()
        {
            // Counted here after Awake has reset it, so the count reflects the inspector or
            // restored starting states.
            _enabledCount = 0;
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (!string.IsNullOrEmpty(_inputs[i].EnableTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].EnableTriggerName, OnEnableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].DisableTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].DisableTriggerName, OnDisableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].ToggleTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].ToggleTriggerName, OnToggleTrigger);
                }
                if (_inputs[i].StartsEnabled)
                {
                    _enabledCount++;
                }
            }
            _started = true;
        }

        void OnEnable()
        {
            // Skips the first enable, which Unity runs before Start, because Start does this
            // registration itself.
            if (!_started) { return; }
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (!string.IsNullOrEmpty(_inputs[i].EnableTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].EnableTriggerName, OnEnableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].DisableTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].DisableTriggerName, OnDisableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].ToggleTriggerName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_inputs[i].ToggleTriggerName, OnToggleTrigger);
                }
            }
        }

        void LevelReady()
        {
            // Recounts from the flags and always emits one output, enable or disable, so listeners
            // learn the current state even if nothing changed. With no inputs, the count 0 equals
            // the length 0, so the enable output fires.
            _enabledCount = 0;
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (_inputs[i].StartsEnabled)
                {
                    _enabledCount++;
                }
            }

            if (_enabledCount == _inputs.Length)
            {
                if (!string.IsNullOrEmpty(_outputEnableTriggerName))
                {
                    TriggerSystem.instance.Trigger(
                        gameObject,
                        gameObject,
                        _outputEnableTriggerName,
                        _outputEnableTriggerParameter
                    );
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(_outputDisableTriggerName))
                {
                    TriggerSystem.instance.Trigger(
                        gameObject,
                        gameObject,
                        _outputDisableTriggerName,
                        _outputDisableTriggerParameter
                    );
                }
            }
        }

        /// <summary>
        /// Removes the same names that Start and OnEnable add, so a disabled component receives no
        /// trigger calls.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (!string.IsNullOrEmpty(_inputs[i].EnableTriggerName))
                {
                    TriggerSystem.instance.RemoveTriggerHandler(_inputs[i].EnableTriggerName, OnEnableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].DisableTriggerName))
                {
                    TriggerSystem.instance.RemoveTriggerHandler(_inputs[i].DisableTriggerName, OnDisableTrigger);
                }
                if (!string.IsNullOrEmpty(_inputs[i].ToggleTriggerName))
                {
                    TriggerSystem.instance.RemoveTriggerHandler(_inputs[i].ToggleTriggerName, OnToggleTrigger);
                }
            }
        }

        void OnEnableTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            int index;
            // The trigger name passed in selects the input, because one handler serves every
            // enable name.
            if (_enableTriggerSpecLookup.TryGetValue(trigger, out index))
            {
                // Inputs that are already enabled are ignored, so repeated enable triggers neither
                // push the count past the total nor fire the output again.
                if (!_inputs[index].StartsEnabled)
                {
                    _inputs[index].StartsEnabled = true;
                    _enabledCount++;
                    // Example: three inputs with two on; enabling the third makes the count 3,
                    // equal to the length, so the enable output fires once.
                    if (_enabledCount == _inputs.Length)
                    {
                        if (!string.IsNullOrEmpty(_outputEnableTriggerName))
                        {
                            TriggerSystem.instance.Trigger(
                                gameObject,
                                gameObject,
                                _outputEnableTriggerName,
                                _outputEnableTriggerParameter
                            );
                        }
                    }
                }
            }
        }

        void OnDisableTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            int index;
            if (_disableTriggerSpecLookup.TryGetValue(trigger, out index))
            {
                if (_inputs[index].StartsEnabled)
                {
                    // This is checked before the decrement, so the disable output fires only when
                    // the full set is broken, as with 3 of 3 dropping to 2, not when 2 drops to 1.
                    bool prevWasEnabled = _enabledCount == _inputs.Length;
                    _inputs[index].StartsEnabled = false;
                    _enabledCount--;
                    if (prevWasEnabled)
                    {
                        if (!string.IsNullOrEmpty(_outputDisableTriggerName))
                        {
                            TriggerSystem.instance.Trigger(
                                gameObject,
                                gameObject,
                                _outputDisableTriggerName,
                                _outputDisableTriggerParameter
                            );
                        }
                    }
                }
            }
        }

        void OnToggleTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            int index;
            if (_toggleTriggerSpecLookup.TryGetValue(trigger, out index))
            {
                // Flips the input in either direction, so the count always moves by one and stays
                // in step with the flags.
                var enable = !_inputs[index].StartsEnabled;
                _inputs[index].StartsEnabled = enable;
                if (enable)
                {
                    _enabledCount++;
                    if (_enabledCount == _inputs.Length)
                    {
                        TriggerSystem.instance.Trigger(
                            gameObject,
                            gameObject,
                            _outputEnableTriggerName,
                            _outputEnableTriggerParameter
                        );
                    }
                }
                else
                {
                    _enabledCount--;
                    // After the decrement, a count of the length minus one means the inputs were
                    // just at the full set, the same condition as prevWasEnabled in
                    // OnDisableTrigger.
                    if (_enabledCount == (_inputs.Length - 1))
                    {
                        TriggerSystem.instance.Trigger(
                            gameObject,
                            gameObject,
                            _outputDisableTriggerName,
                            _outputDisableTriggerParameter
                        );
                    }
                }
            }
        }

        [System.Serializable]
        public class TriggerSpec
        {
            /// <summary>
            /// Read as the starting state from the inspector but overwritten by the handlers, so
            /// saves record each input's current state.
            /// </summary>
            public bool StartsEnabled;
            public string EnableTriggerName = "";
            public string DisableTriggerName = "";
            public string ToggleTriggerName = "";
        }

        [System.Serializable]
        private class SavedData
        {
            public TriggerSpec[] I;
            public string OET;
            public string OEP;
            public string ODT;
            public string ODP;
        }

        int ISavedComponent.SaveVersion { get { return 1; } }

        string ISavedComponent.Save()
        {
            // The inputs array is passed to JsonUtility directly, so each input's current
            // StartsEnabled goes into the save.
            return JsonUtility.ToJson(new SavedData
            {
                I = _inputs,
                OET = _outputEnableTriggerName,
                OEP = _outputEnableTriggerParameter,
                ODT = _outputDisableTriggerName,
                ODP = _outputDisableTriggerParameter
            });
        }

        void ISavedComponent.Restore(int version, string data)
        {
            var savedData = JsonUtility.FromJson<SavedData>(data);
            _outputEnableTriggerName = savedData.OET;
            _outputEnableTriggerParameter = savedData.OEP;
            _outputDisableTriggerName = savedData.ODT;
            _outputDisableTriggerParameter = savedData.ODP;
            // Builds new TriggerSpec objects from the parsed data; the lookups and _enabledCount
            // still describe the old inputs until PostRestore runs.
            _inputs = new TriggerSpec[savedData.I.Length];
            for (int i = 0; i < savedData.I.Length; ++i)
            {
                _inputs[i] = new TriggerSpec
                {
                    EnableTriggerName = savedData.I[i].EnableTriggerName,
                    DisableTriggerName = savedData.I[i].DisableTriggerName,
                    ToggleTriggerName = savedData.I[i].ToggleTriggerName,
                    StartsEnabled = savedData.I[i].StartsEnabled,
                };
            }
        }

        void ISavedComponent.PostRestore() {
            // Clearing first keeps names from the inputs before the restore from mapping to
            // indices that may no longer exist; the loop then recounts enabled inputs the same way
            // Start does.
            _enableTriggerSpecLookup.Clear();
            _disableTriggerSpecLookup.Clear();
            _toggleTriggerSpecLookup.Clear();
            _enabledCount = 0;
            for (int i = 0; i < _inputs.Length; ++i)
            {
                if (!string.IsNullOrEmpty(_inputs[i].EnableTriggerName))
                {
                    _enableTriggerSpecLookup[_inputs[i].EnableTriggerName] = i;
                }
                if (!string.IsNullOrEmpty(_inputs[i].DisableTriggerName))
                {
                    _disableTriggerSpecLookup[_inputs[i].DisableTriggerName] = i;
                }
                if (!string.IsNullOrEmpty(_inputs[i].ToggleTriggerName))
                {
                    _toggleTriggerSpecLookup[_inputs[i].ToggleTriggerName] = i;
                }
                if (_inputs[i].StartsEnabled)
                {
                    _enabledCount++;
                }
            }
        }

    }
    
}
