/*
 * Drives a target transform's world rotation from two source transforms at once. Snap records, for
 * each source, the rotation that carries that source onto the target. Execute rebuilds both
 * candidate rotations and blends them by lerpAmount. The first source, the first offset sensor and
 * rotationOffset come from the inherited RotationConstraint, and this class adds a second source,
 * a second sensor and rotationOffset2. Snap does not look at the sensors, so snapped offsets only
 * take effect for a source whose sensor does not resolve.
 */
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Animation.Keys;
using Entities.Components;
using Entities.Components.LiveInput;
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Animation;
using Serilog;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Spherically blends the target rotation between two offset sources; lerpAmount 0 follows
    /// source 1 and 1 follows source 2.
    /// </summary>
    [MessagePack.MessagePackObject(false)]
    public class Rotation2Constraint : RotationConstraint
    {
        [MessagePack.Key("source2")]
        [ExposedProperty("Source 2")]
        public ConstraintComponentReference<TransformComponent> sourceComponent2 { get; protected set; } = new ConstraintComponentReference<TransformComponent>();

        /// <summary>
        /// When present, a sensor's calibrationOffset replaces the stored rotation offset for that
        /// source.
        /// </summary>
        [MessagePack.Key("offsetSource2")]
        [ExposedProperty("Offset Source 2")]
        public ConstraintComponentReference<MCUSensorComponent> offsetSource2 { get; protected set; } = new ConstraintComponentReference<MCUSensorComponent>();

        /// <summary>
        /// Stored as Euler angles and converted to a quaternion on each Execute; it is paired with
        /// sourceComponent2.
        /// </summary>
        [MessagePack.Key("rotationOffset2")]
        [ExposedProperty("Rotation Offset 2")]
        public Vector3 rotationOffset2 = Vector3.Zero;

        /// <summary>
        /// Passed straight to Quaternion.Slerp as the blend factor. Example: sources at yaw 0 and
        /// yaw 90 with zero offsets and a value of 0.5 give the target a yaw of 45.
        /// </summary>
        [MessagePack.Key("LerpAmount")]
        [ExposedProperty("Lerp Amount")]
        public float lerpAmount = 0.5f;

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "Rotation 2 Constraint";
        /// <summary>
        /// Not serialized; the constructor sets it again for each instance.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly ILogger _logger;

        public Rotation2Constraint()
        {
            _logger = Logger.GetLogger<Rotation2Constraint>();
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var target = constrainedComponent.GetReferencedComponent(animatables);
            var source = sourceComponent.GetReferencedComponent(animatables);
            var source2 = sourceComponent2.GetReferencedComponent(animatables);
            // Unlike Execute, a missing component here returns without logging, and both offsets
            // keep their previous values.
            if (target == null || source == null || source2 == null)
            {
                return;
            }

            // Snap stores each source's offset as source⁻¹·target, so Execute reproduces the
            // current target rotation.
            var rotationZero = source.rotation.Invert() * target.rotation;
            // Example: when a source already has the target's rotation, the product is identity
            // and the stored offset is zero.
            var rotationZero2 = source2.rotation.Invert() * target.rotation;

            rotationOffset = rotationZero.ToEuler();
            rotationOffset2 = rotationZero2.ToEuler();
        }

        /// <summary>
        /// All five references are resolved from the same span before any check, so the sensor
        /// lookups run even when a transform is missing.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, ExecutionOptions? options = null)
        {
            var target = constrainedComponent.GetReferencedComponent(actionObjects);
            var source = sourceComponent.GetReferencedComponent(actionObjects);
            var source2 = sourceComponent2.GetReferencedComponent(actionObjects);
            var offsetComp1 = offsetSource.GetReferencedComponent(actionObjects);
            var offsetComp2 = offsetSource2.GetReferencedComponent(actionObjects);
            // Only the three transforms are required; a sensor that fails to resolve just falls
            // back to its stored offset.
            if (target == null || source == null || source2 == null)
            {
                _logger.Verbose($"Rotation2Constraint: Could not find components transform: {constrainedComponent.fullPath}; sourceTransform1: {sourceComponent.fullPath}; sourceTransform2: {sourceComponent2.fullPath} for Constraint.");
                return;
            }

            // Each offset is chosen per source: a found sensor overrides the stored Euler value.
            var quaternion = (offsetComp1 != null ? offsetComp1.calibrationOffset : rotationOffset).Euler();
            var quaternion2 = (offsetComp2 != null ? offsetComp2.calibrationOffset : rotationOffset2).Euler();
            // The target rotation is overwritten in full; enforcement is not read on this path.
            Run(target, source, source2, quaternion, quaternion2);
        }

        /// <summary>
        /// Reads lerpAmount from the instance rather than taking it as a parameter.
        /// </summary>
        private void Run(TransformComponent target, TransformComponent sourceTransform1, TransformComponent sourceTransform2, Quaternion offset, Quaternion offset2)
        {
            // The offsets are applied on the right, in each source's local frame, before the two
            // results are blended.
            target.rotation = Quaternion.Slerp(sourceTransform1.rotation * offset, sourceTransform2.rotation * offset2, lerpAmount);
        }

        /// <summary>
        /// Indices 0 to 2 belong to RotationConstraint; 3 is source 2 and 4 is the second offset
        /// sensor, five in total.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch(index)
            {
                case 0:
                case 1:
                case 2:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 3:
                    sourceComponent2.componentPath = componentpath;
                    sourceComponent2.animatableKey = animatablekey;
                    return true;
                case 4:
                    offsetSource2.componentPath = componentpath;
                    offsetSource2.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Indices 0 to 2 are delegated to the base class. Outside 0 to 4, both outputs are null
        /// rather than empty.
        /// </summary>
        public override bool GetComponentReference(int index, out string path, out string key)
        {
            switch(index)
            {
                case 0:
                case 1:
                case 2:
                    return base.GetComponentReference(index, out path, out key);
                case 3:
                    path = sourceComponent2.componentPath;
                    key = sourceComponent2.animatableKey;
                    return true;
                case 4:
                    path = offsetSource2.componentPath;
                    key = offsetSource2.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    path = null;
                    key = null;
                    return false;
            }
        }

        /// <summary>
        /// The index is not examined, so every slot, including the sensor slot at index 4, reports
        /// TransformComponent.
        /// </summary>
        public override Type GetSourceComponentType(int index)
        {
            return typeof(TransformComponent);
        }

        [MessagePack.IgnoreMember]
        public override int componentCount => 5;

        /// <summary>
        /// After the base copy, the two references added by this class are copied separately and
        /// assigned through their protected setters.
        /// </summary>
        public override BaseConstraint Copy()
        {
            var con = (base.Copy() as Rotation2Constraint);
            con.sourceComponent2 = sourceComponent2.Copy() as ConstraintComponentReference<TransformComponent>;
            con.offsetSource2 = offsetSource2.Copy() as ConstraintComponentReference<MCUSensorComponent>;
            return con;
        }
    }
}
