/*
 * The plane geometry behind the 2D physics stand-ins (no Unity counterpart): a world shape is a
 * box (centre, half size, turn about z) grown by a radius. A box collider is one with radius 0,
 * a circle one with a zero box, a capsule one whose box is the segment between its end centres.
 */
using System;

namespace UnityEngine
{
    internal readonly struct Shape2D
    {
        const float Eps = 1e-5f;
        public readonly Vector2 c, h;
        public readonly float r, cos, sin;

        public Shape2D(Vector2 center, Vector2 half, float radius, float degrees)
        {
            c = center; h = new Vector2(Math.Abs(half.x), Math.Abs(half.y)); r = Math.Abs(radius);
            double a = degrees * Math.PI / 180.0;
            cos = (float)Math.Cos(a); sin = (float)Math.Sin(a);
        }

        /// <summary>A capsule of the given full size: the long axis holds the segment, the short one gives the radius.</summary>
        public static Shape2D Capsule(Vector2 center, Vector2 size, CapsuleDirection2D direction, float degrees)
        {
            float w = Math.Abs(size.x), hgt = Math.Abs(size.y);
            return direction == CapsuleDirection2D.Vertical
                ? new Shape2D(center, new Vector2(0f, Math.Max(hgt - w, 0f) / 2f), w / 2f, degrees)
                : new Shape2D(center, new Vector2(Math.Max(w - hgt, 0f) / 2f, 0f), hgt / 2f, degrees);
        }

        Vector2 ToLocal(Vector2 p) { var d = p - c; return new Vector2(d.x * cos + d.y * sin, -d.x * sin + d.y * cos); }
        Vector2 LocalDir(Vector2 v) => new Vector2(v.x * cos + v.y * sin, -v.x * sin + v.y * cos);
        Vector2 WorldDir(Vector2 v) => new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);

        /// <summary>Distance from p to the surface, negative inside.</summary>
        public float SignedDistance(Vector2 p)
        {
            var q = ToLocal(p);
            float dx = Math.Abs(q.x) - h.x, dy = Math.Abs(q.y) - h.y;
            return new Vector2(Math.Max(dx, 0f), Math.Max(dy, 0f)).magnitude + Math.Min(Math.Max(dx, dy), 0f) - r;
        }

        /// <summary>The nearest point of the shape to p (p itself when inside).</summary>
        public Vector2 ClosestPoint(Vector2 p)
        {
            if (SignedDistance(p) <= 0f) return p;
            var q = ToLocal(p);
            var k = new Vector2(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y));
            return c + WorldDir(k + (q - k).normalized * r);
        }

        public Bounds Bounds(float z)
        {
            float ac = Math.Abs(cos), asn = Math.Abs(sin);
            var ext = new Vector2(ac * h.x + asn * h.y + r, asn * h.x + ac * h.y + r);
            return new Bounds(new Vector3(c.x, c.y, z), new Vector3(ext.x * 2f, ext.y * 2f, 0f));
        }

        Vector2[] Corners()
        {
            Vector2 ax = WorldDir(new Vector2(h.x, 0f)), ay = WorldDir(new Vector2(0f, h.y));
            return new[] { c + ax + ay, c + ax - ay, c - ax + ay, c - ax - ay };
        }

        float CoreDistance(Vector2 p) => SignedDistance(p) + r;

        /// <summary>Whether the two shapes share any point.</summary>
        public static bool Overlap(in Shape2D a, in Shape2D b)
        {
            float reach = a.r + b.r + Eps;
            if (CoresMeet(a, b)) return true;
            foreach (var p in a.Corners()) if (b.CoreDistance(p) <= reach) return true;
            foreach (var p in b.Corners()) if (a.CoreDistance(p) <= reach) return true;
            return false;
        }

        // Separating axes of the two boxes (degenerate boxes included).
        static bool CoresMeet(in Shape2D a, in Shape2D b)
        {
            var axes = new[] { new Vector2(a.cos, a.sin), new Vector2(-a.sin, a.cos), new Vector2(b.cos, b.sin), new Vector2(-b.sin, b.cos) };
            var d = b.c - a.c;
            foreach (var u in axes)
                if (Math.Abs(Vector2.Dot(d, u)) > a.Reach(u) + b.Reach(u) + Eps) return false;
            return true;
        }
        float Reach(Vector2 u) => h.x * Math.Abs(cos * u.x + sin * u.y) + h.y * Math.Abs(-sin * u.x + cos * u.y);

        /// <summary>
        /// Sweeps a circle of radius grow (0 for a ray) from o along the unit direction d. On a hit gives the
        /// distance travelled and the surface normal; a start inside gives distance 0 and the normal -d.
        /// </summary>
        public bool Cast(Vector2 o, Vector2 d, float grow, out float t, out Vector2 normal)
        {
            t = 0f; normal = -d;
            if (SignedDistance(o) < grow - Eps) return true;
            Vector2 lo = ToLocal(o), ld = LocalDir(d), n = Vector2.zero;
            float rho = r + grow, best = float.PositiveInfinity;
            if (rho <= 0f) Box(lo, ld, h, ref best, ref n);
            else
            {
                if (h.y > 0f) Box(lo, ld, new Vector2(h.x + rho, h.y), ref best, ref n);
                if (h.x > 0f) Box(lo, ld, new Vector2(h.x, h.y + rho), ref best, ref n);
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        Circle(lo, ld, new Vector2(sx * h.x, sy * h.y), rho, ref best, ref n);
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; normal = WorldDir(n);
            return true;
        }

        static void Box(Vector2 o, Vector2 d, Vector2 e, ref float best, ref Vector2 n)
        {
            if (e.x <= 0f || e.y <= 0f) return;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var en = Vector2.zero;
            for (int i = 0; i < 2; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > e[i]) return; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; en = Vector2.zero; en[i] = d[i] > 0f ? -1f : 1f; }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || enter < -1e-4f || exit < 0f) return;
            enter = Math.Max(enter, 0f);
            if (enter < best) { best = enter; n = en; }
        }

        static void Circle(Vector2 o, Vector2 d, Vector2 k, float rho, ref float best, ref Vector2 n)
        {
            var m = o - k;
            float b = Vector2.Dot(m, d), disc = b * b - (Vector2.Dot(m, m) - rho * rho);
            if (disc < 0f) return;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < -1e-4f) return;
            t = Math.Max(t, 0f);
            if (t < best) { best = t; n = (m + d * t) / rho; }
        }
    }
}
