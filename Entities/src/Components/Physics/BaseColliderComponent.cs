/*
 * Abstract base for collider components. Subclasses supply a world-space bounding box, a lowest
 * point and a ray test. The base exposes the entity's transform through ICollider and gives an
 * empty gizmo hook that subclasses override.
 */
using System.Numerics;
using EntityTypes.Color;
using EntityMathematics;
using MessagePack;
using Entities.Physics;
using Entities.Pipeline.Passes;
using EntityTypes;

namespace Entities.Components.Physics
{
    public abstract class BaseColliderComponent : EntityComponent, ICollider, IGizmoPassHandler
    {
        /// <summary>
        /// Defaults to 1; MeshColliderComponent switches it to 2 when it copies a mesh in.
        /// </summary>
        [IgnoreMember]
        public int colliderLayer { get; set; } = 1;
        
        [IgnoreMember]
        public TransformComponent transform => entity.transform;
        [IgnoreMember]
        ITransform ICollider.transform => transform;

        public virtual void OnGizmoDraw(bool selected)
        {
            //do nothing
        }

        public abstract Bounds GetAABB();
        
        public abstract Vector3 LowestPoint();
        
        public abstract bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray);
    }
}
