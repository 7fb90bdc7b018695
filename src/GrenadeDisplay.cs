/*
 * Sizes a grenade counter frame to a capacity and marks how many slots are filled. Setting
 * MaxGrenades shows the first N slot objects and resizes the left frame pieces, this object's
 * RectTransform and the right frame pieces from lookup tables indexed by capacity; setting
 * CurrentGrenades toggles the first child of each slot to show which are filled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

public class GrenadeDisplay : MonoBehaviour
{
	/* Game Objects */
	[SerializeField]
	public GameObject[] _grenades;

	/* UI components */
	[SerializeField]
	private Image _topLeftFrame;

	[SerializeField]
	private Image _bottomLeftFrame;

	[SerializeField]
	private Image _midLeftFrame;

	[SerializeField]
	private RectTransform _topRightFrame;

	[SerializeField]
	private RectTransform _bottomRightFrame;

	/* Frame related variables */
	readonly int[] framePieceHeights = new int[] { 2, 2, 4, 7, 9 };
	readonly int[] framePosY = new int[] { -7, -7, -5, -3, 0 };
	readonly int[] frameHeights = new int[] { 6, 6, 11, 16, 21 };

	public int MaxGrenades
	{
		set
		{
			if (value < 0)
				value = 0;
			//enable max number of grenades
			for (int i = 0; i < _grenades.Length; i++)
			{
				_grenades [i].SetActive ((i < value));
			}

			//switch left frame components
			int maxInd = Math.Min (value, framePieceHeights.Length - 1);
			float num = framePieceHeights [maxInd];
			_topLeftFrame.rectTransform.sizeDelta = new Vector2 (_topLeftFrame.rectTransform.sizeDelta.x, num);
			_bottomLeftFrame.rectTransform.sizeDelta = new Vector2 (_bottomLeftFrame.rectTransform.sizeDelta.x, num);
			_midLeftFrame.rectTransform.sizeDelta = new Vector2 (_midLeftFrame.rectTransform.sizeDelta.x, 3 - value % 2);

			//switch position of whole frame
			int maxIndY = Math.Min (value, framePosY.Length - 1);
			RectTransform rt = this.GetComponent<RectTransform> ();
			rt.anchoredPosition = new Vector2 (rt.anchoredPosition.x, framePosY [maxIndY]);

			//switch right frame components
			int maxIndH = Math.Min (value, frameHeights.Length - 1);
			rt.sizeDelta = new Vector2 (rt.sizeDelta.x, frameHeights [maxIndH]);
			// Right-frame height shrinks as capacity grows: for 3, num = 1 + ceil(5/2) = 4, so the
			// top piece is 4 and the bottom piece, reduced by one for odd counts, is 3.
			num = 1 + Mathf.Ceil (((float)(4 - value) * 5) / 2f);
			_bottomRightFrame.sizeDelta = new Vector2(_bottomRightFrame.sizeDelta.x, (float)(num - value % 2));
			_topRightFrame.sizeDelta = new Vector2 (_topRightFrame.sizeDelta.x, num);
		}
	}

	public int CurrentGrenades
	{
		set
		{
			for (int i = 0; i < _grenades.Length; i++)
			{
				_grenades [i].transform.GetChild(0).gameObject.SetActive((i < value));
			}
		}
	}
}
