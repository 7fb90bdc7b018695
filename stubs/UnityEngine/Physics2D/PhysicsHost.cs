/*
 * The host's part of the 2D physics stand-ins (no Unity counterpart): with no simulation, the host
 * (start program or test) reports what touches what. Each report sends the trigger or collision
 * messages to the MonoBehaviours of both colliders' objects (and of their bodies' objects), and the
 * pairs are kept so that Collider2D.GetContacts answers from them.
 */
using System.Linq;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>a and b begin to overlap as triggers: OnTriggerEnter2D to both, unless already touching.</summary>
        public static void TouchTrigger(Collider2D a, Collider2D b)
        {
            if (Find(a, b) != null) return;
            Physics2D.touches.Add(new Physics2D.Touch { a = a, b = b, trigger = true });
            TriggerMessage("OnTriggerEnter2D", a, b);
        }

        /// <summary>a and b begin to collide at point; normal points from b towards a. OnCollisionEnter2D to both, unless already touching (then the contact is only updated).</summary>
        public static void Collide(Collider2D a, Collider2D b, Vector2 point, Vector2 normal)
        {
            var t = Find(a, b);
            if (t != null) { t.point = point; t.normal = ReferenceEquals(t.a, a) ? normal : -normal; return; }
            Physics2D.touches.Add(t = new Physics2D.Touch { a = a, b = b, point = point, normal = normal });
            CollisionMessage("OnCollisionEnter2D", t, true);
        }

        /// <summary>a and b part: OnTriggerExit2D or OnCollisionExit2D to both.</summary>
        public static void Untouch(Collider2D a, Collider2D b)
        {
            var t = Find(a, b);
            if (t == null) return;
            Physics2D.touches.Remove(t);
            if (t.trigger) TriggerMessage("OnTriggerExit2D", t.a, t.b);
            else CollisionMessage("OnCollisionExit2D", t, false);
        }

        /// <summary>One physics step of the kept pairs: a pair with a collider gone, disabled or inactive ends (exit messages
        /// to whichever objects are still active); the others get OnTriggerStay2D / OnCollisionStay2D.</summary>
        public static void StayTouching()
        {
            foreach (var t in Physics2D.touches.ToArray())
            {
                if (t.a.Live && t.b.Live)
                {
                    if (t.trigger) TriggerMessage("OnTriggerStay2D", t.a, t.b);
                    else CollisionMessage("OnCollisionStay2D", t, true);
                    continue;
                }
                Physics2D.touches.Remove(t);
                if (t.trigger) TriggerMessage("OnTriggerExit2D", t.a, t.b);
                else CollisionMessage("OnCollisionExit2D", t, false);
            }
        }

        static Physics2D.Touch Find(Collider2D a, Collider2D b)
            => Physics2D.touches.FirstOrDefault(t => ReferenceEquals(t.a, a) && ReferenceEquals(t.b, b) || ReferenceEquals(t.a, b) && ReferenceEquals(t.b, a));

        static void TriggerMessage(string message, Collider2D a, Collider2D b)
        {
            Send(a, message, b);
            Send(b, message, a);
        }

        static void CollisionMessage(string message, Physics2D.Touch t, bool withContact)
        {
            Send(t.a, message, Seen(t.a, t.b, t.point, t.normal, withContact));
            Send(t.b, message, Seen(t.b, t.a, t.point, -t.normal, withContact));
        }

        static Collision2D Seen(Collider2D self, Collider2D other, Vector2 point, Vector2 normal, bool withContact) => new Collision2D
        {
            collider = other,
            contacts = withContact ? new[] { new ContactPoint2D { point = point, normal = normal, otherCollider = self } } : new ContactPoint2D[0]
        };

        // To the MonoBehaviours (enabled or not) of the collider's object and of its body's object, if live.
        static void Send(Collider2D to, string message, object arg)
        {
            if (to.destroyed || !to.gameObject.activeInHierarchy) return;
            var body = to.attachedRigidbody;
            foreach (var go in body != null && body.gameObject != to.gameObject ? new[] { to.gameObject, body.gameObject } : new[] { to.gameObject })
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour && !c.destroyed) Engine.SendMessageTo(c, message, arg);
        }
    }
}
