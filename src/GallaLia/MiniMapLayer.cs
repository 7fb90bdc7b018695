/*
 * Component on each minimap layer image; Initialize sets the Image's sprite to the one MiniMap
 * builds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GallaLia
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(Image))]
    public class MiniMapLayer : MonoBehaviour
    {
        public void Initialize(Sprite sprite)
        {
            GetComponent<Image>().sprite = sprite;
        }
    }
}
