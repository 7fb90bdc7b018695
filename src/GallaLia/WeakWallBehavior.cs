/*
 * A breakable wall that loses health from TakeDamage and is hidden and made non-solid once its
 * health reaches zero. Metal walls glow brighter as damage builds and slowly regain health after a
 * quiet period. Glass walls never regenerate or glow, and they shatter into particles whose
 * direction depends on the hit side. Update drives regeneration and glow each frame, while
 * destruction happens inside the damage path. Save persists health, material, sounds and glow
 * state as index-keyed values, with the per-material sound table encoded as JSON.
 */
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
    public class WeakWallBehavior : MonoBehaviour, ISavedComponent {

        public enum MaterialType { Metal, Glass }
        [System.Serializable]
        public class MaterialSoundEvent {
            public MaterialType Material;
            [FMODUnity.EventRef] public string[] Sounds;
        }

        /// <summary>
        /// Wrapper so JsonUtility, which cannot serialize a bare array at the top level, can write
        /// and read destroySoundEvents.
        /// </summary>
        [System.Serializable]
        private class MaterialSoundEventList {
            public MaterialSoundEvent[] Events;
        }

        /// <summary>
        /// The amount of damage required to break the wall
        /// </summary>
        [Header("Instance Properties")]
        [SerializeField] [Tooltip("The amount of damage required to break the wall")]
        private float _health = 1f;

        /// <summary>
        /// Gets the current amount of health remaining on the wall.
        /// </summary>
        public float Health => _health;

        /// <summary>
        /// The type of material of the wall. Determines sound and visual effects
        /// </summary>
        [SerializeField] [Tooltip("The type of material of the wall. Determines sound and visual effects")]
        private MaterialType _material = MaterialType.Metal;

        /// <summary>
        /// Gets the type of overall material this wall is made out of. Used for specilzied effects and sounds.
        /// </summary>
        public MaterialType Material => _material;

        [Header("Audio")]
        [SerializeField] public MaterialSoundEvent[] destroySoundEvents;
        /// <summary>
        /// Used when no destroySoundEvents entry matches the wall's material.
        /// </summary>
        [SerializeField] [FMODUnity.EventRef] string[] defaultDestroySoundEvents;

        /// <summary>
        /// Amount of time that the wall must not take any damage for it to begin regenerating health
        /// </summary>
        [SerializeField] [Tooltip("Delay in seconds after heat is removed before wall starts to repair itself")]
        float _healthRegenDelay = 0.5f;
        [Header("Weak metal wall variables")]
        [Range(0, 1)]
        public float _healthRegainRate;

        //General variables
        float _maxHealth;
        /// <summary>
        /// Glow brightness from 0 to 1, recomputed each frame by UpdateGlow; zero once the wall is
        /// destroyed.
        /// </summary>
        private float intensity = 0f;
        public static readonly Color Transparent = new Color(0, 0, 0, 1f);
        private BoxCollider2D _box;
        private Animator _anim;
        private SpriteRenderer _spriteRenderer;
        private Collider2D _collider;
        [SerializeField] SpriteRenderer _glow;

        //Glass variables
        [Header("Glass variables")]
        public ParticleSystem _glassParticle;
        [Range(0, 10)] public int _shatteredGlassVelocity;

        /// <summary>
        /// Time of the last hit; regeneration waits until _healthRegenDelay seconds have passed
        /// since it.
        /// </summary>
        private float _lastDamageTime;

        #region Save Support
        private static string TranslateKey(string key) {
            int keyIdx = SaveKeyLookup.IndexOf(key);
            if (keyIdx >= 0) { key = keyIdx.ToString(); }
            return key;
        }

        /// <summary>
        /// Saved keys are positions in this list, e.g. "_maxHealth" is stored as "6", so entries
        /// must keep their order.
        /// </summary>
        static readonly List<string> SaveKeyLookup = new List<string>() {
            "_health",
            "_material",
            "destroySoundEvents",
            "defaultDestroySoundEvents",
            "_healthRegainRate",
            "_shatteredGlassVelocity",
            "_maxHealth",
            "intensity",
        };

        public int SaveVersion => 1;

        public string Save() {
            var values = new List<string>(SaveKeyLookup.Count);
            values.AddValue(TranslateKey("_health"), _health);
            values.AddValue(TranslateKey("_material"), _material);
            // The sound table is written as one JSON string through the wrapper class.
            values.AddValue(TranslateKey("destroySoundEvents"), JsonUtility.ToJson(new MaterialSoundEventList { Events = destroySoundEvents }));
            values.AddValue(TranslateKey("defaultDestroySoundEvents"), defaultDestroySoundEvents);
            values.AddValue(TranslateKey("_healthRegainRate"), _healthRegainRate);
            values.AddValue(TranslateKey("_shatteredGlassVelocity"), _shatteredGlassVelocity);
            values.AddValue(TranslateKey("_maxHealth"), _maxHealth);
            values.AddValue(TranslateKey("intensity"), intensity);
            return string.Join(",", values);
        }

        public void Restore(int version, string data) {
            data.ProcessSavedValues(
                key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) => {
                    switch (key) {
                        case "_health":
                            value.ParseValue(ref _health);
                            break;
                        case "_material":
                            value.ParseValue(ref _material);
                            break;
                        case "destroySoundEvents":
                            string json = null;
                            value.ParseValue(ref json);
                            // Empty JSON, or JSON without an Events array, keeps the current table
                            // instead of clearing it.
                            var restoredEvents = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<MaterialSoundEventList>(json);
                            if (restoredEvents != null && restoredEvents.Events != null) {
                                destroySoundEvents = restoredEvents.Events;
                            }
                            break;
                        case "defaultDestroySoundEvents":
                            value.ParseValue(ref defaultDestroySoundEvents);
                            break;
                        case "_healthRegainRate":
                            value.ParseValue(ref _healthRegainRate);
                            break;
                        case "_shatteredGlassVelocity":
                            value.ParseValue(ref _shatteredGlassVelocity);
                            break;
                        case "_maxHealth":
                            value.ParseValue(ref _maxHealth);
                            break;
                        case "intensity":
                            value.ParseValue(ref intensity);
                            break;
                    }
                }
            );
        }

        public void PostRestore() {
        }
        #endregion

        private void Awake() {
            _collider = GetComponent<Collider2D>();
            _anim = GetComponent<Animator>();
            _spriteRenderer = GetComponent<SpriteRenderer>();
            // The inspector health is taken as the maximum, the ceiling for regeneration and the
            // base of the glow ratio.
            _maxHealth = _health;
        }

        void Start() {
            // Starting the clock here means regeneration also waits the full delay after the wall
            // starts.
            _lastDamageTime = Time.time;
            _anim.SetBool("Metal", Material == MaterialType.Metal);

            // A wall starting with no health, such as one configured with zero, is shown already
            // broken.
            if (_health <= 0) {
                intensity = 0;
                _spriteRenderer.color = Transparent;
                _spriteRenderer.enabled = false;
                _collider.enabled = false;
                _glow.color = Transparent;
                _anim.enabled = false;
                _spriteRenderer.enabled = false;
            }
        }

        void Update() {
            RegainHealth();
            Glowfacing();
            UpdateGlow();
        }

        void Glowfacing() {
        }

        private void RegainHealth() {
            // Full health needs no work; glass never heals.
            if (_health >= _maxHealth) {
                return;
            }
            if (Material == MaterialType.Glass) {
                return;
            }

            // A destroyed wall never heals. Example: max 1, health 0.4, rate 0.1 reaches 1 after
            // six frames once the delay has passed.
            if (_health > 0 && Time.time - _lastDamageTime > _healthRegenDelay) {
                _health = Mathf.Min(_health + _healthRegainRate, _maxHealth);
            }
        }

        void UpdateGlow() {
            if (_health > 0) {
                // Fraction of health lost: max 4 and health 1 give 0.75, a light grey glow; glass
                // stays at 0.
                intensity = Material == MaterialType.Metal ? Mathf.Clamp((_maxHealth - _health) / _maxHealth, 0, 1) : 0;
                _glow.color = new Color(intensity, intensity, intensity, 1f);
            } else {
                intensity = 0;
            }
        }

        public void TakeDamage(DamageEventData damageInfo) {
            TakeDamage(damageInfo.damageAmount, damageInfo.sourcePosition, damageInfo.damageType);
        }
        public void TakeDamage(float d, Vector3 pointOfContact, DamageType damageType) {
            // A wall whose maximum is zero or less ignores all damage, including the hit
            // animation.
            if (_maxHealth > 0) {
                Vector3 pos = transform.position;
                // Hit offset from the wall's position; a hit 1 unit left of it gives BulletPosX
                // -1.
                float bulletPosX = pointOfContact.x - pos.x;
                float bulletPosY = pointOfContact.y - pos.y;
                _anim.SetFloat("BulletPosX", bulletPosX);
                _anim.SetFloat("BulletPosY", bulletPosY);

                string trigger = "GRENADE";
                // Energy and Laser play the LASER hit; every other type, including unlisted ones
                // through default, plays GRENADE.
                switch (damageType) {
                    case DamageType.Energy:
                    case DamageType.Laser:
                        trigger = "LASER";
                        break;
                    default:
                    case DamageType.Bullet:
                    case DamageType.Explosion:
                    case DamageType.Crushing:
                    case DamageType.Melee:
                    case DamageType.Structural:
                        trigger = "GRENADE";
                        break;

                }
                _anim.SetTrigger(trigger);
                // Passes the contact x so glass can shatter according to the hit side.
                TakeDamage(d, d, pointOfContact.x, damageType);
            }
        }

        private void TakeDamage(float d, float environmentDamage, float bulletPos, DamageType bulletType) {
            if (_health > 0) {
                // Every hit restarts the regeneration delay.
                _lastDamageTime = Time.time;
                _health -= d;

                if (_health <= 0) {
                    _anim.SetBool("IsDead", true);
                    _anim.SetTrigger("Destroying");
                    // Play destroy sound
                    string[] sounds = null;
                    // The first entry whose material matches wins; later entries for the same
                    // material are ignored.
                    for (int i = 0; i < destroySoundEvents.Length; i++) {
                        if (destroySoundEvents[i].Material == _material) {
                            sounds = destroySoundEvents[i].Sounds;
                            break;
                        }
                    }
                    if (sounds == null) { sounds = defaultDestroySoundEvents; }
                    AudioManager.PlayRandomSFX(sounds, gameObject);

                    if (Material == MaterialType.Glass) {
                        // Broken glass counts toward the broken-windows stat and launches the
                        // shard particles.
                        GameState.instance.Stats.IncrementStat(GameStatId.NumBrokenWindows);
                        PlayGlassShatter(bulletPos);
                    }
                    intensity = 0;
                    // Hiding the renderer and disabling the collider lets things pass through; the
                    // object itself stays active.
                    _anim.enabled = false;
                    _spriteRenderer.color = Transparent;
                    _spriteRenderer.enabled = false;
                    _collider.enabled = false;
                    _glow.color = Transparent;
                }
            } else {
                // Hits on an already broken wall only keep the glow cleared.
                intensity = 0;
                _glow.color = Transparent;
                return;
            }
        }

        private void PlayGlassShatter(float xPos) {
            // A hit left of the wall's position negates both ends of the x velocity range, e.g.
            // 2..5 becomes -2..-5, reversing shard direction.
            if (xPos < transform.position.x) {
                var velModule = _glassParticle.velocityOverLifetime;
                var velX = _glassParticle.velocityOverLifetime.x;
                velX.constantMin = -_glassParticle.velocityOverLifetime.x.constantMin;
                velX.constantMax = -_glassParticle.velocityOverLifetime.x.constantMax;
                // Particle modules are structs that write through to the system, so assigning x
                // back applies the change.
                velModule.x = velX;
            }
            _glassParticle.Play();
            _anim.enabled = false;
            _spriteRenderer.enabled = false;
        }

        public void AnimationComplete() {
            // Deactivating the object also stops Update, ending regeneration and glow work.
            gameObject.SetActive(false);
        }
    }
}
