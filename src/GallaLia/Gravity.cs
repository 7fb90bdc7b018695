/*
 * The gravity levels the upgrade console unlocks; each Direction is the index of its level in
 * GameState.GravityControlLevels (ordered as GravityLevel: High, Normal, Low, Zero).
 */
namespace GallaLia
{
    public static class Gravity
    {
        public enum Direction { Left = (int)GravityLevel.Low, Right = (int)GravityLevel.High, Up = (int)GravityLevel.Zero }
    }
}
