/*
 * Marker image that follows one tracked transform on the minimap, tinted with the colour passed to
 * Initialize.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GallaLia
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(Image))]
    public class MiniMapMarker : MonoBehaviour
    {
        public Transform Master { get; private set; }
        
        private MiniMap _miniMap { get; set; }
        
        public void Initialize(MiniMap miniMap, Transform master, Color color)
        {
            _miniMap = miniMap;
            Master = master;
            GetComponent<Image>().color = color;
        }

        private void Update()
        {
            if(Master != null)
            {
                // Places the marker at the tracked transform's local position minus the map
                // offset; once the transform is destroyed the marker stops moving.
                transform.localPosition = (Vector2)Master.localPosition - _miniMap.MapOffset;
            }
        }
    }
}
