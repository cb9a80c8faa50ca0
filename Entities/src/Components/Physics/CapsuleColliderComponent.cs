/*
 * Capsule collider made of two sphere centres on one local axis, joined by a cylinder of the same
 * radius. Spheres turns Center, Height, Radius and Direction into world-space sphere centres.
 * GetAABB, LowestPoint, IntersectRay and the gizmo all build on those two points plus the world
 * radius. The ray test solves the capsule quadratic directly in world space instead of moving the
 * ray into local space.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityMathematics.Utils;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Color;
using MessagePack;
using Entities.Physics;
using Entities.Pipeline.Passes;

namespace Entities.Components.Physics
{
    public class CapsuleColliderComponent : BaseColliderComponent, IGizmoPassHandler
    {
        [Key("center")]
        [ExposedProperty("Center", false, false)]
        public Vector3 Center = Vector3.Zero;

        [Key("radius")]
        [ExposedProperty("Radius", false, false)]
        public float Radius = 0.5f;
        
        [Key("height")]
        [ExposedProperty("Height", false, false)]
        public float Height = 1f;

        /// <summary>
        /// 0, 1 and 2 select the local X, Y and Z axis through Axis; any other value gives a zero
        /// axis, which puts both spheres at the centre.
        /// </summary>
        [Key("direction")]
        [ExposedProperty("Direction", false, false)]
        public int Direction;

        [IgnoreMember]
        public float WorldScaleRadius => Math.Abs(Radius * entity.transform.lossyScale.X);

        [IgnoreMember]
        public Vector3 Axis => new Vector3(Direction == 0 ? 1 : 0, Direction == 1 ? 1 : 0, Direction == 2 ? 1 : 0);

        [IgnoreMember]
        public override string FriendlyName => "Capsule Collider";

        public override Bounds GetAABB()
        {
            Spheres(out Vector3 s0, out Vector3 s1);
            // The box spans both sphere centres and is then grown by the world radius so the
            // rounded ends fit inside.
            Bounds bounds = new Bounds(s0);
            bounds.Encapsulate(s1);
            bounds.Expand(WorldScaleRadius);
            return bounds;
        }

        /// <summary>
        /// Sphere centres sit Height/2 - Radius either side of the centre; e.g. Height 2, Radius
        /// 0.5 gives 0.5 each way.
        /// </summary>
        internal void Spheres(out Vector3 sphereA, out Vector3 sphereB)
        {
            System.Numerics.Vector3 axis = Axis;
            // If Height is less than twice Radius, extent turns negative and the two centres swap
            // sides.
            float extent = Height / 2f - Radius;
            System.Numerics.Vector3 wcenter = entity.transform.TransformPoint(Center);
            sphereA = wcenter + entity.transform.TransformVector(axis * extent);
            sphereB = wcenter + entity.transform.TransformVector(-axis * extent);
        }

        public override System.Numerics.Vector3 LowestPoint()
        {
            Spheres(out Vector3 sphereA, out Vector3 sphereB);
            // The lower of the two centres, moved down by the world radius, is the bottom of the
            // capsule in world Y.
            Vector3 lowest = sphereA.Y < sphereB.Y ? sphereA : sphereB;
            lowest.Y -= WorldScaleRadius;
            return lowest;
        }

        public override bool IntersectRay(out System.Numerics.Vector3 intersectPoint, out System.Numerics.Vector3 intersectNormal, out float distance, Ray ray)
        {
            Spheres(out System.Numerics.Vector3 start, out System.Numerics.Vector3 end);

            float radius = WorldScaleRadius;
            // capIntersect returns the ray parameter of the entry point, or -1. The point, normal
            // and distance are filled from that value first, and success is judged only by d > 0.
            float d = capIntersect(ray.position, ray.direction, in start, in end, in radius);
            intersectPoint = ray.GetPoint(d);
            // The normal runs from the nearest point on the centre segment to the hit, so its
            // length is about the radius rather than one.
            intersectNormal = intersectPoint - LineMath.ClampPointToLine(intersectPoint, start, end);
            distance = System.Numerics.Vector3.Distance(ray.position, intersectPoint);
            return d > 0;
        }

        /// <summary>
        /// Tests the ray against the infinite cylinder around the segment and keeps that hit if it
        /// falls between the two ends. Otherwise it tests the sphere at the end on the hit's side.
        /// The end-cap step treats the ray direction as unit length.
        /// </summary>
        private float capIntersect(System.Numerics.Vector3 rayOrigin, System.Numerics.Vector3 rayDirection, in System.Numerics.Vector3 capsuleStart, in System.Numerics.Vector3 capsuleEnd, in float capsuleRadius)
        {
            // vector along the cylinder axis
            System.Numerics.Vector3 capsuleAxis = capsuleEnd - capsuleStart;

            // difference between ray start and cylinder start
            System.Numerics.Vector3 diff = rayOrigin - capsuleStart;

            // Square of length of cylinder axis
            float a = System.Numerics.Vector3.Dot(capsuleAxis, capsuleAxis);
            
            // projection of ray onto cylinder axis
            float e = System.Numerics.Vector3.Dot(capsuleAxis, rayDirection);

            // projection of difference vector onto cylinder axis
            float d = System.Numerics.Vector3.Dot(capsuleAxis, diff);

            // projection of the difference vector onto the ray direction
            float f = System.Numerics.Vector3.Dot(rayDirection, diff);

            // distance to ray start (squared) 
            float g = System.Numerics.Vector3.Dot(diff, diff); 

            // Quadratic terms are scaled by a, the squared axis length, to avoid dividing. A ray
            // along the axis, or a zero-length axis, gives a zero denominator; then only the cap
            // the ray meets first is tested.
            float am_e = a - e * e;
            float b_dot_m_e = a * f - d * e;
            float c_r2 = a * g - d * d - capsuleRadius * capsuleRadius * a;

            // Scaled discriminant; below zero the ray misses the infinite cylinder, and the end
            // spheres lie inside that cylinder, so it misses the whole capsule.
            float check = b_dot_m_e * b_dot_m_e - am_e * c_r2;
            
            if (check >= 0.0) 
            {
                // check if intersects the cylinder part
                float t = am_e > 0 ? (-b_dot_m_e - (float)Math.Sqrt(check)) / am_e : 0;
                // y is the hit's position along the axis scaled by a: 0 is the start centre and a
                // is the end centre. With a zero denominator the fallback picks 0 or a from the
                // ray's heading, which sends control to the cap test.
                float y = am_e > 0 ? d + t * e : (e > 0 ? 0 : a);

                if (y > 0 && y < a) 
                {
                    // t is negative when the near cylinder root lies behind the ray origin;
                    // IntersectRay reports that as no hit.
                    return t;
                }
                  
                // y <= 0 puts the hit before the start centre, so the start sphere is tested;
                // otherwise the end sphere is tested.
                System.Numerics.Vector3 E = (y <= 0) ? diff : rayOrigin - capsuleEnd;

                b_dot_m_e = System.Numerics.Vector3.Dot(rayDirection, E);
                c_r2 = System.Numerics.Vector3.Dot(E, E) - capsuleRadius * capsuleRadius;
                check = b_dot_m_e * b_dot_m_e - c_r2;

                if(check > 0) 
                {
                    // Smaller root, the entry point; a ray starting inside the sphere gives a
                    // negative value.
                    return -b_dot_m_e - (float)Math.Sqrt(check);
                }
            }

            return -1;
        }

        private float Raycast01(Ray ray, System.Numerics.Vector3 c)
        {
            System.Numerics.Vector3 p = ray.position;
            System.Numerics.Vector3 u = ray.direction;
            float r = WorldScaleRadius;   
            
            //https://stackoverflow.com/questions/1073336/circle-line-segment-collision-detection-algorithm
            System.Numerics.Vector3 e = c - p; //vector from start of line to circle center
            float lec2 = e.X * e.X + e.Y * e.Y + e.Z * e.Z; //len(lec)^2
            float a = System.Numerics.Vector3.Dot(e, u);
            float n = (float)Math.Sqrt(lec2 - a * a);
            float n2 = (float)Math.Sqrt(r * r - n * n);

            if (r*r - lec2 + a * a < 0)
            {
                return -1;  //No point of intersection with sphere.
            }
            else if (lec2 < r * r)
            {
                return a + n2;
            }
            else
            {
                return a - n2;
            }
        }

        public override void OnGizmoDraw(bool selected)
        {
            // Selected capsules are drawn white, others cyan.
            Vector4 color = new System.Numerics.Vector4(selected ? 1 : 0, 1, 1, 1);
            Spheres(out System.Numerics.Vector3 sphereA, out System.Numerics.Vector3 sphereB);
            float radius = WorldScaleRadius;
            
            System.Numerics.Vector3 axis = sphereA - sphereB;
            // A is perpendicular to the capsule axis for Directions 0 to 2: local Z when the axis
            // is Y, local Y otherwise.
            System.Numerics.Vector3 A = entity.transform.rotation.MultiplyWithVector(Direction == 1 ? System.Numerics.Vector3.UnitZ : System.Numerics.Vector3.UnitY);
            System.Numerics.Vector3 B = System.Numerics.Vector3.Normalize(A) * radius;
            // C is perpendicular to both A and the axis, so B and C span the cross-section at
            // radius length.
            System.Numerics.Vector3 C = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(A, axis)) * radius;

            // The 180° arcs outline the caps at each end, the 360° arcs circle each end, and the
            // lines trace the sides at ±B and ±C.
            Helper.EntityGizmoShapes.Arc("arc", sphereA, B, -C, radius, 0, 180, color, 8, false);
            Helper.EntityGizmoShapes.Arc("arc", sphereB, B, C, radius, 0, 180, color, 8, false);

            Helper.EntityGizmoShapes.Arc("arc", sphereA, C, B, radius, 0, 180, color, 8, false);
            Helper.EntityGizmoShapes.Arc("arc", sphereB, C, -B, radius, 0, 180, color, 8, false);

            Helper.EntityGizmoShapes.Arc("arc", sphereA, axis, B, radius, 0, 360, color, 16, false);
            Helper.EntityGizmoShapes.Arc("arc", sphereB, axis, B, radius, 0, 360, color, 16, false);

            Persistence.EntitiesGizmo.DrawLine("Edge1", sphereA + B, sphereB + B, color);
            Persistence.EntitiesGizmo.DrawLine("Edge2", sphereA - B, sphereB - B, color);

            Persistence.EntitiesGizmo.DrawLine("Edge1", sphereA + C, sphereB + C, color);
            Persistence.EntitiesGizmo.DrawLine("Edge2", sphereA - C, sphereB - C, color);
        }
    }
}
