/*
 * Defines the damage kinds and a struct that carries one hit's amount, source position and kind.
 */
namespace GallaLia
{
    public enum DamageType
    {
        Explosion,
        Crushing,
        Energy,
        Laser,
        Bullet,
        Melee,
        Structural,
        Piercing
    }

    public struct DamageEventData
    {
        public float damageAmount;
        public UnityEngine.Vector2 sourcePosition;
        public DamageType damageType;
    }
}
