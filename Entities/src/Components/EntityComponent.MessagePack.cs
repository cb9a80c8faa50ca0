/*
 * Defines the abstract base for entity components and registers its concrete subtypes with
 * MessagePack, so that a component stored as the base type round-trips as its real type. Each
 * instance gets a generated guid at construction and is bound to its owning entity through
 * InitEntity. ChangeId later replaces that guid and passes the old and new ids to each reference
 * handler in the entity's world indexer. The base also reads a property's current value through an
 * AnimatableComponent found under the entity's root.
 */
using System;
using Entities.Animation.AnimatablePaths;
using EntityTypes;
using MessagePack;
using Newtonsoft.Json;
using Entities.Persistence;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.Constraints;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Material;
using Entities.Components.Mesh;
using Entities.Components.Physics;

namespace Entities.Components
{
    // Each Union entry pairs an integer key with a subtype. MessagePack writes that key beside the
    // payload and uses it to pick the type when reading back, so keys must stay unique and
    // unchanged for stored data to load as the same type.
    [MessagePackObject]
    [Union(0, typeof(TransformComponent))]
    [Union(3, typeof(GroundReactionForceComponent))]
    [Union(4, typeof(HumanoidComponent))]
    [Union(5, typeof(PhysicsComponent))]
    [Union(6, typeof(MeshComponent))]
    [Union(7, typeof(CameraComponent))]
    [Union(8, typeof(LightComponent))]
    [Union(11, typeof(NewtonMeshComponent))]
    [Union(12, typeof(BrunoMeshComponent))]
    [Union(13, typeof(RoemerMeshComponent))]
    [Union(14, typeof(NewtonHeadMeshComponent))]
    [Union(15, typeof(NewtonLeftHandMeshComponent))]
    [Union(16, typeof(NewtonRightHandMeshComponent))]
    [Union(17, typeof(NewtonHeadFacelessMeshComponent))]
    [Union(18, typeof(NewtonHeadlessMeshComponent))]
    [Union(20, typeof(SticktonBodyMeshComponent))]
    [Union(21, typeof(SticktonHeadMeshComponent))]
    [Union(22, typeof(SticktonHeadFaceMeshComponent))]
    [Union(23, typeof(SticktonBaseMeshComponent))]
    [Union(24, typeof(MannequinHeadMeshComponent))]
    [Union(25, typeof(MannequinHeadFaceMeshComponent))]
    [Union(26, typeof(ImportedCharacterComponent))]
    [Union(27, typeof(MannequinBodyMeshComponent))]
    [Union(28, typeof(MannyHeadMeshComponent))]
    [Union(29, typeof(MannyHeadFaceMeshComponent))]
    [Union(30, typeof(MannyBodyMeshComponent))]
    [Union(40, typeof(CrossCoordinateSystemComponent))]
    [Union(74, typeof(RotationConstraintListComponent))]
    [Union(75, typeof(BendChainConstrainComponent))]
    [Union(110, typeof(SmartsuitProComponent))]
    [Union(111, typeof(SmartglovesComponent))]
    [Union(112, typeof(FaceCaptureComponent))]
    [Union(113, typeof(GenericLiveInputComponent))]
    [Union(120, typeof(MCUSensorComponent))]
    [Union(121, typeof(MCUFeedbackComponent))]
    [Union(130, typeof(NewtonComponent))]
    [Union(133, typeof(BodyCenterOfMassComponent))]
    [Union(134, typeof(CenterOfMassComponent))]
    [Union(140, typeof(BipedGaitContainerComponent))]
    [Union(150, typeof(BipedGaitFootAnalyzerComponent))]
    [Union(161, typeof(LocomotionComponent))]
    [Union(170, typeof(ActorProfileComponent))]
    [Union(200, typeof(RigidBodyComponent))]
    [Union(210, typeof(SphereColliderComponent))]
    [Union(220, typeof(BoxColliderComponent))]
    [Union(230, typeof(CapsuleColliderComponent))]
    [Union(240, typeof(MeshColliderComponent))]
    [Union(310, typeof(StaticLimitComponent))]
    [Union(320, typeof(HingeLimitComponent))]
    [Union(330, typeof(CharacterJointLimitComponent))]
    [Union(340, typeof(PositionOffsetComponent))]
    [Union(350, typeof(PositionRotationOffsetComponent))]
    [Union(401, typeof(MaterialComponent))]
    [Union(500, typeof(CoilProComponent))]
    [Union(501, typeof(CoilProMeshComponent))]
    [Union(2000, typeof(NullComponent))]
    [Union(3100, typeof(AnimatableComponent))]
    [Union(3110, typeof(LiveInputComponent))]
    [Union(3120, typeof(RotationOffsetComponent))]
    [Union(3130, typeof(CustomPropertiesComponent))]
    [Union(3140, typeof(RelationshipsComponent))]
    [Union(3150, typeof(SocketComponent))]
    [Union(3160, typeof(GhostComponent))]
    [Union(3170, typeof(MediaPipeComponent))]
    [Union(3180, typeof(MediaPipeDotsComponent))]
    [Union(3190, typeof(MediaPipeSkeletonComponent))]
    [Union(3200, typeof(SkeletalLiveInputComponent))]
    [Union(3201, typeof(SkeletalFrameComponent))]
    [Union(3210, typeof(RetargetedSkinSourceComponent))]
    [Union(3211, typeof(RetargetedSkinConfigurationsComponent))]
    [Union(3212, typeof(UnpairedRetargetedSkinOffsetComponent))]
    [Union(3220, typeof(VisionInputComponent))]
    [Union(3221, typeof(VisionLandmarksComponent))]
    [Union(3222, typeof(VisionSkeletonComponent))]
    [Union(4000, typeof(HumanoidControlRigComponent))]
    [Union(4001, typeof(KinematicModelComponent))]
    [Union(4010, typeof(ImportedRootComponent))]
    [Union(4020, typeof(TrackerComponent))]
    [Union(4030, typeof(FBXSkeletonBoneComponent))]

    public abstract class EntityComponent : IEntityComponent, IHaveGuid
    {
        [IgnoreMember]
        public abstract string FriendlyName { get; }

        // Serialized under the string key guid. The constructor fills it, and ChangeId replaces it
        // while passing both ids on to the reference handlers.
        [Key("guid")]
        public Guid guid { get; set; }

        // Defaults to the runtime type name, so a subtype shows its own class name unless it
        // overrides this; ToString builds on it.
        [IgnoreMember]
        public virtual string Name => this.GetType().Name;

        // Not serialized, so it stays null until InitEntity runs. ChangeId and
        // TryGetValueForProperty dereference it and need it set.
        [IgnoreMember]
        public Entity entity { get; protected set; }

        // GroundReactionForceComponent calls this base first, so entity is set before it walks the
        // hierarchy.
        public virtual void InitEntity(Entity entity)
        {
            this.entity = entity;
        }

        public EntityComponent()
        {
            guid = GuidFactory.GenerateUniqueGuid();
        }

        //Only used for Deserialization of an object, do not change the id of a component manually!
        internal void ChangeId(Guid newId)
        {
            // The old id is kept so the handlers can be given both values.
            var oldId = this.guid;
            this.guid = newId;

            UpdateComponentsReferencingThis(oldId, newId);
        }

        private void UpdateComponentsReferencingThis(Guid oldId, Guid newId)
        {
            // Walks every handler registered with the world's indexer, which requires entity and
            // its world to be set.
            foreach (var handler in this.entity.world.Indexer.IComponentReferenceIDHandlers)
            {
                handler.Internal_UpdateId(oldId, newId);
            }
        }

        public override string ToString()
        {
            // String concatenation treats a null entity name as empty, so an unbound component
            // prints as .TypeName, while one on an entity named Body prints as
            // Body.TransformComponent.
            return entity?.name + "." + this.Name;
        }

        internal bool TryGetValueForProperty(string propertyName, out object value)
        {
            // The search starts at the entity's root, so one AnimatableComponent anywhere in the
            // hierarchy serves every component under it.
            if (this.entity.root.TryGetComponentInChildren<AnimatableComponent>(out var animatableComponent))
            {
                // A null path means no animation attribute matches this component and property,
                // which falls through to the false result.
                var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(this, propertyName);
                if (path != null)
                {
                    // The value comes from the path's target property rather than from this
                    // component directly.
                    value = path.targetProperty.GetValue();

                    return true;
                }
            }

            value = null;

            return false;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class OnlyOneAttribute : Attribute
    {
    }
}
