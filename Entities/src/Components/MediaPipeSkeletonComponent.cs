/*
 * Builds and inspects a humanoid skeleton from the entities below its own entity. The hierarchy's
 * bones are gathered into a cached array, either by calling SetBones directly or automatically
 * after deserialization. SetHumanoidBoneReferences then finds each joint by exact name, assigns it
 * to the matching slot of the referenced humanoid component and places it at a fixed rest
 * position, lifting the hip last. During gizmo drawing, every cached bone shows its axes and, when
 * present, its capsule collider. The animatable and humanoid components are reached through
 * serialized references, while the bone array itself is never serialized.
 */
using System.Linq;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components.Animation;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using Entities.Persistence;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using MessagePack;
using Serilog;

namespace Entities.Components
{
    /// <summary>
    /// Serialized by MessagePack with explicit keys, since the false argument turns off
    /// property-name keys, so only members marked Key are persisted.
    /// </summary>
    [MessagePackObject(false)]
    public class MediaPipeSkeletonComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "MediaPipeSkeletonKey";

        /// <summary>
        /// Persisted by key so the link to the animatable component survives save and load; read
        /// through animatableComponent.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } =
            new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Persisted link to the humanoid component whose bone slots SetHumanoidBoneReferences
        /// overwrites.
        /// </summary>
        [Key("humanoidComponentReference")]
        public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } =
            new ComponentReference<HumanoidComponent>();
        
        /// <summary>
        /// Every entity below this one in the hierarchy, excluding the component's own entity; it
        /// is not serialized, so it stays null until SetBones or OnDeserialize has run, and every
        /// method that walks it needs that first.
        /// </summary>
        [IgnoreMember]
        private Entity[] boneEntities;
        
        [IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;
        
        [IgnoreMember]
        public HumanoidComponent humanoidComponent => humanoidComponentReference.component;
        
        [IgnoreMember]
        public override string FriendlyName => "MediaPipeSkeleton";

        public void SetBones()
        {
            // Enumerates the whole hierarchy rooted at this entity and drops the root itself, so
            // only descendants become bones; ToArray makes a snapshot that does not follow later
            // hierarchy changes.
            boneEntities = new AllEntitiesInHierarchyEnumerable(entity).Where(x => x != entity).ToArray();
        }

        public void OnDeserialize()
        {
            // Base deserialization runs first, then the bone cache is rebuilt, because
            // boneEntities is ignored by the serializer and is empty after loading.
            base.OnDeserialize();

            SetBones();
        }

        /// <summary>
        /// Each Single call needs exactly one bone with that name: a missing joint or two bones
        /// sharing a name throws InvalidOperationException and stops the method part way, with
        /// earlier slots already reassigned. Positions are written through transform.position, with
        /// the right side at positive x and the left side at negative x. Legs descend in y from the
        /// hip, and the arms spread out in x at about y 0.43.
        /// </summary>
        public void SetHumanoidBoneReferences()
        {
            humanoidComponent.hip = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "hip")
            };

            humanoidComponent.hip.entity.transform.position = new Vector3(0.000000f, 0.000000f, 0.000000f);
                
            humanoidComponent.rightupperleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_hip")
            };
                
            humanoidComponent.rightupperleg.entity.transform.position = new Vector3(0.100000f, 0.000000f, 0.000000f);
                
            humanoidComponent.rightlowerleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_knee")
            };
                
            humanoidComponent.rightlowerleg.entity.transform.position = new Vector3(0.100000f, -0.371000f, -0.010000f);
            
            humanoidComponent.rightfoot = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_ankle")
            };
                
            // Foot at y -0.75 and toe at y -0.853 with z 0.13, so the toes reach forward along +z
            // from the ankle.
            humanoidComponent.rightfoot.entity.transform.position = new Vector3(0.100000f, -0.750000f, 0.000000f);
            
            humanoidComponent.righttoe = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_toe")
            };
                
            humanoidComponent.righttoe.entity.transform.position = new Vector3(0.100000f, -0.853000f, 0.130000f);
                
            humanoidComponent.leftupperleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_hip")
            };
                
            humanoidComponent.leftupperleg.entity.transform.position = new Vector3(-0.100000f, 0.000000f, 0.000000f);
                
            humanoidComponent.leftlowerleg = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_knee")
            };
                
            humanoidComponent.leftlowerleg.entity.transform.position = new Vector3(-0.072000f, -0.371000f, -0.010000f);
            
            humanoidComponent.leftfoot = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_ankle")
            };
                
            humanoidComponent.leftfoot.entity.transform.position = new Vector3(-0.055000f, -0.750000f, 0.000000f);
            
            humanoidComponent.lefttoe = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_toe")
            };
                
            humanoidComponent.lefttoe.entity.transform.position = new Vector3(-0.082000f, -0.853000f, 0.130000f);
                
            humanoidComponent.chest = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "chest")
            };
                
            humanoidComponent.chest.entity.transform.position = new Vector3(0.000000f, 0.453000f, 0.000000f);
                
            humanoidComponent.head = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "head")
            };
                
            humanoidComponent.head.entity.transform.position = new Vector3(0.000000f, 0.590000f, 0.000000f);
                
            humanoidComponent.rightupperarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_shoulder")
            };
                
            humanoidComponent.rightupperarm.entity.transform.position = new Vector3(0.159000f, 0.445000f, 0.000000f);
                
            humanoidComponent.rightlowerarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_elbow")
            };
                
            humanoidComponent.rightlowerarm.entity.transform.position = new Vector3(0.398000f, 0.430000f, 0.000000f);
            
            humanoidComponent.righthand = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "right_wrist")
            };
                
            humanoidComponent.righthand.entity.transform.position = new Vector3(0.622000f, 0.430000f, 0.000000f);
                
            humanoidComponent.leftupperarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_shoulder")
            };
                
            humanoidComponent.leftupperarm.entity.transform.position = new Vector3(-0.159000f, 0.445000f, 0.000000f);
                
            humanoidComponent.leftlowerarm = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_elbow")
            };
                
            humanoidComponent.leftlowerarm.entity.transform.position = new Vector3(-0.398000f, 0.430000f, 0.000000f);
            
            humanoidComponent.lefthand = new EntityReference()
            {
                entity = boneEntities.Single(x => x.name == "left_wrist")
            };
                
            humanoidComponent.lefthand.entity.transform.position = new Vector3(-0.622000f, 0.430000f, 0.000000f);
            
            // Runs after every joint has its position, moving the hip 0.891 up in its parent's
            // space; whether the joints placed before move with it depends on whether they are its
            // descendants.
            humanoidComponent.hip.entity.transform.localPosition = new Vector3(0.000000f, 0.891000f, 0.000000f);
        }

        /// <summary>
        /// Draws a 0.1 unit axis cross at every cached bone: the bone's rotation turns the unit X,
        /// Y and Z vectors, and each is drawn from the bone position in red, green and blue.
        /// </summary>
        public void VisualizeAllJointRotations()
        {
            foreach (Entity bone in boneEntities)
            {
                TransformComponent transformComponent = bone.transform;

                Persistence.EntitiesGizmo.DrawLine(
                    "RightHipRight", 
                    transformComponent.position,
                    transformComponent.position + transformComponent.rotation.MultiplyWithVector(Vector3.UnitX * 0.1f),
                    Color.red
                );
                
                Persistence.EntitiesGizmo.DrawLine(
                    "RightHipUp", 
                    transformComponent.position,
                    transformComponent.position + transformComponent.rotation.MultiplyWithVector(Vector3.UnitY * 0.1f),
                    Color.green
                );
                
                Persistence.EntitiesGizmo.DrawLine(
                    "RightHipForward", 
                    transformComponent.position,
                    transformComponent.position + transformComponent.rotation.MultiplyWithVector(Vector3.UnitZ * 0.1f),
                    Color.blue
                );
                
                // Bones without a capsule collider get only the axes; those that have one draw it
                // as if selected.
                CapsuleColliderComponent capsuleColliderComponent = bone.GetComponent<CapsuleColliderComponent>();

                if (capsuleColliderComponent != null)
                {
                    capsuleColliderComponent.OnGizmoDraw(true);
                }
            }
        }

        /// <summary>
        /// Gizmo pass entry point; the selected flag is not consulted, so the joints draw whether
        /// or not the component is selected.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            VisualizeAllJointRotations();
        }
    }
}
