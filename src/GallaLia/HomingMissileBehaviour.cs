/*
 * Steers a projectile at the player through its Rigidbody2D. Start copies the bullet speed, caches
 * the body and aims it to the player's side. FixedUpdate then turns it at _rotateSpeed while
 * driving it forward at a constant speed.
 */
using UnityEngine;

namespace GallaLia {
    [RequireComponent(typeof(BulletBehavior))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class HomingMissileBehaviour : MonoBehaviour {
        private Transform _target;
        private float _speed;
        public float _rotateSpeed;

        private Rigidbody2D _rbody;

        // Use this for initialization
        void Start() {
            _speed = GetComponent<BulletBehavior>().BulletSpeed;
            _rbody = GetComponent<Rigidbody2D>();
            // Without a player yet, _target stays null and the starting rotation is skipped;
            // FixedUpdate fills the target in later.
            if (GameplayManager.instance == null || GameplayManager.instance.Player == null) { return; }
            _target = GameplayManager.instance.Player.transform;
            GetStartingRotation();
        }

        void GetStartingRotation() {
            // Z 90 turns the up axis to face left, 270 to face right.
            if (_target.position.x < transform.position.x) {
                transform.eulerAngles = new Vector3(
                    transform.eulerAngles.x, transform.eulerAngles.y, 90f
                );
            } else {
                transform.eulerAngles = new Vector3(
                    transform.eulerAngles.x, transform.eulerAngles.y, 270f
                );
            }
        }
        void FixedUpdate() {
            if (GameplayManager.instance == null) { return; }
            if (GameplayManager.instance.Player == null) { return; }
            if (_target == null) { _target = GameplayManager.instance.Player.transform; }
            Vector2 direction = (Vector2)_target.position - _rbody.position;
            direction.y += 1;
            direction.Normalize();

            // Signed turn: direction (1,0) with up (0,1) gives z = 1, so angular velocity becomes
            // -_rotateSpeed, a clockwise turn toward the target.
            float rotateAmount = Vector3.Cross(direction, transform.up).z;
            _rbody.angularVelocity = -rotateAmount * _rotateSpeed;
            _rbody.velocity = transform.up * _speed;
        }
    }
}
