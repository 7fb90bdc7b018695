using System;
using QuataNia.Core;

namespace GallaLia
{
  /// <summary>
  /// Condition that is earned when a bool type stat has been set to true
  /// </summary>
  public class ConditionStatIsSet : IAchievementCondition
  {
    /// <summary>
    /// Value that must be set to true
    /// </summary>
    /// <remarks>This should be a bool type stat</remarks>
    public GameStatId Stat;

    public ConditionStatIsSet() { }

    public ConditionStatIsSet(GameStatId statId) {
      Stat = statId;
    }

    /// <summary>
    /// Is the condition earned?
    /// </summary>
    public bool IsEarned() {
      return GameState.instance.Stats.StatIsSet(Stat);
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
