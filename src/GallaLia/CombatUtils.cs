/*
 * Sends one hit to whatever on the target object can take damage. It checks the handlers in a
 * fixed order and stops at the first one that applies, so each call damages at most one receiver.
 */
using UnityEngine;

namespace GallaLia
{
    public static class CombatUtils
    {
        public static void ApplyDamage(
            GameObject target,
            Vector2 hitPosition,
            float damage,
            float environmentDamage,
            bool canHitPlayer,
            bool canHitEnemy,
            DamageType damageType)
        {
            // An IDamageTarget component takes priority over everything else and is called even
            // when canHitPlayer and canHitEnemy are both false.
            var damageReceiver = target.GetComponent<IDamageTarget>();
            if (damageReceiver != null)
            {
                damageReceiver.TakeDamage(damage, environmentDamage, hitPosition, damageType);
                return;
            }

            Enemy enemy;
            Player player;
            // The assignment inside the condition relies on Unity's object-to-bool conversion, so
            // a target without an Enemy component falls through to the player check.
            if (canHitEnemy 
                && (enemy = target.GetComponent<Enemy>())) 
            {
                enemy.TakeDamage(damage, environmentDamage, hitPosition, damageType);
            }
            else if (canHitPlayer 
                     && (player = target.GetComponent<Player>()))
            {
                player.TakeDamage(damage, environmentDamage, hitPosition, damageType);
            }
            else if (target.CompareTag("WEAK_WALL"))
            {
                var weakWall = target.GetComponent<WeakWallBehavior>();
                // Weak walls react only when their material is Glass, and they receive
                // environmentDamage alone.
                if (weakWall.Material == WeakWallBehavior.MaterialType.Glass)
                {
                    weakWall.TakeDamage(environmentDamage, hitPosition, damageType);
                }
            }
            else if (canHitEnemy && target.CompareTag("MONSTER_CHILD"))
            {
                ChildHitboxBehavior parent = target.GetComponent<ChildHitboxBehavior>();
                if (parent != null)
                {
                    parent.TakeDamage(damage, environmentDamage, hitPosition, damageType);
                }
            }
        }
    }
}
