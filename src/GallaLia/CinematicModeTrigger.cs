/*
 * Switches the player into and out of a cinematic state on named trigger events. The start trigger
 * freezes the player, restricts movement and makes the player invincible, and the end trigger
 * undoes all three. Handlers are registered in Start, removed in OnDisable and registered again by
 * OnEnable once Start has run. Empty trigger names register nothing.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace GallaLia
{
    public class CinematicModeTrigger : MonoBehaviour
    {
        
        [SerializeField]
        [Tooltip("The trigger that turns on cinematic mode")]
        private string _startTrigger = "";
        
        [SerializeField]
        [Tooltip("The trigger that turns off cinematic mode")]
        private string _endTrigger = "";
        
        /// <summary>
        /// Guards OnEnable so the first enable, which Unity runs before Start, does not register
        /// the handlers a second time.
        /// </summary>
        private bool _started;

        // Start is called before the first frame update
        void Start()
        {
            _started = true;
            if (!string.IsNullOrEmpty(_startTrigger))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_startTrigger, OnStartTrigger);
            }
            if (!string.IsNullOrEmpty(_endTrigger))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_endTrigger, OnEndTrigger);
            }
        }

        private void OnEnable()
        {
            if (_started) Start();
        }

        private void OnDisable()
        {
            if (!string.IsNullOrEmpty(_startTrigger))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_startTrigger, OnStartTrigger);
            }

            if (!string.IsNullOrEmpty(_endTrigger))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_endTrigger, OnEndTrigger);
            }
        }

        void TurnOnCinematicMode()
        {
            Player player = GameplayManager.instance.Player;
            player.FreezeInPlace();
            player.RestrictMovement = true;
            player.CinematicInvincible = true;
        }
        
        /// <summary>
        /// Undoes each setting that TurnOnCinematicMode changed, so the two must be kept in step
        /// when either is extended.
        /// </summary>
        void TurnOffCinematicMode()
        {
            Player player = GameplayManager.instance.Player;
            player.Unfreeze();
            player.RestrictMovement = false;
            player.CinematicInvincible = false;
        }

        void OnStartTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            TurnOnCinematicMode();
        }
        
        void OnEndTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            TurnOffCinematicMode();
        }
    }
}
