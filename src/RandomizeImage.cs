/*
 * Flickers a UI Image every frame by replacing its alpha and/or red channel with a new random
 * value between 0 and 1.
 */
using UnityEngine;
using UnityEngine.UI;
public class RandomizeImage : MonoBehaviour {

    Image _image;
    Color _tempColor;
    public bool RandomizeAlpha;
    public bool RandomizeRed;
	void Start () {
        if (GetComponent<Image>() != null)
        {
            _image = GetComponent<Image>();
            _tempColor = _image.color; 
        }
	
	}
	
	// Update is called once per frame
	void Update () {
        if (RandomizeAlpha)
        {
            // Channels that are not randomized keep the values read in Start, because _tempColor
            // is never read back from the image.
            _tempColor.a = Random.value;
            _image.color = _tempColor;
        }
        if(RandomizeRed)
        {
            _tempColor.r = Random.value;
            _image.color = _tempColor;
        }
	}
}
