/*
 * Stand-in for the Unity engine's Tilemap: a sparse store of tiles by cell, bounds that grow as
 * tiles are set, and each cell's render data asked of its tile
 * (TileBase.GetTileData) whenever the cell is refreshed. Nothing is drawn.
 */
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, TileData> _data = new Dictionary<Vector3Int, TileData>();
        ITilemap _itilemap;
        ITilemap Wrapper => _itilemap ??= new ITilemap(this);

        public Vector3Int origin { get; private set; }
        public Vector3Int size { get; private set; }
        public BoundsInt cellBounds => new BoundsInt(origin, size);

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var tile) ? tile : null;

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
        public void RefreshTile(Vector3Int position) => _tilemap.RefreshTile(position);
    }
}
