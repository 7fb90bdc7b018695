/*
 * Lists every pickup kind in one serializable enum: consumables, weapons and ammo, equipment, ship
 * parts, and raises to maximum capacities.
 */
namespace GallaLia
{
    [System.Serializable]
    public enum PickupType
    {
        HEALTH,
        FUEL,
        KEY,
        RIFLE,
        SHOTGUN,
        GRENADE,
        RIFLE_AMMO,
        SHOTGUN_AMMO,
        MAG_BOOTS,
        LASER,
        SHIP_PART,
        SUIT_UPGRADE,
        MAX_HEALTH,
        MAX_FUEL,
        MAX_GRENADES,
        MAX_RIFLE_AMMO,
        MAX_SHOTGUN_AMMO,
        UNLIMITED_FUEL
    }
}
