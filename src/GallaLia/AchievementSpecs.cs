using QuataNia.Core;

namespace GallaLia {
  public static class AchievementSpecs {
    private static Achievement Regicide = new Achievement() {
      // Internal ID
      Id = 2,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.regicide",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "3",

      // PS4 achievement ID
      PS4Id = 0,

      // Earn when player defeats the giant queen
      Conditions = new IAchievementCondition[] {
        new ConditionStatIsSet { Stat = GameStatId.BeatQueen },
      },
    };

    private static Achievement GoingDown = new Achievement() {
      // Internal ID
      Id = 4,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.goingdown",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "5",

      // PS4 achievement ID
      PS4Id = 4,

      // Earn when Drid is smashed by an elevator
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.SmashDridWithElevator, AtLeast = 1 },
      },
    };

    private static Achievement ItsSquishy = new Achievement() {
      // Internal ID
      Id = 3,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.itssquishy",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "4",

      // PS4 achievement ID
      PS4Id = 3,

      // Earn when Squishy is smashed with a box
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.SmashedSquishyWithBox, AtLeast = 1 },
      },
    };

    private static Achievement FlyBy = new Achievement() {
      // Internal ID
      Id = 1,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.flyby",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "2",

      // PS4 achievement ID
      PS4Id = 9,

      // Earn when player defeats the flying boss
      Conditions = new IAchievementCondition[] {
        new ConditionStatIsSet { Stat = GameStatId.BeatFlyerBoss },
      },
    };

    private static Achievement HeavyHanded = new Achievement() {
      // Internal ID
      Id = 0,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.heavyhanded",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "1",

      // PS4 achievement ID
      PS4Id = 8,

      // Earn when player defeated spider boss
      Conditions = new IAchievementCondition[] {
        new ConditionStatIsSet { Stat = GameStatId.BeatFirstBoss },
      },
    };

    private static Achievement BrokenWindowTheory = new Achievement() {
      // Internal ID
      Id = 7,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.brokenwindowtheory",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "8",

      // PS4 achievement ID
      PS4Id = 6,

      // Earn when player has broken at least 12 windows
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.NumBrokenWindows, AtLeast = 12 },
      },
    };

    private static Achievement CyberSecurity = new Achievement() {
      // Internal ID
      Id = 5,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.cybersecurity",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "6",

      // PS4 achievement ID
      PS4Id = 1,

      // Earn when player has killed at least 100 enemies
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.EnemiesKilled, AtLeast = 100 },
      },
    };

    private static Achievement Lockdown = new Achievement() {
      // Internal ID
      Id = 6,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.lockdown",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "7",

      // PS4 achievement ID
      PS4Id = 2,

      // Earn when player has killed at least 500 enemies
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.EnemiesKilled, AtLeast = 500 },
      },
    };

    private static Achievement FullyLoaded = new Achievement() {
      // Internal ID
      Id = 8,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.fullyloaded",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "9",

      // PS4 achievement ID
      PS4Id = 5,

      // Earned when player has ten or more suit upgrades, and has acquired the shotgun
      Conditions = new IAchievementCondition[] {
        new ConditionStatAtLeast { Stat = GameStatId.SuitUpgrades, AtLeast = 10 },
        new ConditionStatIsSet { Stat = GameStatId.AcquiredShotgun },
      },
    };

    private static Achievement BulletproofDelta = new Achievement() {
      // Internal ID
      Id = 9,

      // Steam achievement API name
      SteamId = "com.quatania.gallalia.bulletproofdelta",

      // Google Play achievement ID
      GooglePlayId = "",

      // Amazon GameCircle ID
      GameCircleId = "",

      // Game Center ID
      GameCenterId = "",

      // Win10 achievement ID
      XboxId = "10",

      // PS4 achievement ID
      PS4Id = 7,

      // Earned when player completes the game and takes no damage
      Conditions = new IAchievementCondition[] {
        new ConditionGameComplete(),
        new ConditionStatNoMoreThan{ Stat = GameStatId.DamageTaken, NoMoreThan = 0 },
      },
    };

    public static readonly Achievement[] All = new Achievement[] {
      HeavyHanded,
      FlyBy,
      Regicide,
      ItsSquishy,
      GoingDown,
      CyberSecurity,
      Lockdown,
      BrokenWindowTheory,
      FullyLoaded,
      BulletproofDelta
    };
  }
}
