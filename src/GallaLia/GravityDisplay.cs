using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
  /// <summary>
  /// Shows the current gravity level in HUD.
  /// </summary>
  public class GravityDisplay : MonoBehaviour {
    [SerializeField] private RectTransform _pointer;        ///< Pointer indicating the current level
    [SerializeField] private int[] _meterStops;             ///< Position of the pointer for each gravity level
    [SerializeField] private Sprite[] _levelSprites;        ///< Icon indicator for each level
    [SerializeField] private Image _levelIndicator;         ///< Icon display
    [SerializeField] private float _pointerMoveTime = 0.25f;///< Time to move the pointer between levels
    private int _tweenId;                                   ///< LeanTween id for pointer position

    // Methods

    public void SetGravity(GravityLevel gravityLevel) {
      _levelIndicator.sprite = _levelSprites[(int)gravityLevel];

      LeanTween.cancel(this.gameObject, _tweenId);
      Vector2 pos = _pointer.anchoredPosition;
      _tweenId = LeanTween.value(this.gameObject, pos.y, _meterStops[(int)gravityLevel], _pointerMoveTime).setOnUpdate((float value) => {
        pos.y = value;
        _pointer.anchoredPosition = pos;
      }).uniqueId;
    }
  }
}
