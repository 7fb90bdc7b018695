/*
 * Identifies every tracked gameplay statistic, both counters and one-time milestones, by a dense
 * index counted from zero, with Count closing the list. Values are implicit, so inserting an entry
 * anywhere but just before Count shifts the number of every later entry.
 */
namespace GallaLia
{
    /// <summary>
    /// Enumerates various game stats that are tracked throughout gameplay.
    /// </summary>
    public enum GameStatId
    {
        /// <summary>      
        /// Number of flyers killed with the laser upgrade.
        /// </summary>
        ShotFlyerWithLaser,
        /// <summary>      
        /// Number of Squishies smashed with a brick.
        /// </summary>
        SmashedSquishyWithBox,
        /// <summary>      
        /// Number of 'Drid smashed with an elevator.
        /// </summary>
        SmashDridWithElevator,
        /// <summary>      
        /// Number of smashed windows.
        /// </summary>
        NumBrokenWindows,
        /// <summary>      
        /// Number of times the player's vessel took damage.
        /// </summary>
        DamageTaken,

        /// <summary>      
        /// Number of ship parts collected.
        /// </summary>
        ShipPartsCollected,
        /// <summary>
        /// These entries have no documented meaning, so their names alone describe them.
        /// </summary>
        SuitUpgrades,
        NumCheckpointsActivated,
        CheckpointUsed,
        EnemiesKilled,
        TimeSpentInZeroGravity,

        /// <summary>
        /// Boss defeat milestones.
        /// </summary>
        BeatFirstBoss,
        BeatFlyerBoss,
        BeatQueen,

        /// <summary>
        /// Equipment and ability acquisition milestones.
        /// </summary>
        AcquiredMagBoots,
        AcquiredShotgun,
        AcquiredRifle,
        AcquiredLaser,
        UnlockedGravityControl,

        FinishedGame,

        /// <summary>
        /// Equals 20, the number of stats, because it follows the last entry. New stats go above it
        /// to keep that true.
        /// </summary>
        Count
    }
}
