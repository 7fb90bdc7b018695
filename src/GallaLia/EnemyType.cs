/*
 * Classifies enemies. Regular kinds take 0 to 5, spawners 50, bosses multiples of 100 and the
 * queen 1000.
 */
namespace GallaLia
{
    // the enemy type can be changed to a bitmask for more diverse filters
    [System.Serializable]
    public enum EnemyType
    {
        Undefined = 0,
        MidTier = 1,
        Squishy = 2,
        Flyer = 3,
        Heavy = 4,
        ShieldSquishy = 5,

        Spawner = 50,

        Boss1 = 100,
        Boss2 = 200,
        Boss3 = 300,

        Queen = 1000
    }
}
