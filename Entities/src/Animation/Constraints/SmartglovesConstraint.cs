/*
 * Drives one side of a humanoid rig (hand, forearm, optionally the upper arm, and five finger
 * chains) from the sensor components of a glove source. Execute first checks the active flag
 * unless forceExecute is set, then resolves the constrained Newton component, the glove source and
 * the humanoid, returning quietly if any is missing. It picks a hand width, calls
 * PoseFingersInHand, and passes its settings to Run, with the keep flags inverted into drive
 * flags. Run reads two sensors, may run the horizontal alignment, may synthesize a shoulder pose,
 * writes the forearm and hand rotations and then calls FingerPoser2. DeExecute resets the forearm
 * and the glove entity's local rotations. Reference index 0 is the constrained component and index
 * 1 is the glove source.
 */
using System;
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Persistence;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using MessagePack;
using Jalvorix.Configuration;
using def = EntityTypes;
using Color = EntityTypes.Color.Color;
using ILogger = Serilog.ILogger;
using Mathf = EntityMathematics.Mathf;

namespace Entities.Animation.Constraints
{
	[MessagePackObject]
	public class SmartglovesConstraint : ComponentConstraint<NewtonComponent>
	{
		/// <summary>
		/// Loop bound in FingerPoser2; finger i reads the sensor at address i and the bone at
		/// LeftHandDrivenBones[i], so addresses 0 to 4 are the finger sensors.
		/// </summary>
		private const int NUMBER_OF_FINGERS = 5;

		/// <summary>
		/// Glove sensor addresses read by Run: the lower-arm sensor and the hand hub, whose world
		/// rotation is the glove's reference (SmartglovesComponent.ARM_SENSOR_ID and HAND_SENSOR_ID).
		/// </summary>
		public enum SensorType : byte
		{
			arm = SmartglovesComponent.ARM_SENSOR_ID,
			world = SmartglovesComponent.HAND_SENSOR_ID
		}

		/// <summary>
		/// Run passes this as the amount to SetForwardHorizontallyAlign; being below 1 it always
		/// takes the smooth path there, applied once per Run call.
		/// </summary>
		private const float IMU_TO_SKELETON_ALIGNMENT_SPEED = 1.0f / 300f;

		/// <summary>
		/// Fields with a Key attribute are serialized through MessagePack; those marked
		/// IgnoreMember are not saved and return to their defaults on load.
		/// </summary>
		[ExposedProperty("Constrain Glove to arm orientation")] [Key("horizontallyAlign")]
		public bool horizontallyAlign;

		/// <summary>
		/// Execute passes the inverse of this as driveLowerArm, so the default true leaves the
		/// forearm rotation untouched.
		/// </summary>
		[ExposedProperty("Keep lower arm pose")] [Key("keepLowerArm")]
		public bool keepLowerArm = true;

		[ExposedProperty("Simulate Upper Arm")] [Key("driveUpperArm")]
		public bool driveUpperArm = true;

		/// <summary>
		/// Execute passes the inverse as driveHand; when true, Run finally resets the forearm and
		/// hand to the reference pose.
		/// </summary>
		[ExposedProperty("Keep Hand Pose")] [IgnoreMember]
		public bool keepHand;

		[ExposedProperty("Debug")] [IgnoreMember]
		public bool debug;

		/// <summary>
		/// The default comes from the settings value, falling back to true; it is passed to
		/// FingerPoser2 as its hinges argument.
		/// </summary>
		[ExposedProperty("Finger Hinge Limit")] [IgnoreMember]
		public bool fingerHingeLimit = SettingsManager.Current.GetValue<bool>("FeatureFlags.OverrideFingerHingeLimit", true);

		[IgnoreMember]
		public override string FriendlyName => "Smartgloves";

		[IgnoreMember]
		public override int componentCount => _componentCount;
		/// <summary>
		/// Two references, matching indices 0 and 1 in SetComponentReference and
		/// GetComponentReference.
		/// </summary>
		private const int _componentCount = 2;

		[ExposedProperty("Smartgloves")]
		[Key("Smartgloves")]
		public ConstraintComponentReference<SmartglovesComponent> smartgloveSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();
		[IgnoreMember]
		private readonly ILogger _logger;

		public SmartglovesConstraint()
		{
			_logger = Abstractions.Helper.Logger.GetLogger<SmartglovesConstraint>();
		}

		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options)
		{
			// With null options the first test is true, so an inactive constraint returns unless
			// options explicitly request forceExecute.
			if (options?.forceExecute != true && !isConstraintActive)
			{
				return;
			}

			// We need to get the reference to the component to constrain
			var component = constrainedComponent.GetReferencedComponent(animatables);
			if (component is null) return;

			var source = smartgloveSource.GetReferencedComponent(animatables);
			if (source is null) return;

			var humanoid = component.humanoidComponent;
			if (humanoid is null) return;
			
			// A positive glove width wins; otherwise the absolute actor profile width is used, or
			// 0 without a profile. Example: glove width 0 and profile width -8.5 give 8.5.
			var handWidth = source.HandWidth > 0 ? source.HandWidth : component.actorProfileComponent != null ? Mathf.Abs(component.actorProfileComponent.handWidth) : 0;

			SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, source.IsRight, handWidth, false);

			// Execute's defaults give driveLowerArm false, driveUpperArm true and driveHand true.
			Run(source, component, horizontallyAlign, !keepLowerArm, driveUpperArm, !keepHand, debug, fingerHingeLimit);
		}

		private static TransformComponent GetBoneTransform(HumanoidComponent Humanoid, def.Animation.HumanBodyBone leftSideBone, bool rightHand)
		{
			var bone = (def.Animation.HumanBodyBone) ((int) leftSideBone + (rightHand ? 1 : 0)); // left hand always comes first then right hand
			return Humanoid.GetBoneEntity(bone).transform;
		}

		/// <summary>
		/// Computes a correction, about the vertical, that turns the glove's horizontal heading
		/// toward the arm bone's, then writes it as Euler angles to the hand sensor, blended when
		/// amount is below 1 and raw otherwise.
		/// </summary>
		public static void SetForwardHorizontallyAlign(MCUSensorComponent handMCU, MCUSensorComponent armMCU, TransformComponent armBone, float amount = 1f)
		{
			// Same composition Run uses for the forearm: hand sensor world rotation times the
			// calibrated local rotation of the arm sensor.
			var handOrientation = handMCU.entityRotation * armMCU.GetCalibratedEntityLocalRotation();
			var armForward = handOrientation.MultiplyWithVector(Vector3.UnitY);
			var boneForward = armBone.rotation.MultiplyWithVector(Vector3.UnitY);

			// The division by 90 reads the angle in degrees. A horizontal bone (90 degrees) gives
			// |1-1| = 0, so only FromToRotation counts; a bone pointing straight up (0) or down
			// (180) gives 1, so only the projected lean counts.
			var amt = Mathf.Abs(boneForward.Angle(Vector3.UnitY) / 90f - 1); // ignore horizontal alignement when bone is looking towards up or down
			// Picks the projection axis +Y or -Y by whether the bone points up or down.
			var forwardSign = Math.Sign(boneForward.Y);
			// Flattening both vectors to the horizontal plane makes FromToRotation return only a
			// rotation about Y.
			armForward.Y = 0;
			boneForward.Y = 0;

			var synchronizeHorizontalArmHandLean = AzimuthRotation.Project(AzimuthRotation.WorldRotation(handOrientation, armBone.rotation), Vector3.UnitY * forwardSign);
			// The blended rotation is inverted before it is turned into Euler angles for the
			// sensor.
			var q = NumericsExtension.Invert(Quaternion.Lerp(Vector3Extensions.FromToRotation(armForward, boneForward), synchronizeHorizontalArmHandLean, amt));
			var eulerAngles = q.ToEuler();

			// smoothly change glove rotation if amount is not 1 to make sure the transition is clean. Happens when player enables/disables horizontal align setting
			if (amount < 1f)
			{
				handMCU.SetSmoothForwardDirection(eulerAngles, amount);
			}
			else
			{
				handMCU.SetRawForwardDirection(eulerAngles);
			}
		}

		/// <summary>
		/// Aims each finger's proximal bone at a point built from the glove sensors' positions and
		/// offsets, then splits the leftover rotation over the middle and distal bones. Fingers
		/// with no sensor are left as they are.
		/// </summary>
		private static void FingerPoser2(SmartglovesComponent smartgloves, HumanoidComponent humanoid, bool hinges)
		{
			var right = smartgloves.IsRight;
			var handMCU = smartgloves.GetMCUComponentForSensorType(6);
			if (handMCU == null) return;

			var handBone = GetBoneTransform(humanoid, def.Animation.HumanBodyBone.LeftHand, right);
			// The hand bone is posed from the sensor only so that TransformPoint can place the
			// palm anchor in world space; its local rotation is put back on the last line.
			var oldWorldArmRotation = handBone.localRotation;
			var armWorldRotation = handMCU.entityWorldRotation;

			handBone.rotation = armWorldRotation * handMCU.calibrationOffset.Euler();
			// A world-space point, not a direction: the hand sensor's position offset carried
			// through the posed hand bone.
			var armPalmDirection = handBone.TransformPoint(handMCU.positionOffset);

			for (var i = 0; i < NUMBER_OF_FINGERS; i++)
			{
				var fingerTransform = GetBoneTransform(humanoid, SmartGlovesNewtonRelations.LeftHandDrivenBones[i], right);
				// Each driven bone is the middle of a three-bone chain: its parent is the proximal
				// bone and its first child the distal bone.
				var proximalTransform = fingerTransform.parent;
				var distalTransform = fingerTransform.GetChild(0);

				var fingerMCU = smartgloves.GetMCUComponentForSensorType((byte) i);
				if (fingerMCU == null) continue;

				var fingerWorldRotation = armWorldRotation * fingerMCU.GetCalibratedEntityLocalRotation();
				var fingerWorldUpDirection = fingerWorldRotation.MultiplyWithVector(Vector3.UnitX);

				// Target point: palm anchor, plus the finger sensor's local position turned by the
				// hand rotation, minus the finger's own offset in its rotated frame, scaled by the
				// bone's lossy X scale.
				var fingerDirection = armPalmDirection + armWorldRotation.MultiplyWithVector(fingerMCU.entityLocalPosition) + fingerWorldRotation.MultiplyWithVector(-fingerMCU.positionOffset / fingerTransform.lossyScale.X);
				var fingerDirectionTransformed = fingerDirection - proximalTransform.position;

				var lookRotation = QuaternionExtensions.LookRotation(fingerDirectionTransformed, fingerWorldUpDirection) * NumericsExtension.Euler(0f, -90f, 90f);
				// delta is what remains between the aimed frame and the sensor's rotation; it
				// becomes the middle bone's local rotation.
				var delta = Quaternion.Inverse(lookRotation) * fingerWorldRotation;

				// Twist compensation runs for fingers 1 to 4, never for index 0.
				if (i > 0)
				{
					const float compensation = 10f;

					var fingerUp = delta.MultiplyWithVector(Vector3.UnitY);
					// Dropping X keeps only the part of the up vector that turns about X, which is
					// the twist measured below.
					fingerUp.X = 0;

					if (Vector3Extensions.NormalizeSafe(ref fingerUp))
					{
						// Signed angle in degrees of the finger twist about X; -Rad2Deg converts
						// radians to degrees and flips the sign.
						var rot = (float) Math.Acos(fingerUp.Y) * Math.Sign(fingerUp.Z) * -Mathf.Rad2Deg;
						// Twists below 10 degrees are partly undone. Example: rot -10 gives
						// strength 0 and z = 10, which cancels the twist; rot 5 gives strength
						// 0.75 and z = -5 + 7.5 = 2.5. delta is then recomputed from the adjusted
						// aim.
						if (rot < compensation)
						{
							var compensationStrength = Mathf.InverseLerp(-compensation, compensation, rot);

							var z = -rot + compensation * compensationStrength;
							lookRotation = NumericsExtension.AngleAxis(z, fingerWorldUpDirection) * lookRotation;
							delta = Quaternion.Inverse(lookRotation) * fingerWorldRotation;
						}
					}
				}

				// proximalPart is delta projected onto the X axis. distalPart is the world swing
				// that takes proximalPart's Y axis to delta's Y axis.
				var proximalPart = AzimuthRotation.Project(delta, Vector3.UnitX);
				var distalPart = Vector3Extensions.FromToRotation(
					(lookRotation * proximalPart)
					 .MultiplyWithVector(Vector3.UnitY),
					(lookRotation * delta)
					 .MultiplyWithVector(Vector3.UnitY)
				);

				// With hinges on, fingers 1 to 4 fold a quarter of the leftover swing into the
				// proximal bone, and the middle bone keeps only the projected rotation.
				if (i > 0 && hinges)
				{
					lookRotation = Quaternion.Lerp(Quaternion.Identity, distalPart, 0.25f) * lookRotation;
					delta = proximalPart;
				}

				proximalTransform.rotation = lookRotation;
				fingerTransform.localRotation = delta;
				// The distal bone always gets two thirds of the projected rotation.
				distalTransform.localRotation = Quaternion.Lerp(Quaternion.Identity, proximalPart, 0.6666667f);
			}

			handBone.localRotation = oldWorldArmRotation;
		}

		/// <summary>
		/// Needs both the world (hand hub) sensor and the arm sensor; if either is missing it
		/// returns before any bone is written.
		/// </summary>
		public static void Run(SmartglovesComponent smartgloves, NewtonComponent newton, bool horizontallyAlign = true, bool driveLowerArm = false, bool driveUpperArm = true, bool driveHand = true, bool debug = false, bool fingerHingeLimit = false)
		{
			var right = smartgloves.IsRight;
			var humanoid = newton.humanoidComponent;

			var mcuWorld = smartgloves.GetMCUComponentForSensorType((byte)SensorType.world);
			if (mcuWorld == null) return;

			var mcuArm = smartgloves.GetMCUComponentForSensorType((byte) SensorType.arm);
			if (mcuArm == null) return;

			var armBone = GetBoneTransform(humanoid, def.Animation.HumanBodyBone.LeftHand, right); // hand
			var lowerArmBone = GetBoneTransform(humanoid, def.Animation.HumanBodyBone.LeftLowerArm, right); // lower arm
			var upperArmBone = GetBoneTransform(humanoid, def.Animation.HumanBodyBone.LeftUpperArm, right); // upper arm
			
			if (horizontallyAlign)
			{
				// Alignment is skipped when IsCoilProAvailable reports true, even with
				// horizontallyAlign set.
				if (!smartgloves.IsCoilProAvailable())
				{
					SetForwardHorizontallyAlign(mcuWorld, mcuArm, lowerArmBone, IMU_TO_SKELETON_ALIGNMENT_SPEED);
				}
				
				// Drawn before the forearm is overwritten, so the line shows the previous pose.
				if (debug && driveLowerArm)
					EntitiesGizmo.DrawLine("old arm", lowerArmBone.position, armBone.position, Color.cyan);
			}
			
			var armForward = mcuWorld.entityWorldRotation;
			// armUp is the forearm's world orientation; armForward alone becomes the hand's.
			var armUp = armForward * mcuArm.GetCalibratedEntityLocalRotation();

			// The shoulder is synthesized only without horizontal alignment, without body pose,
			// and when both the lower and upper arm are driven.
			if (!horizontallyAlign && !SmartGlovesNewtonRelations.UseBodyPose(newton) && driveLowerArm && driveUpperArm)
			{
				/* adjusts the shoulder rotation to be more eastonish, further than this;
				 * it prevents the elbow from going over the neck, also giving a natural rotation to the shoulders resembling the human shoulders;
				 * this also holds if the upper arm rotation is not applied
				 */
				var armDir = -armUp.MultiplyWithVector(Vector3.UnitY);
				var rf = smartgloves.sign;
				// With rf the side sign, amountF runs from 0 to 0.5 as the arm swings out to its
				// own side; an arm swung toward the opposite side stays at 0.
				var amountF = Mathf.Clamp01((rf * armDir.X + 0) / 2f);
				// Forearm direction Y of -1, 0 and 1 gives 0, 0.5 and 1.
				var shoulderUp = Mathf.Clamp01((armDir.Y + 1f) / 2f);

				// amountF blends a forward pose (30, 0, 90*rf) toward a wide pose (0, -60*rf,
				// 90*rf).
				var frontWide = Quaternion.Lerp(new Vector3(30f, 0f, 90f * rf).AzimuthVectorToRotation(AzimuthRotation.RollAxis.x),
					new Vector3(0f, -60f * rf, 90f * rf).AzimuthVectorToRotation(AzimuthRotation.RollAxis.x), amountF);
				// The weight is 1 - shoulderUp: a forearm pointing straight down gives the plain
				// (0, 0, 90*rf) pose, and one pointing straight up keeps frontWide.
				upperArmBone.rotation = Quaternion.Lerp(frontWide, new Vector3(0f, 0f, 90f * rf).AzimuthVectorToRotation(AzimuthRotation.RollAxis.x), 1 - shoulderUp);
			}

			if (driveLowerArm) lowerArmBone.rotation = armUp;

			// Same value FingerPoser2 uses on the hand bone, so its temporary pose matches this
			// one.
			armBone.rotation = (armForward) * mcuWorld.calibrationOffset.Euler();

			FingerPoser2(smartgloves, humanoid, fingerHingeLimit);

			// The reset runs after the fingers are posed and overrides the forearm and hand
			// rotations written above.
			if (!driveHand)
			{
				lowerArmBone.SetModelRotation(humanoid.referencePose.GetRotation(smartgloves.IsRight ? def.Animation.HumanBodyBone.RightLowerArm : def.Animation.HumanBodyBone.LeftLowerArm, false));
				armBone.SetModelRotation(humanoid.referencePose.GetRotation(smartgloves.IsRight ? def.Animation.HumanBodyBone.RightHand : def.Animation.HumanBodyBone.LeftHand, false));
			}
		}

		/// <summary>
		/// Runs without checking isConstraintActive. armBone here is the lower arm, and the glove
		/// entity's own transform is also reset.
		/// </summary>
		public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
		{
			var component = constrainedComponent.GetReferencedComponent(animatables);
			if (component is null) return;

			var source = smartgloveSource.GetReferencedComponent(animatables);
			if (source is null) return;

			var humanoid = component.humanoidComponent;
			if (humanoid is null) return;

			bool right = source.IsRight;

			var armBone = GetBoneTransform(humanoid, def.Animation.HumanBodyBone.LeftLowerArm, right);
			if (armBone != null)
				armBone.localRotation = Quaternion.Identity;


			source.entity.transform.localRotation = Quaternion.Identity;
		}

		public override bool SetComponentReference(int index, string componentPath, string animatableKey)
		{
			switch (index)
			{
				case 0:
					return base.SetComponentReference(index, componentPath, animatableKey);
			    case 1:
			        smartgloveSource.componentPath = componentPath;
			        smartgloveSource.animatableKey = animatableKey;
			        return true;
				default:
					// Unknown indices are logged at Information level and rejected.
					_logger.Information($"Index '{index}' is out of bounds");
					return false;
			}
		}

		public override bool GetComponentReference(int index, out string componentPath, out string animatableKey)
		{
			switch (index)
			{
				case 0:
					return base.GetComponentReference(index, out componentPath, out animatableKey);
				case 1:
					componentPath = smartgloveSource.componentPath;
					animatableKey = smartgloveSource.animatableKey;
					return true;
				default:
					_logger.Information($"Index '{index}' is out of bounds");
					// Both out values are null whenever false is returned.
					componentPath = null;
					animatableKey = null;
					return false;
			}
		}

		public override BaseConstraint Copy()
		{
			// The cast requires base.Copy to return a SmartglovesConstraint; any other type throws
			// InvalidCastException.
			var copy = ((SmartglovesConstraint) base.Copy());
			copy.smartgloveSource = (ConstraintComponentReference<SmartglovesComponent>)smartgloveSource.Copy();
			return copy;
		}
	}
}
