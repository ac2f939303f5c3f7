// Stand-in for the Unity engine: rigid bodies moved at the end of each frame (gravity, drag, swept contacts that bounce and raise OnCollisionEnter).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
        public PhysicMaterialCombine frictionCombine;
        public PhysicMaterialCombine bounceCombine;

        public PhysicMaterial(string name)
        {
            this.name = name;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = Array.Empty<ContactPoint>();

        public Collider collider { get; internal set; }
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        /// <summary>
        /// Mass is never read by Step, so contacts here don't weigh bodies against each other or
        /// push the other collider as Unity's solver does.
        /// </summary>
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;

        private HashSet<Collider> _touching = new HashSet<Collider>();
        private static bool _hooked;

        public Rigidbody()
        {
            if (_hooked) return;
            _hooked = true;
            // Bodies advance once per rendered frame by Time.deltaTime, not on Unity's fixed
            // timestep.
            EngineHost.FrameEnded += () => Simulate(Time.deltaTime);
        }

        internal static void Simulate(float dt)
        {
            if (dt <= 0f) return;
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body != null && !body.isKinematic && body.gameObject.activeInHierarchy) body.Step(dt);
            }
        }

        private Collider OwnCollider()
        {
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.Live && !c.isTrigger && c.attachedRigidbody == this) return c;
            }
            return null;
        }

        private void Step(float dt)
        {
            if (useGravity) velocity += Physics.Gravity * dt;
            velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);
            if (angularVelocity.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * transform.rotation;
            }
            Vector3 move = velocity * dt;
            Collider own = detectCollisions ? OwnCollider() : null;
            if (own == null)
            {
                transform.position += move;
                return;
            }
            Shape shape = own.WorldShape();
            // The body is swept as one sphere (a box's smallest half extent, a capsule's middle),
            // not as its real collider shape as in Unity.
            Vector3 centre = shape.Kind == ShapeKind.Box ? shape.A : (shape.A + shape.B) * 0.5f;
            float radius = shape.Kind == ShapeKind.Box ? Mathf.Min(shape.Half.x, Mathf.Min(shape.Half.y, shape.Half.z)) : shape.R;
            var current = new HashSet<Collider>();
            Collision first = null;
            float length = move.magnitude;
            if (length > 1e-6f)
            {
                Vector3 dir = move / length;
                float best = float.PositiveInfinity;
                Collider bestCollider = null;
                Vector3 bestPoint = Vector3.zero, bestNormal = Vector3.zero;
                foreach (Collider other in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (other.attachedRigidbody == this || Physics.IsIgnored(own, other)) continue;
                    if (other.WorldShape().Cast(centre, dir, radius, length, out float d, out Vector3 p, out Vector3 n) && d < best && Vector3.Dot(n, dir) < 0f)
                    {
                        best = d;
                        bestCollider = other;
                        bestPoint = p;
                        bestNormal = n;
                    }
                }
                if (bestCollider != null)
                {
                    move = dir * Mathf.Max(0f, best - 0.001f);
                    float into = Vector3.Dot(velocity, bestNormal);
                    Vector3 tangent = velocity - bestNormal * into;
                    float bounce = Combine(own.sharedMaterial, bestCollider.sharedMaterial, false);
                    float friction = Combine(own.sharedMaterial, bestCollider.sharedMaterial, true);
                    // Bounce below 0.5 m/s settles; friction takes at most friction x normal impulse off the sliding speed.
                    float e = into < -0.5f ? bounce : 0f;
                    float slide = tangent.magnitude;
                    float keep = slide > 1e-6f ? Mathf.Max(0f, slide - friction * (-into) * (1f + e)) / slide : 0f;
                    velocity = tangent * keep - bestNormal * (into * e);
                    current.Add(bestCollider);
                    first = new Collision { collider = bestCollider };
                    first.Contacts = new[] { new ContactPoint { point = bestPoint, normal = bestNormal, thisCollider = own } };
                }
            }
            transform.position += move;
            Vector3 end = centre + move;
            foreach (Collider other in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (other.attachedRigidbody != this && !Physics.IsIgnored(own, other) && other.WorldShape().Distance(end) <= radius + 0.01f) current.Add(other);
            }
            HashSet<Collider> before = _touching;
            _touching = current;
            foreach (Collider other in current)
            {
                if (before.Contains(other)) continue;
                Collision collision = first != null && first.collider == other ? first : Touch(own, other, end);
                Send(collision);
            }
        }

        private static Collision Touch(Collider own, Collider other, Vector3 centre)
        {
            Vector3 p = other.ClosestPoint(centre);
            Vector3 n = (centre - p).sqrMagnitude > 1e-12f ? (centre - p).normalized : Vector3.up;
            return new Collision { collider = other, Contacts = new[] { new ContactPoint { point = p, normal = n, thisCollider = own } } };
        }

        private static float Combine(PhysicMaterial a, PhysicMaterial b, bool friction)
        {
            float x = a == null ? (friction ? 0.6f : 0f) : friction ? a.dynamicFriction : a.bounciness;
            float y = b == null ? (friction ? 0.6f : 0f) : friction ? b.dynamicFriction : b.bounciness;
            // The mode with the larger enum value wins, so Minimum beats Multiply here, unlike
            // Unity's priority of Average, Minimum, Multiply, Maximum; static friction is never
            // used.
            PhysicMaterialCombine mode = (PhysicMaterialCombine)Math.Max((int)(a == null ? 0 : friction ? a.frictionCombine : a.bounceCombine), (int)(b == null ? 0 : friction ? b.frictionCombine : b.bounceCombine));
            switch (mode)
            {
                case PhysicMaterialCombine.Maximum: return Mathf.Max(x, y);
                case PhysicMaterialCombine.Minimum: return Mathf.Min(x, y);
                case PhysicMaterialCombine.Multiply: return x * y;
                default: return (x + y) * 0.5f;
            }
        }

        /// <summary>
        /// Only this body's behaviours get OnCollisionEnter; Unity also sends it to the other
        /// object and raises OnCollisionStay and OnCollisionExit.
        /// </summary>
        private void Send(Collision collision)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                behaviour.SendMessageNow("OnCollisionEnter", collision);
                if (this == null) return;
            }
        }
    }
}
