using System;
using System.Numerics;
using Entities.Physics;

namespace EntityMathematics.Utils
{
    /// <summary>
    /// Ray against axis-aligned box by the slab method.
    /// </summary>
    public static class IntersectRayBox
    {
        /// <summary>
        /// True when the ray meets the box in front of its origin. point is the first hit on the
        /// surface, normal the outward normal of the face hit and distance the ray parameter t
        /// there (in units of the ray direction's length). An origin inside the box counts as a
        /// hit at the origin, with distance 0 and a zero normal.
        /// </summary>
        public static bool HitBoundingBox(Bounds box, Ray ray, out Vector3 point, out Vector3 normal, out float distance)
        {
            var min = box.Min;
            var max = box.Max;
            var tNear = float.NegativeInfinity;
            var tFar = float.PositiveInfinity;
            var nearAxis = -1;

            for (var axis = 0; axis < 3; axis++)
            {
                var origin = Component(ray.position, axis);
                var direction = Component(ray.direction, axis);
                var lo = Component(min, axis);
                var hi = Component(max, axis);

                if (Math.Abs(direction) < float.Epsilon)
                {
                    // Parallel to this slab: a miss unless the origin lies between its planes.
                    if (origin < lo || origin > hi)
                    {
                        return Miss(out point, out normal, out distance);
                    }

                    continue;
                }

                var t1 = (lo - origin) / direction;
                var t2 = (hi - origin) / direction;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }

                if (t1 > tNear)
                {
                    tNear = t1;
                    nearAxis = axis;
                }

                if (t2 < tFar)
                {
                    tFar = t2;
                }

                if (tNear > tFar || tFar < 0f)
                {
                    return Miss(out point, out normal, out distance);
                }
            }

            if (nearAxis < 0 || tNear < 0f)
            {
                // The origin is inside the box.
                point = ray.position;
                normal = Vector3.Zero;
                distance = 0f;
                return true;
            }

            distance = tNear;
            point = ray.GetPoint(tNear);
            normal = Vector3.Zero;
            var sign = Component(ray.direction, nearAxis) > 0f ? -1f : 1f;
            switch (nearAxis)
            {
                case 0: normal.X = sign; break;
                case 1: normal.Y = sign; break;
                default: normal.Z = sign; break;
            }

            return true;
        }

        private static float Component(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

        private static bool Miss(out Vector3 point, out Vector3 normal, out float distance)
        {
            point = Vector3.Zero;
            normal = Vector3.Zero;
            distance = -1f;
            return false;
        }
    }
}
