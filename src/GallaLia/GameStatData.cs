/*
 * Declares the game's tracked stats as GameStat records and gathers them into one public array.
 * Each record pairs a GameStatId with a value type (bool, int or float) and a Steam name built
 * from a common prefix plus the same name as the id; every other platform id is left as an empty
 * string. The value type decides which achievement conditions can read the stat:
 * ConditionStatAtLeast reads int or float values and throws for bools, ConditionStatNoMoreThan
 * compares floats unless built with an int, and ConditionStatIsSet expects a bool stat. The record
 * fields are private, so All is the only way other code reaches them.
 */
namespace GallaLia
{
  /// <summary>
  /// Specification of game stats tracked in GallaLia
  /// </summary>
  public static class GameStatData
  {
    /// <summary>
    /// Bool stats like this one can only be tested with ConditionStatIsSet; handing one to
    /// ConditionStatAtLeast or ConditionStatNoMoreThan makes IsEarned throw ArgumentException.
    /// </summary>
    static GameStat AcquiredLaser = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.AcquiredLaser,
      SteamId = "com.quatania.gallalia.AcquiredLaser",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat AcquiredMagBoots = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.AcquiredMagBoots,
      SteamId = "com.quatania.gallalia.AcquiredMagBoots",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat AcquiredRifle = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.AcquiredRifle,
      SteamId = "com.quatania.gallalia.AcquiredRifle",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// FullyLoaded reads this through ConditionStatIsSet alongside SuitUpgrades, and both of its
    /// conditions must hold, so this stat has to stay a bool.
    /// </summary>
    static GameStat AcquiredShotgun = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.AcquiredShotgun,
      SteamId = "com.quatania.gallalia.AcquiredShotgun",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// HeavyHanded tests this with ConditionStatIsSet, as FlyBy does BeatFlyerBoss and Regicide
    /// does BeatQueen; changing any of these three to a non-bool type would break those checks.
    /// </summary>
    static GameStat BeatFirstBoss = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.BeatFirstBoss,
      SteamId = "com.quatania.gallalia.BeatFirstBoss",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat BeatFlyerBoss = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.BeatFlyerBoss,
      SteamId = "com.quatania.gallalia.BeatFlyerBoss",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat BeatQueen = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.BeatQueen,
      SteamId = "com.quatania.gallalia.BeatQueen",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat CheckpointUsed = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.CheckpointUsed,
      SteamId = "com.quatania.gallalia.CheckpointUsed",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// Float-typed to match ConditionStatNoMoreThan, whose parameterless constructor selects
    /// FloatType and compares via StatValueFloat; BulletproofDelta passes only while this is at
    /// most 0, so even 0.5 damage fails it.
    /// </summary>
    static GameStat DamageTaken = new GameStat() {
      Type = GameStat.StatType.FloatType,
      InternalId = GameStatId.DamageTaken,
      SteamId = "com.quatania.gallalia.DamageTaken",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// Int-typed to match ConditionStatAtLeast's default IntType. CyberSecurity needs 100 and
    /// Lockdown 500, so 250 kills gives progress 250 / 100 = 2.5, clamped to 1.0, and 250 / 500 =
    /// 0.5.
    /// </summary>
    static GameStat EnemiesKilled = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.EnemiesKilled,
      SteamId = "com.quatania.gallalia.EnemiesKilled",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat FinishedGame = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.FinishedGame,
      SteamId = "com.quatania.gallalia.FinishedGame",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// BrokenWindowTheory needs at least 12; with 6 broken windows its Progress is 6 / 12 = 0.5.
    /// </summary>
    static GameStat NumBrokenWindows = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.NumBrokenWindows,
      SteamId = "com.quatania.gallalia.NumBrokenWindows",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat NumCheckpointsActivated = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.NumCheckpointsActivated,
      SteamId = "com.quatania.gallalia.NumCheckpointsActivated",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat ShipPartsCollected = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.ShipPartsCollected,
      SteamId = "com.quatania.gallalia.ShipPartsCollected",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat ShotFlyerWithLaser = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.ShotFlyerWithLaser,
      SteamId = "com.quatania.gallalia.ShotFlyerWithLaser",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// Kept as an int count rather than a bool, so GoingDown tests it with ConditionStatAtLeast at
    /// 1: progress is 0 until the first smash, then clamps to 1.0 for any higher count.
    /// SmashedSquishyWithBox below works the same way for ItsSquishy.
    /// </summary>
    static GameStat SmashDridWithElevator = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.SmashDridWithElevator,
      SteamId = "com.quatania.gallalia.SmashDridWithElevator",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat SmashedSquishyWithBox = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.SmashedSquishyWithBox,
      SteamId = "com.quatania.gallalia.SmashedSquishyWithBox",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// FullyLoaded needs at least 10; with 4 upgrades this condition reports 4 / 10 = 0.4, and the
    /// achievement still also needs AcquiredShotgun to be set.
    /// </summary>
    static GameStat SuitUpgrades = new GameStat() {
      Type = GameStat.StatType.IntType,
      InternalId = GameStatId.SuitUpgrades,
      SteamId = "com.quatania.gallalia.SuitUpgrades",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat TimeSpentInZeroGravity = new GameStat() {
      Type = GameStat.StatType.FloatType,
      InternalId = GameStatId.TimeSpentInZeroGravity,
      SteamId = "com.quatania.gallalia.TimeSpentInZeroGravity",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    static GameStat UnlockedGravityControl = new GameStat() {
      Type = GameStat.StatType.BoolType,
      InternalId = GameStatId.UnlockedGravityControl,
      SteamId = "com.quatania.gallalia.UnlockedGravityControl",
      GooglePlayId = "",
      GameCircleId = "",
      GameCenterId = "",
      XboxId = "",
      PS4Id = ""
    };

    /// <summary>
    /// Static field initializers run in text order, so this array must stay below the fields it
    /// lists; if it were placed above them it would capture null entries. It holds each of the 20
    /// records exactly once, in an order that does not follow the declaration order above.
    /// </summary>
    public static readonly GameStat[] All = new GameStat[] {
      ShotFlyerWithLaser,
      SmashedSquishyWithBox,
      SmashDridWithElevator,
      NumBrokenWindows,
      DamageTaken,
      ShipPartsCollected,
      SuitUpgrades,
      NumCheckpointsActivated,
      CheckpointUsed,
      EnemiesKilled,
      TimeSpentInZeroGravity,
      BeatFirstBoss,
      BeatFlyerBoss,
      BeatQueen,
      AcquiredMagBoots,
      AcquiredShotgun,
      AcquiredRifle,
      AcquiredLaser,
      UnlockedGravityControl,
      FinishedGame
    };
  }
}
