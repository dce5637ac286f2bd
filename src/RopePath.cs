using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaNo
{
    /// <summary>
    /// Points anchored to world colliders so a blocked straight segment can
    /// bend around that surface. Local coordinates keep immovable support
    /// points stable as characters, vehicles and physics objects move.
    /// </summary>
    internal sealed class RopePath
    {
        sealed class Bend
        {
            internal Collider Collider; internal Vector3 Local;
            internal Vector3 Position { get { return Collider.transform.TransformPoint(Local); } }
        }
        readonly List<Bend> bends = new List<Bend>();

        internal void Clear() { bends.Clear(); }

        /// <summary>First collider between the two ends, skipping characters and
        /// the end support itself at the far end.</summary>
        static bool Obstacle(Vector3 from, Vector3 to, Collider endSupport, Player self, int mask, out RaycastHit obstacle)
        {
            var delta = to - from;
            // Hits are sorted by distance because RaycastAll returns them in no defined order.
            foreach (var hit in Physics.RaycastAll(from, delta.normalized, delta.magnitude, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Any character, including the player, never counts as an obstacle.
                if (hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<Player>() == self) continue;
                // A hit on the end support within 0.12 m of the target is the anchor surface
                // itself, not a blocker.
                if (hit.collider == endSupport && hit.distance >= delta.magnitude - 0.12f) continue;
                obstacle = hit; return true;
            }
            obstacle = new RaycastHit(); return false;
        }

        internal float Update(Vector3 from, Vector3 anchor, Collider support, Player self, int mask, out Vector3 pivot)
        {
            // Bends on destroyed, disabled or inactive colliders are dropped first, so Position is
            // never read from a missing transform.
            bends.RemoveAll(b => !b.Collider || !b.Collider.enabled || !b.Collider.gameObject.activeInHierarchy);
            // A bend that no longer wraps around an obstacle returns to the
            // straight segment instead of retaining an invisible anchor.
            while (bends.Count > 0)
            {
                // Each pass tests whether the next point after the first bend is now directly
                // visible; if so, the first bend is unwrapped.
                var target = bends.Count > 1 ? bends[1].Position : anchor;
                var targetSupport = bends.Count > 1 ? bends[1].Collider : support;
                RaycastHit unused; if (Obstacle(from, target, targetSupport, self, mask, out unused)) break;
                bends.RemoveAt(0);
            }
            pivot = bends.Count > 0 ? bends[0].Position : anchor;
            var supportCollider = bends.Count > 0 ? bends[0].Collider : support;
            RaycastHit obstacleHit;
            // At most one new bend per update, capped at 12 bends.
            if (bends.Count < 12 && Obstacle(from, pivot, supportCollider, self, mask, out obstacleHit))
            {
                // Offset 0.08 m along the surface normal so the next raycast does not start inside
                // the obstacle.
                var bend = obstacleHit.point + obstacleHit.normal * .08f;
                // If the new bend would be the same point as either endpoint,
                // ignore it rather than invent a segment no wider than the
                // renderer/collision resolution can represent.
                if (Vector3.Distance(bend, from) > .15f && Vector3.Distance(bend, pivot) > .15f)
                {
                    bends.Insert(0, new Bend { Collider = obstacleHit.collider, Local = obstacleHit.collider.transform.InverseTransformPoint(bend) });
                    pivot = bend;
                }
            }
            var length = Vector3.Distance(from, pivot);
            // Total length runs hand to first bend, then bend to bend, then last bend to anchor.
            for (int i = 0; i < bends.Count; i++) length += Vector3.Distance(bends[i].Position, i + 1 < bends.Count ? bends[i + 1].Position : anchor);
            return length;
        }

        internal void Draw(LineRenderer line, Vector3 anchor, Vector3 hand)
        {
            line.positionCount = bends.Count + 2;
            line.SetPosition(0, anchor);
            // Bends are stored hand-first, so they are written in reverse to run from the anchor
            // side.
            for (int i = 0; i < bends.Count; i++) line.SetPosition(i + 1, bends[bends.Count - 1 - i].Position);
            line.SetPosition(bends.Count + 1, hand);
        }
    }
}
