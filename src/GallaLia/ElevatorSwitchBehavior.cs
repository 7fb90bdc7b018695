/*
 * A call button for one elevator floor. When powered and pressed, it summons the attached elevator
 * to its floor, plays a sound, fires the "Hit" animation and withdraws its own interaction. It
 * listens to the elevator's arrived callback to settle its animation, and player proximity
 * (_inRange) plus power events decide when the button is offered. Act, ElevatorArrived and
 * ActivateSwitch all read AttachedElevator, so AttachElevator has to run before player or power
 * events reach them. Only the configured name and floor are saved.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(Interactable))]
    [RequireComponent(typeof(Powered))]
    public class ElevatorSwitchBehavior : MonoBehaviour, ISavedComponent
    {
        // The elevator attached to this switch
        ElevatorBehavior AttachedElevator;

        [Header("Instance Properties")]

        [SerializeField, Tooltip("The name of the elevator connected to the switch.")]
        private string _name = "";

        [SerializeField, Tooltip("The floor number where the elevator will go when called")]
        private int _floor = -1;

        [Header("Audio")]
        [EventRef]
        public string pressSoundEvent;

        public string ElevatorName
        {
            get
            {
                return _name;
            }
        }

        public int SwitchFloor
        {
            get
            {
                return _floor;
            }
        }
        private Animator _animator;
        private bool _inRange = false;
        private Powered _powered;

        // Initialize
        private void Awake()
        {
            _animator = GetComponent<Animator>();

            var interactable = GetComponent<Interactable>();
            interactable.activate.AddListener(this.ActivateForActor);
            interactable.deactivate.AddListener(this.DeactivateForActor);
            // Only the Center direction is registered, and with ShowOnSingleOption false that
            // single option is not shown by itself.
            interactable.AddInteraction(Interactable.InteractionDirection.Center, this.Act);
            interactable.ShowOnSingleOption = false;
            
            _powered = GetComponent<Powered>();
            _powered.PowerApplied.AddListener(this.PowerApplied);
            _powered.PowerRemoved.AddListener(this.PowerRemoved);
        }

        // Set Up Animator
        private void Start()
        {
            // The field defaults (empty name, floor -1) mean the switch was never configured. This
            // is only logged, and the switch stays wired up.
            if (_name.Equals("") || _floor < 0)
            {
                Debug.LogErrorFormat("There is no elevator attached to this elevator switch: {0}", this.name);
            }

            _animator.SetBool("Activated", false);
        }

        // Attach an elevator to this button
        public void AttachElevator(ElevatorBehavior elevator)
        {
            // Unsubscribing from the previous elevator means a re-attach leaves a single arrived
            // subscription, not a second handler on the old elevator.
            if (AttachedElevator != null)
            {
                AttachedElevator.arrived -= ElevatorArrived;
            }

            AttachedElevator = elevator;
            elevator.arrived += ElevatorArrived;
        }

        // If the player opened the button, summon the elevator and start animation
        public void Act(GameObject actor, Interactable.InteractionDirection dir)
        {
            if (!_powered.HasPower)
            {
                return;
            }

            // If the elevator already reports this floor, the press does nothing: no sound, no
            // animation, and the button stays active.
            if (AttachedElevator.CurrentFloor != _floor)
            {
                AudioManager.PlaySFX(pressSoundEvent, gameObject);
                AttachedElevator.SummonElevator(_floor, 0.0f);
                _animator.SetTrigger("Hit");

                // Disable the button we used
                this.GetComponent<Interactable>().BecomeInactive(GameplayManager.instance.Player.gameObject);
            }
        }

        // If we are the target floor, ready the elevator to pick up the player
        // Otherwise, keep the button unpressed
        public void ElevatorArrived()
        {
            // An arrival at this floor clears Activated and plays Arrive, but only while powered.
            // An arrival elsewhere drops any queued Arrive trigger so it cannot play later.
            if (AttachedElevator.CurrentFloor == _floor)
            {
                if (this._powered.HasPower)
                {
                    _animator.SetBool("Activated", false);
                    _animator.SetTrigger("Arrive");
                    return;
                }
            }
            else
            {
                _animator.ResetTrigger("Arrive");
            }
        }

        // Allow only this switch
        private void ActivateSwitch()
        {
            // All three must hold: elevator elsewhere, power on and player in range. For example,
            // power returning while the player is away leaves the button idle until
            // ActivateForActor runs.
            if (AttachedElevator.CurrentFloor != _floor && _powered.HasPower && _inRange)
            {
                _animator.ResetTrigger("Arrive");
                _animator.SetBool("Activated", true);

                // Enable interaction to allow calling this switch
                this.GetComponent<Interactable>().BecomeActive(GameplayManager.instance.Player.gameObject);
            }
        }

        // Disallow interaction to avoid softlock
        private void DeactivateSwitch()
        {
            // Out of range there is nothing to undo, so losing power while the player is away
            // leaves the animator untouched.
            if (_inRange)
            {
                _animator.ResetTrigger("Arrive");
                _animator.SetBool("Activated", false);

                // Disable interaction to avoid softlock
                this.GetComponent<Interactable>().BecomeInactive(GameplayManager.instance.Player.gameObject);
            }
        }

        private void ActivateForActor(GameObject actor)
        {
            if (actor.CompareTag("Player"))
            {
                _inRange = true;
                this.ActivateSwitch();
            }
        }

        private void DeactivateForActor(GameObject actor)
        {
            if (actor.CompareTag("Player"))
            {
                // DeactivateSwitch runs before _inRange is cleared, because it only acts while
                // _inRange is still true.
                this.DeactivateSwitch();
                _inRange = false;
            }
        }

        // Fix this switch if it is broken
        private void PowerApplied(GameObject actor, GameObject source, string trigger)
        {
            // Power events reuse the proximity checks, so restoring power re-enables the button
            // only if the player is nearby.
            this.ActivateSwitch();
        }

        // Break this switch if it is functional
        private void PowerRemoved(GameObject actor, GameObject source, string trigger)
        {
            this.DeactivateSwitch();
        }

        // Savedata struct to save space
        [System.Serializable]
        public class SaveData
        {
            /// <summary>
            /// One-letter names keep the JSON short: N is the elevator name and F is the floor.
            /// </summary>
            public string N;
            public int F;
        }

        public int SaveVersion => 1;

        public string Save()
        {
            var saveState = new SaveData
            {
                N = _name,
                F = _floor,
            };

            return JsonUtility.ToJson(saveState);
        }

        public void Restore(int version, string data)
        {
            // The version is ignored. Both fields are overwritten from the JSON, and
            // AttachedElevator is left as it was.
            var state = JsonUtility.FromJson<SaveData>(data);
            _name = state.N;
            _floor = state.F;
        }

        public void PostRestore()
        {
        }
    }
}
