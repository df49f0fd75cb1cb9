/*
 * Stand-in of the Unity engine's physics: rigidbodies that move by their velocity and slow down by
 * friction each fixed step, sphere colliders, and trigger colliders that send OnTriggerEnter and
 * OnTriggerExit to the trigger's behaviours when a collider with a rigidbody comes within reach.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public bool IsSleeping() => !isKinematic && velocity.sqrMagnitude < 1e-4f;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public float radius = 0.5f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    internal static class Physics
    {
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic || rb.IsSleeping()) continue;
                rb.position += rb.velocity * dt;
                // Speed falls by a fixed factor each step and no gravity acts here, unlike Unity,
                // where the default zero drag keeps a body's speed and gravity pulls it down.
                rb.velocity *= Mathf.Max(0f, 1f - 2f * dt);
                if (rb.velocity.sqrMagnitude < 1e-4f) rb.velocity = Vector3.zero;
            }

            var colliders = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in colliders.Where(c => c.isTrigger))
                foreach (var o in colliders)
                    if (!o.isTrigger && o.gameObject != t.gameObject && o.attachedRigidbody
                        && Vector3.Distance(t.transform.position, o.transform.position) < t.radius + o.radius)
                        now.Add((t, o));
            // Only the trigger's behaviours are told, unlike Unity, which tells the other
            // collider's object too.
            foreach (var p in now.Where(p => !touching.Contains(p)).ToArray()) Tell(p.Item1, "OnTriggerEnter", p.Item2);
            foreach (var p in touching.Where(p => !now.Contains(p)).ToArray()) if (p.Item1 && p.Item2) Tell(p.Item1, "OnTriggerExit", p.Item2);
            touching = now;
        }

        static void Tell(Collider trigger, string message, Collider other)
        {
            foreach (var b in trigger.GetComponents<Behaviour>())
                if (b.isActiveAndEnabled) b.Message(message, other);
        }
    }
}
