using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
  /// <summary>
  /// Controls the enemy health meter. May be used for bosses or regular enemies.
  /// </summary>
  public class EnemyHealthMeter : MonoBehaviour {
    [SerializeField] private float _health = 5;                 ///< Current health
    [SerializeField] private float _maxHealth = 3;              ///< Max health
    [SerializeField] private SpriteRenderer[] _counters;        ///< Health meter indicators
    [SerializeField] private GameObject[] _counterRows;         ///< Visual positions for each indicator
    [SerializeField] private bool _isBoss;                      ///< True if the meter is for a boss

    // Properties

    public float Health {
      get {
        return _health;
      }
      set {
        _health = value;
        UpdateHealth();
      }
    }

    public float MaxHealth {
      get {
        return _maxHealth;
      }
      set {
        _maxHealth = value;
        UpdateMaxHealth();
      }
    }

    // Methods

    private void Start() {
      if (_isBoss) {
        GameplayManager.instance.UI.ShowBossHealth(0, 0);
      }
      UpdateHealth();
    }

    /// <summary>
    /// Visually changes the meter per the max health.
    /// </summary>
    private void UpdateMaxHealth() {
      int countsBefore = 0;
      for (int i = 0; i < _counterRows.Length; i++) {
        _counterRows[i].SetActive(countsBefore < _maxHealth);
        countsBefore += _counterRows[i].transform.childCount;
      }
      for (int i = 0; i < _counters.Length; i++) {
        _counters[i].gameObject.SetActive(i < _maxHealth);
      }
      if (_isBoss) {
        GameplayManager.instance.UI.UpdateBossHealth(_health, _maxHealth);
      }
    }

    /// <summary>
    /// Visually changes the meter per the health.
    /// </summary>
    private void UpdateHealth() {
      int shown = Mathf.Min(_counters.Length, Mathf.CeilToInt(_maxHealth));
      int healthLevel = Mathf.Clamp(Mathf.CeilToInt(shown * (_health / _maxHealth)), 0, shown);

      int i = 0;
      while (i < healthLevel) {
        _counters[i].enabled = true;
        i += 1;
      }
      while (i < _counters.Length) {
        _counters[i].enabled = false;
        i += 1;
      }
      if (_isBoss) {
        GameplayManager.instance.UI.UpdateBossHealth(_health, _maxHealth);
      }
    }
  }
}
