// Stand-in for the Unity engine's physics: colliders are axis-aligned boxes (rotation ignored),
// casts compute real hits against them, and rigid bodies fall, move and are stopped by boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal virtual (Vector3 min, Vector3 max) Box => (transform.position, transform.position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3 min, Vector3 max) Box
        {
            // Unlike Unity, whose box turns and scales with the transform, this box ignores
            // rotation and scale: it spans the centre offset plus or minus half the size, in world
            // units, around the position.
            get { var c = transform.position + center; return (c - size / 2f, c + size / 2f); }
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table of layer names stands in for the layers that Unity reads from the
        /// project's settings.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character",
            "piece", "terrain", "static_solid", "Default_small", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" };
        public static int GetMask(params string[] layerNames)
            => layerNames.Select(n => Array.IndexOf(names, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The stand-in's bodies have a mass of 1.
            bool perStep = mode == ForceMode.Force || mode == ForceMode.Acceleration;
            linearVelocity += perStep ? force * Time.fixedDeltaTime : force;
        }

        BoxCollider Own => gameObject.GetComponent<BoxCollider>();

        /// <summary>The body's own box swept along the direction: the ray from its centre against
        /// the other boxes grown by its half size.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hit, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = default;
            var own = Own;
            if (own == null || !own.enabled) return false;
            var (min, max) = own.Box;
            return Physics.Cast((min + max) / 2f, direction.normalized, maxDistance, (max - min) / 2f, -1, c => c.GetComponentInParent<Rigidbody>() != this, out hit);
        }

        /// <summary>Gravity, then the move, stopped by the boxes it meets and pushed out of any it
        /// ends inside, losing the velocity into each surface.</summary>
        internal void Step(float dt)
        {
            var v = linearVelocity + Physics.gravity * dt;
            var move = v * dt;
            for (int i = 0; i < 3 && move.sqrMagnitude > 1e-12f; i++)
            {
                if (!SweepTest(move, out var hit, move.magnitude, QueryTriggerInteraction.Ignore)) { transform.position += move; break; }
                var direction = move.normalized;
                float travel = Math.Max(0f, hit.distance - .001f);
                transform.position += direction * travel;
                move = Slide(move - direction * travel, hit.normal);
                v = Slide(v, hit.normal);
            }
            var own = Own;
            if (own != null && own.enabled)
                foreach (var other in Physics.Colliders(-1, c => c.GetComponentInParent<Rigidbody>() != this))
                {
                    var (min, max) = own.Box; var (omin, omax) = other.Box;
                    int axis = -1; float push = float.MaxValue, sign = 0f;
                    for (int a = 0; a < 3; a++)
                    {
                        float up = omax[a] - min[a], down = max[a] - omin[a];
                        if (up <= 0f || down <= 0f) { axis = -1; break; }
                        if (up < push) { push = up; axis = a; sign = 1f; }
                        if (down < push) { push = down; axis = a; sign = -1f; }
                    }
                    if (axis < 0) continue;
                    var normal = Vector3.zero; normal[axis] = sign;
                    transform.position += normal * push;
                    v = Slide(v, normal);
                }
            linearVelocity = v;
        }

        static Vector3 Slide(Vector3 v, Vector3 normal)
        {
            float into = Vector3.Dot(v, normal);
            return into < 0f ? v - normal * into : v;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static IEnumerable<Collider> Colliders(int mask, Func<Collider, bool> keep) => GameObject.all
            .Where(g => g.InScene && g.activeInHierarchy && (mask & 1 << g.layer) != 0)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && keep(c)).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The ray against each box grown by the radius; the point lies on the box.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            var grow = Vector3.one * radius;
            foreach (var c in Colliders(layerMask, _ => true))
                if (Hit(origin, direction.normalized, maxDistance, c, grow, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        /// <summary>The colliders whose box, grown by the radius, the segment touches.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var grow = Vector3.one * radius;
            return Colliders(layerMask, c =>
            {
                var (min, max) = c.Box;
                return Clip(point0, point1 - point0, min - grow, max + grow, out float enter, out float exit, out _) && enter <= 1f && exit >= 0f;
            }).ToArray();
        }

        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, Vector3 grow, int mask, Func<Collider, bool> keep, out RaycastHit nearest)
        {
            nearest = default; nearest.distance = float.MaxValue;
            foreach (var c in Colliders(mask, keep))
                if (Hit(origin, direction, maxDistance, c, grow, out var hit) && hit.distance < nearest.distance) nearest = hit;
            return nearest.collider != null;
        }

        static bool Hit(Vector3 origin, Vector3 direction, float maxDistance, Collider c, Vector3 grow, out RaycastHit hit)
        {
            hit = default;
            var (min, max) = c.Box;
            // A cast that starts inside a box does not hit it.
            if (!Clip(origin, direction, min - grow, max + grow, out float enter, out float exit, out var normal) || enter < 0f || enter > maxDistance) return false;
            var centre = origin + direction * enter;
            hit = new RaycastHit { distance = enter, normal = normal, collider = c, point = centre - new Vector3(normal.x * grow.x, normal.y * grow.y, normal.z * grow.z) };
            return true;
        }

        /// <summary>Slab test of origin + t * direction against a box: the entry and exit t and the
        /// face normal at entry.</summary>
        static bool Clip(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float enter, out float exit, out Vector3 normal)
        {
            enter = float.MinValue; exit = float.MaxValue; normal = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(direction[a]) < 1e-9f)
                {
                    if (origin[a] < min[a] || origin[a] > max[a]) return false;
                    continue;
                }
                float t1 = (min[a] - origin[a]) / direction[a], t2 = (max[a] - origin[a]) / direction[a];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; normal = Vector3.zero; normal[a] = direction[a] > 0f ? -1f : 1f; }
                exit = Math.Min(exit, far);
            }
            return enter <= exit && exit >= 0f;
        }

        internal static void Step(float dt)
        {
            foreach (var body in GameObject.all.Where(g => g.InScene && g.activeInHierarchy).SelectMany(g => g.components.OfType<Rigidbody>()).ToArray())
                if (body && !body.isKinematic) body.Step(dt);
        }
    }
}
