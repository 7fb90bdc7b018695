/*
 * Stand-ins for the Unity engine's 2D query and contact records: ContactFilter2D, RaycastHit2D,
 * ContactPoint2D, Collision2D; and the 3D QueryTriggerInteraction enum.
 */
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask mask) { layerMask = mask; useLayerMask = true; }
        internal bool Passes(Collider2D c) => (!useLayerMask || ((1 << c.gameObject.layer) & layerMask) != 0) && (useTriggers || !c.isTrigger);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }
        /// <summary>The transform of the body of the collider hit, or of the collider without one.</summary>
        public Transform transform => collider == null ? null : (collider.attachedRigidbody?.transform ?? collider.transform);
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        /// <summary>The surface normal, pointing from the other collider towards this one.</summary>
        public Vector2 normal { get; internal set; }
        /// <summary>The collider of the object told of the contact.</summary>
        public Collider2D otherCollider { get; internal set; }
    }

    /// <summary>A collision as one of the two colliders sees it: collider is the one it met, gameObject that one's body's object.</summary>
    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public GameObject gameObject => collider.attachedRigidbody?.gameObject ?? collider.gameObject;
        public Transform transform => gameObject.transform;
        public ContactPoint2D[] contacts { get; internal set; } = Array.Empty<ContactPoint2D>();

        public int GetContacts(ContactPoint2D[] results)
        {
            int n = Math.Min(contacts.Length, results.Length);
            Array.Copy(contacts, results, n);
            return n;
        }
    }
}
