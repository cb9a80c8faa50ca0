/*
 * Copies blendshape channel values by name from a source mesh onto the constrained mesh. Execute
 * resolves both meshes from the animatables and passes them to the static Run. Run returns without
 * changes if either mesh is null, or if the first blendshape set is missing or empty on either
 * side. It drives only the first blendshape set of each mesh. Reference index 1 is the source,
 * resolved in TryGetConstraintComponentReferenceByIndex; other indexes are left to the base class.
 */
using MessagePack;
using System;
using Entities.Components;
using Entities.Synchronization;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Constraint that copies blendshape weights from a source mesh onto the constrained mesh
    /// </summary>
    public class FaceRetargetingConstraint : ComponentConstraint<MeshBaseComponent>
    {
        /// <summary>
        /// The reference to the source mesh component
        /// </summary>
        [ExposedProperty("Source")]
        [Key("source")]
        public ConstraintComponentReference<MeshBaseComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<MeshBaseComponent>();

        /// <summary>
        /// Friendly name for Entities.io UI
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Face Retargeting";

        /// <summary>
        /// Return the type of source components based on an index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override Type GetSourceComponentType(int index)
        {
            // Returns MeshBaseComponent for every index, without checking the index.
            return typeof(MeshBaseComponent);
        }

        [IgnoreMember]
        public override int componentCount => 2;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {                      
            // faceCaptureComponent here is the constrained destination mesh. A reference that
            // resolves to null passes through the cast and is rejected in Run.
            var faceCaptureComponent = (MeshBaseComponent)constrainedComponent.GetReferencedComponent(animatables);            
            var meshBaseComponent = (MeshBaseComponent)sourceComponent.GetReferencedComponent(animatables);
                                                   
            Run(faceCaptureComponent, meshBaseComponent);
        }

        public static void Run(MeshBaseComponent dst, MeshBaseComponent source)
        {
            if (dst is null || source is null)
            {
                return;
            }

            // Guards the [0] accesses below and skips work when either side has no channels.
            if (dst.blendshapes.Length == 0 || source.blendshapes.Length == 0 || dst.blendshapes[0].numberOfChannels == 0 || source.blendshapes[0].numberOfChannels == 0)
            {
                return;
            }

            var srcBlendshape = source.blendshapes[0];
            var blendshape = dst.blendshapes[0];

            // Iterates the source channels. Destination channels with no source channel of the
            // same name keep their current values.
            for (int i = 0; i < srcBlendshape.numberOfChannels; i++)
            {
                if (blendshape.TryFindChannelByName(srcBlendshape.GetChannelName(i), out var channel))
                {
                    channel.SetDeformValue(srcBlendshape.GetChannelDeformValue(i));
                }
            }
        }


        /// <summary>
        /// Try to get the component reference by index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="componentreference"></param>
        /// <returns></returns>
        protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            if (index == 1)
            {
                componentreference = sourceComponent;
                return true;
            }

            return base.TryGetConstraintComponentReferenceByIndex(index, out componentreference);
        }

        /// <summary>
        /// Replaces the copy's sourceComponent with the result of sourceComponent.Copy() after
        /// base.Copy().
        /// </summary>
        public override BaseConstraint Copy()
        {
            var instance = base.Copy() as FaceRetargetingConstraint;

            instance.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<MeshBaseComponent>;

            return instance;
        }
    }
}
