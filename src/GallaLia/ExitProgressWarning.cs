using UnityEngine;
using UnityEngine.Events;

namespace GallaLia {
  /// <summary>
  /// Controls the exit progress warning UI. The UI appears when the player attempts to quit progress.
  /// </summary>
  [RequireComponent(typeof(MenuHandler))]
  public class ExitProgressWarning : MonoBehaviour {
    public MenuEvent confirm;   ///< Event that is invoked when the player clicks the confirm button
    public MenuEvent cancel;    ///< Event that is invoked when the player clicks the cancel button

    // Events

    [System.Serializable]
    public class MenuEvent: UnityEvent {}

    // Methods

    public void OnConfirmButton() {
      confirm?.Invoke();
    }

    public void OnCancelButton() {
      cancel?.Invoke();
    }
  }
}
