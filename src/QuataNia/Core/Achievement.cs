/*
 * Specification of one achievement: the internal id that the tracker keys its saved state by, the
 * id of each platform service, and the conditions whose progress decides the unlock.
 */
using System;

namespace QuataNia.Core
{
    [Serializable]
    public class Achievement
    {
        /// <summary>
        /// ID that we use internally to track this achievement
        /// </summary>
        public int Id;

        public string SteamId;
        public string GooglePlayId;
        public string GameCircleId;
        public string GameCenterId;
        public string XboxId;
        public int PS4Id;

        /// <summary>
        /// All must hold for the achievement to unlock
        /// </summary>
        public IAchievementCondition[] Conditions;
    }
}
