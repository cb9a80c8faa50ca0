/*
 * Box collider defined by a local Center and Size on the entity's transform. Bounds, lowest point
 * and ray hits are found by moving between local and world space through that transform. When
 * selected, the box is drawn as a red wire gizmo.
 */
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Color;
using EntityMathematics.Utils;
using MessagePack;
using Entities.Physics;

namespace Entities.Components.Physics
{
    public class BoxColliderComponent : BaseColliderComponent
    {
        [Key("center")]
        [ExposedProperty("Center", false, false)]
        public Vector3 Center;

        [Key("size")]
        [ExposedProperty("Size", false, false)]
        public Vector3 Size = new Vector3(0.2f, 0.2f, 0.2f);

        [IgnoreMember]
        public Vector3 Point { get { return entity.transform.TransformPoint(Center); } }

        [IgnoreMember]
        public override string FriendlyName => "Box Collider";

        public override Bounds GetAABB()
        {
            // Half the size is scaled by the lossy scale around the world centre, then
            // AABBRotation widens the box to cover the rotated shape.
            Bounds bounds = new Bounds(Point, (Size / 2).Scale(entity.transform.lossyScale));
            return bounds.AABBRotation(entity.transform.rotation);
        }

        public override System.Numerics.Vector3 LowestPoint()
        {
            System.Numerics.Vector3 point = Point;
            System.Numerics.Vector3 extent = Size / 2;

            //Transform the y-axis to local space to determine which corner needs to be modified to reflect the lowest point.
            System.Numerics.Vector3 rotAdjustedLow = entity.transform.InverseTransformVector(-System.Numerics.Vector3.UnitY);

            // Each extent axis takes the sign of the local-space down vector, which picks the
            // corner furthest down. An unrotated box gets down (0,-1,0), so only Y flips and the
            // result is the (+X, -Y, +Z) half-size corner.
            if (rotAdjustedLow.X < 0) { extent.X = -extent.X; }
            if (rotAdjustedLow.Y < 0) { extent.Y = -extent.Y; }
            if (rotAdjustedLow.Z < 0) { extent.Z = -extent.Z; }

            //Return the new lowest point (by adding the new extents rotated back into world space to the middle point).
            System.Numerics.Vector3 lowestPoint = entity.transform.TransformVector(extent);
            return point + lowestPoint;
        }

        public override bool IntersectRay(out System.Numerics.Vector3 intersectPoint, out System.Numerics.Vector3 intersectNormal, out float distance, Ray ray)
        {
            //convert to localspace for ray
            var pos = transform.worldToLocalMatrix.MultiplyPoint(ray.position);
            var dir = transform.InverseTransformDirection(ray.direction);
            Ray localray = new Ray(pos, dir);

            // The box is built from unscaled extents because the ray is already in local space.
            bool intersects = IntersectRayBox.HitBoundingBox(new Bounds(Center, Size / 2), localray, out System.Numerics.Vector3 ipoint, out System.Numerics.Vector3 inormal, out float idist);

            // On a miss the point and normal are zero and distance is -1. On a hit the local point
            // and normal are mapped back to world space, and distance is measured in world units
            // from the ray's origin.
            intersectPoint = intersects ? transform.TransformPoint(ipoint) : System.Numerics.Vector3.Zero;
            intersectNormal = intersects ? transform.TransformDirection(inormal) : System.Numerics.Vector3.Zero;
            distance = intersects ? System.Numerics.Vector3.Distance(ray.position, intersectPoint) : -1;

            return intersects;
        }

        public override void OnGizmoDraw(bool selected)
        {
            if (selected)
            {
                Helper.EntityGizmoShapes.DrawWireBox(entity.name, entity.transform.localToWorldMatrix, Center, Size, new EntityTypes.Color.Color(1, 0, 0, 0.5f));
            }
        }
    }
}
