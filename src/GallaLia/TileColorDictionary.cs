/*
 * Minimap colours that override a layer's colour for particular tiles.
 */
using System;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GallaLia
{
    [Serializable]
    public class TileColorDictionary : SerializableDictionaryBase<TileBase, Color> { }
}
