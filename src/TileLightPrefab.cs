/*
 * Serializable pairing of a tile id with a light prefab.
 */
using UnityEngine;

[System.Serializable]
public class TileLightPrefab
{
    public int TileId;
    public Light LightPrefab;
}
