using System.Numerics;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;

namespace Entities.Physics
{
    public interface ICollider
    {
        //bit qualifier for deciding if a collider should be iterated/interacted with
        int colliderLayer { get; set; }
        /// <summary>
        /// The axis-aligned bounds of the collider.
        /// </summary>
        Bounds GetAABB();
        Vector3 LowestPoint();
        /// <summary>
        /// Returns true only on a hit; the out values are meaningful only then.
        /// </summary>
        bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray);
        ITransform transform { get; }
    } 
}
