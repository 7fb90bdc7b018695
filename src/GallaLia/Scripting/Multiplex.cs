/*
 * Fans one received trigger out to a list of output triggers, but only while the attached Powered
 * component reports power. The input is checked against an optional parameter. Each output either
 * forwards the incoming payload or sends its own fixed parameter, with this object as both actor
 * and source. A one-shot flag blocks repeats after the first accepted trigger, and the fired state
 * is saved with the settings so it survives a restore.
 */
using System;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia.Scripting
{
    [RequireComponent(typeof(Powered))]
    public class Multiplex : MonoBehaviour, ISavedComponent
    {
        [Header("Input Trigger")]
        [Tooltip("Received Trigger")]
        [SerializeField]
        private string _inputTriggerName = "";

        [SerializeField]
        private string _inputTriggerParameter = "";

        [SerializeField]
        [Tooltip("Emitted triggers")]
        private OutputTriggerSpec[] _outputTriggers = new OutputTriggerSpec[0];

        [System.Serializable]
        public class OutputTriggerSpec
        {
            /// <summary>
            /// When true, the received payload is passed on and TriggerParameter is ignored.
            /// </summary>
            public bool UseInputParameter = false;
            public string TriggerName = "";
            public string TriggerParameter = "";
        }

        [Header("Other parameters")]
        [SerializeField]
        [Tooltip("Does this only fire once?")]
        private bool _oneShot;

        private Powered _powered;
        /// <summary>
        /// Set on every accepted trigger, but only checked when _oneShot is on.
        /// </summary>
        private bool _triggered;

        void Awake()
        {
            _powered = GetComponent<Powered>();
        }

        private bool _started;

        // Start is called before the first frame update
        void Start()
        {
            _started = true;
            if(string.IsNullOrEmpty(_inputTriggerName) == false)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_inputTriggerName, OnReceiveTrigger);
            }
        }

        void OnEnable()
        {
            // After the first Start, re-enabling registers the handler again by calling Start;
            // OnDisable removes it, so there is one registration while enabled.
            if (_started) Start();
        }

        void OnDisable()
        {
            if(string.IsNullOrEmpty(_inputTriggerName) == false)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_inputTriggerName, OnReceiveTrigger);
            }
        }

        void OnReceiveTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            // Triggers that arrive without power are dropped entirely and do not use up a
            // one-shot.
            if(_powered.HasPower)
            {
                if(_oneShot && _triggered)
                {
                    // Already done this, and only allowed once
                    return;
                }

                // An empty input parameter accepts anything; otherwise the payload cast to string
                // must match exactly.
                if(string.IsNullOrEmpty(_inputTriggerParameter) || _inputTriggerParameter == (string)data)
                {
                    _triggered = true;
                    for(int i=0; i<_outputTriggers.Length; ++i)
                    {
                        // Outputs with an empty name are skipped, so blank rows in the array emit
                        // nothing.
                        if(!string.IsNullOrEmpty(_outputTriggers[i].TriggerName))
                        {
                            TriggerSystem.instance.Trigger(gameObject, gameObject, _outputTriggers[i].TriggerName,
                                _outputTriggers[i].UseInputParameter ? data : _outputTriggers[i].TriggerParameter);
                        }
                    }
                }
            }
        }

        #region ISavedComponent interface

        public int SaveVersion => 1;

        public string Save()
        {
            SavedData save = new SavedData()
            {
                ITN = _inputTriggerName,
                ITP = _inputTriggerParameter,
                OT = _outputTriggers,
                OS = _oneShot,
                T = _triggered
            };

            return JsonUtility.ToJson(save);
        }

        public void Restore(int version, string data)
        {
            SavedData save = JsonUtility.FromJson<SavedData>(data);
            _inputTriggerName = save.ITN;
            _inputTriggerParameter = save.ITP;
            _outputTriggers = save.OT;
            _oneShot = save.OS;
            _triggered = save.T;
        }

        public void PostRestore()
        {            
        }

        [Serializable]
        private class SavedData
        {
            public string ITN;
            public string ITP;
            public OutputTriggerSpec[] OT;
            public bool OS;
            public bool T;
        }
        #endregion
    }

}
