/*
 * Draws health as rows of fillable counter images. MaxHealth activates as many counters, slots and
 * rows as the maximum needs and picks frame padding for one row or several; Health fills counters
 * whole up to the integer part and one more partly for the fraction. Start reads the counter
 * sprite width and draws the initial health.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HealthDisplay : MonoBehaviour {
	/* Health display field */
	[SerializeField]
	private float _health = 5f;

	/* Max health display field */
	[SerializeField]
	private float _maxHealth = 3f;

	/* Health UI elements */
	[SerializeField]
	private GameObject[] _counterSlots;

	[SerializeField]
	private Image[] _counters;

	[SerializeField]
	private GameObject[] _counterRows;

	/* Health UI frames */
	[SerializeField]
	private RectTransform _leftTopFrame;

	[SerializeField]
	private RectTransform _leftBottomFrame;

	[SerializeField]
	private RectTransform _rightTopFrame;

	[SerializeField]
	private RectTransform _rightBottomFrame;

	/* Container for UI elements */
	[SerializeField]
	private RectTransform _container;

	private float _spriteWidth;

	private void Start()
	{
		_spriteWidth = _counters [0].sprite.rect.width;
		UpdateHealth();
	}

	private void UpdateMaxHealth()
	{
		int rowsEnabled = 0;
		int hpCount = 0;
		//Set health count
		for (int i = 0; i < _counterRows.Length; i++)
		{
			// A row stays active if the counters in the rows before it number fewer than the
			// maximum; with rows of 5 and a maximum of 7, rows 0 and 1 are active and row 2 is
			// not.
			rowsEnabled += hpCount < _maxHealth ? 1 : 0;
			_counterRows [i].SetActive (hpCount < _maxHealth);
			hpCount += _counterRows [i].transform.childCount;
		}

		//Switch Images
		for (int i = 0; i < _counters.Length; i++)
		{
			_counters [i].gameObject.SetActive (i < _maxHealth);
			_counterSlots [i].gameObject.SetActive (i < _maxHealth);
		}

		int middlePadding = rowsEnabled == 1 ? 5 : 2;
		_leftTopFrame.sizeDelta = new Vector2 (_leftTopFrame.sizeDelta.x, middlePadding);
		_leftBottomFrame.sizeDelta = new Vector2 (_leftBottomFrame.sizeDelta.x, middlePadding);
		int rightPadding = rowsEnabled == 1 ? 4 : 7;
		_rightTopFrame.sizeDelta = new Vector2 (_rightTopFrame.sizeDelta.x, rightPadding);
		_rightBottomFrame.sizeDelta = new Vector2 (_rightBottomFrame.sizeDelta.x, rightPadding);
		int middlePosY = rowsEnabled == 1 ? -6 : 0;
		_container.sizeDelta = new Vector2 (_container.sizeDelta.x, middlePosY);
	}

	private void UpdateHealth()
	{
		int healthMin = Mathf.Min (Mathf.FloorToInt(_health), _counters.Length);

		int i = 0;
		while (i < healthMin) {
			_counters[i].fillAmount = 1f;
			i++;
		}

		//Progress to show current sliver of health that is half full
		if (i < _counters.Length && _health + 1 > i) {
			// The fraction is rounded up to whole sprite pixels: 2.3 health with a 16-pixel sprite
			// fills counter 2 to ceil(0.3*16)/16 = 5/16.
			_counters[i].fillAmount = Mathf.CeilToInt((_health % 1) * _spriteWidth)/_spriteWidth;
			i++;
		}

		while (i < _counters.Length) {
			_counters[i].fillAmount = 0;
			i++;
		}
	}

	public float Health
	{
		get { return _health; }
		set {
			_health = value;
			UpdateHealth ();
		}
	}

	public float MaxHealth
	{
		get { return _maxHealth; }
		set
		{
			_maxHealth = value;
			UpdateMaxHealth ();
		}
	}
}
