/*
 * Lets trigger events move the camera. When the start trigger fires, the camera control is told to
 * follow this object's transform as a fixed target, and when the end trigger fires it is told to
 * stop following it. Handlers are registered in Start and removed in OnDisable, and OnEnable
 * repeats the registration after the first Start.
 */
using UnityEngine;

namespace GallaLia
{
    public class CameraAnchor : MonoBehaviour
    {
        [SerializeField] private string _startTrigger;
        [SerializeField] private string _endTrigger;
        /// <summary>
        /// Set once Start has run. Unity calls OnEnable before the first Start, so this flag keeps
        /// the handlers from being registered twice on the first enable.
        /// </summary>
        private bool _started;
        
        // Start is called before the first frame update
        void Start()
        {
            _started = true;
            if (_startTrigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_startTrigger, OnTriggerAttractCamera);
            }
            if (_endTrigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_endTrigger, OnTriggerReleaseCamera);
            }
        }

        private void OnEnable()
        {
            if (_started)
            {
                Start();
            }
        }

        private void OnDisable()
        {
            if (!string.IsNullOrEmpty(_startTrigger))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_startTrigger, OnTriggerAttractCamera);
            }

            if (!string.IsNullOrEmpty(_endTrigger))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_endTrigger, OnTriggerReleaseCamera);
            }
        }

        void OnTriggerAttractCamera(GameObject actor, GameObject source, string trigger, object data)
        {
            GameplayManager.instance.CameraControl.FollowFixedTarget(transform);
        }
        
        void OnTriggerReleaseCamera(GameObject actor, GameObject source, string trigger, object data)
        {
            GameplayManager.instance.CameraControl.StopFollowingFixedTarget(transform);
        }
    }
}
