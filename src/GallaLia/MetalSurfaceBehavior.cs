/*
 * Pulls the player toward a box-shaped metal surface each frame while the player's center of mass
 * lies within range on the configured side or axis. IsPlayerInRange both decides this and fills
 * _playerDir, which Update passes to the player's AttractToward. Leaving range, or disabling while
 * in range, calls ReleaseAttraction once. The range test keeps a half-unit hysteresis so the
 * attraction does not flicker at the surface's edges.
 */
using UnityEngine;
using System;
using FMODUnity;

namespace GallaLia {
public class MetalSurfaceBehavior: MonoBehaviour {

	public enum AttractDirection {
		Left, Right, Above, Below, Omni, Vertical, Horizontal
	}

	[Header("Instance Properties")]
	[SerializeField, Tooltip("Direction from the surface that is attracted.")]
	private AttractDirection _attractDirection = AttractDirection.Omni;
	[SerializeField, Tooltip("The vertical distance at which the player will be attracted.")]
	private float _range = 10f;

	[Header("Audio")]
	[SerializeField, EventRef]
	private string _attractSoundEvent;
	[SerializeField, EventRef]
	private string _releaseSoundEvent;

	private bool _playerInRange = false;
	private BoxCollider2D _collider;
	/// <summary>
	/// Per-axis pull toward the surface, each component between -1 and 1 and stronger the closer
	/// the player is; zero when out of range.
	/// </summary>
	private Vector2 _playerDir = Vector2.zero;

	public AttractDirection Attract {
		get { return _attractDirection; }
		set { _attractDirection = value; }
	}
	public float Range {
		get { return _range; }
		set { _range = value; }
	}

	// Use this for initialization
	void Start() {
		_collider = GetComponent<BoxCollider2D>();
    }

	/// <summary>
	/// Releases the player if this surface was holding it, so a disabled surface leaves no
	/// attraction behind. The null checks allow this when the manager or player is gone.
	/// </summary>
	void OnDisable() {
		if (_playerInRange) {
			_playerInRange = false;
			if (GameplayManager.instance != null && GameplayManager.instance.Player != null) {
				GameplayManager.instance.Player.ReleaseAttraction(gameObject);
			}
		}
    }

	// Update is called once per frame
	void Update () {
        if (!GameplayManager.instance.PlayerExists) {
            return;
        }
        // Only the change from in range to out of range triggers a release; while in range, the
        // attraction is refreshed every frame with the latest direction.
        bool wasInRange = _playerInRange;
		_playerInRange = IsPlayerInRange();
		if (_playerInRange) {
			GameplayManager.instance.Player.AttractToward(gameObject, _playerDir);
		} else if (wasInRange) {
			GameplayManager.instance.Player.ReleaseAttraction(gameObject);
		}
	}

	private bool IsPlayerInRange () {
		Vector3 playerPos = GameplayManager.instance.Player.GetComponent<Rigidbody2D>().worldCenterOfMass;
		Bounds surface = _collider.bounds;
		
		// Hysteresis: before entering, the player must be 0.5 inside the span, and once in, it
		// stays in until 0.5 outside. For a surface spanning x 0 to 4, entry needs x between 0.5
		// and 3.5, and release happens outside -0.5 to 4.5.
		float buffer = _playerInRange ? 0.5f : -0.5f;
		bool playerWithinX = playerPos.x > surface.min.x - buffer && playerPos.x < surface.max.x + buffer;
		bool playerWithinY = playerPos.y > surface.min.y - buffer && playerPos.y < surface.max.y + buffer;
		Vector2 dist = default(Vector2);
		bool inRange = false;
		switch (_attractDirection) {
			case AttractDirection.Omni:
				// Distance to the nearest face on each axis the player lies outside, and zero on
				// axes it overlaps. Requiring overlap on at least one axis leaves out the diagonal
				// corner regions.
				float distX = playerWithinX ? 0.0f : (playerPos.x > surface.max.x ? surface.max.x : surface.min.x) - playerPos.x;
                float distY = playerWithinY ? 0.0f : (playerPos.y > surface.max.y ? surface.max.y : surface.min.y) - playerPos.y;

                dist = new Vector2(distX, distY);
				inRange = (playerWithinX || playerWithinY) && Mathf.Abs(dist.magnitude) < _range;
				break;
			case AttractDirection.Vertical:
				// Here playerWithinY is reused to mean the player is beyond the top or bottom
				// face, and the distance is measured to the face on the player's side.
				playerWithinY = playerPos.y < surface.min.y || playerPos.y > surface.max.y;
				if (playerWithinX && playerWithinY) {
					float vertDist = (playerPos.y < surface.min.y ? surface.min.y : surface.max.y) - playerPos.y;
					dist = new Vector2(0.0f, vertDist);
					inRange = Mathf.Abs(vertDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
			case AttractDirection.Horizontal:
				// Same as Vertical, but on the x axis, measuring to the left or right face on the
				// player's side.
				playerWithinX = playerPos.x < surface.min.x || playerPos.x > surface.max.x;
				if (playerWithinX && playerWithinY) {
					float horzDist = (playerPos.x < surface.min.x ? surface.min.x : surface.max.x) - playerPos.x;
					dist = new Vector2(horzDist, 0.0f);
					inRange = Mathf.Abs(horzDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
			case AttractDirection.Above:
				// The one-sided cases require the player to be strictly past that face; the sign
				// of the distance then points back toward it.
				playerWithinY = playerPos.y > surface.max.y;
				if (playerWithinX && playerWithinY) {
					float topDist = surface.max.y - playerPos.y;
					dist = new Vector2(0.0f, topDist);
					inRange = Mathf.Abs(topDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
			case AttractDirection.Below:
				playerWithinY = playerPos.y < surface.min.y;
				if (playerWithinX && playerWithinY) {
					float botDist = surface.min.y - playerPos.y;
					dist = new Vector2(0.0f, botDist);
					inRange = Mathf.Abs(botDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
			case AttractDirection.Left:
				playerWithinX = playerPos.x < surface.min.x;
				if (playerWithinX && playerWithinY) {
					float leftDist = surface.min.x - playerPos.x;
					dist = new Vector2(leftDist, 0.0f);
					inRange = Mathf.Abs(leftDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
			case AttractDirection.Right:
				playerWithinX = playerPos.x > surface.max.x;
				if (playerWithinX && playerWithinY) {
					float rightDist = surface.max.x - playerPos.x;
					dist = new Vector2(rightDist, 0.0f);
					inRange = Mathf.Abs(rightDist) < _range;
				} else {
					inRange = false;
					dist = Vector2.zero;
				}
				break;
		}
		if (inRange) {
			float distX = Mathf.Abs(dist.x);
			float distY = Mathf.Abs(dist.y);
			// A component is 1 at the surface and falls to 0 at full range, signed toward the
			// surface. Example: with range 10 and the player 3 above the top face, dist.y is -3
			// and _playerDir.y is -0.7. A range of zero or less never counts as in range, so this
			// division is not reached.
			_playerDir.x = distX > Mathf.Epsilon ? (1.0f - (distX / _range)) * Mathf.Sign(dist.x) : 0.0f;
			_playerDir.y = distY > Mathf.Epsilon ? (1.0f - (distY / _range)) * Mathf.Sign(dist.y) : 0.0f;
		} else {
			_playerDir = Vector2.zero;
		}
		return inRange;
	}
}

} // End namespace
