/*
 * Wraps a Tilemap layer, exposing its minimap color, cell size and origin, and can slide the layer
 * for parallax. Awake records the starting local position. Each UpdatePosition call then sets the
 * layer to that start plus the camera position scaled per axis, so no offset builds up between
 * calls.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[RequireComponent( typeof(Tilemap) )]
public class DeltaTileLayer : MonoBehaviour
{
	private Vector3 _origin;

	[Header("Layer Properties")]

	[SerializeField]
	[Tooltip( "The color to show for this layer in the minimap." )]
	private Color _miniMapColor = Color.magenta;

	[SerializeField]
	[Tooltip("How much to slide the layer, on movement.")]
	private Vector3 _parallaxSlide = Vector2.zero;
    
	[SerializeField]
	[Tooltip("Parallax-slide this layer.")]
	private bool _useParallax = false;
	
	[Header("Scene References")]

	[SerializeField] 
	private Tilemap _tileMap;

	public Color MiniMapColor
	{
		get { return _miniMapColor; }
	}

	public Tilemap TileMap
	{
		get { return _tileMap; }
	}

	public Vector2Int Size
	{
		get { return (Vector2Int)_tileMap.size; }
	}

	public Vector2Int Min
	{
		get { return (Vector2Int)_tileMap.origin; }
	}

	public Vector2Int LocalOffset { get; set; }

	private void Awake()
	{
		_origin = transform.localPosition;
	}

	public virtual void UpdatePosition( Vector2 cameraPos ) 
	{
		if( _useParallax )
		{
			// With a slide of (0.5, 0, 0) and the camera at (10, 4), the layer sits 5 units along
			// x from its start.
			transform.localPosition = _origin + Vector3.Scale(cameraPos, _parallaxSlide);
		}
	}
}
