/*
 * The root of a level map: its grid (with the "Objects" and "Play" children), the level's settings,
 * the bounds of its tile layers, and the view the layers slide against by their parallax: the
 * followed object's position plus any pan.
 */
using UnityEngine;

namespace GallaLia
{
    public class DeltaMap : MonoBehaviour
    {
        [SerializeField] private Grid _grid;
        [SerializeField] [Tooltip("Vertical gravity of the level at the normal gravity level.")]
        private float _initialGravity = -9.81f;
        [SerializeField] private float _faxelsPerGridUnit = 1f;
        [SerializeField] [Tooltip("How many tiles the camera shows across and up.")]
        private Vector2Int _visibleTiles = new Vector2Int(32, 18);

        private Transform _followObject;
        private Vector2 _pan;

        public Grid Grid => _grid != null ? _grid : (_grid = GetComponentInChildren<Grid>(true));
        public float InitialGravity => _initialGravity;
        public float FaxelsPerGridUnit => _faxelsPerGridUnit;
        public Vector2Int VisibleTiles => _visibleTiles;
        public Vector2Int MapSize { get; private set; }
        public Vector2Int MapOffset { get; private set; }
        public DeltaTileLayer[] TileLayers { get; private set; }

        private void Awake()
        {
            TileLayers = GetComponentsInChildren<DeltaTileLayer>(true);
            if (TileLayers.Length == 0) return;

            // The map spans all its layers; each layer is placed by its offset from the map's corner.
            Vector2Int min = TileLayers[0].Min, max = min + TileLayers[0].Size;
            foreach (var layer in TileLayers)
            {
                Vector2Int layerMax = layer.Min + layer.Size;
                min = new Vector2Int(Mathf.Min(min.x, layer.Min.x), Mathf.Min(min.y, layer.Min.y));
                max = new Vector2Int(Mathf.Max(max.x, layerMax.x), Mathf.Max(max.y, layerMax.y));
            }
            MapOffset = min;
            MapSize = max - min;
            foreach (var layer in TileLayers)
            {
                layer.LocalOffset = layer.Min - min;
            }
        }

        private void LateUpdate()
        {
            Vector2 view = _pan;
            if (_followObject != null)
            {
                view += (Vector2)_followObject.position;
            }
            foreach (var layer in TileLayers)
            {
                layer.UpdatePosition(view);
            }
        }

        public void FollowObject(Transform followObject)
        {
            _followObject = followObject;
        }

        /// <summary>
        /// Moves the view by delta over the map: the map slides the other way under it.
        /// </summary>
        public void Pan(Vector2 delta)
        {
            _pan += delta;
            transform.position -= (Vector3)delta;
        }
    }
}
