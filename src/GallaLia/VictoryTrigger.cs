/*
 * Wins the game when a named trigger fires through TriggerSystem. It wins only once, and
 * optionally only when the trigger's data matches one of the required parameters. The handler is
 * registered in Start, re-registered on each later enable and removed on disable. Save stores the
 * trigger name, the required parameters and whether victory already fired, so a restored save does
 * not win again.
 */
using System.Collections;
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia {
    /// <summary>
    /// Behavior for trigger volumes to win the game
    /// </summary>
    public class VictoryTrigger : MonoBehaviour, ISavedComponent {

        /// <summary>
        /// Supports restoring behaviors to an earlier version to ensure saves can work even if new options are added later
        /// </summary>
        public int SaveVersion => 1;

        /// <summary>
        ///  IDs of parameters requires to enable this component
        ///  </summary>
        [SerializeField] string[] _requiredParameters;

        [Header("Audio")]
        [SerializeField] [FMODUnity.EventRef] string[] TriggerSoundEvents;

        [Header("Instance Parameters")]
        [SerializeField] private string _trigger = "";

        private bool _triggered = false;

        /// <summary>
        /// OnEnable runs before Start on first activation; this flag lets only Start register then,
        /// so the handler is not added twice.
        /// </summary>
        private bool _started = false;

        private void Start() {
            _started = true;
            // An empty trigger name leaves the component inert.
            if (_trigger.Length > 0) {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void OnEnable() {
            if (!_started || _trigger == null) { return; }
            if (_trigger.Length > 0) {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void OnDisable() {
            if (_trigger == null) { return; }
            if (_trigger.Length > 0) {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTrigger);
            }
        }

        private IEnumerator DoTrigger (string param) {
            if (_triggered) {
                yield break;
            }

            // A null or empty list accepts any data; otherwise the data must equal an entry, e.g.
            // ["a","b"] accepts "b" but not "c" or null.
            if (_requiredParameters != null && _requiredParameters.Length > 0) {
                // See if parameter matches
                bool foundParameter = false;
                for (int i = 0; i < _requiredParameters.Length; i++) {
                    if (_requiredParameters[i] == param) {
                        if (_requiredParameters.Length > 0) {
                            foundParameter = true;
                            break;
                        }
                    }
                }
                if (!foundParameter) {
                    yield break;
                }
            }

            // Set before the one-frame wait so a second trigger arriving meanwhile exits at the
            // first check and Win runs once.
            _triggered = true;
            yield return null;
            Debug.LogFormat("Calling Win()");
            GameplayManager.instance.Win();
        }

        private void OnTrigger(GameObject actor, GameObject source, string trigger, object data) {
            // The trigger data is cast to string; data of another type throws here, while null
            // reaches the parameter check.
            StartCoroutine(DoTrigger((string) data));
        }

        #region Save Support
        /// <summary>
        /// Turns a field name into its SaveKeyLookup index, e.g. "_triggered" becomes "2"; other
        /// names pass through.
        /// </summary>
        private static string TranslateKey(string key) {
            int keyIdx = SaveKeyLookup.IndexOf(key);
            if (keyIdx >= 0) { key = keyIdx.ToString(); }
            return key;
        }

        /// <summary>
        /// Keys are stored as positions in this list, so its order must stay as saved.
        /// </summary>
        static readonly List<string> SaveKeyLookup = new List<string>() {
            "_trigger",
            "_requiredParameters",
            "_triggered",
        };

        public string Save() {
            var values = new List<string>(16);
            values.AddValue(TranslateKey("_trigger"), _trigger);
            values.AddValue(TranslateKey("_requiredParameters"), _requiredParameters);
            values.AddValue(TranslateKey("_triggered"), _triggered);
            return string.Join(",", values);
        }

        public void Restore(int version, string data) {
            data.ProcessSavedValues(
                key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) => {
                    switch (key) {
                        case "_trigger":
                            value.ParseValue(ref _trigger);
                            break;
                        case "_requiredParameters":
                            value.ParseValue(ref _requiredParameters);
                            break;
                        // nameof(_triggered) is the string "_triggered", matching the literal used
                        // by the other cases.
                        case nameof(_triggered):
                            value.ParseValue(ref _triggered);
                            break;
                    }
                }
            );
        }

        public void PostRestore() {
        }
        #endregion
    }
}
