/*
 * Switches from the game music to a category track when named triggers fire, and back again, but
 * only while the required Powered component has power. With no separate off trigger it runs in
 * toggle mode under one name; otherwise it registers distinct on and off handlers. Optional
 * parameter lists filter which trigger data strings may cause each switch. The _started flag lets
 * OnEnable register the handlers again after a disable without repeating the registration that
 * Start makes on first enable.
 */
using UnityEngine;

namespace GallaLia
{

    [RequireComponent(typeof(Powered))]
    public class MusicTrigger : MonoBehaviour
    {
        [Header("Instance Parameters")]
        [SerializeField]
        private string _musicCategory = "";

        [SerializeField]
        private string _triggerOnName = "";

        [SerializeField]
        private string _triggerOffName = "";

        [SerializeField]
        private string[] _triggerOnParameters = null;

        [SerializeField]
        private string[] _triggerOffParameters = null;

        private Powered _powered;
        /// <summary>
        /// True while the category music is playing; it decides which parameter filter applies and
        /// which way DoToggle goes.
        /// </summary>
        private bool _isActivated;
        private bool _started;

        void Awake()
        {
            _powered = GetComponent<Powered>();
        }

        private void OnEnable()
        {
            if (_started && !string.IsNullOrEmpty(_triggerOnName)) Start();
        }

        private void Start()
        {
            _started = true;
            // Toggle behaviour
            if (string.IsNullOrEmpty(_triggerOffName) || _triggerOffName == _triggerOnName)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_triggerOnName, OnTriggerToggle);
            }
            else
            {
                if (!string.IsNullOrEmpty(_triggerOnName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_triggerOnName, OnTriggerTurnOn);
                }
                if (!string.IsNullOrEmpty(_triggerOffName))
                {
                    TriggerSystem.instance.RegisterTriggerHandler(_triggerOffName, OnTriggerTurnOff);
                }
            }
        }

        private void OnDisable()
        {
            if (!string.IsNullOrEmpty(_triggerOnName))
            {
                // Toggle behaviour
                if (string.IsNullOrEmpty(_triggerOffName) || _triggerOffName == _triggerOnName)
                {
                    TriggerSystem.instance.RemoveTriggerHandler(_triggerOnName, OnTriggerToggle);
                }
                else
                {
                    if (!string.IsNullOrEmpty(_triggerOnName))
                    {
                        TriggerSystem.instance.RemoveTriggerHandler(_triggerOnName, OnTriggerTurnOn);
                    }
                    if (!string.IsNullOrEmpty(_triggerOffName))
                    {
                        TriggerSystem.instance.RemoveTriggerHandler(_triggerOffName, OnTriggerTurnOff);
                    }
                }
            }
        }

        void TurnOn()
        {
            _isActivated = true;
            // Both general tracks are stopped before the category starts, so only the category
            // plays.
            AudioManager.StopMusic("Game Music", true);
            AudioManager.StopMusic("Intro Music", true);
            AudioManager.StartMusic(_musicCategory);
        }

        void TurnOff()
        {
            _isActivated = false;
            AudioManager.StopMusic(_musicCategory, true);
            AudioManager.StartMusic("Game Music");
        }

        void DoToggle(string param)
        {
            // A null filter accepts any parameter; an array, even an empty one, must contain the
            // exact trigger data string. Example: _triggerOnParameters of {"door"} while inactive
            // ignores data "lift" and turns the music on for "door".
            var paramFilter = _isActivated ? _triggerOffParameters : _triggerOnParameters;

            if (paramFilter != null)
            {
                bool found = false;
                for (int i = 0; i < paramFilter.Length; ++i)
                {
                    if (paramFilter[i] == param) found = true;
                }
                if (!found) return;
            }

            if (_isActivated)
            {
                TurnOff();
            }
            else
            {
                TurnOn();
            }
        }

        /// <summary>
        /// Separate-trigger mode: an on trigger is ignored while the music is already on, so only
        /// DoToggle's TurnOn path can run from here.
        /// </summary>
        void OnTriggerTurnOn(GameObject actor, GameObject source, string trigger, object data)
        {
            if (!_powered.HasPower) return;
            if (_isActivated) return;
            // Trigger data must be a string or null; any other type makes this cast throw.
            DoToggle((string)data);
        }

        void OnTriggerTurnOff(GameObject actor, GameObject source, string trigger, object data)
        {
            if (!_powered.HasPower) return;
            if (!_isActivated) return;
            DoToggle((string)data);
        }

        void OnTriggerToggle(GameObject actor, GameObject source, string trigger, object data)
        {
            // Toggle mode: each accepted trigger flips the music state, and triggers that arrive
            // without power are dropped, not queued.
            if (!_powered.HasPower) return;
            DoToggle((string)data);
        }

    }

}
