/*
 * Asks the Damaged callback whether each hit counts, fires the Animator's "Damage" trigger only
 * when it returns true, and mirrors a destroyed flag into the Animator's "Destroyed" bool.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(Animator))]
    public class Boss1BatteryPack : MonoBehaviour, IDamageTarget
    {
        private Animator _animator;
        
        /// <summary>
        /// With no handler assigned, hits never animate; with several combined, only the last
        /// handler's answer counts.
        /// </summary>
        public Func<Boss1BatteryPack, float, float, Vector2, DamageType, bool> Damaged;
        private bool _destroyed;

        public bool Destroyed => _destroyed;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        public void TakeDamage(float normalDamage, float environmentDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (Damaged != null && Damaged(this, normalDamage, environmentDamage, sourcePosition, damageType))
            {
                _animator.SetTrigger("Damage");
            }
        }

        public void Destroy()
        {
            // Repeated calls return early, so the Animator is touched only on a real change.
            if (_destroyed)
                return;

            _destroyed = true;
            if (_animator)
            {
                _animator.SetBool("Destroyed", true);
            }
        }

        /// <summary>
        /// Unity also calls a method named Reset in the editor when the component is added or
        /// reset.
        /// </summary>
        public void Reset()
        {
            if (!_destroyed)
                return;

            _destroyed = false;
            if (_animator)
            {
                _animator.SetBool("Destroyed", false);
            }
        }
    }
}
