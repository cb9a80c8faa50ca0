/*
 * Gathers every entity below this one into a bone array, then binds bones by name to the
 * humanoid's slots and poses them at fixed coordinates, ending with the hip lifted above the
 * parent. SetBones, which OnDeserialize also runs, must fill boneEntities before
 * SetHumanoidBoneReferences or the gizmo draw uses it. humanoidComponentReference must resolve to
 * a component before binding. On each gizmo pass, OnGizmoDraw draws three axis lines per bone and
 * the collider gizmo of any bone that carries a capsule collider.
 */
using System;
using System.Linq;
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Components.Animation;
using Entities.Components.Physics;
using Entities.Components.Reference;
using EntityTypes.Color;
using Entities.Enumerators;
using Entities.Persistence;
using MessagePack;
using Entities.Pipeline.Passes;


namespace Entities.Components
{
    /// <summary>
    /// Binds the named bones under this entity to the humanoid's slots and places them in a fixed
    /// rest pose; also draws each bone's axes.
    /// </summary>
    [MessagePackObject]
    public class VisionSkeletonComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember] public const string ANIMATABLE_KEY = "VisionSkeletonKey";
        /// <summary>
        /// The animatable and humanoid references are the only members saved under keys, and the
        /// bone array is rebuilt rather than saved.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } =
            new ComponentReference<AnimatableComponent>();

        [Key("humanoidComponentReference")]
        public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } =
            new ComponentReference<HumanoidComponent>();

        /// <summary>
        /// Both accessors read through their references each time and are not serialized
        /// themselves.
        /// </summary>
        [IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;
        
        [IgnoreMember]
        public HumanoidComponent humanoidComponent => humanoidComponentReference.component;
        
        
        [IgnoreMember] 
        public override string FriendlyName => "VisionSkeleton";

        /// <summary>
        /// Null until SetBones runs. It holds every descendant, not only direct children.
        /// </summary>
        [IgnoreMember] 
        private Entity[] boneEntities;
        
        public void SetBones() 
        {
            // The filter drops this component's own entity, so only its descendants, at any depth,
            // remain as bones.
            boneEntities =
                new AllEntitiesInHierarchyEnumerable(entity).Where(x => x != entity).ToArray();
        }
        
        public void OnDeserialize()
        {
            base.OnDeserialize();
            // Bones must be gathered again after loading, before SetHumanoidBoneReferences or the
            // gizmo draw reads boneEntities.
            SetBones();
        }

        /// <summary>
        /// Each bone name must match exactly one descendant: Single throws if a name is missing or
        /// repeated, and the slots set before it stay assigned. Needs humanoidComponent resolved.
        /// </summary>
        public void SetHumanoidBoneReferences()
        {
            humanoidComponent.hip = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "hip")
            };
            // These are world positions, assigned in order, so a bone placed before its parent
            // moves with that parent later on.
            humanoidComponent.hip.entity.transform.position = new Vector3(0.0f, 0.0f, 0.0f);
            
            // Slot names and bone names differ: the upper leg slot takes the hip bone, the lower
            // leg the knee and the foot the ankle. Legs sit 0.1 to each side in X, and knees drop
            // 0.371, ankles 0.75 and toes 0.853 below y 0.
            humanoidComponent.rightupperleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_hip")
            };
            // Each position is written right after its slot is set, so an exception from a later
            // Single leaves the earlier bones already moved as well as assigned.
            humanoidComponent.rightupperleg.entity.transform.position = new Vector3(0.1f, 0.0f, 0.0f);
            
            humanoidComponent.rightlowerleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_knee")
            };
            // Knees sit 0.01 toward -Z, while toes reach 0.13 toward +Z.
            humanoidComponent.rightlowerleg.entity.transform.position = new Vector3(0.1f, -0.371f, -0.01f);
            
            humanoidComponent.rightfoot = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_ankle")
            };
            humanoidComponent.rightfoot.entity.transform.position = new Vector3(0.1f, -0.75f, 0.0f);
      
            humanoidComponent.righttoe = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_toe")
            };
            humanoidComponent.righttoe.entity.transform.position = new Vector3(0.1f, -0.853f, 0.13f);
            
            humanoidComponent.leftupperleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_hip")
            };
            humanoidComponent.leftupperleg.entity.transform.position = new Vector3(-0.1f, 0.0f, 0.0f);
            
            humanoidComponent.leftlowerleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_knee")
            };
            // The left knee, ankle and toe X values do not mirror the right side's 0.1, so the
            // legs are not symmetric.
            humanoidComponent.leftlowerleg.entity.transform.position = new Vector3(-0.072f, -0.371f, -0.01f);

            humanoidComponent.leftfoot = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_ankle")
            };
            humanoidComponent.leftfoot.entity.transform.position = new Vector3(-0.055f, -0.75f, 0.0f);
            
            humanoidComponent.lefttoe = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_toe")
            };
            humanoidComponent.lefttoe.entity.transform.position = new Vector3(-0.082f, -0.853f, 0.13f);
            
            // Chest, neck and head stack on the centre line at heights 0.453, 0.5 and 0.59.
            humanoidComponent.chest = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "chest")
            };
            humanoidComponent.chest.entity.transform.position = new Vector3(0f, 0.453f, 0f);
            
            humanoidComponent.neck = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "neck")
            };
            humanoidComponent.neck.entity.transform.position = new Vector3(0.0f, 0.5f, 0.0f);
            
            humanoidComponent.head = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "head")
            };
            humanoidComponent.head.entity.transform.position = new Vector3(0.0f, 0.59f, 0.0f);
            
            // Arm slots also take differently named bones: the shoulder slot gets the clavicle,
            // the upper arm the shoulder, the lower arm the elbow and the hand the wrist. The arms
            // lie straight out along X, with the clavicle at 0.145, shoulder at 0.159, elbow at
            // 0.398 and wrist at 0.622, and elbow and wrist sit 0.015 lower than the shoulder.
            humanoidComponent.rightshoulder = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_clavicle")
            };
            humanoidComponent.rightshoulder.entity.transform.position = new Vector3(0.145f, 0.445f, 0.0f);
            
            humanoidComponent.rightupperarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_shoulder")
            };
            humanoidComponent.rightupperarm.entity.transform.position = new Vector3(0.159f, 0.445f, 0.0f);
      
            humanoidComponent.rightlowerarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_elbow")
            };
            humanoidComponent.rightlowerarm.entity.transform.position = new Vector3(0.398f, 0.43f, 0.0f);
            
            humanoidComponent.righthand = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_wrist")
            };
            humanoidComponent.righthand.entity.transform.position = new Vector3(0.622f, 0.43f, 0.0f);
            
            
            // The left arm uses the right arm's values with X negated, unlike the left leg.
            humanoidComponent.leftshoulder = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_clavicle")
            };
            humanoidComponent.leftshoulder.entity.transform.position = new Vector3(-0.145f, 0.445f, 0.0f);
            humanoidComponent.leftupperarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_shoulder")
            };
            humanoidComponent.leftupperarm.entity.transform.position = new Vector3(-0.159f, 0.445f, 0.0f);
            humanoidComponent.leftlowerarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_elbow")
            };
            humanoidComponent.leftlowerarm.entity.transform.position = new Vector3(-0.398f, 0.43f, 0.0f);
            humanoidComponent.lefthand = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_wrist")
            };
            // The wrists are the outermost arm points and end up 1.244 apart across the body.
            humanoidComponent.lefthand.entity.transform.position = new Vector3(-0.622f, 0.43f, 0.0f);
            
            // Placed last, after all other bones, to lift the hip to 0.891 above its parent; its
            // children follow it, so the right ankle ends near y 0.141 when the parent is at the
            // origin.
            humanoidComponent.hip.entity.transform.localPosition = new Vector3(0, 0.891f, 0.0f);
        }

        /// <summary>
        /// Runs over every gathered bone, so it needs SetBones first. A bone without a collider
        /// still gets its three axis lines.
        /// </summary>
        public void VisualizeAllJointRotations()
        {
            // Each axis line is 0.1 units long.
            var bonesOffset = 0.1f;
            foreach (var boneEntity in boneEntities)
            {
                // The cached transform is reused for the three lines below.
                var tC = boneEntity.transform;
                // Each end point is the bone's world position plus a 0.1-long axis passed through
                // its rotation: red for X, green for Y, blue for Z.
                EntitiesGizmo.DrawLine("Right", tC.position, tC.position + tC.rotation.MultiplyWithVector(Vector3.UnitX * bonesOffset), Color.red);
                EntitiesGizmo.DrawLine("Up", tC.position, tC.position + tC.rotation.MultiplyWithVector(Vector3.UnitY * bonesOffset), Color.green);
                EntitiesGizmo.DrawLine("Forward", tC.position, tC.position + tC.rotation.MultiplyWithVector(Vector3.UnitZ * bonesOffset), Color.blue);
                // The collider is looked up on each draw rather than stored.
                var capsuleCollider = boneEntity.GetComponent<CapsuleColliderComponent>();
                // Draws only bones that carry a capsule collider, always as selected.
                if(capsuleCollider != null) capsuleCollider.OnGizmoDraw(true);
            }
        }
        
        
        /// <summary>
        /// The selected flag is not used, so axes and colliders draw the same way either way.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            VisualizeAllJointRotations();
        }
    }
}
