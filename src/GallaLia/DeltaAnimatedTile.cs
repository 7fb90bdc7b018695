/*
 * A tilemap tile whose static sprite is the last entry of Frames and which, when Frames has
 * entries, hands the whole array to the tilemap animator with the configured speed and start time.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GallaLia
{
	[Serializable]
	[CreateAssetMenu]
	public class DeltaAnimatedTile : Tile
	{
		public float AnimationSpeed = 1;
	
		public override void GetTileData(Vector3Int location, ITilemap tileMap, ref TileData tileData)
		{
			base.GetTileData(location, tileMap, ref tileData);
			
			// Once frames exist, the last frame replaces whatever sprite base.GetTileData set.
			// Null or empty Frames keep the base sprite.
			if (Frames != null && Frames.Length > 0)
				tileData.sprite = Frames[Frames.Length-1];
		}

		public override bool GetTileAnimationData(Vector3Int location, ITilemap tileMap, ref TileAnimationData tileAnimationData)
		{
			if (Frames != null && Frames.Length > 0)
			{
				tileAnimationData.animatedSprites = Frames;
				tileAnimationData.animationSpeed = AnimationSpeed;
				tileAnimationData.animationStartTime = AnimationStartTime;
				return true;
			}

			// False tells the tilemap there is no animation for this tile, so it stays on its
			// static sprite.
			return false;
		}

		public Sprite[] Frames;
		public float AnimationStartTime;
	}
}
