using System;
using QuataNia.Core;

namespace GallaLia
{
  /// <summary>
  /// Condition that is earned if a stat remains at or below a certain value
  /// </summary>
  public class ConditionStatNoMoreThan : IAchievementCondition
  {
    public GameStatId Stat;
    public double NoMoreThan;
    public long NoMoreThanInt;
    public GameStat.StatType StatType = GameStat.StatType.FloatType;

    public ConditionStatNoMoreThan() {
      StatType = GameStat.StatType.FloatType;
      NoMoreThanInt = 0;
    }

    public ConditionStatNoMoreThan(GameStatId statId, double value) {
      Stat = statId;
      StatType = GameStat.StatType.FloatType;
      NoMoreThan = value;
    }

    public ConditionStatNoMoreThan(GameStatId statId, int value) {
      Stat = statId;
      StatType = GameStat.StatType.IntType;
      NoMoreThanInt = value;
    }

    /// <summary>
    /// Is the condition earned?
    /// </summary>
    public bool IsEarned() {
      switch (StatType) {
        case GameStat.StatType.FloatType:
          return GameState.instance.Stats.StatValueFloat(Stat) <= NoMoreThan;
        case GameStat.StatType.IntType:
          return GameState.instance.Stats.StatValueInt(Stat) <= NoMoreThanInt;
        case GameStat.StatType.BoolType:
          throw new ArgumentException("NoMoreThan does not support checking bool types");
      }

      return false;
    }

    /// <summary>
    /// What is the progress percentage?
    /// </summary>
    public float Progress {
      get {
        if (this.IsEarned()) {
          return 1.0f;
        }

        return 0.0f;
      }
    }
  }
}
