/*
 * Pans a DeltaMap viewport while a direction button is held. Each button-down handler sets one
 * unit direction and each button-up handler clears it. Update scales that direction by _panRate
 * and the frame time before calling Pan.
 */
using UnityEngine;

namespace GallaLia
{
	public class MapManager : MonoBehaviour
	{
		[SerializeField]
		private DeltaMap _mapViewport;

		[SerializeField]
		private float _panRate = 500;

		private Vector2 _currentPan;

		void Update()
		{
			if (_mapViewport != null)
			{
				if (_currentPan != Vector2.zero)
					_mapViewport.Pan(_panRate * Time.deltaTime * _currentPan);
			}
		}

		public void OnEastButtonDown()
		{
			_currentPan = Vector2.right;
		}

		public void OnEastButtonUp()
		{
			// Releasing any button zeroes the pan, even if another direction's button is still
			// down.
			_currentPan = Vector2.zero;
		}

		public void OnWestButtonDown()
		{
			_currentPan = Vector2.left;
		}

		public void OnWestButtonUp()
		{
			_currentPan = Vector2.zero;
		}

		public void OnNorthButtonDown()
		{
			_currentPan = Vector2.up;
		}

		public void OnNorthButtonUp()
		{
			_currentPan = Vector2.zero;
		}

		public void OnSouthButtonDown()
		{
			_currentPan = Vector2.down;
		}

		public void OnSouthButtonUp()
		{
			_currentPan = Vector2.zero;
		}

		[System.Serializable]
		public class PathDataPair
		{
			public string path;
			public UnityEngine.Object data;
		}
	}	
}
