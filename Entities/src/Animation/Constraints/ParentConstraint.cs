/*
 * Makes a target transform follow a source transform the way a child follows its parent, by
 * keeping a position, rotation and scale offset relative to the source. Snap measures the current
 * relation between the two transforms and stores it as offsets. Execute resolves both components
 * and passes the offsets to Run, which moves the target toward the source-relative pose by the
 * enforcement blend. The constrained target is reference index 0 and the source is index 1. Each
 * of the three channels can be switched off separately.
 */
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Animation.Keys;
using Entities.Components;
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Animation;
using Serilog;

namespace Entities.Animation.Constraints
{
    [MessagePack.MessagePackObject(false)]
    public class ParentConstraint : ComponentConstraint<TransformComponent>
    {
        [MessagePack.Key("positionOffset")]
        [ExposedProperty("Position Offset")]
        public Vector3 positionOffset = Vector3.Zero;

        [MessagePack.Key("rotationOffset")]
        [ExposedProperty("Rotation Offset")]
        public Vector3 rotationOffset = Vector3.Zero;

        [MessagePack.Key("scaleOffset")]
        [ExposedProperty("Scale Offset")]
        public Vector3 scaleOffset = Vector3.One;

        [MessagePack.Key("source1")]
        [ExposedProperty("Source")]
        public ConstraintComponentReference<TransformComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<TransformComponent>();

        [MessagePack.Key("usePositionOffset")]
        [ExposedProperty("Use Position")]

        public bool usePosition = true;

        [MessagePack.Key("useRotationOffset")]
        [ExposedProperty("Use Rotation")]
        public bool useRotation = true;

        [MessagePack.Key("useScaleOffset")]
        [ExposedProperty("Use Scale")]
        public bool useScale = true;

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "Parent";

        [MessagePack.IgnoreMember]
        private readonly ILogger _logger;

        public ParentConstraint()
        {
            _logger = Logger.GetLogger<ParentConstraint>();
        }
      
        public override void Zero()
        {
            // Only the position offset is cleared; the rotation and scale offsets keep their
            // values.
            positionOffset = Vector3.Zero;
        }
        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            sourceComponent.componentPath = componentpath;
            sourceComponent.animatableKey = animatablekey;
        }

        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            // Index 0 goes to the constrained target through the base class and index 1 to the
            // source; any other index fails.
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        public override Type GetSourceComponentType(int index)
        {
            // The index is not consulted, because both references are transforms.
            return typeof(TransformComponent);
        }
        
        [MessagePack.IgnoreMember]
        public override int componentCount => 2;

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var target = constrainedComponent.GetReferencedComponent(animatables);
            var source = sourceComponent.GetReferencedComponent(animatables);
            if (target == null || source == null)
            {
                _logger.Verbose($"ParentConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }

            // Run reverses this with source.TransformPoint, so the target's position is kept in
            // the source's space and follows the source when it moves.
            positionOffset = source.InverseTransformPoint(target.position);
            // The inverse of the source rotation times the target rotation is the offset that
            // gives the target rotation again when Run computes source * offset.
            rotationOffset = (source.rotation.Invert() * target.rotation).ToEuler();
            // Example: a target lossy scale of (2,2,2) and a source lossy scale of (4,4,4) give
            // (0.5,0.5,0.5). A zero axis in the source gives infinity or NaN on that axis.
            scaleOffset = divVector(target.lossyScale, source.lossyScale);
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, ExecutionOptions? options = null)
        {
            // Zero enforcement leaves the target untouched and skips resolving the references.
            if(enforcement == 0.0f)
            {
                return;
            }

            var target = constrainedComponent.GetReferencedComponent(actionObjects);
            var source = sourceComponent.GetReferencedComponent(actionObjects);
            if (target == null || source == null)
            {
                _logger.Verbose($"PositionConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }
            // Each channel is applied only if its flag is set. Enforcement is the blend factor, so
            // 1 moves the target fully to the offset pose and 0.5 moves it halfway.
            Run(enforcement, target, source, positionOffset, rotationOffset.Euler(), scaleOffset, usePosition, useRotation, useScale);
        }

        private static Vector3 divVector(Vector3 A, Vector3 B)
        {
            return new Vector3(A.X / B.X, A.Y / B.Y, A.Z / B.Z);
        }

        private static void Run(float blend, TransformComponent target, TransformComponent source, Vector3 positionoffset, Quaternion rotationoffset, Vector3 scaleoffset, bool doPosition, bool doRotation, bool doScale)
        {
            if(doPosition)
            {
                // The position offset is moved from the source's space back into world
                // space.
                var targetPos = source.TransformPoint(positionoffset);
                // Linear interpolation from the current position: with blend 0.25, a target at
                // (0,0,0) heading for (4,0,0) ends at (1,0,0).
                target.position = Vector3.Lerp(target.position, targetPos, blend);
            }

            if (doRotation)
            {
                var targetRot = source.rotation * rotationoffset;//for some reason works only with source * offset
                // Quaternion.Lerp, not Slerp, does the blending; with blend 1 the target ends at
                // targetRot.
                target.rotation = Quaternion.Lerp(target.rotation, targetRot, blend);
            }

            if (doScale)
            {
                var parentLossyScale = target.lossyScale;

                var source_lossyScale = source.lossyScale;
                // Example: target lossy scale 2, source 3, offset 0.5 gives 1.5. The local scale is
                // then multiplied by 1.5/2, giving 0.75 times the old local scale.
                var lossScale = source_lossyScale*scaleoffset;
                var lScale = target.localScale*divVector(lossScale, parentLossyScale);

                // Only localScale is written, so the factor derived from the lossy scales is
                // applied to the target's own local scale.
                target.localScale = Vector3.Lerp(target.localScale, lScale, blend);
            }
        }

        public override BaseConstraint Copy()
        {
            var con = (base.Copy() as ParentConstraint);
            // Replaces the copy's source with sourceComponent.Copy(), so the two constraints do
            // not hold the same source reference object.
            con.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<TransformComponent>;
            return con;
        }
    }
}
