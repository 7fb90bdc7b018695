/*
 * Starts a named timeline from a named bundle through the timeline manager whenever a given
 * trigger fires. The handler is registered only when the trigger, timeline and bundle names are
 * all non-empty. OnDisable checks the same three names, so removal matches what Start registered.
 */
using UnityEngine;

namespace GallaLia {
    public class CutsceneTrigger : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The trigger that starts the cutscene")]
        private string _trigger = "";
        
        [SerializeField]
        [Tooltip("Timeline bundle name")]
        private string _timelineBundle;
        
        [SerializeField]
        [Tooltip("Timeline name")]
        private string _timeline;
        
        /// <summary>
        /// Lets OnEnable re-register after a disable. It stays false until Start has run, so the
        /// first enable leaves registration to Start.
        /// </summary>
        private bool _started;

        // Start is called before the first frame update
        void Start()
        {
            if (!string.IsNullOrEmpty(_trigger) && !string.IsNullOrEmpty(_timeline) && !string.IsNullOrEmpty(_timelineBundle))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
            _started = true;
        }

        private void OnEnable()
        {
            if (_started) Start();
        }

        private void OnDisable()
        {
            if (string.IsNullOrEmpty(_trigger) || string.IsNullOrEmpty(_timeline) || string.IsNullOrEmpty(_timelineBundle))
                return;

            TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTrigger);
        }

 
        private void DoTrigger()
        {
            TimelineManager.instance.EnableTimeline(_timelineBundle, _timeline);
        }

        void OnTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            DoTrigger();
        }
    }
}
