/*
 * Shows a ship part count with digit sprites: the ones image gets _partCountDigits[count % 10] and
 * the tens image is visible only from 10 up, so 23 picks digit 3.
 */
namespace GallaLia
{
    using UnityEngine.UI;
    using UnityEngine;

    public class ShipPartsDisplay : MonoBehaviour
    {
        [SerializeField] private Image _partCountOnesPlace = null;
        [SerializeField] private Image _partCountTensPlace = null;

        [SerializeField] private Sprite[] _partCountDigits = null;


        public void SetPartCount(int count) {
            _partCountTensPlace.gameObject.SetActive(count >= 10);
            _partCountOnesPlace.sprite = _partCountDigits[count % 10];
        }
    }
}
