/*
 * Tracks named game statistics in a fixed array of slots, each holding an integer and a
 * floating-point value. Callers read, bump, flag or accumulate stats by id, and each lookup is a
 * linear search on the id reported by the slot's GameStatData entry. IncrementStat, AddToStat and
 * a first-time SetStat then ask QuataNia.Core.AchievementTracker to re-check achievements. Boolean
 * stats reuse the integer field and count as set once it is above zero.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [System.Serializable]
    public class GameStats
    {
        /// <summary>
        /// [SerializeField] lets Unity save these protected fields, while callers change them only
        /// through the methods below.
        /// </summary>
        [Serializable]
        public class TrackedStat
        {
            [SerializeField]
            protected GameStatId StatId;

            [SerializeField]
            protected double ValueFloat;

            [SerializeField]
            protected long ValueInt;

            public TrackedStat(GameStatId statId)
            {
                this.StatId = statId;
                ValueInt = 0;
                ValueFloat = 0d;
            }

            /// <summary>
            /// Indexes GameStatData.All by the integer value of StatId.
            /// </summary>
            public GameStat Stat => GameStatData.All[(int)StatId];
            public long IntValue => ValueInt;
            public double FloatValue => ValueFloat;
            public void Reset()
            {
                ValueInt = 0;
                ValueFloat = 0d;
            }

            /// <summary>
            /// The two overloads write different fields: a long goes to the integer value and a
            /// double to the float value.
            /// </summary>
            public void SetValue(long value)
            {
                ValueInt = value;
            }

            public void SetValue(double value)
            {
                ValueFloat = value;
            }

            /// <summary>
            /// Only the integer field changes, so Increment serves both counters and boolean stats.
            /// </summary>
            public void Increment()
            {
                ValueInt += 1;
            }
        }


        /// <summary>
        /// Each slot's id determines where lookups find it; ids not in this list are never found.
        /// </summary>
        [UnityEngine.SerializeField]
        public TrackedStat[] Current = new TrackedStat[]
        {
            new TrackedStat(GameStatId.AcquiredLaser),
            new TrackedStat(GameStatId.AcquiredMagBoots),
            new TrackedStat(GameStatId.AcquiredRifle),
            new TrackedStat(GameStatId.AcquiredShotgun),
            new TrackedStat(GameStatId.BeatFirstBoss),
            new TrackedStat(GameStatId.BeatFlyerBoss),
            new TrackedStat(GameStatId.BeatQueen),
            new TrackedStat(GameStatId.CheckpointUsed),
            new TrackedStat(GameStatId.DamageTaken),
            new TrackedStat(GameStatId.EnemiesKilled),
            new TrackedStat(GameStatId.FinishedGame),
            new TrackedStat(GameStatId.NumBrokenWindows),
            new TrackedStat(GameStatId.NumCheckpointsActivated),
            new TrackedStat(GameStatId.ShipPartsCollected),
            new TrackedStat(GameStatId.ShotFlyerWithLaser),
            new TrackedStat(GameStatId.SmashDridWithElevator),
            new TrackedStat(GameStatId.SmashedSquishyWithBox),
            new TrackedStat(GameStatId.SuitUpgrades),
            new TrackedStat(GameStatId.TimeSpentInZeroGravity),
            new TrackedStat(GameStatId.UnlockedGravityControl)
        };

        private TrackedStat GetStatValue(GameStatId stat, GameStat.StatType statType)
        {
            // Matches by the id reported through Stat and returns the first hit, or null when
            // nothing matches.
            return Array.Find(Current, g => g.Stat.InternalId == stat);
        }

        public long StatValueInt(GameStatId stat)
        {
            return GetStatValue(stat, GameStat.StatType.IntType).IntValue;
        }

        public double StatValueFloat(GameStatId stat)
        {
            return GetStatValue(stat, GameStat.StatType.FloatType).FloatValue;
        }

        /// <summary>
        /// A boolean stat counts as set when its integer value is above zero.
        /// </summary>
        public bool StatIsSet(GameStatId stat)
        {
            return GetStatValue(stat, GameStat.StatType.BoolType).IntValue > 0;
        }

        public void IncrementStat(GameStatId stat)
        {
            GetStatValue(stat, GameStat.StatType.IntType).Increment();
            QuataNia.Core.AchievementTracker.Instance.CheckAchievements();
        }

        public void SetStat(GameStatId stat)
        {
            TrackedStat s = GetStatValue(stat, GameStat.StatType.BoolType);
            // Only the first SetStat moves a stat from 0 to 1, so achievements are checked once
            // for it and later calls do nothing.
            if (s.IntValue == 0)
            {
                s.Increment();
                QuataNia.Core.AchievementTracker.Instance.CheckAchievements();
            }
        }

        public void AddToStat(GameStatId stat, double value)
        {
            TrackedStat s = GetStatValue(stat, GameStat.StatType.FloatType);
            // Float stats accumulate: adding 1.5 twice to 0 gives 3.0.
            s.SetValue(s.FloatValue + value);
            QuataNia.Core.AchievementTracker.Instance.CheckAchievements();
        }

        public void CopyFrom(GameStats other)
        {
            // Copying onto itself returns early, because the Reset below would otherwise zero the
            // source before it is read.
            if (other == this)
                return;

            Reset();

            for (int i = 0; i < other.Current.Length; i++)
            {
                var s = other.Current[i];

                // Slots are matched by id rather than by index, so the order of other's array need
                // not match this object's.
                var ptr = GetStatValue(s.Stat.InternalId, other.Current[i].Stat.Type);
                if (ptr == null)
                {
                    Debug.LogWarningFormat("Loaded unknown stat data for {0}", other.Current[i].Stat.InternalId);
                    ptr = new TrackedStat(other.Current[i].Stat.InternalId);
                }
                // The slot's type decides which field is copied: float stats take FloatValue, and
                // integer and boolean stats take IntValue.
                switch (ptr.Stat.Type)
                {
                    case GameStat.StatType.BoolType:
                        ptr.SetValue(s.IntValue);
                        break;
                    case GameStat.StatType.FloatType:
                        ptr.SetValue(s.FloatValue);
                        break;
                    case GameStat.StatType.IntType:
                        ptr.SetValue(s.IntValue);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Zeroes both fields of every slot but keeps the slots themselves.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < Current.Length; i++)
            {
                Current[i].Reset();
            }
        }
    }
}
