/*
 * Builds System.Numerics planes from a point and a normal, and intersects rays, measures distance
 * and projects points against them using the plane equation N·p + D = 0.
 */
using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class PlaneExtensions
    {
        public static Plane MakeAPlane(Vector3 pointOnPlane, Vector3 normal) => new(normal, -(pointOnPlane.X * normal.X + pointOnPlane.Y * normal.Y + pointOnPlane.Z * normal.Z));

        /// <summary>
        /// Solves N·(position + t·direction) + D = 0 for t. A ray parallel to the plane returns
        /// false with enter 0, and hits at or behind the ray's position return false while still
        /// setting enter.
        /// </summary>
        public static bool Raycast(this Plane plane, Ray ray, out float enter)
        {
            float denominator = Vector3.Dot(ray.direction, plane.Normal);
            float numerator = (-Vector3.Dot(ray.position, plane.Normal)) - plane.D;
            if (Math.Abs(denominator) <= float.Epsilon)
            {
                enter = 0.0f;
                return false;
            }

            enter = numerator / denominator;
            return enter > 0.0f;
        }

        public static float Distance(this Plane plane, Vector3 p)
        {
            // Normalizing the normal and scaling D by the same length gives the true distance
            // whatever the length of the stored normal.
            Vector3 normalized = Vector3.Normalize(plane.Normal);
            return p.X * normalized.X + p.Y * normalized.Y + p.Z * normalized.Z + plane.D / plane.Normal.Length();
        }

        /// <summary>
        /// Subtracts the signed distance along the unit normal, so the returned point satisfies the
        /// plane equation.
        /// </summary>
        public static Vector3 Project(this Plane plane, Vector3 p)
        {
            Vector3 normalized = Vector3.Normalize(plane.Normal);
            var distance = p.X * normalized.X + p.Y * normalized.Y + p.Z * normalized.Z + plane.D / plane.Normal.Length();
            return p - normalized * distance;
        }
    }
}
