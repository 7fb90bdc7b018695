/*
 * Stand-in for the Unity engine's TileBase, Tile and the data a tile gives its tilemap. A Tile
 * gives its own sprite, color, transform, object, flags and collider type.
 */
using System;

namespace UnityEngine.Tilemaps
{
    /// <summary>
    /// Only LockColor is defined here; Unity's TileFlags also has None, LockTransform and further
    /// flags.
    /// </summary>
    [Flags]
    public enum TileFlags { LockColor = 1 }

    public struct TileData
    {
        public Sprite sprite;
        public Color color;
        public Matrix4x4 transform;
        public GameObject gameObject;
        public TileFlags flags;
        public Tile.ColliderType colliderType;
    }

    public struct TileAnimationData
    {
        public Sprite[] animatedSprites;
        public float animationSpeed;
        public float animationStartTime;
    }

    public abstract class TileBase : ScriptableObject
    {
        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData) { }
        public virtual bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData) => false;
        public virtual void RefreshTile(Vector3Int position, ITilemap tilemap) => tilemap.RefreshTile(position);
        public virtual bool StartUp(Vector3Int position, ITilemap tilemap, GameObject go) => false;
    }

    [Serializable]
    public class Tile : TileBase
    {
        /// <summary>
        /// Unity's Tile.ColliderType also has Grid, which this stub lacks.
        /// </summary>
        public enum ColliderType { None, Sprite }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Matrix4x4 transform { get; set; } = Matrix4x4.identity;
        public GameObject gameObject { get; set; }
        public TileFlags flags { get; set; } = TileFlags.LockColor;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = sprite;
            tileData.color = color;
            tileData.transform = transform;
            tileData.gameObject = gameObject;
            tileData.flags = flags;
            tileData.colliderType = colliderType;
        }
    }
}
