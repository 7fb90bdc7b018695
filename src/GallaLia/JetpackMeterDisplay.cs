using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
  /// <summary>
  /// Controls the jetpack display.
  /// </summary>
  public class JetpackMeterDisplay : MonoBehaviour {
    [SerializeField] private Image _meterImage;             ///< Current fuel meter
    [SerializeField] private Slider _jetpackMeter;          ///< Displayed when the jetpack uses fuel
    [SerializeField] private Slider _infiniteJetpackMeter;  ///< Displayed when the jetpack does not use fuel
    private float _maxFuel = 1;                                ///< Max jetpack fuel
    private float _fuel = 1;                                ///< Current jetpack fuel

    // Properties

    public float Fuel {
      set {
        _fuel = value;
        UpdateMeter();
      }
    }

    // Methods

    private void Start() {
      bool infiniteFuel = GameState.instance.JetFuelConsumptionRate < Mathf.Epsilon;
      _jetpackMeter.gameObject.SetActive(!infiniteFuel);
      _infiniteJetpackMeter.gameObject.SetActive(infiniteFuel);

      if (infiniteFuel) {
        _infiniteJetpackMeter.maxValue = GameState.instance.MaxJetpackFuel;
        _infiniteJetpackMeter.value = _infiniteJetpackMeter.maxValue;
      }
      else {
        _jetpackMeter.maxValue = GameState.instance.MaxJetpackFuel;
        _jetpackMeter.value = _jetpackMeter.maxValue;
      }
    }

    /// <summary>
    /// Resets display values
    /// </summary>
    private void UpdateMeter() {
      if (_jetpackMeter.gameObject.activeSelf) {
        float meterColumns = (_jetpackMeter.transform as RectTransform).rect.width;
        float meterValue = Mathf.Ceil((float)(_fuel * meterColumns) / _maxFuel);
        _jetpackMeter.maxValue = meterColumns;
        _jetpackMeter.value = meterValue;
      }
    }

    /// <summary>
    /// Changes the color of the meter
    /// </summary>
    public void ChangeMeterColor(Color c) {
      if (_jetpackMeter.gameObject.activeSelf) {
        _meterImage.color = c;
      }
    }

    /// <summary>
    /// Sets the max fuel and updates the HUD
    /// </summary>
    public void SetMaxFuel(float maxFuel) {
      _maxFuel = maxFuel;
      UpdateMeter();
    }

    /// <summary>
    /// Switches the meter to infinite jetpacks if there is no fuel consumption rate
    /// </summary>
    public void SetFuelConsumption(float fuelConsumption) {
      bool infiniteFuel = fuelConsumption < Mathf.Epsilon;
      _jetpackMeter.gameObject.SetActive(!infiniteFuel);
      _infiniteJetpackMeter.gameObject.SetActive(infiniteFuel);

      if (infiniteFuel) {
        _infiniteJetpackMeter.maxValue = GameState.instance.MaxJetpackFuel;
        _infiniteJetpackMeter.value = _infiniteJetpackMeter.maxValue;
      }
    }
  }
}
