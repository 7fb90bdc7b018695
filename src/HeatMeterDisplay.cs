/*
 * Shows a weapon heat level on a Slider and tints its fill image by gun name and overheat state.
 * Meter and SetMaxHeat drive the slider value and range, CurrentGun picks the base color, and
 * Overheated switches to the overheat color and starts or stops a blinking coroutine that reads
 * the same overheat flag, gun name and meter value.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;

[RequireComponent (typeof(Slider))]
public class HeatMeterDisplay : MonoBehaviour {
	/* Meter UI field */
	[SerializeField]
	private Image _meterImage;

	/* Meter color fields*/
	[SerializeField]
	private Color _laserMeterBaseColor;

	[SerializeField]
	private Color _laserMeterOverheatedColor;

	[SerializeField]
	private Color _pistolMeterBaseColor;

	[SerializeField]
	private Color _pistolMeterOverheatedColor;

	[SerializeField]
	private Color _pistolMeterOverheatedAltColor;

	/* Meter  value*/
	private float _meter;

	/* Gun id*/
	private string _gunName = "Laser";

	private Slider _slider;

	/* Blinking animation counter*/
	private int BlinkerIndex = 0;

	/* Blinking coroutine */
	private IEnumerator _blinkRoutine;

	/* overheated*/
	private bool _overheated;

	private void Awake()
	{
		_slider = GetComponent<Slider> ();
	}

	public float Meter
	{
		set
		{
			_meter = value;
			UpdateMeter();
		}
	}

	private void UpdateMeter()
	{
		_slider.value = _meter;
	}

	public string CurrentGun
	{
		get { return _gunName; }
		set {
			_gunName = value;

			// Names other than Laser and Pistol leave the current color unchanged.
			switch (_gunName)
			{
			case "Laser":
				_meterImage.color = _laserMeterBaseColor;
				break;
			case "Pistol":
				_meterImage.color = _pistolMeterBaseColor;
				break;
			}
		}
	}

	public bool Overheated
	{
		get { return _overheated; }
		set {
			_overheated = value;
			//change color
			switch (_gunName)
			{
			case "Laser":
				_meterImage.color = _overheated ? _laserMeterOverheatedColor : _laserMeterBaseColor;
				break;
			case "Pistol":
				_meterImage.color = _overheated ? _pistolMeterOverheatedColor : _pistolMeterBaseColor;
				break;
			}
			//blink meter
			if (_overheated) {
				// At most one blink coroutine runs, and StartCoroutine needs an active object; the
				// routine is kept so it can be stopped later.
				if (_blinkRoutine == null && gameObject.activeInHierarchy) {
					_blinkRoutine = OverheatBlink ();
					StartCoroutine (_blinkRoutine);
				}
			} else {
				if (_blinkRoutine != null) {
					StopCoroutine (_blinkRoutine);
					_blinkRoutine = null;
				}
			}
		}
	}

	/* Blink animation for overheat routine*/
	IEnumerator OverheatBlink()
	{
		while (_overheated)
		{
			BlinkerIndex++;
			// Only the pistol alternates colors every 0.25 s; the laser keeps its overheat color.
			if (_gunName == "Pistol") {
				_meterImage.color = BlinkerIndex % 2 == 0 ? _pistolMeterOverheatedColor : _pistolMeterOverheatedAltColor;
			}
			// Once heat falls to 1 or below the index resets, so the next tick shows the alternate
			// color.
			if (_meter <= 1f){
				BlinkerIndex = 0;
			}
			yield return new WaitForSeconds (0.25f);
		}
	}

	public void SetMaxHeat(float maxHeat)
	{
		_slider.maxValue = maxHeat;
	}
}
