/*
 * Passes hits from a child collider to its Enemy through ChildTakeDamage. Hits are ignored while
 * damage is switched off by ChangeConditions.
 */
using UnityEngine;

namespace GallaLia{
    // This is used to pass damage from a child hurtbox collider to its parent Enemy class.
    public class ChildHitboxBehavior : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned, because TakeDamage calls it without a null check.
        /// </summary>
        public Enemy _enemy;

        [SerializeField] private bool _CanTakeDamage;

        public void ChangeConditions(bool newCondition)
        {
            _CanTakeDamage = newCondition;
        }

        public void TakeDamage(float damage, float environmentalDamage, Vector2 sourcePosition, DamageType damageType)
        {
            if (!_CanTakeDamage)
            {
                return;
            }
            _enemy.ChildTakeDamage(damage, environmentalDamage, sourcePosition, damageType);
        }
    }
}
