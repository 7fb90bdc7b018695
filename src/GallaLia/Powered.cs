/*
 * Tracks whether a machine has power and changes it from named triggers or from code. Start
 * registers one handler for each non-empty trigger name (toggle, on, off), and OnDisable removes
 * them. Once Start has run, OnEnable registers them again, since Unity calls OnEnable before the
 * first Start. Each real change of state raises PowerApplied or PowerRemoved, and other components
 * such as MusicTrigger read HasPower to gate their own handlers. Save writes the state and the
 * trigger names as comma-joined tokens with short index keys, and Restore maps the keys back
 * through the same list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using GallaLia.Data;

namespace GallaLia
{
    public class Powered : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("Does the machine start with power supplied?")]
        private bool _hasPower = true;
        [SerializeField]
        [Tooltip("A trigger event that will toggle power state.")]
        private string _toggleTrigger = "";
        [SerializeField]
        [Tooltip("A trigger event that will turn power on.")]
        private string _enableTrigger = "";
        [SerializeField]
        [Tooltip("A trigger event that will turn power off.")]
        private string _disableTrigger = "";

        [Header("Events")]
        public PowerEvent PowerApplied;
        public PowerEvent PowerRemoved;

        public bool HasPower { get { return _hasPower; } }

        private bool _started;

        [System.Serializable]
        public class PowerEvent : UnityEvent<GameObject, GameObject, string> {}

        // Use this for initialization
        void Start()
        {
            if (_toggleTrigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_toggleTrigger, OnTriggerPowerToggle);
            }
            if (_enableTrigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_enableTrigger, OnTriggerPowerOn);
            }
            if (_disableTrigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_disableTrigger, OnTriggerPowerOff);
            }
            _started = true;
        }

        private void OnEnable()
        {
            if (_started) Start();
        }

        private void OnDisable()
        {
            if (_toggleTrigger == null) return;
            if (_toggleTrigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_toggleTrigger, OnTriggerPowerToggle);
            }
            if (_enableTrigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_enableTrigger, OnTriggerPowerOn);
            }
            if (_disableTrigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_disableTrigger, OnTriggerPowerOff);
            }
        }

        public void SetHasPower(bool hasPower)
        {
            // Returns early when the state is unchanged, so events fire only on a real change; the
            // component's own object is passed as both actor and source, with an empty trigger
            // name.
            if (_hasPower == hasPower) return;

            _hasPower = hasPower;
            if (_hasPower)
            {
                PowerApplied.Invoke(gameObject, gameObject, "");
            }
            else
            {
                PowerRemoved.Invoke(gameObject, gameObject, "");
            }
        }

        void OnTriggerPowerToggle(GameObject actor, GameObject source, string triggerName, object data)
        {
            // Unlike SetHasPower, the toggle always changes the state, so every toggle trigger
            // raises exactly one of the two events with the caller's actor, source and trigger
            // name.
            _hasPower = !_hasPower;
            if (_hasPower)
            {
                PowerApplied.Invoke(actor, source, triggerName);
            }
            else
            {
                PowerRemoved.Invoke(actor, source, triggerName);
            }
        }

        void OnTriggerPowerOn(GameObject actor, GameObject source, string triggerName, object data)
        {
            // Repeated on triggers while powered do nothing, so PowerApplied is never raised twice
            // in a row from here.
            if (!_hasPower)
            {
                _hasPower = true;
                PowerApplied.Invoke(actor, source, triggerName);
            }
        }

        void OnTriggerPowerOff(GameObject actor, GameObject source, string triggerName, object data)
        {
            if (_hasPower)
            {
                _hasPower = false;
                PowerRemoved.Invoke(actor, source, triggerName);
            }
        }

        static string TranslateKey(string key)
        {
            // Replaces a known field name with its position in SaveKeyLookup, so "_toggleTrigger"
            // becomes "1"; names that are not in the list pass through unchanged.
            var index = SaveKeyLookup.IndexOf(key);
            if (index >= 0) key = index.ToString();
            return key;
        }

        int ISavedComponent.SaveVersion { get { return 1; } }

        [System.Serializable]
        public class SaveData
        {
            public bool HasPower;
            public string ToggleTrigger;
            public string EnableTrigger;
            public string DisableTrigger;
        }

        string ISavedComponent.Save()
        {
            var tokens = new List<string>(4);
            SaveUtils.AddValue(TranslateKey("_hasPower"), _hasPower, ref tokens);
            SaveUtils.AddValue(TranslateKey("_toggleTrigger"), _toggleTrigger, ref tokens);
            SaveUtils.AddValue(TranslateKey("_enableTrigger"), _enableTrigger, ref tokens);
            SaveUtils.AddValue(TranslateKey("_disableTrigger"), _disableTrigger, ref tokens);
            // SaveUtils.AddValue builds the tokens from each key and value, and they are joined
            // with commas in field order.
            return string.Join(",", tokens);
        }

        void ISavedComponent.Restore(int version, string data)
        {
            // The switch matches full field names, so the key delegate must turn saved keys back
            // into those names through the same SaveKeyLookup; keys that match no case are
            // skipped.
            SaveUtils.ProcessSavedValues(data,
                key => { return SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup); },
                (key, value) => {
                    switch (key)
                    {
                        case "_hasPower": SaveUtils.ParseValue(ref _hasPower, value); break;
                        case "_toggleTrigger": SaveUtils.ParseValue(ref _toggleTrigger, value); break;
                        case "_enableTrigger": SaveUtils.ParseValue(ref _enableTrigger, value); break;
                        case "_disableTrigger": SaveUtils.ParseValue(ref _disableTrigger, value); break;
                    }
                }
            );
        }

        void ISavedComponent.PostRestore() { }

        /// <summary>
        /// The order of this list defines the saved short keys, so inserting or reordering entries
        /// changes which field an existing save's index keys restore into.
        /// </summary>
        static readonly List<string> SaveKeyLookup = new List<string>() {
            "_hasPower",
            "_toggleTrigger",
            "_enableTrigger",
            "_disableTrigger"
        };
    }
}
