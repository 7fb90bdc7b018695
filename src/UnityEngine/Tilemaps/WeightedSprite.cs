/*
 * One entry of a WeightedRandomTile's sprite pool: the sprite and its weight in the draw.
 */
using System;

namespace UnityEngine.Tilemaps
{
    [Serializable]
    public struct WeightedSprite
    {
        public Sprite Sprite;
        public int Weight;
    }
}
