/*
 * Caches the required Light and Animator in Awake, then in Start passes a positive serialized mode
 * to the animator's "Mode" integer parameter.
 */
using UnityEngine;

namespace GallaLia {
[RequireComponent(typeof(Light))]
[RequireComponent(typeof(Animator))]
public class BaseLight: MonoBehaviour {

	[SerializeField]
	private int _animMode;

	protected Light _light;
	protected Animator _animator;

	protected virtual void Awake() {
		_light = GetComponent<Light>();
		_animator = GetComponent<Animator>();
	}

	protected virtual void Start() {
		if (_animMode > 0) {
            _animator.SetInteger("Mode", _animMode);
		}
    }

}

} // End namespace
