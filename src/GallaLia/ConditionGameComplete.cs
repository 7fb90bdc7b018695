using QuataNia.Core;

namespace GallaLia
{
  /// <summary>
  /// Condition that is earned when a player has completely finished the game
  /// </summary>
  public class ConditionGameComplete : IAchievementCondition
  {
    /// <summary>
    /// Is the condition earned?
    /// </summary>
    public bool IsEarned() {
      return GameState.instance.GameComplete;
    }

    /// <summary>
    /// What is the progress percentage?
    /// </summary>
    public float Progress {
      get {
        if (GameState.instance.GameComplete) {
          return 1.0f;
        }

        return 0.0f;
      }
    }
  }
}
