using System;
using System.Numerics;

namespace Entities.Physics
{
    /// <summary>
    /// Pushes overlapping colliders apart. Two colliders interact when their layer bits share a
    /// bit. Overlap is measured on the colliders' world bounds (GetAABB): each overlapping pair is
    /// separated along the axis of least penetration, each side moving its transform by half.
    /// Moving one pair can push a collider into another, so the pass runs iterations times (or
    /// until nothing overlaps).
    /// </summary>
    public static class Collision
    {
        public static void SolveCollisions(ICollider[] colliders, int iterations)
        {
            if (colliders == null || colliders.Length < 2) return;

            for (int iteration = 0; iteration < iterations; iteration++)
            {
                bool anyOverlap = false;
                for (int i = 0; i < colliders.Length; i++)
                {
                    for (int j = i + 1; j < colliders.Length; j++)
                    {
                        if (Separate(colliders[i], colliders[j]))
                        {
                            anyOverlap = true;
                        }
                    }
                }

                if (!anyOverlap) return;
            }
        }

        /// <summary>
        /// Moves a and b apart when their bounds overlap; returns true when they did.
        /// </summary>
        private static bool Separate(ICollider a, ICollider b)
        {
            if (a == null || b == null || a.transform == null || b.transform == null) return false;
            if ((a.colliderLayer & b.colliderLayer) == 0) return false;

            Bounds boundsA = a.GetAABB();
            Bounds boundsB = b.GetAABB();
            Vector3 delta = boundsB.Center - boundsA.Center;
            Vector3 overlap = boundsA.Extents + boundsB.Extents - Vector3.Abs(delta);
            if (overlap.X <= 0f || overlap.Y <= 0f || overlap.Z <= 0f) return false;

            Vector3 push;
            if (overlap.X <= overlap.Y && overlap.X <= overlap.Z)
                push = new Vector3(overlap.X * Sign(delta.X), 0f, 0f);
            else if (overlap.Y <= overlap.Z)
                push = new Vector3(0f, overlap.Y * Sign(delta.Y), 0f);
            else
                push = new Vector3(0f, 0f, overlap.Z * Sign(delta.Z));

            a.transform.SetWorldPosition(a.transform.GetWorldPosition() - push * 0.5f);
            b.transform.SetWorldPosition(b.transform.GetWorldPosition() + push * 0.5f);
            return true;
        }

        // Centres that coincide on an axis are pushed apart in the positive direction.
        private static float Sign(float value) => value < 0f ? -1f : 1f;
    }
}
