/*
 * Stand-in for the Unity engine's Grid: the component a scene's tilemaps sit under.
 */
namespace UnityEngine
{
    public class Grid : Behaviour
    {
    }
}
