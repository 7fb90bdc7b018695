/*
 * Stand-in for the Unity engine's Physics2D: gravity and the trigger setting are kept; the queries
 * (raycasts, linecasts, circle casts, point, circle and capsule overlaps) are answered by plane
 * geometry (Shape2D) from the live colliders: active, enabled, on a simulated body, in the layer mask,
 * triggers only while queriesHitTriggers. Casts are sorted by distance; a cast starting inside a
 * collider hits it at distance 0 with the normal against the direction. It also keeps the touching
 * pairs the host reports (EngineHost.Collide / TouchTrigger). Each fixed step moves the kinematic bodies.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics2D
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal class Touch { public Collider2D a, b; public bool trigger; public Vector2 point, normal; }
        internal static readonly List<Touch> touches = new List<Touch>();

        internal static void Reset()
        {
            gravity = new Vector2(0f, -9.81f);
            queriesHitTriggers = true;
            touches.Clear();
        }

        /// <summary>One physics step: kinematic bodies move by their velocity and turn by their angular velocity; nothing else is simulated.</summary>
        internal static void Simulate(float dt)
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody2D>())
            {
                if (!body.simulated || body.bodyType != RigidbodyType2D.Kinematic) continue;
                body.position += body.velocity * dt;
                body.rotation += body.angularVelocity * dt;
            }
        }

        internal static IEnumerable<Collider2D> Colliders(int layerMask, bool triggers)
            => Object.FindObjectsOfType<Collider2D>().Where(c => c.Live && ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));

        internal static IEnumerable<Touch> Touching(Collider2D c) => touches.Where(t => (ReferenceEquals(t.a, c) || ReferenceEquals(t.b, c)) && t.a.Live && t.b.Live).ToArray();

        internal static int Fill<T>(List<T> found, T[] results)
        {
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static List<RaycastHit2D> Cast(Vector2 origin, Vector2 direction, float grow, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            var d = direction.normalized;
            foreach (var c in Colliders(layerMask, queriesHitTriggers))
            {
                if (!c.TryGetShape(out var s) || !s.Cast(origin, d, grow, out float t, out var n) || t > distance) continue;
                var centroid = origin + d * t;
                hits.Add(new RaycastHit2D
                {
                    collider = c, distance = t, normal = n,
                    point = t == 0f ? s.ClosestPoint(origin) : centroid - n * grow,
                    fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : t / distance
                });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static List<Collider2D> Overlap(Shape2D shape, int layerMask)
            => Colliders(layerMask, queriesHitTriggers).Where(c => c.TryGetShape(out var s) && Shape2D.Overlap(shape, s)).ToList();

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, direction, 0f, distance, layerMask).FirstOrDefault();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Fill(Cast(origin, direction, 0f, distance, layerMask), results);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
            => Cast(start, end - start, 0f, (end - start).magnitude, layerMask).FirstOrDefault();
        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(Cast(start, end - start, 0f, (end - start).magnitude, layerMask), results);
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Fill(Cast(origin, direction, radius, distance, layerMask), results);

        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(Overlap(new Shape2D(point, Vector2.zero, 0f, 0f), layerMask), results);
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(Overlap(new Shape2D(point, Vector2.zero, radius, 0f), layerMask), results);
        public static int OverlapCapsuleNonAlloc(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(Overlap(Shape2D.Capsule(point, size, direction, angle), layerMask), results);
    }
}
