using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Numerics;
using EntityTypes;

using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// The Union indices are part of the serialized format. Gaps such as 2, 4 and 15 must not be
	/// reused for other types, or old data would map to the wrong constraint.
	/// </summary>
	[MessagePackObject]
	[Union(0, typeof(PositionConstraint))]
	[Union(1, typeof(RotationConstraint))]
	[Union(3, typeof(Rotation2Constraint))]
	[Union(5, typeof(LocomotionConstraint))]
	[Union(6, typeof(SmartglovesConstraint))]
	[Union(7, typeof(HumanoidRetargetingConstraint))]
	[Union(8, typeof(SmartsuitProConstraint))]
	[Union(9, typeof(ToeBendConstraint))]
	[Union(10, typeof(TreadmillConstraint))]
	[Union(11, typeof(ParentConstraint))]
	[Union(12, typeof(FaceCaptureConstraint))]
	[Union(13, typeof(FaceRetargetingConstraint))]
	[Union(14, typeof(HumanoidControlRigConstraint))]
	[Union(16, typeof(MediaPipeDotsConstraint))]
	[Union(17, typeof(MediaPipeDotsToSkeletonConstraint))]
	[Union(18, typeof(LocomotionLegacyConstraint))]
	[Union(19, typeof(SimpleHandPoseConstraint))]
	[Union(20, typeof(SmoothLiveConstraint))]
	[Union(21, typeof(ConformActorProfileConstraint))]
	[Union(22, typeof(SkeletalLiveInputConstraint))]
	[Union(23, typeof(CollisionConstraint))]
	[Union(24, typeof(SmartglovesCoilProConstraint))]
	[Union(25, typeof(FootKinematicConstraint))]
	[Union(26, typeof(VisionLandmarksConstraint))]
	[Union(27, typeof(VisionLandmarksToSkeletonConstraint))]
	[Union(28, typeof(RootTrackerConstraint))]
	[Union(29, typeof(CenterOfMassConstraint))]
	public abstract class BaseConstraint
	{

		#region Constant Strings

		/// <summary>
		/// Name of the enforcement property.
		/// </summary>
		public const string ENFORCEMENT_PROPERTY = "enforcement";

		#endregion

		/// <summary>
		/// The Key names are serialized member names; renaming one breaks loading of existing data.
		/// </summary>
		[Key("guid")]
		public Guid guid { get; protected set; }


		[Key("Enforcement")]
		[ExposedProperty("Enforcement", set: false, get: false)]
		public float enforcement;

		[Key("ActiveConstraint")]
		[ExposedProperty("Active", false, false)]
		public bool isConstraintActive = true;

		[Key("ApplyInLayerImmediately")]
		[ExposedProperty("Apply In Layer", false, false)]
		public bool ApplyInLayerImmediately;

		/// <summary>
		/// Friendly name displayed in the header by default, can be overridden in exposed code.
		/// </summary>
		[IgnoreMember]
		public abstract string FriendlyName { get; }

		public virtual string GetFriendlyName() {
			return FriendlyName;
		}

		public BaseConstraint()
		{
			// Every new instance gets a fresh guid. Deserialized and copied constraints depend on
			// the serializer or SetGuid to restore theirs.
			guid = GuidFactory.GenerateUniqueGuid();
		}

		/// <summary>
		/// Carries per-call evaluation settings. A null options argument to Execute is allowed by
		/// its default.
		/// </summary>
		public class ExecutionOptions
		{
			public EntityTypes.TimeLong time = TimeLong.zero;

			public bool forceExecute = false;
			public bool isPostProcess = false;
			/// <summary>
			/// Null leaves the blend choice to the implementation.
			/// </summary>
			public BlendMethod blendMethod = null;
			public bool isLive = false;

			public ExecutionOptions(EntityTypes.TimeLong time, bool forceExecute = false, bool isPostProcess = false, bool isLive = false, BlendMethod blendMethod = null)
			{
				this.time = time;
				this.forceExecute = forceExecute;
				this.isPostProcess = isPostProcess;
				this.blendMethod = blendMethod;
				this.isLive = isLive;
			}
		}

		public abstract void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null);
		public abstract void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables);
		public abstract bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference>  animatables, EntityComponent entityComponent);

		/// <summary>
		/// Constraints number of components
		/// </summary>
		[IgnoreMember]
		public abstract int componentCount { get; }

		public abstract void InternalResetProperties();

		/// <summary>
		/// Internal so only this assembly can reassign identity, for example to keep a guid across
		/// a copy.
		/// </summary>
		internal void SetGuid(Guid newguid)
		{
			this.guid = newguid;
		}

		/// <summary>
		/// Set component references.
		/// </summary>
		/// <param name="componentPath">Path in scene.</param>
		/// <param name="animatableKey">Animatable key referenced in actionobjects per actor instance.</param>
		public abstract void SetComponentReference(string componentPath, string animatableKey);

		/// <summary>
		/// Grab the constraint component type.
		/// </summary>
		/// <returns>Component type.</returns>
		public abstract Type GetConstraintComponentType();

		/// <summary>
		/// Special functionality to set in different indices
		/// </summary>
		/// <param name="index">index of property to set.</param>
		/// <param name="componentPath">Path in scene.</param>
		/// <param name="animatablekey">Animatable key referenced in actionobjects per actor instance.</param>
		public abstract bool SetComponentReference(int index, string componentPath, string animatablekey);

		/// <summary>
		/// Special case where you want to grab the component reference at an index.
		/// </summary>
		/// <param name="index">Index of the reference to grab.</param>
		/// <param name="componentPath">Component path to set.</param>
		/// <param name="animatablekey">Animatable key to set.</param>
		public abstract bool GetComponentReference(int index, out string componentPath, out string animatablekey);


		/// <summary>
		/// Zero the offsets.
		/// </summary>
		public virtual void Zero()
		{

		}

		/// <summary>
		/// Snap
		/// </summary>
		/// <param name="animatables">Animatables.</param>
		public virtual void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
		{

		}

		/// <summary>
		/// Run pre action invoke action evaluation of properties.
		/// </summary>
		/// <param name="actionObjects">Actor objects to be manipulated by evaluating properties.</param>
		/// <param name="time">Evaluation time.</param>
		[Obsolete]
		internal virtual void InternalEvaluateProperties(ReadOnlySpan<BaseAnimatableReference> actionObjects, EntityTypes.TimeLong time) { }

		/// <summary>
		/// Override get component reference from function
		/// </summary>
		/// <param name="componentPath">Component path to set.</param>
		/// <param name="animatableKey">Animatable key to set.</param>
		public virtual void GetComponentReference(out string componentPath, out string animatableKey)
		{
			// Empty strings mean no reference by default.
			componentPath = "";
			animatableKey = "";
		}

		/// <summary>
		/// Copies a specific slot of component reference from to target object
		/// </summary>
		/// <param name="index">Slot index.</param>
		/// <param name="baseConstraint">Constraint to copy the reference from.</param>
		public void CopyComponentReference(int index, BaseConstraint baseConstraint)
		{
			// The bool result of the get is ignored, so a failed lookup still passes its out
			// values on to the set.
			baseConstraint.GetComponentReference(index, out var compPath, out var actorObjKey);

			// String.Copy makes new string instances so the target does not share references with
			// the source.
			this.SetComponentReference(index, String.Copy(compPath), String.Copy(actorObjKey));
		}

		/// <summary>
		/// Return the type of component the index needs as a source.
		/// </summary>
		/// <param name="index">Source index.</param>
		/// <returns>Component type.</returns>
		public virtual System.Type GetSourceComponentType(int index)
		{
			// Constraints without indexed sources throw; only subclasses that override this
			// support it.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Creates an instance of a constraint from another constraint. This is a deep copy.
		/// </summary>
		/// <returns>A copy of the original constraint that is independent of the original.</returns>
		public abstract BaseConstraint Copy();

		public void SetIsActive(bool isActive)
		{
			// Only the flag changes; DeExecute is not called here.
			isConstraintActive = isActive;
		}
	}
}
