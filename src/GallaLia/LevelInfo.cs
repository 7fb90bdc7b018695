using System.Collections.Generic;

namespace GallaLia
{
  /// <summary>
  /// Informational game constants about the game's level maps
  /// </summary>
  public static class LevelInfo
  {
    /// <summary>
    /// All possible level scene path names
    /// </summary>
    public static List<string> All = new List<string>() {
      "Tutorial",
      "Armory",
      "ComputerCore",
      "Engineering",
      "Hangar",
      "Labs",
      "LivingQuarters",
      "Lobby",
      "Engineering_BOSS",
      "Armory_BOSS",
      "ComputerCore_BOSS",
      "FinalBoss"
    };

    /// <summary>
    /// Playable levels in the demo
    /// </summary>
    public static List<string> DemoLevels = new List<string>() {
      "Tutorial",
      "Hangar_DEMO"
    };
  }
}
