/*
 * Stand-in for the Unity engine's Tilemap: a sparse store of tiles by cell, bounds that grow as
 * tiles are set and shrink on CompressBounds, and each cell's render data asked of its tile
 * (TileBase.GetTileData) whenever the cell is refreshed. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Tilemaps
{
    public class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, TileData> _data = new Dictionary<Vector3Int, TileData>();
        ITilemap _itilemap;
        ITilemap Wrapper => _itilemap ??= new ITilemap(this);

        public Color color { get; set; } = Color.white;
        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0f);
        public Vector3Int origin { get; private set; }
        public Vector3Int size { get; private set; }
        public BoundsInt cellBounds => new BoundsInt(origin, size);
        public Grid layoutGrid => GetComponentInParent<Grid>();

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var tile) ? tile : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => _tiles.ContainsKey(position);
        public Sprite GetSprite(Vector3Int position) => _data.TryGetValue(position, out var data) ? data.sprite : null;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            var old = GetTile(position);
            if (tile == null) _tiles.Remove(position);
            else
            {
                _tiles[position] = tile;
                Include(position);
                tile.StartUp(position, Wrapper, null);
            }
            // The old tile and the new one each choose which cells to refresh (by default their own).
            old?.RefreshTile(position, Wrapper);
            if (tile != null) tile.RefreshTile(position, Wrapper);
            else RefreshTile(position);
        }

        public void RefreshTile(Vector3Int position)
        {
            var tile = GetTile(position);
            if (tile == null) { _data.Remove(position); return; }
            var data = new TileData { color = Color.white, transform = Matrix4x4.identity };
            tile.GetTileData(position, Wrapper, ref data);
            _data[position] = data;
        }

        public void RefreshAllTiles()
        {
            foreach (var position in _tiles.Keys.ToArray()) RefreshTile(position);
        }

        public void CompressBounds()
        {
            origin = size = Vector3Int.zero;
            foreach (var position in _tiles.Keys) Include(position);
        }

        void Include(Vector3Int p)
        {
            if (size.x <= 0 || size.y <= 0 || size.z <= 0) { origin = p; size = Vector3Int.one; return; }
            var min = new Vector3Int(Mathf.Min(origin.x, p.x), Mathf.Min(origin.y, p.y), Mathf.Min(origin.z, p.z));
            var max = cellBounds.max;
            max = new Vector3Int(Mathf.Max(max.x, p.x + 1), Mathf.Max(max.y, p.y + 1), Mathf.Max(max.z, p.z + 1));
            origin = min;
            size = max - min;
        }
    }

    /// <summary>The view of a tilemap that tiles are given.</summary>
    public class ITilemap
    {
        readonly Tilemap _tilemap;
        internal ITilemap(Tilemap tilemap) { _tilemap = tilemap; }
        public TileBase GetTile(Vector3Int position) => _tilemap.GetTile(position);
        public T GetTile<T>(Vector3Int position) where T : TileBase => _tilemap.GetTile<T>(position);
        public void RefreshTile(Vector3Int position) => _tilemap.RefreshTile(position);
    }
}
