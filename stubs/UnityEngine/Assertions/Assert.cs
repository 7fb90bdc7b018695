// Stand-in for the Unity engine's UnityEngine.Assertions.
namespace UnityEngine.Assertions
{
    // Present because the game's files import this namespace; nothing in them uses its members.
    public static class Assert { }
}
