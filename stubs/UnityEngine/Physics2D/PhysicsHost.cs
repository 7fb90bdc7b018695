/*
 * The host's part of the 2D physics stand-ins (no Unity counterpart): with no simulation, the host
 * (start program or test) reports what touches what. Each report sends the trigger messages
 * to the MonoBehaviours of both colliders' objects (and of their bodies' objects), and the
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

        static Physics2D.Touch Find(Collider2D a, Collider2D b)
            => Physics2D.touches.FirstOrDefault(t => ReferenceEquals(t.a, a) && ReferenceEquals(t.b, b) || ReferenceEquals(t.a, b) && ReferenceEquals(t.b, a));

        static void TriggerMessage(string message, Collider2D a, Collider2D b)
        {
            Send(a, message, b);
            Send(b, message, a);
        }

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
