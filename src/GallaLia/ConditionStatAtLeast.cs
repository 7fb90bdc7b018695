using System;
using QuataNia.Core;

namespace GallaLia
{
  /// <summary>
  /// Condition that is earned when a game stat reaches or surpasses a threshold value
  /// </summary>
  public class ConditionStatAtLeast : IAchievementCondition
  {
    /// <summary>
    /// Value to check
    /// </summary>
    public GameStatId Stat;

    /// <summary>
    /// Type of value to check
    /// </summary>
    public GameStat.StatType StatType;

    /// <summary>
    /// Minimum value stat must be at least
    /// </summary>
    public long AtLeast;

    /// <summary>
    /// Minimum value stat must be at least
    /// </summary>
    public double AtLeastFloat;

    /// <summary>
    /// Default constructor
    /// </summary>
    public ConditionStatAtLeast() {
      StatType = GameStat.StatType.IntType;
      AtLeastFloat = 0.0;
    }

    /// <summary>
    /// Constructor using an int value type
    /// </summary>
    public ConditionStatAtLeast(GameStatId statId, long value) {
      StatType = GameStat.StatType.IntType;
      Stat = statId;
      AtLeast = value;
    }

    /// <summary>
    /// Constructor using a float value type
    /// </summary>
    public ConditionStatAtLeast(GameStatId statId, double value) {
      StatType = GameStat.StatType.FloatType;
      Stat = statId;
      AtLeastFloat = value;
    }

    /// <summary>
    /// Is the condition earned?
    /// </summary>
    public bool IsEarned() {
      switch (StatType) {
        case GameStat.StatType.IntType:
          return GameState.instance.Stats.StatValueInt(Stat) >= AtLeast;
        case GameStat.StatType.FloatType:
          return GameState.instance.Stats.StatValueFloat(Stat) >= AtLeastFloat;
        case GameStat.StatType.BoolType:
          throw new ArgumentException("AtLeast cannot check bool stat types");
      }

      return false;
    }

    /// <summary>
    /// What is the progress percentage?
    /// </summary>
    public float Progress {
      get {
        float progress = 0.0f;
        switch (StatType) {
          case GameStat.StatType.IntType:
            progress = (float) GameState.instance.Stats.StatValueInt(Stat) / (float) AtLeast;
            break;
          case GameStat.StatType.FloatType:
            progress = (float) GameState.instance.Stats.StatValueFloat(Stat) / (float) AtLeastFloat;
            break;
          case GameStat.StatType.BoolType:
            throw new ArgumentException("AtLeast cannot check bool stat types");
        }

        progress = progress < 0.0f ? 0.0f : progress;
        progress = progress > 1.0f ? 1.0f : progress;

        return progress;
      }
    }
   }
}
