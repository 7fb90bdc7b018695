/*
 * Relays a trigger after a delay. While its Powered component has power, an incoming trigger with
 * a matching parameter starts a coroutine that counts the delay down frame by frame, then emits
 * the output trigger from this object. A new matching trigger during a countdown restarts it, and
 * one-shot mode ignores every trigger after the first accepted one. The pending state and
 * remaining delay are saved, so Start can resume a countdown that was running at save time.
 */
using System;
using System.Collections;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia {
    [RequireComponent(typeof(Powered))]
    public class DelayedTrigger : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("Emitted trigger")]
        private string _outputTriggerName = "";

        [SerializeField]
        private string _outputTriggerParameter = "";

        [SerializeField]
        [Tooltip("Trigger delay in seconds")]
        private float _triggerDelay = 1.0f;

        [Header("Input Trigger")]
        [Tooltip("Received Trigger")]
        [SerializeField]
        private string _inputTriggerName = "";
        [SerializeField]
        private string _inputTriggerParameter = "";

        [Header("Other parameters")]
        [SerializeField]
        [Tooltip("Does this only fire once?")]
        private bool _oneShot = false;

        private Powered _powered;
        /// <summary>
        /// Set on the first accepted trigger and never cleared. In one-shot mode it therefore
        /// blocks all later triggers, including after a restore.
        /// </summary>
        public bool _triggered = false;
        /// <summary>
        /// Seconds left before the output fires. It is -1 before any trigger, and zero or below
        /// once a countdown has finished, so Start resumes nothing in either case.
        /// </summary>
        private float _delayRemaining = -1;
        private bool _started = false;

        void Awake()
        {
            _powered = GetComponent<Powered>();
        }

        void Start()
        {
            // Register only if trigger name is not null
            if (!string.IsNullOrEmpty(_inputTriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_inputTriggerName, OnReceiveTrigger);
            }
            _started = true;

            // Resume a delay that was pending when saved
            if (_triggered && _delayRemaining > 0)
            {
                StartCoroutine(SendTriggerOnDelay());
            }
        }

        /// <summary>
        /// Re-registers directly instead of calling Start, so re-enabling does not start a second
        /// resume coroutine.
        /// </summary>
        private void OnEnable()
        {
            if (_started && !string.IsNullOrEmpty(_inputTriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_inputTriggerName, OnReceiveTrigger);
            }
        }

        private void OnDisable()
        {
            if (!string.IsNullOrEmpty(_inputTriggerName))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_inputTriggerName, OnReceiveTrigger);
            }
        }

        void OnReceiveTrigger(GameObject actor, GameObject source, string trigger, object data)
        {     
            if (_powered.HasPower)
            {
                if (_oneShot)
                {
                    // We only handle the first trigger
                    if (_triggered)
                    {
                        return;
                    }
                }

                // An empty expected parameter accepts any data. Otherwise data must equal it, and
                // the cast requires data to be null or a string.
                if (string.IsNullOrEmpty(_inputTriggerParameter) || _inputTriggerParameter == (string)data)
                {

                    _triggered = true;
                    // A positive remaining delay means a countdown is running, so it is stopped
                    // and restarted from the full value. With a 1 second delay retriggered when
                    // 0.4 seconds remain, the output comes 1 second after the second trigger, not
                    // 0.4.
                    if (_delayRemaining > 0)
                    {
                        StopAllCoroutines();
                    }
                    _delayRemaining = _triggerDelay;
                    StartCoroutine(SendTriggerOnDelay());
                }
            }
        }

        IEnumerator SendTriggerOnDelay()
        {
            // A zero or negative delay skips the countdown and fires at the end of the current
            // frame.
            if (_delayRemaining > 0)
            {
                while(_delayRemaining > 0)
                {
                    // wait until the next frame
                    yield return null;

                    // decrease our counter
                    _delayRemaining -= Time.deltaTime;
                }
            }
            else
            {
                // wait until the end of the frame and send the trigger
                yield return new WaitForEndOfFrame();
            }

            // send the output trigger
            TriggerSystem.instance.Trigger(gameObject, gameObject, _outputTriggerName, _outputTriggerParameter);
        }

        #region ISavedComponent implementation
        public int SaveVersion => 1;

        /// <summary>
        /// Saves _delayRemaining along with _triggered, so a countdown in progress continues from
        /// where it was after loading.
        /// </summary>
        public string Save()
        {
           SavedData savedData = new SavedData()
           {
               OTN = _outputTriggerName,
               OTP = _outputTriggerParameter,
               TD = _triggerDelay,
               ITN = _inputTriggerName,
               ITP = _inputTriggerParameter,
               OS = _oneShot,
               T = _triggered,
               DR = _delayRemaining
           };

           return JsonUtility.ToJson(savedData);
        }

        public void Restore(int version, string data)
        {
            SavedData savedData = JsonUtility.FromJson<SavedData>(data);
            _outputTriggerName = savedData.OTN;
            _outputTriggerParameter = savedData.OTP;
            _triggerDelay = savedData.TD;
            _inputTriggerName = savedData.ITN;
            _inputTriggerParameter = savedData.ITP;
            _oneShot = savedData.OS;
            _triggered = savedData.T;
            _delayRemaining = savedData.DR;
        }

        public void PostRestore()
        {
        }

        #endregion
        
        [Serializable]
        private class SavedData
        {
            public string OTN;

            public string OTP;

            public float TD;

            public string ITN;

            public string ITP;

            public bool OS;

            public bool T;

            public float DR;
        }
    }
}
