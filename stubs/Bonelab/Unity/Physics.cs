// Stand-in for Unity's physics (UnityEngine): every collider counts as its world axis-aligned box; the
// queries test against those boxes (layer masks ignored). Each fixed step moves the non-kinematic bodies
// by their velocity and adds gravity; there is no collision response.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // the collider's own box, in its transform's space
        internal abstract (Vector3 center, Vector3 size) LocalBox { get; }

        internal void WorldBox(out Vector3 min, out Vector3 max)
        {
            var (c, s) = LocalBox;
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            for (int i = 0; i < 8; i++)
            {
                var corner = c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 w = transform.TransformPoint(corner);
                min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            WorldBox(out var min, out var max);
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) LocalBox => (center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal override (Vector3, Vector3) LocalBox => (Vector3.zero, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override (Vector3, Vector3) LocalBox => (Vector3.zero, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Teleports the body at once. Unity applies MovePosition and MoveRotation during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { position = p; }
        public void MoveRotation(Quaternion r) { rotation = r; }

        /// <summary>
        /// Velocity changes at once, and it changes even on a kinematic body. Unity applies forces
        /// at the next physics step and ignores them on kinematic bodies.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Every mode except VelocityChange divides by mass, with no time step and no inertia
            // tensor. Unity uses the inertia tensor, and for Force and Acceleration it also uses
            // the time step.
            angularVelocity += mode == ForceMode.VelocityChange ? torque : torque / mass;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// A fixed downward constant that Step applies on y only. Unity's Physics.gravity is a
        /// settable vector that defaults to (0, -9.81, 0).
        /// </summary>
        public const float Gravity = -9.81f;

        private static IEnumerable<Collider> Colliders(QueryTriggerInteraction q) =>
            Scene.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Collider>()
                         .Where(c => c && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // One fixed step: velocity and gravity move every non-kinematic body.
        internal static void Step(float dt)
        {
            var bodies = Scene.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Rigidbody>().ToList();
            foreach (var rb in bodies)
            {
                if (!rb || rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += new Vector3(0f, Gravity * dt, 0f);
                rb.position += rb.velocity * dt;
                float w = rb.angularVelocity.magnitude;
                if (w > 1e-6f) rb.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, rb.angularVelocity) * rb.rotation;
            }
        }

        // Where a ray enters the box (false when it misses, starts inside or hits beyond the distance).
        private static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxDistance, out float t, out bool inside)
        {
            float near = 0f, far = maxDistance;
            inside = o.x >= min.x && o.x <= max.x && o.y >= min.y && o.y <= max.y && o.z >= min.z && o.z <= max.z;
            t = 0f;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return false;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            t = near;
            return !inside;
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(q))
            {
                c.WorldBox(out var min, out var max);
                Vector3 grow = Vector3.one * radius;
                bool hit = Enter(origin, d, min - grow, max + grow, maxDistance, out float t, out bool inside);
                if (inside && radius > 0f)
                    hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero });   // a cast that starts inside
                else if (hit)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = c.ClosestPoint(origin + d * t) });
            }
            return hits;
        }

        private static int Fill(List<RaycastHit> hits, Il2CppStructArray<RaycastHit> results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>
        /// layerMask is ignored here and in the other queries, so a collider on any layer can be
        /// hit. Unity only tests layers set in the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance,
                                          int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
                                             float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, radius, direction, maxDistance, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        // no collision response here, so there is nothing to ignore
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
    }
}
