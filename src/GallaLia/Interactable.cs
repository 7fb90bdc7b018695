/*
 * A trigger zone through which actors interact with an object in up to five directions. Entering
 * the trigger makes an actor eligible and fires activate. BecomeActive then admits the actor and
 * registers Player-tagged actors with their Player. Only admitted actors have their Interact calls
 * passed to the calls registered for that direction. SetAsCurrent shows or hides the HUD prompt at
 * the display anchor; leaving the trigger hides it, fires deactivate and drops the actor from both
 * lists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
    public class Interactable : MonoBehaviour
    {
        public enum InteractionDirection
        {
            /// <summary>
            /// Count is not a direction; it sizes the per-direction arrays, so any new direction
            /// must go before it.
            /// </summary>
            Center, Up, Down, Left, Right, Count
        };

        //Interactable has a collection of functions, each sorted by Interaction direction
        private readonly InteractEvent[] interact = new InteractEvent[(int)InteractionDirection.Count];
        /// <summary>
        /// Directions with at least one call, in the order they were first added; exposed as
        /// InteractOptions.
        /// </summary>
        private readonly List<InteractionDirection> interactOptions = new List<InteractionDirection>((int)InteractionDirection.Count);
        /// <summary>
        /// Mirrors each event's listeners so RemoveInteraction can tell when a direction has none
        /// left.
        /// </summary>
        private readonly List<UnityAction<GameObject, InteractionDirection>>[] interactCalls = new List<UnityAction<GameObject, InteractionDirection>>[(int)InteractionDirection.Count];

        // the objects that are eligible for activating this interactable
        private readonly List<GameObject> _eligibleActors = new List<GameObject>();

        // the objects that have currently activated this interactable
        private readonly List<GameObject> _activeActors = new List<GameObject>();

        [SerializeField]
        public GameObject interactDisplayAnchor;

        [SerializeField]
        [Tooltip("Is the interaction automatic on entry (as with elevators bringing up the menu)")]
        public bool Automatic = false;

        public bool ShowOnSingleOption = false;

        public bool IsActiveFor(GameObject actor)
        {
            return _activeActors.Contains(actor);
        }

        public bool IsEligibleFor(GameObject actor)
        {
            return _eligibleActors.Contains(actor);
        }

        private void Start()
        {
            // With no anchor set, a child anchor is created two units above the object to hold the
            // prompt.
            if (interactDisplayAnchor == null)
            {
                interactDisplayAnchor = new GameObject(this.name + ": Interact Anchor");
                interactDisplayAnchor.transform.SetParent(this.transform, false);
                interactDisplayAnchor.transform.localPosition = new Vector3(0, 2, 0);
            }
        }

        public void Interact(GameObject actor, InteractionDirection dir)
        {
            // Calls from actors that were not made active are ignored, as are directions with
            // nothing registered.
            if (IsActiveFor(actor))
            {
                interact[(int)dir]?.Invoke(actor, dir);
            }
        }

        public List<InteractionDirection> InteractOptions => interactOptions;

        /// <summary>
        /// The event and list are created on first use. Adding the same call twice stores it twice
        /// in the list, and RemoveInteraction's RemoveAll drops every copy.
        /// </summary>
        public void AddInteraction(InteractionDirection dir, UnityAction<GameObject, InteractionDirection> call)
        {
            InteractEvent evt = interact[(int)dir];
            if (evt == null)
            {
                evt = new InteractEvent();
                interact[(int)dir] = evt;
            }
            evt.AddListener(call);
            if (interactCalls[(int)dir] == null)
                interactCalls[(int)dir] = new List<UnityAction<GameObject, InteractionDirection>>();
            interactCalls[(int)dir].Add(call);
            if (!interactOptions.Contains(dir))
                interactOptions.Add(dir);
        }

        public void RemoveInteraction(InteractionDirection dir, UnityAction<GameObject, InteractionDirection> call)
        {
            InteractEvent evt = interact[(int)dir];
            if (evt != null)
            {
                evt.RemoveListener(call);
            }
            interactCalls[(int)dir]?.RemoveAll(c => c == call);
            // A direction leaves InteractOptions once its list of calls is empty.
            if (interactOptions.Contains(dir) && (interactCalls[(int)dir] == null || interactCalls[(int)dir].Count == 0))
                interactOptions.Remove(dir);
        }

        public void BecomeActive(GameObject actor)
        {
            if (_activeActors.Contains(actor))
                return;

            // Only actors already inside the trigger can become active.
            if (!_eligibleActors.Contains(actor))
                return;

            _activeActors.Add(actor);
            if (actor.CompareTag("Player"))
            {
                var player = actor.GetComponent<Player>();
                // Player-tagged actors must carry a Player component, which is told about this
                // interactable.
                player.AddInteractable(this);
            }
        }

        public void BecomeInactive(GameObject actor)
        {
            if (!_activeActors.Contains(actor))
                return;

            if (actor.CompareTag("Player"))
            {
                var player = actor.GetComponent<Player>();
                player.RemoveInteractable(this);
            }

            _activeActors.Remove(actor);
        }

        public void SetAsCurrent(GameObject actor, bool isCurrent)
        {
            if (!IsEligibleFor(actor)) return;
            // Automatic interactables never show a prompt. Only a change of state touches the UI,
            // and _isCurrent is a single flag shared by all actors.
            if (!Automatic)
            {
                if (_isCurrent && !isCurrent)
                {
                    if (GameplayManager.instance == null)
                    {
                        Debug.LogError("GameplayManager is null");
                        return;
                    }
                    
                    if(GameplayManager.instance.UI == null)
                    {
                        Debug.LogError("GameplayManager.UI is null");
                        return;
                    }

                    GameplayManager.instance.UI.RemoveInteractOption(interactDisplayAnchor);
                }
                else if (!_isCurrent && isCurrent)
                {
                    GameplayManager.instance.UI.ShowInteractOption(interactDisplayAnchor);
                }
            }

            _isCurrent = isCurrent;

        }

        public ActivateEvent activate = new ActivateEvent();
        public ActivateEvent deactivate = new ActivateEvent();

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Trigger callbacks also reach disabled components, so this keeps a disabled
            // interactable from gaining actors; exits are still handled.
            if (!enabled) return;
            // An actor that is already eligible does not fire activate again.
            if (!IsEligibleFor(other.gameObject))
            {
                _eligibleActors.Add(other.gameObject);
                activate.Invoke(other.gameObject);
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (IsEligibleFor(other.gameObject))
            {
                // Hides the prompt before the actor is removed, since SetAsCurrent ignores actors
                // that are no longer eligible.
                SetAsCurrent(other.gameObject, false);
                deactivate.Invoke(other.gameObject);

                _eligibleActors.Remove(other.gameObject);
                _activeActors.Remove(other.gameObject);
            }
        }

        /// <summary>
        /// Concrete subclasses of the generic UnityEvent types, used for activate, deactivate and
        /// the per-direction events.
        /// </summary>
        public class ActivateEvent : UnityEvent<GameObject> { };
        public class InteractEvent : UnityEvent<GameObject, InteractionDirection> { }

        private bool _isCurrent = false;
    }
}
