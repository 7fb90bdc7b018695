using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GallaLia {
  /// <summary>
  /// Controls the game over menu. This is displayed when the player dies and may choose to continue or quit.
  /// </summary>
  [RequireComponent(typeof(MenuHandler))]
  public class GameOverMenu : MonoBehaviour {
    [SerializeField] private Button _restartButton;   ///< Restart button
    [SerializeField] private Button _quitButton;      ///< Quit button
    public QuitEvent quit;                            ///< Event that is invoked when the player clicks the quit button
    public RestartEvent restart;                      ///< Event that is invoked when the player clicks the restart button
    private float _delayTime;                         ///< Amount of time to wait before enabling buttons

    // Events

    [System.Serializable]
    public class QuitEvent: UnityEvent {}
    [System.Serializable]
    public class RestartEvent: UnityEvent {}

    // Methods

    private void Update() {
      if (_delayTime > 0) {
        _delayTime -= Time.unscaledDeltaTime;
        if (_delayTime <= 0) {
          EnableButtons();
        }
      }
    }

    public void OnEnable() {
      _restartButton.interactable = false;
      _quitButton.interactable = false;
      GetComponent<MenuHandler>().enabled = false;
      _delayTime = 1f;
    }

    public void EnableButtons() {
      _restartButton.interactable = true;
      _quitButton.interactable = true;
      GetComponent<MenuHandler>().enabled = true;
    }

    public void OnQuitButton() {
      quit.Invoke();
    }

    public void OnRestartButton() {
      restart.Invoke();
    }
  }
}
