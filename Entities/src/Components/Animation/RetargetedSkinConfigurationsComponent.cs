/*
 * Stores humanoid retargeting settings for an entity: a nested settings object plus two position
 * offsets, all serialized with MessagePack and exposed to the editor. Changes go through the
 * Syncable methods, each tagged with one of the string constants, which copy, reset or set values.
 * PathSegment and TotalPath build the component's synchronization path from its guid under the
 * entity's path. The nested class raises onRetargetingConfigurationUpdated once after each whole
 * Reset or CopyFrom.
 */
using System;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Synchronization;
using Entities.Connection;
using MessagePack;
using EntityMathematics;

namespace Entities.Components.Animation
{
	[MessagePackObject]
	public class RetargetedSkinConfigurationsComponent : EntityComponent, ISynchronizedMemberPathSegment
	{
		/// <summary>
		/// MessagePackObject(true) keys each member by its name, so renaming a public field or
		/// property here changes its serialized key.
		/// </summary>
		[MessagePackObject(true)]
		public class RetargetingConfigurations
		{
			/// <summary>
			/// DEFAULT is a single shared instance whose public fields can be written, so changing
			/// it affects every reader of DEFAULT.
			/// </summary>
			public static readonly RetargetingConfigurations DEFAULT = new RetargetingConfigurations();


			[ExposedProperty("Mirror")] public bool Mirror = false;
			[ExposedProperty("Match Source")] public bool DoMatchSource { get; set; } = false;
			
			[ExposedProperty("Use Manual Ratio")] public bool UseManualRetargetRatio = false;
			/// <summary>
			/// The editor range for the retarget ratio is 0 to 1, and the default is 1.
			/// </summary>
			[ExposedPropertyFloat("Retarget Ratio", false, 0.0f, 1.0f)] public float RetargetRatio = 1.0f;
			
			[ExposedProperty("Apply Shoulder Adjustments")] public bool ApplyShoulderAdjustments = false;
			/// <summary>
			/// These bounds come from constants on the outer class, which the nested class can use
			/// unqualified; each adjustment slider is bounded to -35 to 35.
			/// </summary>
			[ExposedPropertyFloat("Shoulder Level", true, MIN_SHOULDER_HEIGHT_ALLOWED, MAX_SHOULDER_HEIGHT_ALLOWED)] public float ShoulderLevel = 0.0f;
			[ExposedPropertyFloat("Shoulder Extrusion", true, MIN_SHOULDER_SHIFT_ALLOWED, MAX_SHOULDER_SHIFT_ALLOWED)] public float ShoulderExtrusion = 0.0f;
			
			[ExposedProperty("Lock On Place X")] public bool LockOnPlaceX { get; set; } = false;
			[ExposedProperty("Lock On Place Y")] public bool LockOnPlaceY { get; set; } = false;
			[ExposedProperty("Lock On Place Z")] public bool LockOnPlaceZ { get; set; } = false;

			[ExposedProperty("Apply Neck Adjustments")] public bool ApplyNeckAdjustments = false;
			[ExposedPropertyFloat("Neck Extrusion", true, MIN_NECK_SHIFT_ALLOWED, MAX_NECK_SHIFT_ALLOWED)] public float NeckExtrusion = 0.0f;
			
			[ExposedProperty("Apply Arm Adjustments")] public bool ApplyArmAdjustments = false;
			[ExposedPropertyFloat("Arm Spread", true, MIN_ARM_SPREAD_ALLOWED, MAX_ARM_SPREAD_ALLOWED)] public float ArmSpread = 0.0f;
			[ExposedPropertyFloat("Arm Pre-Roll", true, MIN_ARM_PRE_ROLL_ALLOWED, MAX_ARM_PRE_ROLL_ALLOWED)] public float ArmPreRoll = 0.0f;
			
			[ExposedProperty("Apply Thumb Adjustments")] public bool ApplyThumbAdjustments = false;
			[ExposedProperty("Thumb Mirror Mode")] public ThumbMirrorMode ThumbMirrorMode = ThumbMirrorMode.Mode1;
			[ExposedProperty("Thumb Rotation Offset")] public Quaternion ThumbRotationOffset = Quaternion.Identity;
			
			[ExposedProperty("Roll Extraction")] public bool UseRollExtraction = true;
			[ExposedProperty("Use Spine Advance")] public bool RetargetSpineAdvance = false;
			[ExposedProperty("Use Aim For Thumb")] public bool UseAimForThumb = true;

			[ExposedProperty("Retarget Left Arm")] public bool RetargetLeftArm = true;
			[ExposedProperty("Retarget Left Fingers")] public bool RetargetLeftFingers = true;
			[ExposedProperty("Retarget Right Arm")] public bool RetargetRightArm = true;
			[ExposedProperty("Retarget Right Fingers")] public bool RetargetRightFingers = true;
			[ExposedProperty("Retarget Spine")] public bool RetargetSpine = true;
			[ExposedProperty("Retarget Head")] public bool RetargetHead = true;
			[ExposedProperty("Retarget Left Leg")] public bool RetargetLeftLeg = true;
			[ExposedProperty("Retarget Right Leg")] public bool RetargetRightLeg = true;

			/// <summary>
			/// This event is raised only at the end of Reset and CopyFrom; writing a field directly
			/// does not raise it.
			/// </summary>
			public event EventHandler onRetargetingConfigurationUpdated;


			public RetargetingConfigurations()
			{
				// Reset runs in the constructor before anyone can subscribe, so its event fires to
				// no handler, and it sets the same values as the field initializers.
				Reset();
			}


			public RetargetingConfigurations(RetargetingConfigurations copySource)
			{
				// The copy constructor copies field values only. The new instance starts with no
				// event subscribers, and a null source throws inside CopyFrom.
				CopyFrom(copySource);
			}


			/// <summary>
			/// Reset and CopyFrom each assign every settings field. A new field must be added to
			/// both, or resets and copies will leave it unchanged.
			/// </summary>
			public void Reset()
			{
				Mirror = false;
				DoMatchSource = false;
				
				ApplyShoulderAdjustments = false;
				ShoulderLevel = 0.0f;
				ShoulderExtrusion = 0.0f;

				ApplyArmAdjustments = false;
				ArmPreRoll = 0.0f;
				ArmSpread = 0.0f;
				
				ApplyNeckAdjustments = false;
				NeckExtrusion = 0.0f;
				
				UseManualRetargetRatio = false;
				RetargetRatio = 1.0f;
				UseRollExtraction = true;
				UseAimForThumb = true;
				RetargetHead = true;
				RetargetLeftArm = true;
				RetargetLeftFingers = true;
				RetargetLeftLeg = true;
				RetargetRightArm = true;
				RetargetRightFingers = true;
				RetargetRightLeg = true;
				RetargetSpine = true;
				RetargetSpineAdvance = false;
				
				LockOnPlaceX = false;
				LockOnPlaceY = false;
				LockOnPlaceZ = false;

				ApplyThumbAdjustments = false;
				ThumbMirrorMode = ThumbMirrorMode.Mode1;
				ThumbRotationOffset = Quaternion.Identity;

				// The event fires once, after every field has been set, so handlers see a
				// complete, consistent set of values rather than a partial update.
				onRetargetingConfigurationUpdated?.Invoke(this, EventArgs.Empty);
			}


			public void CopyFrom(RetargetingConfigurations other)
			{
				Mirror = other.Mirror;
				DoMatchSource = other.DoMatchSource;

				ApplyShoulderAdjustments = other.ApplyShoulderAdjustments;
				ShoulderLevel = other.ShoulderLevel;
				ShoulderExtrusion = other.ShoulderExtrusion;

				ApplyArmAdjustments = other.ApplyArmAdjustments;
				ArmSpread = other.ArmSpread;
				ArmPreRoll = other.ArmPreRoll;
				
				ApplyNeckAdjustments = other.ApplyNeckAdjustments;
				NeckExtrusion = other.NeckExtrusion;
				
				UseManualRetargetRatio = other.UseManualRetargetRatio;
				RetargetRatio = other.RetargetRatio;
				UseRollExtraction = other.UseRollExtraction;
				UseAimForThumb = other.UseAimForThumb;
				RetargetHead = other.RetargetHead;
				RetargetLeftArm = other.RetargetLeftArm;
				RetargetLeftFingers = other.RetargetLeftFingers;
				RetargetLeftLeg = other.RetargetLeftLeg;
				RetargetRightArm = other.RetargetRightArm;
				RetargetRightFingers = other.RetargetRightFingers;
				RetargetRightLeg = other.RetargetRightLeg;
				RetargetSpine = other.RetargetSpine;
				RetargetSpineAdvance = other.RetargetSpineAdvance;
				
				LockOnPlaceX = other.LockOnPlaceX;
				LockOnPlaceY = other.LockOnPlaceY;
				LockOnPlaceZ = other.LockOnPlaceZ;

				ApplyThumbAdjustments = other.ApplyThumbAdjustments;
				ThumbMirrorMode = other.ThumbMirrorMode;
				ThumbRotationOffset = other.ThumbRotationOffset;

				// As in Reset, the event fires once, after the full copy has finished.
				onRetargetingConfigurationUpdated?.Invoke(this, EventArgs.Empty);
			}
		}


		public enum ThumbMirrorMode
		{
			Mode1,
			Mode2
		}


		/// <summary>
		/// Each constant is the key given to one Syncable method below; SET_POSITION_OFFSET has the
		/// same value as the constant in UnpairedRetargetedSkinOffsetComponent.
		/// </summary>
		public const string SET_CONFIGURATION = "set-config"; 
		public const string RESET_CONFIGURATION = "reset-config"; 
		public const string SET_POSITION_OFFSET = "set-pos-offset"; 
		public const string SET_SCALE_POSITION_OFFSET = "set-scale-pos-offset"; 

		public const float MIN_SHOULDER_HEIGHT_ALLOWED = -35.0f;
		public const float MAX_SHOULDER_HEIGHT_ALLOWED = 35.0f;
		public const float MIN_SHOULDER_SHIFT_ALLOWED = -35.0f;
		public const float MAX_SHOULDER_SHIFT_ALLOWED = 35.0f;
		public const float MIN_NECK_SHIFT_ALLOWED = -35.0f;
		public const float MAX_NECK_SHIFT_ALLOWED = 35.0f;
		public const float MIN_ARM_SPREAD_ALLOWED = -35.0f;
		public const float MAX_ARM_SPREAD_ALLOWED = 35.0f;
		public const float MIN_ARM_PRE_ROLL_ALLOWED = -35.0f;
		public const float MAX_ARM_PRE_ROLL_ALLOWED = 35.0f;

		/// <summary>
		/// The setter is private, so outside code can change the offsets only through
		/// SetPositionOffset, SetScalePositionOffset or ResetConfigurations.
		/// </summary>
		[Key("positionOffset")]
		[ExposedProperty("Position Offset")]
		public Vector3 PositionOffset { get; private set; }
		
		[Key("scaleBasedPositionOffset")]
		[ExposedProperty("Scale Based Position Offset")]
		public Vector3 ScaleBasedPositionOffset { get; private set; }

		[Key("config")]
		[ExposedProperty("Configuration")]
		public readonly RetargetingConfigurations configurations = new RetargetingConfigurations();


		[IgnoreMember]
		public override string FriendlyName => "Humanoid Retargeting Configurations";


		[Syncable(SET_CONFIGURATION)]
		public void SetConfigurationsFrom(RetargetingConfigurations other)
		{
			// Values are copied into the existing instance rather than swapping the reference, and
			// the update event fires once.
			configurations.CopyFrom(other);
		}


		[Syncable(RESET_CONFIGURATION)]
		public void ResetConfigurations()
		{
			// The offsets are zeroed before configurations.Reset raises its event, so handlers
			// already see the cleared offsets.
			PositionOffset = Vector3.Zero;
			ScaleBasedPositionOffset = Vector3.Zero;
			configurations.Reset();
		}


		[Syncable(SET_POSITION_OFFSET)]
		public void SetPositionOffset(Vector3 value)
		{
			PositionOffset = value;
		}
		
		[Syncable(SET_SCALE_POSITION_OFFSET)]
		public void SetScalePositionOffset(Vector3 value)
		{
			ScaleBasedPositionOffset = value;
		}


		[IgnoreMember]
		public string PathSegment => guid.ToString();
		[IgnoreMember]
		public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
	}
}
