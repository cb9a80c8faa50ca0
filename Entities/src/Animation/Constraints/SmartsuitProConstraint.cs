/*
 * Poses a Newton component from a suit source component and supplies a post-process layer for that
 * constraint. Execute returns early when inactive (unless forceExecute is set) or when either
 * component is missing, logging the missing paths. It then applies the source's forward
 * correction, may play the stored layer's animation pass, poses the Newton component, may apply
 * pose correction, and marks the body layer active; DeExecute clears that mark.
 * GetNewPostProcessLayer creates and stores the layer that Execute, GetProcessLayer and
 * TryGetCurrentPostProcessLayer read. Until it is called, the layer is null and Execute skips the
 * pass.
 */
using System;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityTypes.ExposedDetails.Attributes;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using MessagePack;
using EntityMathematics;
using NewApi = Entities;
using SerilogILogger = Serilog.ILogger;

namespace Entities.Animation.Constraints
{
	[MessagePackObject]
	public class SmartsuitProConstraint : ComponentConstraint<NewtonComponent>, IPostProcessable
	{
		[IgnoreMember]
		public override string FriendlyName => "Smartsuit Pro";
		[IgnoreMember]
		public override int componentCount => _componentCount;
		private const int _componentCount = 2;

		[ExposedProperty("Debug Draw")]
		[IgnoreMember]
		public bool DebugDraw = false;

		[ExposedProperty("Debug Raw Pose")]
		[IgnoreMember]
		public bool ShowRawPose = false;

		/// <summary>
		/// Saved under the key "source1"; it is reference index 1.
		/// </summary>
		[ExposedProperty("Source")] [Key("source1")]
		public ConstraintComponentReference<SmartsuitProComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<SmartsuitProComponent>();

		[ExposedProperty("standardPoseCorrection")] [Key("standardPoseCorrection")]
		public bool standardPoseCorrection = true;

		[IgnoreMember]
		public bool DoProcessing => true;

		[IgnoreMember]
		public bool PostProcessInclusive => true;

		[IgnoreMember]
		public bool RequirePlayback => true;

		[IgnoreMember]
		private readonly SerilogILogger _logger;

		/// <summary>
		/// Not serialized; only GetNewPostProcessLayer sets it, and each call replaces the previous
		/// layer.
		/// </summary>
		[IgnoreMember]
		private SmartsuitProPoseProcessLayer _smartsuitProPoseProcessLayer;

		public SmartsuitProConstraint()
		{
			_logger = Abstractions.Helper.Logger.GetLogger<SmartsuitProConstraint>();
		}

		public SmartsuitProPoseProcessLayer GetProcessLayer()
		{
			return _smartsuitProPoseProcessLayer;
		}

		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options)
		{
			if (options?.forceExecute != true && !isConstraintActive)
			{
				return; // Don't need to call the base constrain as it calls the execute which we don't want
			}

			var constrainedComponent = this.constrainedComponent.GetReferencedComponent(animatables);
			var sourceComponent = this.sourceComponent.GetReferencedComponent(animatables);
			if (constrainedComponent is null || sourceComponent is null)
			{
				_logger.Verbose($"SmartsuitProConstraint: Could not find components constrained: {this.constrainedComponent.fullPath}; source: {this.sourceComponent.fullPath} for Constraint.");
				return;
			}

			sourceComponent.ApplyForwardDirectionCorrection();

			// Requires non-null options: the pass runs only outside post-processing, with the raw
			// pose view off, and when options.time lies inside the layer's range.
			if(options != null && !options.isPostProcess && !ShowRawPose && _smartsuitProPoseProcessLayer != null && _smartsuitProPoseProcessLayer.range.IsInside(options.time))
				_smartsuitProPoseProcessLayer.PlayAnimationPass(options.time, animatables, true, false); // Play animation of input first, since we will animate the IK animation later and the plugins would error otherwise (setting animations in the wrong order)

			SmartsuitProNewtonRelations.PoseNewtonWithSmartsuitProSensors(sourceComponent, constrainedComponent, false, false);

			// Needs the option, the component's arm distortion flag, and not being in
			// post-processing; null options count as not in post-processing.
			if (standardPoseCorrection && constrainedComponent.smartsuitProArmDistortion && options?.isPostProcess != true)
			{
				SmartsuitProNewtonRelations.PoseCorrectionOnNewtonWithSmartsuit(sourceComponent, constrainedComponent, DebugDraw);
			}

			// Set after every pose that completes; DeExecute sets it back to false.
			constrainedComponent.humanoidComponent.IsBodyLayerActive = true;
		}

		public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
		{
			base.DeExecute(animatables);
			var comp = constrainedComponent.GetReferencedComponent(animatables);
			if (comp != null)
			{
				comp.humanoidComponent.IsBodyLayerActive = false;
			}
		}

		/// <summary>
		/// Index 0 is the constrained component and index 1 the source; any other index yields null
		/// and false.
		/// </summary>
		protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
		{
			switch (index)
			{
				case 0:
					componentreference = constrainedComponent; 
					return true;
				case 1:
					componentreference = sourceComponent;
					return true;
				default:
					componentreference = null;
					return false;
			}
		}

		public override BaseConstraint Copy()
		{
			// The cast requires base.Copy to return a SmartsuitProConstraint; otherwise it throws
			// InvalidCastException.
			var copy = (SmartsuitProConstraint) base.Copy();
			copy.sourceComponent = (ConstraintComponentReference<SmartsuitProComponent>)sourceComponent.Copy();
			return copy;
		}

		public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, SerilogILogger logger)
		{
			_smartsuitProPoseProcessLayer = new SmartsuitProPoseProcessLayer(logger, this, parentClip, targetlayer);
			return _smartsuitProPoseProcessLayer;
		}

		public bool TryGetCurrentPostProcessLayer(out BasePostProcessLayer postProcessLayer)
		{
			postProcessLayer = _smartsuitProPoseProcessLayer;
			return postProcessLayer != null;
		}
	}
}
