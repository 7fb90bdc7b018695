// Stand-in for the Unity engine's Rect, written for this project.
using System;

namespace UnityEngine
{
    [Serializable]
    // JSON holds the fields only, as Unity's serializer does, never computed properties such as normalized.
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.Fields)]
    public struct Rect : IEquatable<Rect>
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public float xMin { get => Math.Min(x, x + width); }
        public float xMax { get => Math.Max(x, x + width); }
        public float yMin { get => Math.Min(y, y + height); }
        public float yMax { get => Math.Max(y, y + height); }
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }
}
