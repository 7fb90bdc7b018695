using UnityEngine;
using UnityEngine.Events;

namespace GallaLia {
  /// <summary>
  /// Controls the esc menu. This is displayed when the player opens the pause menu.
  /// </summary>
  [RequireComponent(typeof(MenuHandler))]
  public class EscMenu : MonoBehaviour {
    public QuitEvent quit;                    ///< Event that is invoked when the player clicks the quit button
    public ResumeEvent resume;                ///< Event that is invoked when the player clicks the resume button
    public MainMenuEvent exitToMainMenu;      ///< Event that is invoked when the player clicks the main menu button
    public OptionsMenuEvent showOptionsMenu;  ///< Event that is invoked when the player clicks the options button
    private bool _wasStarted;

    // Events

    [System.Serializable]
    public class QuitEvent: UnityEvent { }
    [System.Serializable]
    public class ResumeEvent: UnityEvent { }
    [System.Serializable]
    public class MainMenuEvent : UnityEvent { }
    [System.Serializable]
    public class OptionsMenuEvent : UnityEvent { }

    // Methods

    private void Start() {
      GetComponent<MenuHandler>().CancelRequested += OnResumeButton;
      _wasStarted = true;
    }

    private void OnEnable() {
      if (_wasStarted) {
        GetComponent<MenuHandler>().CancelRequested += OnResumeButton;
      }
    }

    private void OnDisable() {
      if (_wasStarted) {
        GetComponent<MenuHandler>().CancelRequested -= OnResumeButton;
      }
    }

    public void OnQuitButton() {
      quit.Invoke();
      Application.Quit();
    }

    public void OnResumeButton() {
      resume.Invoke();
    }

    public void OnMainMenuButton() {
      exitToMainMenu.Invoke();
    }

    public void OnOptionsButton() {
      showOptionsMenu.Invoke();
    }
  }
}
