/*
 * Chooses one sprite per tilemap cell from a weighted pool, seeding Unity's shared random
 * generator from the cell coordinates so a given position always gets the same sprite on every
 * redraw. The base tile data is filled first, and only its sprite may be replaced.
 */
using System;
using UnityEngine;

namespace UnityEngine.Tilemaps
{
    /// <summary>
    /// Basic Tile which allows you to define multiple weighted Sprites on a single Tile.
    /// </summary>
    [Serializable]
    public class WeightedRandomTile : Tile
    {
        /// <summary>
        /// Sprite Pool
        /// </summary>
        [SerializeField]
        public WeightedSprite[] Sprites;

        /// <summary>
        /// See <see cref="TileBase.GetTileData"/>
        /// </summary>
        /// <param name="location">Position of the Tile on the Tilemap.</param>
        /// <param name="tileMap">The Tilemap the tile is present on.</param>
        /// <param name="tileData">Data to render the tile.</param>
        public override void GetTileData(Vector3Int location, ITilemap tileMap, ref TileData tileData)
        {
            base.GetTileData(location, tileMap, ref tileData);
            // With no sprites in the pool, the tile keeps the sprite the base call set.
            if (Sprites == null || Sprites.Length == 0)
                return;

            // Mixes x, then y, into a 64-bit hash with shifts and additions so nearby cells get
            // different seeds. The cast to int keeps only the low bits.
            long hash = location.x;
            hash = hash + 0xABCD1234L + (hash << 15);
            hash = hash + 0x0987EFABL ^ (hash >> 11);
            hash ^= location.y;
            hash = hash + 0x46AC12FDL + (hash << 7);
            hash = hash + 0xBE9730AFL ^ (hash << 11);
            // Random.InitState forces signed int, which might cause negative value
            var oldState = Random.state;
            Random.InitState((int) hash);

            var totalWeight = 0;
            foreach (var weightedSprite in Sprites)
                totalWeight += weightedSprite.Weight;

            // The draw falls in [0, totalWeight). For example, weights 3 and 1 give 0 to 3, where
            // 0 to 2 pick the first sprite and 3 picks the second.
            var value = Random.Range(0, totalWeight);
            Random.state = oldState;

            foreach (var weightedSprite in Sprites)
            {
                value -= weightedSprite.Weight;
                // If every weight is zero, value stays 0, no entry matches, and the base sprite
                // remains.
                if (value < 0)
                {
                    tileData.sprite = weightedSprite.Sprite;
                    return;
                }
            }
        }
    }
}
