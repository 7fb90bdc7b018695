/*
 * Stand-in for the Unity engine's Rigidbody2D and its enums. Only a kinematic body moves (by its
 * velocities, at each fixed step: Physics2D.Simulate); the body keeps what it is given (velocities,
 * forces, settings); position and rotation are the transform's, and MovePosition moves the transform at once. An impulse changes the velocity by force / mass.
 */
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum ForceMode2D { Force, Impulse }
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7
    }

    public sealed partial class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool simulated { get; set; } = true;
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        /// <summary>The forces and torques given (kept, never applied).</summary>
        public Vector2 totalForce { get; set; }
        public float totalTorque { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>The centre of the bounds of the body's colliders, or its position without any.</summary>
        public Vector2 worldCenterOfMass
        {
            get
            {
                Bounds? all = null;
                foreach (var c in GetComponentsInChildren<Collider2D>())
                {
                    if (c.attachedRigidbody != this || !c.TryGetShape(out var s)) continue;
                    var b = s.Bounds(0f);
                    if (all is Bounds a) { a.Encapsulate(b); all = a; } else all = b;
                }
                return all?.center ?? (Vector3)position;
            }
        }

        public bool IsAwake() => simulated && bodyType != RigidbodyType2D.Static;
        public void MovePosition(Vector2 p) => position = p;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse) velocity += force / mass;
            else totalForce += force;
        }
        public void AddTorque(float torque) => totalTorque += torque;
    }
}
