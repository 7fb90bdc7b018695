/*
 * The boss health bar of the UI: its fill image shows current over max health (empty when max is 0).
 */
using UnityEngine;
using UnityEngine.UI;

namespace GallaLia
{
    public class BossHealthMeter : MonoBehaviour
    {
        [SerializeField] private Image _fill;

        public void SetHealth(float current, float max)
        {
            _fill.fillAmount = max > 0f ? Mathf.Clamp01(current / max) : 0f;
        }
    }
}
