/*
 * A timed explosive. After ThrowGrenade or LobGrenade pushes its rigidbody, Update counts time in
 * the THROWN state, and once _timer is passed it detonates exactly once. Detonation shakes the
 * camera, triggers the explosion animation, freezes the body and runs a damage pass. The damage
 * pass finds colliders in a circle, handles each game object once, and hits it only if a line from
 * the centre reaches it through hard surfaces, trying its centre and then two corners.
 * AnimationComplete restores the sprite, unfreezes the body and passes the object to
 * GameplayManager.ResetAndReturnGrenade.
 */
using FMODUnity;
using UnityEngine;

namespace GallaLia
{
    public class GrenadeBehavior : MonoBehaviour
    {
        private enum GrenadeState
        {
            THROWN, EXPLODING, DONE, NONE
        }

        /// <summary>
        /// Used only by ThrowGrenade, where upward aim adds EXTRA_Y_SPEED scaled by v.y squared.
        /// </summary>
        public static readonly float BASE_THROW_SPEED = 40f;
        public static readonly float EXTRA_Y_SPEED = 50f;

        [SerializeField] private Sprite _grenadeSprite;
        /// <summary>
        /// Seconds spent in THROWN before detonation. The count restarts on every throw or lob.
        /// </summary>
        [SerializeField, Tooltip("How many seconds until grenade explodes after it is thrown?")] 
        private float _timer;
        [SerializeField, Tooltip("Radius of explosion.")]
        private float _radius;
        [SerializeField, Tooltip("Damage grenade applies to each target, per hit")] 
        private float _damage;
        [SerializeField, Tooltip("Damage grenade applies to environment (weak wall, windows, etc)")]
        private float _environmentDamage = 50f;
        [SerializeField, Tooltip("Sound when grenade explodes"), EventRef]
        private string[] _explodeSoundEvents;

        [SerializeField, Tooltip("The power of the camara shaking")] private float ShakePower;
        [SerializeField, Tooltip("Determines how long it will shake")] private float ShakeDuration;

        private float _currentTime;
        private ParticleSystem _particles;
        private GrenadeState _state;

        /// <summary>
        /// OverlapCircleNonAlloc fills at most 32 entries, so colliders beyond that in the radius
        /// get no damage.
        /// </summary>
        private readonly Collider2D[] _colliderBuffer = new Collider2D[ColliderBufferSize];
        private const int ColliderBufferSize = 32;

        private void Start()
        {
            _particles = GetComponentInChildren<ParticleSystem>();
            var particleShape = _particles.shape;
            // Particles are spread over two thirds of the blast radius. For example, a radius of 3
            // gives 2.
            particleShape.radius = _radius / 1.5f;

            _state = GrenadeState.THROWN;
            _currentTime = 0f;
        }

        private void Update()
        {
            switch (_state)
            {
                case GrenadeState.THROWN:
                    _currentTime += Time.deltaTime;
                    // Switching to EXPLODING right after detonation means later frames skip this
                    // branch, so damage is applied once.
                    if (_currentTime > _timer)
                    {
                        DetonateGrenade();
                        _currentTime = 0;
                        _state = GrenadeState.EXPLODING;
                    }

                    break;
                case GrenadeState.EXPLODING:
                case GrenadeState.DONE:
                default:
                    break;
            }
        }

        private void DetonateGrenade()
        {
            GameplayManager.instance.CameraControl.CameraShake(ShakePower, ShakeDuration);
            GetComponent<Animator>().SetTrigger("Green Explosion");
            // Holds the grenade in place while the explosion animation plays. AnimationComplete
            // lifts this constraint.
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezeAll;
            ExplodeAndDamage();
        }

        private void AnimationComplete()
        {
            _state = GrenadeState.DONE;
            GetComponent<SpriteRenderer>().sprite = _grenadeSprite;
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
            GameplayManager.instance.ResetAndReturnGrenade(gameObject);
        }

        private void ExplodeAndDamage()
        {
            // Overlap and sight lines start at the centre of mass, while the damage origin passed
            // to ApplyDamage is transform.position.
            Vector2 center = GetComponent<Rigidbody2D>().worldCenterOfMass;

            AudioManager.PlayRandomSFX(_explodeSoundEvents, gameObject);

            int count = Physics2D.OverlapCircleNonAlloc(center, _radius, _colliderBuffer, Layers.EXPLOSION_TARGET_MASK);
            // Keyed by game object instance id, so an object with several colliders in range is
            // processed only for the first one found.
            var damageTargetsSet = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < count; ++i)
            {
                var boxCollider = _colliderBuffer[i];
                if (!damageTargetsSet.Contains(boxCollider.gameObject.GetInstanceID()))
                {
                    // add to set of damage-dealt targets first, as the function can be early-terminated in a
                    // few ways below
                    damageTargetsSet.Add(boxCollider.gameObject.GetInstanceID());

                    // check line of sight
                    RaycastHit2D lineOfSight = Physics2D.Linecast(center, boxCollider.bounds.center, Layers.HARD_SURFACES_MASK);
                    // The straight line hit a hard surface other than the target. The check is
                    // repeated against the target's top corner on the side facing the grenade, and
                    // then its bottom corner. For example, a grenade left of the target aims at
                    // bounds.min.x.
                    if (lineOfSight.collider != null && lineOfSight.collider != boxCollider)
                    {
                        // If that target point fails, attempt check against top corners
                        Vector2 calculatedTarget = Vector2.zero;
                        if (center.x < boxCollider.bounds.center.x)
                            calculatedTarget.x = boxCollider.bounds.min.x;
                        else
                            calculatedTarget.x = boxCollider.bounds.max.x;
                        calculatedTarget.y = boxCollider.bounds.max.y;
                        lineOfSight = Physics2D.Linecast(center, calculatedTarget, Layers.HARD_SURFACES_MASK);
                        if (lineOfSight.collider != null && lineOfSight.collider != boxCollider)
                        {
                            // try lower point
                            calculatedTarget.y = boxCollider.bounds.min.y;
                            lineOfSight = Physics2D.Linecast(center, calculatedTarget, Layers.HARD_SURFACES_MASK);
                        }
                    }

                    // The target counts as reached when no hard surface is hit or the first hit is
                    // the target itself.
                    if (lineOfSight.collider == null || lineOfSight.collider == boxCollider)
                    {
                        if (boxCollider.gameObject.layer == Layers.HERO || boxCollider.gameObject.layer == Layers.MONSTER)
                        {
                            CombatUtils.ApplyDamage(boxCollider.gameObject, transform.position, _damage,
                                _environmentDamage, true, true, DamageType.Explosion);
                        }
                        else if (!boxCollider.tag.Equals("WEAK_WALL") && boxCollider.tag.Equals("BOX"))
                        {
                            // Non-hero, non-monster colliders tagged BOX get ExplodeWithoutTime,
                            // and no error is raised if nothing receives it.
                            boxCollider.gameObject.SendMessage("ExplodeWithoutTime", SendMessageOptions.DontRequireReceiver);
                        }
                    }
                }
            }
        }

        public void ThrowGrenade(Vector2 v, Vector2 playerVel)
        {
            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            // Speed scales with vertical aim, and the player's velocity is added. For example,
            // v=(0,1) gives 40 + 1·50 = 90 upward, and v=(1,0) gives 40 sideways.
            rb.AddForce(v * (BASE_THROW_SPEED + v.y * v.y * EXTRA_Y_SPEED) + playerVel, ForceMode2D.Impulse);
            // Spin is negative when thrown right and positive when thrown left.
            rb.AddTorque(v.x < 0 ? 20 : -20);
            _state = GrenadeState.THROWN;
            _currentTime = 0f;
        }

        /// <summary>
        /// Unlike ThrowGrenade, this applies the given speed directly, with no vertical boost or
        /// player velocity.
        /// </summary>
        public void LobGrenade(Vector2 direction, float velocity)
        {
            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            rb.AddForce(direction * velocity, ForceMode2D.Impulse);
            rb.AddTorque(direction.x < 0 ? 20 : -20);
            _state = GrenadeState.THROWN;
            _currentTime = 0f;
        }
    }
}
