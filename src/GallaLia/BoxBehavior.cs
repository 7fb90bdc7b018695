/*
 * Drives a pushable physics box. Each frame it records the squared distance from the player's
 * feet. When gravity drops to near zero, floating boxes drift upward and metal boxes are pulled
 * toward a player wearing mag boots. On collision, the box's downward velocity decides whether it
 * struck a monster from above, plays a landing sound, or crushes a player or enemy. Update does
 * nothing until LevelReady has been called, and BoxFall checks the same flag, so level setup must
 * call LevelReady first.
 */
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class BoxBehavior : MonoBehaviour
    {
        #region Properties

        [Header("Instance Properties")]
        [SerializeField]
        float _damage;

        [SerializeField]
        float _velThreshold;

        [SerializeField]
        bool _fixedPosition;

        [SerializeField]
        bool _canFloat;
        public bool FixedPosition => _fixedPosition;
        public bool CanFloat => _canFloat;
        public float RangeToPlayerSq => _distanceToHeroSq;

        [SerializeField]
        bool _isMetal;

        [Header("Object Hookups")]
        [SerializeField]
        Rigidbody2D _rbody;

        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef]
        string[] _footstepSoundEvents;
        /// <summary>
        /// This is a squared distance. HearingRange 400 therefore means 20 units, and
        /// MAX_BOOTS_ATTRACT_DISTANCE 64 means 8 units. It starts at infinity so nothing is heard
        /// or attracted before the first Update.
        /// </summary>
        private float _distanceToHeroSq;
        private const float HearingRange = 400f;
        private float _lastHitSound;
        /// <summary>
        /// Holds whether gravity was on last frame, so the float impulse fires only on the change
        /// to zero gravity.
        /// </summary>
        private bool _hadGravity;
        private static readonly float MAX_BOOTS_ATTRACT_DISTANCE = 64f;
        private static readonly float DEFAULT_ATTRACT_FORCE = 120f;

        private bool _levelReady;

        #endregion Properties

        #region Methods (overriden)

        void Start()
        {
            if(GetComponent<BoxCollider2D>() == null)
            {
                gameObject.AddComponent<BoxCollider2D>();
            }

            // Fixed boxes become static bodies, and Update returns before the float and attraction
            // logic for them.
            if(_fixedPosition == true)
            {
                _rbody.freezeRotation = true;
                _rbody.isKinematic = false;
                _rbody.bodyType = RigidbodyType2D.Static;
            }

            _hadGravity = true;
            _distanceToHeroSq = float.PositiveInfinity;
            _lastHitSound = Time.time;
        }

        void Update()
        {
            if (!_levelReady) return;
            if (GameplayManager.instance.IsLevelLoading) return;
            if (!GameplayManager.instance.PlayerExists) return;

            var toPlayer = GameplayManager.instance.Player.FootPosition - (Vector2) transform.position;
            _distanceToHeroSq = toPlayer.sqrMagnitude;
            if (!_canFloat || _fixedPosition) return;
            var gravityDisabled = Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon;
            if(_hadGravity && gravityDisabled)
            {
                _hadGravity = false;
                // The impulse equals half the mass, so every box gains 0.5 units per second
                // upward, whatever its mass.
                _rbody.AddForce(_rbody.mass * 0.5f * Vector2.up, ForceMode2D.Impulse);
            }
            else if(!gravityDisabled)
            {
                _hadGravity = true;
            }

            if (gravityDisabled && _isMetal && _distanceToHeroSq < MAX_BOOTS_ATTRACT_DISTANCE &&
                GameState.instance.EquippedMagBoots)
            {
                var force = toPlayer.normalized * DEFAULT_ATTRACT_FORCE;
                // Update can run several times per physics step, and forces accumulate until that
                // step. Scaling by deltaTime/fixedDeltaTime keeps the total near one step's force:
                // at 60 fps with a 0.02 s step, each frame adds about 100.
                _rbody.AddForce(force * (Time.deltaTime / Time.fixedDeltaTime));
            }

        }

        #endregion Methods (overriden)
      
        #region Methods

        public void LevelReady()
        {
            _levelReady = true;
        }

        public void BoxFall()
        {
            if (!_levelReady) return;
            if (GameplayManager.instance == null) return;
            if (GameplayManager.instance.IsLevelLoading) return;

            // Limited to one random sound per 0.2 seconds, and only within about 20 units of the
            // player.
            if (_distanceToHeroSq < HearingRange && _footstepSoundEvents.Length > 0 && Time.time - _lastHitSound > 0.2f)
            {
                _lastHitSound = Time.time;
                AudioManager.PlayRandomSFX(_footstepSoundEvents, gameObject);
            }
        }
        #endregion Methods

        private void OnCollisionEnter2D(Collision2D c)
        {
            // A contact below the box's pivot while falling faster than 0.5 counts as landing on
            // the monster. The loop breaks after the first such contact, so the monster is hit
            // once per collision.
            for (var i = 0; i < c.contacts.Length; ++i)
            {
                if (c.contacts[i].point.y < transform.position.y && _rbody.velocity.y < -0.5 &&
                    c.gameObject.CompareTag("MONSTER"))
                {
                    var squishy = c.gameObject.GetComponent<Enemy>();
                    if (squishy != null)
                    {
                        if (squishy.Type == EnemyType.Squishy || squishy.Type == EnemyType.ShieldSquishy)
                        {
                            GameState.instance.Stats.IncrementStat(GameStatId.SmashedSquishyWithBox);
                        }
                    }
                    c.gameObject.SendMessage("TakeDamage", new DamageEventData { damageAmount = 10f, sourcePosition = transform.position, damageType = DamageType.Explosion }, SendMessageOptions.DontRequireReceiver);
                    break;
                }
            }
            
            // Landing sounds play only against non-hero, non-monster objects, and only while the
            // box still moves vertically.
            if (!c.collider.CompareTag("HERO") && !c.collider.CompareTag("MONSTER") && Mathf.Abs(_rbody.velocity.y) > 0.01f)
            {
                BoxFall();
            }

            var distance = Vector3.Distance(transform.position, c.transform.position);
            
            // Both checks use _velThreshold. With a threshold of 3, a velocity of (4, -2) passes
            // the speed check but fails the downward one, so it deals no damage.
            if (_rbody.velocity.magnitude < _velThreshold)
            {
                return;
            }

            if (_rbody.velocity.y > -_velThreshold)
            {
                return;
            }

            if (distance > 1) return; //check to see if we landed on top of the collider
            
            if (c.collider.CompareTag("Player"))
            {
                c.collider.GetComponent<Player>().TakeDamage(_damage, transform.position, DamageType.Crushing);
                return;
            }

            if (c.collider.GetComponent<Enemy>())
            {
                c.collider.GetComponent<Enemy>().TakeDamage(_damage, _damage, transform.position, DamageType.Crushing);
            }
        }
    }
}
