/*
 * Sphere collider defined by a local center and radius and placed in world space through the
 * entity transform. It answers bounds, lowest-point and ray queries and draws itself as a yellow
 * gizmo. The world radius scales only by the absolute X of the lossy scale, so every query treats
 * the shape as a round sphere even under non-uniform scale.
 */
using System;
using System.Numerics;
using Entities.ExposedDetails;
using Entities.Physics;
using EntityMathematics;
using MessagePack;
using Entities.Persistence;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Color;

namespace Entities.Components.Physics
{
    [Serializable]
    public class SphereColliderComponent : BaseColliderComponent
    {
        [Key("center")]
        [ExposedProperty("Center", hasSetter: false)]
        public Vector3 Center;
        
        [Key("radius")]
        [ExposedProperty("Radius", hasSetter: false)]
        public float Radius;

        [IgnoreMember]
        public Vector3 Point => entity.transform.TransformPoint(Center);

        /// <summary>
        /// Example: Radius 0.5 under lossy scale (-2, 1, 1) gives 1.
        /// </summary>
        [IgnoreMember]
        public float WorldScaleRadius => Math.Abs(Radius * entity.transform.lossyScale.X);

        [IgnoreMember]
        public override string FriendlyName { get => "Sphere Collider"; }

        /// <summary>
        /// An axis-aligned cube around the world center whose half-size equals the world radius.
        /// </summary>
        public override Bounds GetAABB()
        {
            return new Bounds(Point) {Extents = Vector3.One * WorldScaleRadius};
        }

        public override Vector3 LowestPoint()
        {
            Vector3 v = Point;
            v.Y -= WorldScaleRadius;
            return v;
        }

        /// <summary>
        /// The normal points from the sphere's world center out through the intersect point.
        /// </summary>
        public override bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray)
        {
            distance = Raycast01(ray);
            intersectPoint = ray.GetPoint(distance);
            intersectNormal = Vector3.Normalize(intersectPoint - Point);
            return distance > 0;
        }
        
        /// <summary>
        /// With a unit direction, md is the distance along the ray to the point nearest the center,
        /// nd is that point's distance from the center, and d is half the chord. Example: center
        /// (0,0,0), radius 1, origin (0,0,-5), direction (0,0,1) give md 5, nd 0 and d 1, so the
        /// result is 4. From inside the sphere the far hit md + d is returned instead; -1 means the
        /// ray's line misses.
        /// </summary>
        private float Raycast01(Ray ray)
        {
            var origin = ray.position;
            var direction = ray.direction;

            var point = Point;

            var lScaleRadius = WorldScaleRadius;
            
            var m = point - origin;
            var mm = m.X * m.X + m.Y * m.Y + m.Z * m.Z;
            var md = Vector3.Dot(m, direction);
            var nd = (float)Math.Sqrt(mm - md * md);
            var d = (float)Math.Sqrt(lScaleRadius * lScaleRadius - nd * nd);

            // no intersection
            if (lScaleRadius * lScaleRadius - mm + md * md < 0)
            {
                return -1;
            }
            else if (mm < lScaleRadius * lScaleRadius) // isInside
            {
                return md + d;
            }
            return md - d;
        }

        public override void OnGizmoDraw(bool selected)
        {
            EntitiesGizmo.DrawSphere(string.Empty, Point, WorldScaleRadius, Color.yellow);
        }
    }
}
