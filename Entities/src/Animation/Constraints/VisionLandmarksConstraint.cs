/*
 * Copies live vision-tracking results (landmark positions, global hip position and head rotation)
 * from a VisionInputComponent onto the constrained VisionLandmarksComponent. With freeMovement
 * set, Execute only asks the landmarks component to draw its lines and applies no tracking data.
 * debugDraw adds ankle discs that show foot contact.
 */
using System;
using Entities.Components;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics.Extensions;
using MessagePack;
using Serilog;
using Color = EntityTypes.Color.Color;


#pragma warning disable CS0618 // Type or member is obsolete

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class VisionLandmarksConstraint : ComponentConstraint<VisionLandmarksComponent>
    {
        [Key("visionLandmarks")]
        [ExposedProperty("VisionLandmarks", false, false)]
        public ConstraintComponentReference<VisionInputComponent> visionSource { get; set; } =
            new ConstraintComponentReference<VisionInputComponent>();

        /// <summary>
        /// Marked IgnoreMember, so neither flag is serialized, though both are exposed in the
        /// editor.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Debug Draw", false, false)]
        public bool debugDraw = false;
        [IgnoreMember]
        [ExposedProperty("Free Movement", false, false)]
        public bool freeMovement = false;
        [IgnoreMember]
        private readonly ILogger _logger;
        
        [IgnoreMember]
        public override int componentCount => 2;
        [IgnoreMember]
        public override string FriendlyName => "VisionLandmarks";

        public VisionLandmarksConstraint()
        {
	        _logger = Logger.GetLogger<VisionLandmarksConstraint>();
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables,
            BaseConstraint.ExecutionOptions options = null)
        {
            var visionLandmarksComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (visionLandmarksComponent == null) return;

            // Both the constrained component and the vision source must resolve, or nothing
            // happens.
            var src = visionSource.GetReferencedComponent(animatables);
            if (src == null) return;

            if (freeMovement)
            {
                visionLandmarksComponent.DrawLines();
                return;
            }

            Run(src, visionLandmarksComponent, debugDraw);
        }

        public static void Run(VisionInputComponent src, VisionLandmarksComponent visionLandmarksComponent,
            bool debugDraw)
        {
            visionLandmarksComponent.ApplyLandMarksPositions(src.landmarks);
            visionLandmarksComponent.ApplyHipPosition(src.global_hip);
            visionLandmarksComponent.ApplyHeadRotation(src.headRotation);


            if (debugDraw)
            {
                // Ankle discs use a radius of 0.15 when the source reports foot contact and 0.07
                // otherwise; the left disc is blue and the right is green.
                EntitiesGizmo.DrawDisc("leftfoot", visionLandmarksComponent.left_ankle,
                    src.left_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, (Vector4)Color.blue);
                EntitiesGizmo.DrawDisc("rightfoot", visionLandmarksComponent.right_ankle,
                    src.right_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, (Vector4)Color.green);
            }
        }
    }
}
