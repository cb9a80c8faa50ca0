/*
 * Holds an axis plus target and end-effector references for limb resolving, and can create the
 * target entity. As a rotation limit it passes the rotation through unchanged, so it constrains
 * nothing by itself.
 */
using System;
using System.Numerics;
using Entities.Components.Reference;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// Creates an target for elbow and knee limb resolvers.
    /// </summary>
    [Obsolete]
    internal partial class PoleLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember, ExposedProperty("axis")]
        public Vector3 Axis = Vector3.UnitX;

        [IgnoreMember, ExposedProperty("target")]
        public ComponentReference<TransformComponent> target { get; set; } = new ComponentReference<TransformComponent>();

        [IgnoreMember, ExposedProperty("endEffector")]
        public ComponentReference<TransformComponent> endEffector { get; set; } = new ComponentReference<TransformComponent>();

        public Quaternion ApplyLimitLocal(Quaternion quaternion)
        {
            return quaternion;
        }
        
        [ExposedMethod]
        public void CreateTarget()
        {
            // Only acts when no target is set yet. It then adds a new root entity named after this
            // entity with a _Target suffix, places it at this entity's position and links its
            // transform as the target.
            if (target.component == null)
            {
                var t_entity = EntityFactory.CreateEntityWithTransform(entity.name + "_Target");
                entity.world.AddEntityAsRoot(t_entity);
                t_entity.transform.position = entity.transform.position;
                
                target.component = t_entity.transform;
            }
        }
        
        [ExposedMethod]
        public void GetEndeffector()
        {
            
        }

        public void Init()
        {

        }
    }
}
