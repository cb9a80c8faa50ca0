/*
 * Keeps foot and hip IK targets and foot-lock flags for a humanoid rig. These are animatable and
 * shown in the editor but marked IgnoreMember, so MessagePack does not store them. InitEntity
 * seeds the three targets from the humanoid's current bone positions, measured against the hip's
 * parent transform. OnGizmoDraw maps them back through that same transform to draw a sphere for
 * each target, plus a disc under each locked foot. Both methods need a HumanoidComponent on the
 * same entity and return early without one.
 */
using System.Numerics;
using Entities;
using EntityMathematics.Extensions;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using Entities.Persistence;
using MessagePack;

namespace Entities.Components.Animation
{
    [MessagePackObjectAttribute()]
    public class HumanoidControlRigComponent : EntityComponent, IGizmoPassHandler
    {
        [IgnoreMember]
        public override string FriendlyName => "Control Rig";

        /// <summary>
        /// A foot-lock flag that OnGizmoDraw reads to decide whether to draw a disc under that
        /// foot's target.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("isLeftFootLocked")]
        [AnimationTarget("isLeftFootLocked")]
        public bool isLeftFootLocked = false;
        
        [IgnoreMember]
        [ExposedProperty("isRightFootLocked")]
        [AnimationTarget("isRightFootLocked")]
        public bool isRightFootLocked = false;
        
        /// <summary>
        /// Stored relative to the hip's parent transform, not in world space, because InitEntity
        /// fills it with GetModelPosition(modelRoot) and OnGizmoDraw reads it back with
        /// modelRoot.TransformPoint.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("leftFootIKTarget", "X", "Y", "Z")]
        [ExposedProperty("leftFootIKTarget")]
        public Vector3 leftFootIKTarget = Vector3.Zero;
        
        [IgnoreMember]
        [AnimationTarget("rightFootIKTarget", "X", "Y", "Z")]
        [ExposedProperty("rightFootIKTarget")]
        public Vector3 rightFootIKTarget = Vector3.Zero;
        
        /// <summary>
        /// The hip target uses the same model space as the foot targets; the field name and the
        /// animation target string are spelled "hipIKTraget" and must stay identical to each other.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("hipIKTraget", "X", "Y", "Z")]
        [ExposedProperty("hipIKTraget")]
        public Vector3 hipIKTraget = Vector3.Zero;
        
        [IgnoreMember]
        [ExposedProperty("Is LeftFootIKTarget Gizmo active")]
        public bool isLeftFootIKTargetGizmoActive = false;
        
        [IgnoreMember]
        [ExposedProperty("Is RightFootIKTarget Gizmo active")]
        public bool isRightFootIKTargetGizmoActive = false;
        
        [IgnoreMember]
        [ExposedProperty("Is HipIKTarget Gizmo active")]
        public bool isHipIKTargetGizmoActive = false;

        [IgnoreMember]
        [ExposedProperty("Is HipIKTarget Trajectory Gizmo active")]
        public bool isHipIKTargetTrajectoryGizmoActive = false;

        [IgnoreMember]
        [ExposedProperty("noPrevKeys")]
        public int noPrevKeys = 0;

        [IgnoreMember]
        [ExposedProperty("noNextKeys")]
        public int noNextKeys = 0;

        /// <summary>
        /// Starts at -1, unlike the other counters here, which start at 0.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("selectedHipTrajectoryKey")]
        public int selectedHipTrajectoryKey = -1;
        
        [IgnoreMember]
        [ExposedProperty("Is Short HipIKTarget Trajectory Gizmo active")]
        public bool isShortHipIKTargetTrajectoryGizmoActive = false;

        [IgnoreMember]
        [ExposedProperty("noShortoPrevKeys")]
        public int noShortoPrevKeys = 0;
        [IgnoreMember]
        [ExposedProperty("noShortoPrevGhostKeys")]
        public int noShortoPrevGhostKeys = 0;

        [IgnoreMember]
        [ExposedProperty("noShortNextKeys")]
        public int noShortNextKeys = 0;
        [IgnoreMember]
        [ExposedProperty("noShortNextGhostKeys")]
        public int noShortNextGhostKeys = 0;

        public override void InitEntity(Entity entity)
        {
            // The base setup runs before this.entity is read below.
            base.InitEntity(entity);

            HumanoidComponent humanoid = this.entity.GetComponent<HumanoidComponent>();
            if (humanoid == null)
                return;

            // The hip's parent serves as the model root, so every target is expressed relative to
            // the transform the hip bone hangs from.
            TransformComponent modelRoot = humanoid.hip.entity.transform.parent;
            // This assumes the humanoid's hip and foot bones, and the hip's parent, are all set.
            // If any of them is missing, a NullReferenceException is thrown here.
            leftFootIKTarget = humanoid.leftfoot.entity.transform.GetModelPosition(modelRoot);
            rightFootIKTarget = humanoid.rightfoot.entity.transform.GetModelPosition(modelRoot);
            hipIKTraget = humanoid.hip.entity.transform.GetModelPosition(modelRoot);
        }

        public void OnGizmoDraw(bool selected)
        {
            // Like InitEntity, nothing is drawn without a humanoid component on the entity.
            HumanoidComponent humanoid = entity.GetComponent<HumanoidComponent>();
            if (humanoid == null)
                return;
            TransformComponent modelRoot = humanoid.hip.entity.transform.parent;

            // The targets are drawn as 0.05-radius spheres: red for the left foot, green for the
            // right foot, blue for the hip. Each call gets its own first-argument string, which is
            // passed as-is.
            EntitiesGizmo.DrawSphere("abc 1", modelRoot.TransformPoint(leftFootIKTarget), 0.05f, new Vector4(1, 0, 0, 1));
            EntitiesGizmo.DrawSphere("abc 2", modelRoot.TransformPoint(rightFootIKTarget), 0.05f, new Vector4(0, 1, 0, 1));
            EntitiesGizmo.DrawSphere("abc 3", modelRoot.TransformPoint(hipIKTraget), 0.05f, new Vector4(0f, 0f, 1, 1));

            // A locked foot gets a 0.1-radius disc centred 0.05 below its sphere's centre, which
            // equals the sphere radius, so the disc sits at the sphere's lowest point. Its colour
            // matches that foot's sphere.
            if (isLeftFootLocked)
            {
                EntitiesGizmo.DrawDisc("left foot lock 1", modelRoot.TransformPoint(leftFootIKTarget) - new Vector3(0, 0.05f, 0), 0.1f, NumericsExtension.AngleAxis(90f, Vector3.UnitX), new Vector4(1, 0, 0, 1));
            }
            if (isRightFootLocked)
            {
                EntitiesGizmo.DrawDisc("right foot lock 1", modelRoot.TransformPoint(rightFootIKTarget) - new Vector3(0, 0.05f, 0), 0.1f, NumericsExtension.AngleAxis(90f, Vector3.UnitX), new Vector4(0, 1, 0, 1));
            }
        }
    }
}
