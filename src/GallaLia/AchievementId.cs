/*
 * Identifies each achievement by an index counted from zero.
 */
using UnityEngine;

namespace GallaLia
{
    [System.Serializable]
    public enum AchievementId
    {
        HeavyHanded,
        FlyBy,
        Regicide,
        ItsSquishy,
        GoingDown,
        CyberSecurity,
        Lockdown,
        BrokenWindowTheory,
        FullyLoaded,
        BulletproofDelta,

        /// <summary>
        /// Equals 10, the number of achievements, because it follows the last entry.
        /// </summary>
        Count,
    }
}
