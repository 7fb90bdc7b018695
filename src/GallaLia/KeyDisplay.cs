using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
  /// <summary>
  /// Displays the current keys the player has. Keys are a light circle if the player does not have the key, and is subsequently
  /// a colorized sprite with a gradient overlay if the player has the key.
  /// </summary>
  public class KeyDisplay : MonoBehaviour {
    [SerializeField] private KeyDisplayEntry[] _keyDisplays;                      ///< UI data for each key display
    [SerializeField] private Color _missingKeyColor = new Color(0.125f, 0.125f, 0.125f, 1);///< Color to use when the player does not have the key
    private RectTransform _container;                                             ///< UI container
    private static Color TRANSPARENT_COLOR = new Color(1f,1f,1f,0f);              ///< Color used to clear gradient overlay
    private static float BLINK_TIME = 0.1f;                                       ///< LeanTween time to blink a key if the player does not have it

    // Properties

    public KeyDisplayEntry[] Keys { get { return _keyDisplays; } }

    // Classes

    /// <summary>
    /// Pairs together a key's UI components
    /// </summary>
    [System.Serializable]
    public class KeyDisplayEntry {
      public RectTransform Anchor;
      public Image ColorSprite;
      public Image Gradient;
    }

    // Methods

    private void Awake() {
      _container = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Shows whether the player has the keys or not
    /// </summary>
    public void KeysChanged() {
      string levelName = SceneManager.instance.CurrentLevel;
      for (int i = 0; i < _keyDisplays.Length; i++) {
        if (GameState.instance.HasLevelKey(levelName, i)) {
          _keyDisplays[i].ColorSprite.color = StaticGameData.KeyColors[i];
          _keyDisplays[i].Gradient.color = Color.white;
        }
        else {
          _keyDisplays[i].ColorSprite.color = _missingKeyColor;
          _keyDisplays[i].Gradient.color = TRANSPARENT_COLOR;
        }
      }
    }

    /// <summary>
    /// Hints at the key the player can open
    /// </summary>
    public void BlinkKey(int keyId) {
      if (_keyDisplays[keyId].ColorSprite.gameObject.activeInHierarchy) {
        LeanTween.color(_keyDisplays[keyId].ColorSprite.gameObject, Color.white, BLINK_TIME).setLoopPingPong(3);
        LeanTween.scale(_keyDisplays[keyId].ColorSprite.gameObject, Vector2.one * 1.25f, BLINK_TIME).setLoopPingPong(3);
      }
    }
  }
}
