/*
 * A toggle switch the player uses through its Interactable: Act flips _isOn, fires the on or off
 * trigger through TriggerSystem, plays the press sound and updates the animator. An optional
 * Powered component gates use, and PowerChanged re-activates or drops the interaction when power
 * changes while the player is in range. Its settings and state are saved as a comma-joined
 * key/value list whose keys are indices into SaveKeyLookup.
 */
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia {
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(Interactable))]
    public class SwitchBehavior : MonoBehaviour, ISavedComponent {

        [SerializeField] [FMODUnity.EventRef] string _pressSoundEvent;

        [SerializeField] string _triggerOnName;
        [SerializeField] string _triggerOnParameter;
        [SerializeField] string _triggerOffName;
        [SerializeField] string _triggerOffParameter;
        /// <summary>
        /// Starting state, shown on the animator in Start and persisted by Save.
        /// </summary>
        [SerializeField] bool _isOn = false;

        private Animator _animator;
        private Powered _powered;

        private bool _wantsInteraction = false;
        private bool _isInteracting = false;

        #region Save Support
        /// <summary>
        /// Replaces a known field name with its position in SaveKeyLookup, e.g. "_isOn" becomes
        /// "5"; names not in the list are returned unchanged.
        /// </summary>
        private static string EncodeKey(string key) {
            int keyIdx = SaveKeyLookup.IndexOf(key);
            if (keyIdx >= 0) { key = keyIdx.ToString(); }
            return key;
        }

        /// <summary>
        /// Order matters: saved keys are these indices, so inserting or reordering entries changes
        /// what existing saved data maps to.
        /// </summary>
        static readonly List<string> SaveKeyLookup = new List<string>() {
            "_pressSoundEvent",
            "_triggerOnName",
            "_triggerOnParameter",
            "_triggerOffName",
            "_triggerOffParameter",
            "_isOn"
        };

        public int SaveVersion => 1;

        public string Save() {
            var values = new List<string>(6);
            values.AddValue(EncodeKey("_pressSoundEvent"), _pressSoundEvent);
            values.AddValue(EncodeKey("_triggerOnName"), _triggerOnName);
            values.AddValue(EncodeKey("_triggerOnParameter"), _triggerOnParameter);
            values.AddValue(EncodeKey("_triggerOffName"), _triggerOffName);
            values.AddValue(EncodeKey("_triggerOffParameter"), _triggerOffParameter);
            values.AddValue(EncodeKey("_isOn"), _isOn);

            return string.Join(",", values);
        }

        /// <summary>
        /// Each saved key is mapped back through SaveKeyLookup before the switch; names matching no
        /// case leave every field unchanged.
        /// </summary>
        public void Restore(int version, string data) {
            data.ProcessSavedValues(
                key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) => {
                    switch (key) {
                        case "_pressSoundEvent":
                            value.ParseValue(ref _pressSoundEvent);
                            break;
                        case "_triggerOnName":
                            value.ParseValue(ref _triggerOnName);
                            break;
                        case "_triggerOnParameter":
                            value.ParseValue(ref _triggerOnParameter);
                            break;
                        case "_triggerOffName":
                            value.ParseValue(ref _triggerOffName);
                            break;
                        case "_triggerOffParameter":
                            value.ParseValue(ref _triggerOffParameter);
                            break;
                        case "_isOn":
                            value.ParseValue(ref _isOn);
                            break;
                    }
                }
            );

        }

        public void PostRestore() {
        }
        #endregion

        private void Awake() {
            _animator = GetComponent<Animator>();

            var interactable = GetComponent<Interactable>();
            interactable.activate.AddListener(ActivateForActor);
            interactable.deactivate.AddListener(DeactivateForActor);
            // The center interaction calls Act; activate and deactivate show or hide the prompt
            // for the player.
            interactable.AddInteraction(Interactable.InteractionDirection.Center, Act);
            interactable.ShowOnSingleOption = false;

            _powered = GetComponent<Powered>();

            _wantsInteraction = false;
            _isInteracting = false;
        }

        private void Start() {
            // An empty off-trigger name falls back to the on-trigger name, so both directions fire
            // the same trigger with their own parameters.
            if (_triggerOffName.Length == 0) {
                _triggerOffName = _triggerOnName;
            }
            if (_powered != null) {
                // Both power events go to PowerChanged, which rereads HasPower instead of relying
                // on which event fired.
                _powered.PowerApplied.AddListener(PowerChanged);
                _powered.PowerRemoved.AddListener(PowerChanged);
                _animator.SetBool("Power", _powered.HasPower);
            } else {
                // Without a Powered component the switch counts as always powered.
                _animator.SetBool("Power", true);
            }
            
            _animator.SetBool("On", _isOn);
        }

        public void Act(GameObject actor, Interactable.InteractionDirection dir) {
            if (_powered != null && !_powered.HasPower) {
                return;
            }
            // Flipped first, so turning on from off picks the on trigger and parameter.
            _isOn = !_isOn;
            string triggerName = (_isOn) ? _triggerOnName : _triggerOffName;
            string triggerParam = (_isOn) ? _triggerOnParameter : _triggerOffParameter;
            TriggerSystem.instance.Trigger(actor, gameObject, triggerName, triggerParam);
            AudioManager.PlaySFX(_pressSoundEvent, 1.0f);
            _animator.SetBool("On", _isOn);
        }
        private void ActivateForActor(GameObject actor) {
            if (!actor.CompareTag("Player")) { return; }
            // Recorded before the power check so PowerChanged can activate the player once power
            // returns.
            _wantsInteraction = true;
            if (_powered != null && !_powered.HasPower) {
                return;
            }
            _isInteracting = true;
            GetComponent<Interactable>().BecomeActive(actor);
            _animator.SetBool("Activated", true);
        }

        private void DeactivateForActor(GameObject actor) {
            if (!actor.CompareTag("Player")) { return; }
            _wantsInteraction = false;
            if (_isInteracting) {
                _isInteracting = false;
                _animator.SetBool("Activated", false);
                GetComponent<Interactable>().BecomeInactive(actor);
            }
        }

        /// <summary>
        /// The event's actor is not used; the player is fetched from GameplayManager instead.
        /// </summary>
        private void PowerChanged(GameObject actor, GameObject source, string trigger) {
            _animator.SetBool("Power", _powered.HasPower);
            if (_powered.HasPower && _wantsInteraction) {
                ActivateForActor(GameplayManager.instance.Player.gameObject);
            } else if (!_powered.HasPower && _isInteracting) {
                // DeactivateForActor clears _wantsInteraction; restoring it keeps the player's
                // presence remembered, so power returning later re-activates the switch.
                bool wasWantingInteraction = _wantsInteraction;
                DeactivateForActor(GameplayManager.instance.Player.gameObject);
                _wantsInteraction = wasWantingInteraction;
            }
        }
    }
}
