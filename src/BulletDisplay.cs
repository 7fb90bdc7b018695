/*
 * Shows the current weapon's ammunition as rows of bullet icons, or a heat meter for the laser and
 * pistol. Setting CurrentGun picks the visible display, clears the count and resizes the frame.
 * MaxAmmo shows a second icon row and a taller frame once capacity passes 15 for the rifle or 6
 * for the shotgun. Bullets turns each icon on when its index is below the count. The frame is
 * sized through the RectTransform fetched in Awake, so these setters need Awake to have run first.
 */
using UnityEngine;
using UnityEngine.UI;

public class BulletDisplay : MonoBehaviour
{
	int _currentBullets;
	private int _maxAmmo;

	[SerializeField] GameObject _heatMeter;

	// rifle ammo
	[SerializeField] GameObject rifleDisplay;
	[SerializeField] Image[] rifleBullets;
	[SerializeField] GameObject rifleRow2;

	// shotgun ammo
	[SerializeField] GameObject shotgunDisplay;
	[SerializeField] Image[] shotgunBullets;
	[SerializeField] GameObject shotgunRow2;

	private string _currentGun = "Rifle";

	public int Bullets
	{
		set
		{
			_currentBullets = value;
			if (_currentGun == "Shotgun")
			{
				for (int i = 0; i < shotgunBullets.Length; i++)
				{
					// Icon i is shown when i is below the count: with 4 bullets, icons 0 to 3 are
					// on and the rest are off.
					shotgunBullets[i].gameObject.SetActive(i < _currentBullets);
				}
			}
			else if (_currentGun == "Rifle")
			{
				for (int i = 0; i < rifleBullets.Length; i++)
				{
					rifleBullets[i].gameObject.SetActive(i < _currentBullets);
					// For the rifle, the icon's parent slot is also hidden at or beyond _maxAmmo,
					// while slots below it stay visible when empty.
					rifleBullets[i].transform.parent.gameObject.SetActive( i < _maxAmmo );
				}
			}
		}
	}
	
	public int MaxAmmo
	{
		set
		{
			_maxAmmo = value;
			if (_currentGun == "Shotgun")
			{
				for (int i = 0; i < shotgunBullets.Length; i++)
				{
					shotgunBullets[i].gameObject.SetActive(i < _currentBullets);
				}

				shotgunRow2.SetActive(_maxAmmo > 6);
				SetFrameRows(_maxAmmo > 6 ? 2 : 1);
			}
			else if( _currentGun == "Rifle" )
			{
				for (int i = 0; i < rifleBullets.Length; i++)
				{
					rifleBullets[i].gameObject.SetActive(i < _currentBullets);
				}

				rifleRow2.SetActive(_maxAmmo > 15);
				SetFrameRows(_maxAmmo > 15 ? 2 : 1);
			}
		}
	}

	public string CurrentGun
	{
		set
		{
			rifleDisplay.SetActive(value == "Rifle");
			shotgunDisplay.SetActive(value == "Shotgun");
			_heatMeter.SetActive(value == "Laser" || value == "Pistol");
			
			_currentGun = value;
			// Assigning 0 runs the Bullets setter for the new gun, which hides every icon of that
			// display.
			Bullets = 0;
			SetupFrame();
		}
	}

	const float RowHeight = 5.0f;
	private RectTransform _rectTransform;

	private void Awake()
	{
		_rectTransform = GetComponent<RectTransform>();
	}

	public void SetFrameRows(int numRows)
	{
		// Height is 1 plus 5 per row, so 6 for one row and 11 for two; the width is kept.
		_rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, 1.0f + (numRows * RowHeight));
	}

	public void SetupFrame()
	{
		switch( _currentGun )
		{
			case "Pistol":
				SetFrameRows(1);
				break;
			case "Laser":
				SetFrameRows(1);
				break;
			case "Rifle":
				SetFrameRows(_maxAmmo > 15 ? 2 : 1);
				break;
			case "Shotgun":
				SetFrameRows(_maxAmmo > 6 ? 2 : 1);
				break;
		}
	}
}
