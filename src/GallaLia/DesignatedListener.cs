using UnityEngine;

namespace GallaLia
{
    // This component must only exist on objects that have the audio listener.
    [RequireComponent(typeof(FMODUnity.StudioListener))]
    public class DesignatedListener : MonoBehaviour
    {
        private void OnEnable()
        {
            AudioManager.DesignateListener(gameObject);
        }

        private void OnDisable()
        {
            AudioManager.ClearListener(gameObject);
        }
    }
}
