/*
 * Relays UI callbacks as Inspector-wired UnityEvents: OnUpgrade passes its integer on to upgrade
 * listeners, and OnClose notifies close listeners.
 */
namespace GallaLia
{
    using UnityEngine;
    using UnityEngine.Events;

    [RequireComponent(typeof(MenuHandler))]
    public class UpgradeMenu : MonoBehaviour
    {
        /// <summary>
        /// Subclassed and marked serializable so the Inspector can show and store the int-carrying
        /// event.
        /// </summary>
        [System.Serializable]
        public class UpgradeEvent : UnityEvent<int>
        {
        }

        [System.Serializable]
        public class CloseEvent : UnityEvent
        {
        }

        public UpgradeEvent   upgrade;
        public CloseEvent     close;

        [SerializeField] private GameObject[] upgradeButtons = null;

        public void OnUpgrade(int val) {
            upgrade.Invoke(val);
        }

        public void OnClose() {
            close.Invoke();
        }
    }
}
