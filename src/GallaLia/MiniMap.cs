/*
 * Draws a UI minimap by rasterizing each tile layer of the gameplay map into a point-filtered
 * texture and sprite, then scrolls that image against the hero each frame. A single static
 * instance set in Awake backs the static API, so SetHero, Track and the others only act after
 * Awake and otherwise log or return. Start scans the map once; Reset clears markers and layers and
 * rescans. Tracked transforms get MiniMapMarker children on the marker layer, which position
 * themselves using MapOffset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace GallaLia
{
    public class MiniMap : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static methods test it before forwarding, so
        /// calls with no live minimap do nothing beyond an optional error log.
        /// </summary>
        protected static MiniMap _instance;
        
        [SerializeField] private RectTransform _shuttle;
        [SerializeField] private RectTransform _landscapeLayer;
        [SerializeField] private RectTransform _markerLayer;
        [SerializeField] private MiniMapLayer _layerPrefab;
        [SerializeField] private MiniMapMarker _markerPrefab;
        [SerializeField] private Color _playLayerColor;
        [SerializeField] private Color _outlineColor;
        [SerializeField] private TileColorDictionary _tileColorOverrides = new TileColorDictionary();

        private Transform _hero;
        private List<MiniMapMarker> _markers = new List<MiniMapMarker>();

        /// <summary>
        /// Copied from the gameplay map in ScanMap and read by Update and by every marker to shift
        /// positions into map space.
        /// </summary>
        public Vector2Int MapOffset { get; private set; }

        
        public static void SetHero(Transform transform)
        {
            if(_instance == null)
            {
                Debug.LogError("Cannot set hero for minimap before the minimap is Awake.");
                return;
            }
            _instance.SetHeroInternal(transform);
        }
        
        /// <summary>
        /// Each call adds a new marker, so tracking the same transform twice gives two markers.
        /// </summary>
        public static void Track(Transform transform, Color color)
        {
            if(!_instance)
            {
                Debug.LogErrorFormat("Cannot add marker {0} to minimap before the minimap is Awake.", transform);
                return;
            }
            _instance.TrackInternal(transform, color);
        }
        
        public static void StopTracking(Transform transform)
        {
            if(!_instance)
            {
                return;
            }
            _instance.StopTrackingInternal(transform);
        }
        
        public static void ClearMap()
        {
            if(!_instance)
            {
                return;
            }
            _instance.ClearMapInternal();
        }
        
        /// <summary>
        /// Unlike ClearMap, rebuilds the layers from the gameplay map after clearing.
        /// </summary>
        public static void Reset()
        {
            if(!_instance)
            {
                return;
            }
            
            _instance.ClearMapInternal();
            _instance.ScanMap();
        }

        protected void Awake()
        {
            _instance = this;
        }

        protected void Start()
        {
            ScanMap();
        }

        protected void OnDestroy()
        {
            _instance = null;
        }

        protected void Update()
        {
            if(_hero == null)
            {
                return;
            }

            Vector3 heroPosition = _hero.position;
            heroPosition.z = 0;

            // Moves the shuttle opposite to the hero: with MapOffset (10, 5) and the hero at (3,
            // 2), the shuttle sits at (7, 3).
            _shuttle.localPosition = new Vector3(MapOffset.x - heroPosition.x, MapOffset.y - heroPosition.y, 0f);
        }
        
        private void SetHeroInternal(Transform heroTransform)
        {
            _hero = heroTransform;
        }
        
        private void TrackInternal(Transform objectTransform, Color color)
        {
            // The marker is parented under the marker layer and its scale forced to one.
            var marker = Instantiate(_markerPrefab, _markerLayer);
            marker.transform.localScale = Vector3.one;
            marker.Initialize(this, objectTransform, color);
            _markers.Add(marker);
        }
        
        /// <summary>
        /// Removes and destroys only the first marker whose Master is this transform; an untracked
        /// transform is ignored.
        /// </summary>
        private void StopTrackingInternal(Transform objectTransform)
        {
            for(int i = 0; i < _markers.Count; ++i)
            {
                if(objectTransform == _markers[i].Master)
                {
                    var marker = _markers[i];
                    _markers.RemoveAt(i);
                    Destroy(marker.gameObject);
                    break;
                }
            }
        }

        /// <summary>
        /// Markers are deactivated before Destroy because Destroy takes effect only at the end of
        /// the frame; deactivating hides them at once. The list is then emptied and every layer
        /// image removed.
        /// </summary>
        private void ClearMapInternal()
        {
            for(int i = 0; i < _markers.Count; ++i)
            {
                var marker = _markers[i];
                if(marker != null)
                {
                    marker.gameObject.SetActive(false);
                    Destroy(marker.gameObject);
                }
            }
            _markers.Clear();
            ClearLayers();
        }

        /// <summary>
        /// Destroys each layer's generated texture and sprite along with its GameObject, since
        /// objects created at runtime in ScanMap are not freed with the GameObject.
        /// </summary>
        private void ClearLayers()
        {
            foreach(var layer in _landscapeLayer.GetComponentsInChildren<MiniMapLayer>(true))
            {
                var sprite = layer.GetComponent<Image>().sprite;
                Destroy(sprite.texture);
                Destroy(sprite);
                Destroy(layer.gameObject);
            }
        }

        private void ScanMap()
        {
            // Layers are cleared first, so scanning twice never stacks duplicate images.
            ClearLayers();
            var map = GameplayManager.instance.DeltaMap;
            Vector2 mapSize = map.MapSize;
            _shuttle.sizeDelta = mapSize;

            MapOffset = GameplayManager.instance.DeltaMap.MapOffset;
            for(int layerIndex = 0; layerIndex < map.TileLayers.Length; ++layerIndex)
            {
                var layer = map.TileLayers[layerIndex];
                var layerMapSize = layer.Size;
                var layerLocalOffset = layer.LocalOffset;
                // Only the layer named Play gets the play colour and the outline pass; other
                // layers default to transparent unless a tile has an override colour.
                bool isPlayLayer = layer.name == "Play";
                
                // Texture sizes are rounded up to a power of two, e.g. a 100 by 60 layer gets a
                // 128 by 64 texture; only the 100 by 60 corner is written and covered by the
                // sprite.
                int textureSizeX = PowerOfTwo(layerMapSize.x);
                int textureSizeY = PowerOfTwo(layerMapSize.y);
                
                Texture2D texture = new Texture2D(textureSizeX, textureSizeY, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Point;

                // One colour per tile, laid out bottom row first as SetPixels expects.
                var colors = new Color[layerMapSize.x * layerMapSize.y];
                var defaultColor = isPlayLayer ? _playLayerColor : Color.clear;
                
                for(int rowIndex = 0; rowIndex < layerMapSize.y; ++rowIndex)
                {
                    for(int colIndex = 0; colIndex < layerMapSize.x; ++colIndex)
                    {
                        int colors_index = GetPixelIndex(layerMapSize, colIndex, rowIndex);

                        // rowIndex counts down from the top tile row: with Min.y 0 and Size.y 3,
                        // rowIndex 0 reads tile row 2, and GetPixelIndex puts it in array row 2,
                        // so the image stays upright.
                        TileBase tile = layer.TileMap.GetTile(new Vector3Int(layer.Min.x + colIndex, layer.Size.y + layer.Min.y - 1 - rowIndex, 0));
                        // Empty cells stay transparent on every layer, overriding the default
                        // colour.
                        if(tile == null)
                        {
                            colors[colors_index] = Color.clear;
                            continue;
                        }

                        Color tileColor = defaultColor;
                        if(_tileColorOverrides.TryGetValue(tile, out Color overrideColor))
                        {
                            tileColor = overrideColor;
                        }
                        colors[colors_index] = tileColor;
                    }
                }
                
                // Second pass over the Play layer: a filled cell takes the outline colour when at
                // least two of its up to eight neighbours are empty, or when it lies on the layer
                // border. As long as _outlineColor is not Color.clear, recoloured cells still
                // count as filled for later neighbours, so the pass order does not change the
                // result.
                if(isPlayLayer)
                {
                    for(int rowIndex = 0; rowIndex < layerMapSize.y; ++rowIndex)
                    {
                        for(int colIndex = 0; colIndex < layerMapSize.x; ++colIndex)
                        {
                            int colors_index = GetPixelIndex(layerMapSize, colIndex, rowIndex);
                            
                            // Don't care about blank pixels.
                            if(colors[colors_index] == Color.clear)
                            {
                                continue;
                            }
                            
                            // Shade outside edges gray.
                            int sample_colMin = Mathf.Max(colIndex - 1, 0);
                            int sample_colMax = Mathf.Min(colIndex + 1, layerMapSize.x - 1);
                            int sample_rowMin = Mathf.Max(rowIndex - 1, 0);
                            int sample_rowMax = Mathf.Min(rowIndex + 1, layerMapSize.y - 1);

                            int clearedNeighbors = 0;
                            // Counting stops at two, the most the test below needs.
                            for(int sample_col = sample_colMin; sample_col <= sample_colMax && clearedNeighbors < 2; ++sample_col)
                            {
                                for(int sample_row = sample_rowMin; sample_row <= sample_rowMax && clearedNeighbors < 2; ++sample_row)
                                {
                                    if(sample_col == colIndex && sample_row == rowIndex)
                                    {
                                        continue;
                                    }
                                    
                                    int sampleColors_index = GetPixelIndex(layerMapSize, sample_col, sample_row);
                                    if(colors[sampleColors_index] == Color.clear)
                                    {
                                        clearedNeighbors += 1;
                                    }
                                }
                            }

                            // A cell in column 0 is outlined even with no empty neighbours, since
                            // its window is clamped and the border itself counts as an edge.
                            if(clearedNeighbors > 1 || colIndex == 0 || rowIndex == 0 || colIndex == (layerMapSize.x - 1) || rowIndex == (layerMapSize.y - 1))
                            {
                                colors[colors_index] = _outlineColor;
                            }
                        }
                    }
                }
                
                texture.SetPixels(0, 0, layerMapSize.x, layerMapSize.y, colors);
                texture.Apply();
                // The sprite rect covers only the written region, with a bottom-left pivot so the
                // layer's local offset places its lower-left corner.
                var texture_sprite = Sprite.Create(texture, new Rect(0f, 0f, layerMapSize.x, layerMapSize.y), new Vector2(0f, 0f));

                MiniMapLayer layerMap = Instantiate(_layerPrefab, _landscapeLayer);
                if(layerMap.transform is RectTransform layerMapTransform)
                {
                    layerMapTransform.localScale = Vector3.one;
                    // Layer offset and size are in tiles, so one tile maps to one UI unit,
                    // matching the shuttle size set from MapSize.
                    layerMapTransform.localPosition = (Vector3Int)layerLocalOffset;
                    layerMapTransform.sizeDelta = new Vector2(layerMapSize.x, layerMapSize.y);
                }
                layerMap.Initialize(texture_sprite);
            }
        }
        /// <summary>
        /// Maps a column and a top-down row to an index in a bottom-up array: with a size of 4 by
        /// 3, row 0 column 1 gives (3 - 0 - 1) * 4 + 1 = 9.
        /// </summary>
        int GetPixelIndex(Vector2Int mapSize, int x, int y)
        {
            return (mapSize.y - y - 1) * mapSize.x + x;
        }
        
        /// <summary>
        /// Returns the value unchanged when already a power of two, otherwise the next larger one,
        /// e.g. 64 stays 64 and 65 becomes 128.
        /// </summary>
        private int PowerOfTwo(int value)
        {
            if(!Mathf.IsPowerOfTwo(value))
            {
                return Mathf.NextPowerOfTwo(value);
            }
            return value;
        }
    }
}
