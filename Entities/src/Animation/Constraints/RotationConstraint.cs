/*
 * Keeps a transform's rotation tied to a source transform's rotation plus an offset, where the
 * offset is either captured from the current pose or read from a sensor component. Snap measures
 * the offset that turns the source rotation into the target's present rotation and stores it as
 * Euler angles. Execute then sets the target rotation to the source rotation times that offset, so
 * a Snap followed by an Execute leaves the target where it was, up to the Euler round trip. The
 * get and set methods address the three component slots by index: 0 is the constrained target, 1
 * the source and 2 the offset source.
 */
using System;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(keyAsPropertyName: false)]
    public class RotationConstraint : ComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// Excluded from serialization and set in the constructor instead.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        public RotationConstraint()
        {
            _logger = Logger.GetLogger<RotationConstraint>();
        }

        [MessagePack.IgnoreMember] public override string FriendlyName => "Rotation";

        /// <summary>
        /// The string key names this member in serialized data, so data saved under an older key
        /// would no longer fill this property.
        /// </summary>
        [Key("source1")]
        [ExposedProperty("Source")]
        public ConstraintComponentReference<TransformComponent> sourceComponent { get; protected set; } =
            new ConstraintComponentReference<TransformComponent>();

        /// <summary>
        /// Euler angles that are turned back into a quaternion on each Execute; Snap writes them
        /// and Zero clears them.
        /// </summary>
        [Key("rotationOffset")]
        [ExposedProperty("Rotation Offset")]
        public Vector3 rotationOffset;

        /// <summary>
        /// Optional slot: when it resolves, its calibrationOffset replaces rotationOffset, and when
        /// it does not, Execute falls back to rotationOffset rather than stopping.
        /// </summary>
        [Key("offsetSource")]
        [ExposedProperty("Offset Source")]
        public ConstraintComponentReference<MCUSensorComponent> offsetSource { get; protected set; } =
            new ConstraintComponentReference<MCUSensorComponent>();


        public override Type GetSourceComponentType(int index) => typeof(TransformComponent);

        /// <summary>
        /// Slots 0 to 2 are the constrained target, the source and the offset source, matching the
        /// switch cases below.
        /// </summary>
        [IgnoreMember] public override int componentCount => 3;

        /// <summary>
        /// When no offset source resolves, a zeroed offset makes Execute copy the source rotation
        /// unchanged.
        /// </summary>
        public override void Zero()
        {
            rotationOffset = Vector3.Zero;
        }

        /// <summary>
        /// Does nothing unless both target and source resolve, so the previous offset stays in
        /// place; the offset source is not consulted here.
        /// </summary>
        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            TransformComponent target = constrainedComponent.GetReferencedComponent(animatables);
            TransformComponent source = sourceComponent.GetReferencedComponent(animatables);

            if (target is not null && source is not null)
            {
                // Order matters: with quaternions, inverse(source) * target gives a different
                // result from the reverse product.
                Quaternion offset = source.rotation.Invert() * target.rotation;
                // Example: a source turned 30° and a target turned 90° about the same axis give a
                // 60° offset about that axis, and Execute then rebuilds 30° + 60° = 90°.
                rotationOffset = offset.ToEuler();
            }
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects,
            BaseConstraint.ExecutionOptions options = null)
        {
            var target = constrainedComponent.GetReferencedComponent(actionObjects);
            var source = sourceComponent.GetReferencedComponent(actionObjects);
            var offSrc = offsetSource.GetReferencedComponent(actionObjects);

            // Only the target and source are required, and a missing offset source is neither
            // logged nor treated as a failure.
            if (target is null || source is null)
            {
                _logger.Verbose(
                    $"RotationConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }

            Run(target, source, (offSrc?.calibrationOffset ?? rotationOffset).Euler());
        }

        private static void Run(TransformComponent target, TransformComponent source, Quaternion offset)
        {
            // The source rotation sits on the left, matching the inverse(source) * target order
            // that Snap uses to build the offset.
            target.rotation = source.rotation * offset;
        }

        /// <summary>
        /// Index 0 goes to the base class for the constrained target; indices 1 and 2 overwrite the
        /// path and key in place and report success without checking them.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                case 2:
                    offsetSource.componentPath = componentpath;
                    offsetSource.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = sourceComponent.componentPath;
                    animatablekey = sourceComponent.animatableKey;
                    return true;
                case 2:
                    componentpath = offsetSource.componentPath;
                    animatablekey = offsetSource.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    // Both out parameters must be assigned before returning, so they are nulled
                    // alongside the false result.
                    componentpath = animatablekey = null;
                    return false;
            }
        }

        public override BaseConstraint Copy()
        {
            // The cast relies on base.Copy returning a RotationConstraint; the two references are
            // then replaced with the results of their own Copy calls.
            RotationConstraint baseCopy = (RotationConstraint)base.Copy();
            baseCopy.sourceComponent = (ConstraintComponentReference<TransformComponent>)sourceComponent.Copy();
            baseCopy.offsetSource = (ConstraintComponentReference<MCUSensorComponent>)offsetSource.Copy();
            return baseCopy;
        }
    }
}
