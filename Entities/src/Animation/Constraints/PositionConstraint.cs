/*
 * Keeps a target transform's world position tied to a source transform. Snap measures the current
 * gap between the two and stores it in positionOffset. Execute resolves both references from the
 * same animatables span and rebuilds the position from that offset, so a Snap followed by Execute
 * with unchanged transforms leaves the target where it was. The keepRelative flag must hold the
 * same value at both calls, because it decides which frame the stored offset is read in.
 * References are addressed by index, 0 for the target and 1 for the source.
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
    /// <summary>
    /// Places the target at the source position plus an offset, either in world space or rotated
    /// with the source.
    /// </summary>
    [MessagePack.MessagePackObject(false)]
    public class PositionConstraint : ComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// Read either in world axes or in the source's rotated axes, depending on keepRelative.
        /// Flipping the flag after Snap reinterprets the same numbers, so Snap again after changing
        /// it.
        /// </summary>
        [MessagePack.Key("positionOffset")]
        [ExposedProperty("Position Offset")]
        public Vector3 positionOffset = Vector3.Zero;

        [MessagePack.Key("source1")]
        [ExposedProperty("Source")]
        public ConstraintComponentReference<TransformComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<TransformComponent>();

        [MessagePack.Key("keepRelative")]
        [ExposedProperty("Keep Relative")]
        public bool keepRelative = false;

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "Position";
        /// <summary>
        /// Not serialized; the constructor fetches it again for every instance.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly ILogger _logger;

        public PositionConstraint()
        {
            _logger = Logger.GetLogger<PositionConstraint>();
        }

        /// <summary>
        /// With a zero offset, Execute puts the target exactly on the source's position.
        /// </summary>
        public override void Zero()
        {
            positionOffset = Vector3.Zero;
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var target = constrainedComponent.GetReferencedComponent(animatables);
            var source = sourceComponent.GetReferencedComponent(animatables);
            // If either reference does not resolve, the stored offset keeps its previous value.
            if (target == null || source == null)
            {
                _logger.Verbose($"PositionConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }

            // The offset is captured in world space; with keepRelative on it is stored in the
            // source's rotated frame so the snapped pose is kept.
            var worldOffset = target.position - source.position;
            // Example without keepRelative: a source at (1,0,0) and a target at (1,2,0) give an
            // offset of (0,2,0), and Execute then places the target at the source position plus
            // (0,2,0).
            positionOffset = keepRelative ? Vector3.Transform(worldOffset, Quaternion.Inverse(source.rotation)) : worldOffset;
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, ExecutionOptions? options = null)
        {
            var target = constrainedComponent.GetReferencedComponent(actionObjects);
            var source = sourceComponent.GetReferencedComponent(actionObjects);
            if (target == null || source == null)
            {
                _logger.Verbose($"PositionConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }
            // The position is written outright on every call; enforcement is not read on this
            // path, so there is no partial blend.
            Run(target, source, positionOffset, keepRelative);
        }

        private static void Run(TransformComponent target, TransformComponent source, Vector3 offset, bool keepRelative)
        {
            // With keepRelative the offset turns with the source; otherwise it is a fixed world
            // translation.
            target.position = source.position + (keepRelative ? Vector3.Transform(offset, source.rotation) : offset);
        }

        /// <summary>
        /// Index 0 is handed to the base class unchanged; index 1 overwrites the existing source
        /// reference in place rather than creating a new one.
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
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Index 0 is the target and index 1 the source; an out-of-range index returns null
        /// strings, unlike the base class, which returns empty ones.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch(index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = sourceComponent.componentPath;
                    animatablekey = sourceComponent.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }

        /// <summary>
        /// The index is not examined, so every slot reports TransformComponent.
        /// </summary>
        public override Type GetSourceComponentType(int index)
        {
            return typeof(TransformComponent);
        }

        /// <summary>
        /// Two slots, matching the indices 0 and 1 that the setters and getters accept.
        /// </summary>
        [MessagePack.IgnoreMember]
        public override int componentCount => 2;

        /// <summary>
        /// The clone receives its own copy of the source reference, assigned through the private
        /// setter.
        /// </summary>
        public override BaseConstraint Copy()
        {
            var con = (base.Copy() as PositionConstraint);
            con.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<TransformComponent>;
            return con;
        }
    }
}
