/*
 * Stand-in for the Unity engine's Camera, as the game's orthographic 2D camera: it draws nothing,
 * and maps screen points to the world from its transform, orthographicSize and the screen's size.
 */
namespace UnityEngine
{
    public sealed partial class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        // Screen pixels (origin bottom left) to the world; z is the distance in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * orthographicSize * aspect,
                (position.y / Screen.height * 2f - 1f) * orthographicSize, position.z);
            return transform.position + transform.rotation * local;
        }
    }
}
