using System;

namespace GallaLia
{
  /// <summary>
  /// Specification of a single game stat
  /// </summary>
  [Serializable]
  public class GameStat
  {
    /// <summary>
    /// Stat types that we use
    /// </summary>
    [Serializable]
    public enum StatType {
      IntType = 0,
      FloatType,
      BoolType
    };

    /// <summary>
    /// Type of the stat
    /// </summary>
    public StatType Type;

    /// <summary>
    /// ID that we use internally to track this game stat
    /// </summary>
    public GameStatId InternalId;

    /// <summary>
    /// Steam API ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track this in Steam API
    /// </remarks>
    public string SteamId;

    /// <summary>
    /// Google Play ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track in Google API
    /// </remarks>
    public string GooglePlayId;

    /// <summary>
    /// GameCircle ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track in GameCircle API
    /// </remarks>
    public string GameCircleId;

    /// <summary>
    /// GameCenter ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track in GameCenter API
    /// </remarks>
    public string GameCenterId;

    /// <summary>
    /// Xbox Live compatible ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track in Xbox API
    /// </remarks>
    public string XboxId;

    /// <summary>
    /// PS4 API ID
    /// </summary>
    /// <remarks>
    /// Leave null to not track in PS4 API
    /// </remarks>
    public string PS4Id;
  }
}
