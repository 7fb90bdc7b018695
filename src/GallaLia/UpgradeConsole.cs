/*
 * A powered console that pauses the game and opens the shared upgrade menu when the player uses
 * it. DelayedStart waits until GameplayManager, its UI and the upgrade menu exist. It then
 * subscribes to the menu's upgrade and close events and only afterwards registers the interaction,
 * so the console cannot be used before the menu is ready. Either menu event hides the menu and
 * resumes the game; upgrade also grants the chosen ability.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia {
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(Interactable))]
    [RequireComponent(typeof(Powered))]
    public class UpgradeConsole : MonoBehaviour {

        [Header("Audio")]
        [SerializeField] [FMODUnity.EventRef] string _useSoundEvent;

        private Powered _powered;
        private Animator _anim;
        private Interactable _interactable;
        private UpgradeMenu _menu;

        /// <summary>
        /// Read-only view of the required Powered component's state.
        /// </summary>
        public bool HasPower => _powered.HasPower;

        void Start() {
            _anim = GetComponent<Animator>();
            _powered = GetComponent<Powered>();
            _interactable = GetComponent<Interactable>();
            StartCoroutine(DelayedStart());
        }

        private IEnumerator DelayedStart() {
            // Polled once per frame until all three exist; if any never appears, the console stays
            // without an interaction.
            yield return new WaitUntil(() => GameplayManager.instance != null && 
                GameplayManager.instance.UI != null && GameplayManager.instance.UI.UpgradeMenu != null);
            _menu = GameplayManager.instance.UI.UpgradeMenu;
            _menu.upgrade.AddListener(OnUpgrade);
            _menu.close.AddListener(OnClose);
            
            _powered.PowerApplied.AddListener(PowerApplied);
            _powered.PowerRemoved.AddListener(PowerRemoved);

            _interactable.activate.AddListener(ActivateForActor);
            _interactable.deactivate.AddListener(DeactivateForActor);
            _interactable.AddInteraction(Interactable.InteractionDirection.Center, Act);
            _interactable.ShowOnSingleOption = false;
        }

        private void OnUpgrade(int upgradeIdx) {
            GameplayManager.instance.DisableGravityToggle = false;
            GameplayManager.instance.UI.HideUpgradeMenu();
            GameplayManager.instance.ResumeWithDelay();
            // Index 1 grants mag boots, 2 unlocks left and right gravity together, 3 unlocks up;
            // any other index only closes the menu and resumes.
            switch (upgradeIdx) {
                case 1:
                    GameState.instance.HasMagBoots = true;
                    break;
                case 2:
                    GameState.instance.GravityControlLevels[(int)Gravity.Direction.Left] = true;
                    GameState.instance.GravityControlLevels[(int)Gravity.Direction.Right] = true;
                    break;
                case 3:
                    GameState.instance.GravityControlLevels[(int)Gravity.Direction.Up] = true;
                    break;
            }
        }

        private void OnClose() {
            GameplayManager.instance.UI.HideUpgradeMenu();
            GameplayManager.instance.ResumeWithDelay();
        }

        private void PowerApplied(GameObject actor, GameObject source, string triggerName) {
        }

        private void PowerRemoved(GameObject actor, GameObject source, string triggerName) {
        }

        private void UpdatePowered() {
        }

        private void ActivateForActor(GameObject actor) {
            // An unpowered console ignores the approach, so no prompt appears.
            if (!_powered.HasPower) { return; }
            if (actor.CompareTag("Player")) {
                _interactable.BecomeActive(actor);
            }
        }

        private void DeactivateForActor(GameObject actor) {
            if (actor.CompareTag("Player")) {
                _interactable.BecomeInactive(actor);
            }
        }

        void Act(GameObject actor, Interactable.InteractionDirection dir) {
            // Checked again here, since power can drop after the prompt was shown.
            if (!_powered.HasPower) { return; }
            AudioManager.PlaySFX(_useSoundEvent, gameObject);
            _anim.SetTrigger("Pressed");
            // The pause and menu stay up until OnUpgrade or OnClose hides the menu and calls
            // ResumeWithDelay.
            GameplayManager.instance.PauseGame();
            GameplayManager.instance.UI.ShowUpgradeMenu();
        }
    }
}
