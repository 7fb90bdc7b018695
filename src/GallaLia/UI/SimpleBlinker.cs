using UnityEngine;

namespace GallaLia.UI
{
    /// <summary>
    /// This code rovides a simple pulsing to indicate focus. Really the only reason we need this
    /// is because we wanted to blink the hat but also not have the control descriptions blink.
    /// </summary>
    public class SimpleBlinker : MonoBehaviour
    {
        // canvas group used to blink the player hat via opacity
        public CanvasGroup _blinkCanvas;

        // true when the Start method has been run
        private bool _started;

        private void Start()
        {
            _started = true;
            StartBlinking();
        }

        private void OnEnable()
        {
            if(_started == true)
            {
                StartBlinking();
            }
        }

        private void OnDisable()
        {
            StopBlinking();
        }

        private void StartBlinking()
        {
            _blinkCanvas.alpha = 0.0f;
            LeanTween.alphaCanvas(_blinkCanvas, 1.0f, 0.5f)
            .setDelay(0.25f)
            .setLoopPingPong(0);
        }

        private void StopBlinking()
        {
            LeanTween.cancel(_blinkCanvas.gameObject);
            _blinkCanvas.alpha = 0.0f;
        }
    }
}
