/*
 * Stand-ins for the Unity engine's 2D colliders: Collider2D (trigger flag, offset, world bounds,
 * overlap and contact queries) and the box, circle, capsule and composite shapes. The world shape
 * comes from the transform: offset through TransformPoint, size times |lossyScale|, turn about z.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical, Horizontal }

    public abstract partial class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        internal Rigidbody2D attachedRigidbody => gameObject.GetComponentInParent<Rigidbody2D>();
        internal bool Live => !destroyed && isActiveAndEnabled && (attachedRigidbody?.simulated ?? true);
        internal Vector2 Center => transform.TransformPoint(offset);
        internal float Angle => transform.rotation.eulerAngles.z;
        internal Vector2 Scale { get { var s = transform.lossyScale; return new Vector2(Math.Abs(s.x), Math.Abs(s.y)); } }

        /// <summary>The world shape, or false for a collider without one of its own.</summary>
        internal abstract bool TryGetShape(out Shape2D shape);

        public virtual Bounds bounds => TryGetShape(out var s) ? s.Bounds(transform.position.z) : new Bounds(transform.position, Vector3.zero);

        /// <summary>The live colliders passing the filter whose shapes overlap this one.</summary>
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            if (!TryGetShape(out var shape)) return 0;
            var found = new List<Collider2D>();
            foreach (var other in Physics2D.Colliders(contactFilter.useLayerMask ? (int)contactFilter.layerMask : Physics2D.AllLayers, contactFilter.useTriggers))
                if (other != this && other.TryGetShape(out var s) && Shape2D.Overlap(shape, s)) found.Add(other);
            return Physics2D.Fill(found, results);
        }

        /// <summary>The colliders the host reported touching this one (EngineHost.TouchTrigger), filtered.</summary>
        public int GetContacts(ContactFilter2D contactFilter, Collider2D[] colliders)
        {
            var found = new List<Collider2D>();
            foreach (var t in Physics2D.Touching(this))
            {
                var other = ReferenceEquals(t.a, this) ? t.b : t.a;
                if (contactFilter.Passes(other) && (contactFilter.useTriggers || !t.trigger)) found.Add(other);
            }
            return Physics2D.Fill(found, colliders);
        }
    }

    public partial class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override bool TryGetShape(out Shape2D shape)
        {
            shape = new Shape2D(Center, Vector2.Scale(size, Scale) / 2f, 0f, Angle);
            return true;
        }
    }

    public partial class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override bool TryGetShape(out Shape2D shape)
        {
            shape = new Shape2D(Center, Vector2.zero, radius * Math.Max(Scale.x, Scale.y), 0f);
            return true;
        }
    }

    public partial class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        internal override bool TryGetShape(out Shape2D shape)
        {
            shape = Shape2D.Capsule(Center, Vector2.Scale(size, Scale), direction, Angle);
            return true;
        }
    }

    /// <summary>Merges the other colliders of its object: its bounds enclose theirs; queries meet those parts.</summary>
    public partial class CompositeCollider2D : Collider2D
    {
        internal override bool TryGetShape(out Shape2D shape) { shape = default; return false; }
        public override Bounds bounds
        {
            get
            {
                Bounds? all = null;
                foreach (var c in GetComponents<Collider2D>())
                {
                    if (c == this || !c.TryGetShape(out var s)) continue;
                    var b = s.Bounds(transform.position.z);
                    if (all is Bounds a) { a.Encapsulate(b); all = a; } else all = b;
                }
                return all ?? base.bounds;
            }
        }
    }
}
