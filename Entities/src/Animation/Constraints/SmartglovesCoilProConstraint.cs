/*
 * Drives a humanoid rig from two gloves and one coil tracker. Execute resolves the three
 * referenced components, applies the coil's custom height and hands them to Run. Run builds one
 * HandData per hand, then GetEstimatedTracker fills each hand with sensor poses and trust values
 * and estimates a hip pose. CalculateNewtonHipTransform places the hips from that estimate, and
 * IKPoseHands reads the same array to rotate and solve the arms. The HandData array is the state
 * shared between these steps, so PrepareHandData, GetEstimatedTracker and IKPoseHands must run in
 * that order.
 */
using System;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Persistence;

using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.Color;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Components;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Physics;

using MessagePack;
using Jalvorix.Configuration;

namespace Entities.Animation.Constraints
{
	public class SmartglovesCoilProConstraint : ComponentConstraint<NewtonComponent>
	{
		/// <summary>
		/// Per-hand scratch record. PrepareHandData fills the bone transforms and the glove,
		/// GetEstimatedTracker fills the sensor, pose, influence and hip fields, and IKPoseHands
		/// writes ikWeight. Callers edit it through ref so that the writes land in the array.
		/// elbowPosition holds the glove's forward-direction point in coil space, converted to
		/// world space.
		/// </summary>
		public struct HandData
		{
			public TransformComponent elbowTransform;
			public TransformComponent handTransform;
			public TransformComponent shoulderTranform;
			public SmartglovesComponent glove;
			public MCUSensorComponent CoilArmSensor;
			public Vector3 handPosition;
			public Quaternion handRotation;
			public Vector3 elbowPosition;
			public Quaternion elbowRotation;
			public float influence;
			public float ikWeight;
			public float AverageVerticality;
			public Vector3 hipPosition;
			public Quaternion hipRotation;
			public float distanceToHip;
			public bool Online;
		}

		/// <summary>
		/// The reference to the <see cref="SmartglovesComponent"/> component to wear.
		/// </summary>
		[Key("SmartglovesLeft")]
		[ExposedProperty("Smartgloves Left")]
		public ConstraintComponentReference<SmartglovesComponent> smartgloveLeftSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();
		/// <summary>
		/// The reference to the <see cref="SmartglovesComponent"/> component to wear.
		/// </summary>
		[Key("SmartglovesRight")]
		[ExposedProperty("Smartgloves Right")]
		public ConstraintComponentReference<SmartglovesComponent> smartgloveRightSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();
		/// <summary>
		/// The reference to the <see cref="CoilProComponent"/> component to wear.
		/// </summary>
		[Key("SingleCoilPro")]
		[ExposedProperty("Coil Pro")]
		public ConstraintComponentReference<CoilProComponent> coilProSource { get; set; } = new ConstraintComponentReference<CoilProComponent>();

		/// <summary>
		/// Hard limit, in body-pose mode, on how far a hand IK target may move from the current
		/// hand bone position.
		/// </summary>
		const float MAXIMUM_IK_DISTANCE = 0.5f;
		/// <summary>
		/// Fraction of the way from the hand bone toward the clamped target that is used as the
		/// pre-aim point.
		/// </summary>
		const float IK_PRE_PUSH_PULL_WEIGHT = 0.8f;

		/// <summary>
		/// Recorded rigs use this flag directly. Live rigs read the setting
		/// FeatureFlags.OverrideLocalHandOrientation and fall back to this flag when it is not set.
		/// </summary>
		[Key("UseLocalHandOrientation")]
		[ExposedProperty("Local Hand Orientation")]
		public bool UseLocalHandOrientation = false;

		/// <summary>
		/// When true, Run still places the hips but skips IKPoseHands, so the arm bones are not
		/// rotated or solved. The flag is not serialized.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("Raw position DEBUG")]
		public bool ShowRawPosition_DEBUG = false;

		/// <summary>
		/// Turns on the gizmo and wire-mesh drawing of the hip estimates; not serialized.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("DEBUG")]
		public bool DebugDraw = false;

		[IgnoreMember]
		public override string FriendlyName { get; } = "Smartgloves with CoilPro";

		/// <inheritdoc />
		[IgnoreMember]
		public override int componentCount => 1 + 3;

		/// <inheritdoc />
		protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentReference)
		{
			// Indices 1 to 3 map to the left glove, right glove and coil. Every other index is
			// passed to the base class.
			switch (index)
			{
				case 1:
					componentReference = smartgloveLeftSource;
					return true;

				case 2:
					componentReference = smartgloveRightSource;
					return true;

				case 3:
					componentReference = coilProSource;
					return true;
			}
			return base.TryGetConstraintComponentReferenceByIndex(index, out componentReference);
		}

		/// <inheritdoc />
		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
		{
			// Without a rig there is nothing to drive, so the constraint does nothing.
			NewtonComponent newton = constrainedComponent.GetReferencedComponent(animatables);

			if (newton == null)
				return;

			SmartglovesComponent left = smartgloveLeftSource.GetReferencedComponent(animatables);
			SmartglovesComponent right = smartgloveRightSource.GetReferencedComponent(animatables);
			CoilProComponent emf = coilProSource.GetReferencedComponent(animatables);
			// If any source is missing, the method returns before the pose is touched, and
			// IsBodyLayerActive is left as it was.
			if (left == null || right == null || emf == null)
			{
				return;
			}

			// The coil height is applied on every Execute, before Run starts solving.
			ProcessCoilCustomHeight(emf);

			Run(newton, left, right, emf, this, newton.UseBodyPose());
			// Set after every successful Run.
			newton.humanoidComponent.IsBodyLayerActive = false;
		}

		/// <summary>
		/// If this CoilPro has a custom height set, apply it to the entity transform, there can only be one CoilPro per rig
		/// </summary>
		/// <param name="coil"></param>
		private void ProcessCoilCustomHeight(CoilProComponent coil)
		{
			// Only the Y of the local position is replaced. For example, (1, 0.2, 3) with
			// CustomHeight 0.9 becomes (1, 0.9, 3).
			if (coil.UseCustomHeight)
			{
				var newLocalPosition = coil.entity.transform.localPosition;
				newLocalPosition.Y = coil.CustomHeight;
				coil.entity.transform.SetLocalPosition(newLocalPosition);
			}
		}

		/// <summary>
		/// Public and static, so a caller can drive a rig without going through Execute.
		/// updateLocalHandHeading is always false here, so the AlignImuHandToCoilHand branch in
		/// GetEstimatedTracker is never reached from Run.
		/// </summary>
		public static void Run(NewtonComponent newton, SmartglovesComponent left, SmartglovesComponent right, CoilProComponent emf, SmartglovesCoilProConstraint constraint, bool useBodyPose = true)
		{
			var hands = PrepareHandData(newton.humanoidComponent, left, right);
			bool useLocalHandOrientation = newton.IsRecordedNewton() ? constraint.UseLocalHandOrientation : SettingsManager.Current.GetValue<bool>("FeatureFlags.OverrideLocalHandOrientation", constraint.UseLocalHandOrientation);
			bool updateLocalHandHeading = false;

			// trust is the averaged, alignment-scaled hand trust. levelTrust is passed on as the
			// vertical influence of the hip attachment.
			float trust = GetEstimatedTracker(out Vector3 hipPosition, out Quaternion hipRotation, newton, hands, emf, useBodyPose, out float levelTrust, false, constraint.DebugDraw, useLocalHandOrientation, updateLocalHandHeading);
			CalculateNewtonHipTransform(trust, hands, hipPosition, hipRotation, newton, emf, constraint, useBodyPose, levelTrust);

			if (constraint.ShowRawPosition_DEBUG == false)
				IKPoseHands(newton, hipPosition, hands, useBodyPose);
		}

		/// <summary>
		/// Places the hips in one of two ways. With a body pose, the estimate is handed to the
		/// world's tracker attachment, weighted by influence. Without one, the hips are built
		/// directly from the two elbow estimates and written to the hip bone, and a crouch is
		/// applied.
		/// </summary>
		private static void CalculateNewtonHipTransform(float influence, HandData[] handData, Vector3 hipPosition, Quaternion hipRotation, NewtonComponent newton, CoilProComponent emf, SmartglovesCoilProConstraint constraint, bool useBodyPose = true, float influenceVertical = 0.0f)
		{
			HumanoidComponent humanoidComponent = newton.humanoidComponent;
			TransformComponent hipTransform = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform;

			if (useBodyPose)
			{
				// The debug mesh is green only when both hands report an influence of exactly 1.
				if (constraint.DebugDraw && hipTransform.entity.TryGetComponent(out MeshColliderComponent mesh))
				{
					var color = handData[0].influence == 1.0f && handData[1].influence == 1.0f ? Color.green : Color.red;
					mesh.DrawWireMesh(hipPosition.ComposeMatrix(hipRotation), color);
				}

				if (newton.entity.world is World world)
				{
					// A positive influence attaches to the Hips bone and zero falls back to
					// NewtonTracker. Weight is 1, and the vertical influence is levelTrust.
					world.DoNewtonTrackerAttachment(newton.guid, influence > 0.0f ? HumanBodyBone.Hips : HumanBodyBone.NewtonTracker, hipPosition, hipRotation, 1.0f, influence, influenceVertical);
				}
			}
			else
			{
				// Heading estimated from both gloves, converted from coil space into world space.
				Vector3 forward = emf.TransformVector(SmartGlovesNewtonRelations.EstimateHandSpaceForward(handData[0].glove, handData[1].glove));

				// LookRotation with an up vector of UnitY has no defined heading when forward is
				// straight up, so that exact case is replaced with UnitZ.
				if (forward.Y == 1.0f)
					forward = Vector3.UnitZ;

				// The midpoint of the two sensor elbow positions is the reference for both the hip
				// offset and the crouch amount.
				Vector3 hipParentRest = (handData[0].elbowPosition + handData[1].elbowPosition) / 2.0f;

				float shoulderHeight = Mathf.Abs(newton.actorProfileComponent.shoulderHeight);
				float totalHeight = Mathf.Abs(newton.actorProfileComponent.totalHeight);
				float elbowHeight = newton.actorProfileComponent.GetElbowHeight();
				float footLength = Mathf.Abs(newton.actorProfileComponent.footLength);
				float topDowntrust = 0;
				// t rises from 0 when the midpoint is at totalHeight toward 1 at shoulderHeight,
				// so the hips are pushed back along forward by up to footLength as the arms drop.
				float inverseLerp = Mathf.InverseLerpSmoothf(totalHeight, shoulderHeight, hipParentRest.Y);

				hipPosition = hipParentRest - (forward * footLength * inverseLerp);

				// 0 when the midpoint is at elbow height and 1 at the floor. For example, with an
				// elbowHeight of 1.0 and a midpoint Y of 0.5, the result is 0.5.
				float crouchFactor = Mathf.InverseLerp(elbowHeight, topDowntrust, hipParentRest.Y);
				NewtonCrouch(newton, crouchFactor);

				// Hip height is read after NewtonCrouch, so it comes from whatever hip position
				// that pose update leaves. The elbow estimate sets only the horizontal position.
				hipPosition.Y = hipTransform.position.Y;
				hipRotation = QuaternionExtensions.LookRotation(forward, Vector3.UnitY);

				hipTransform.position = hipPosition;
				hipTransform.rotation = hipRotation;

				if (constraint.DebugDraw)
					EntitiesGizmo.DrawRay("Hip", hipPosition, hipRotation.MultiplyWithVector(Vector3.UnitZ), Color.cyan);

				// The processor may be null, in which case the hi-pose copy is skipped.
				if (newton.ShowHiPose)
				{
					HumanoidPoseProcessor processor = newton.PoseProcessor;
					processor?.CopyTransformComponentsToHiPose(humanoidComponent, true);
				}
			}
		}

		/// <summary>
		/// Index 0 is always the left hand and index 1 the right. GetEstimatedTracker pairs
		/// handdata[0] with handdata[1] in that order. Sensor and pose fields stay at their
		/// defaults until GetEstimatedTracker runs.
		/// </summary>
		public static HandData[] PrepareHandData(HumanoidComponent humanoid, SmartglovesComponent left, SmartglovesComponent right)
		{
			return new[] {
				new HandData() {
					glove = left,
					handTransform = humanoid.GetBoneEntity(HumanBodyBone.LeftHand).transform,
					elbowTransform = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerArm).transform,
					shoulderTranform = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform,
				},
				new HandData() {
					glove = right,
					handTransform = humanoid.GetBoneEntity(HumanBodyBone.RightHand).transform,
					elbowTransform = humanoid.GetBoneEntity(HumanBodyBone.RightLowerArm).transform,
					shoulderTranform = humanoid.GetBoneEntity(HumanBodyBone.RightUpperArm).transform,
				}
			};
		}

		/// <summary>
		/// Returns the hands' averaged position trust, scaled by how well the sensor hands agree
		/// with the avatar hands. position and rotation receive a hip pose aligned to the sensor
		/// elbows. If fewer than two hands have an arm sensor, the hip bone's current pose is
		/// returned, levelTrust stays 0, and the return value is the unaveraged sum of the hands
		/// that were found.
		/// </summary>
		public static float GetEstimatedTracker(out Vector3 position, out Quaternion rotation, NewtonComponent newton, HandData[] handdata, CoilProComponent emf, bool useBodyPose, out float levelTrust, bool calibrationPose = false, bool debugDraw = false, bool useLocalHandOrientation = false, bool updateLocalHandHeading = false)
		{
			TransformComponent transform = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform;

			Vector3 hipPosition = transform.position;
			Quaternion hipRotation = transform.rotation;
			float influence = 0.0f;

			// mesh may be null; it is only dereferenced with ?. inside the loop.
			transform.entity.TryGetComponent(out MeshColliderComponent mesh);

			int recordedIterations = 0;
			//Calculate influence for the hand data samples
			for (int h = 0; h < handdata.Length; h++)
			{
				ref HandData handSample = ref handdata[h];

				SmartglovesComponent glove = handSample.glove;

				// A hand without an arm sensor keeps its prepared fields, adds nothing to
				// influence and is not counted.
				if (!glove.TryGetArmSensorInWorld(out handSample.CoilArmSensor))
				{
					continue;
				}

				handSample.Online = !handSample.CoilArmSensor.isOffline;

				Vector3 imu_HandPosition, imu_HandPositionForwardDirection;
				glove.GetHandPosition(out imu_HandPosition, out Quaternion imu_HandRotation, out imu_HandPositionForwardDirection);

				Vector3 emfHandPos;
				Quaternion CoilWorldRotation;
				SmartGlovesNewtonRelations.GetEMFPositionAndRotation(handSample.CoilArmSensor, out emfHandPos, out CoilWorldRotation);
				// The hand, elbow and rotation readings are all converted from coil space into
				// world space through the coil component.
				handSample.handPosition = emf.TransformPosition(imu_HandPosition);
				handSample.handRotation = emf.TransformRotation(imu_HandRotation);
				handSample.elbowPosition = emf.TransformPosition(imu_HandPositionForwardDirection);
				handSample.elbowRotation = emf.TransformRotation(CoilWorldRotation);

				if (updateLocalHandHeading || useLocalHandOrientation)
				{
					Entities.Components.LiveInput.MCUSensorComponent sensor = glove.GetMCUComponentForSensorType(6);

					// Realignment needs an online sensor and a RelativeEmfResidual below 12.
					if (updateLocalHandHeading && handSample.Online && handSample.CoilArmSensor.RelativeEmfResidual < 12.0f)
					{
						SmartGlovesNewtonRelations.AlignImuHandToCoilHand(glove, emf, false);
					}

					if (useLocalHandOrientation && !sensor.isOffline)
					{
						// Replaces the coil-derived hand rotation with the world rotation of the
						// glove's type 6 sensor, combined with its bone offset.
						handSample.handRotation = sensor.entityWorldRotation * sensor.boneRotatioOffset;
					}
				}

				var boneForwardVector = Vector3.Normalize(handSample.handTransform.position - handSample.elbowTransform.position);
				var imuForwardVector = Vector3.Normalize(handSample.handPosition - handSample.elbowPosition);


				// Absolute mean Y of the bone forearm direction and the sensor forearm direction.
				// It is 0 for a level forearm and 1 when both point straight up or down.
				handSample.AverageVerticality = Mathf.Abs((boneForwardVector.Y + imuForwardVector.Y) * 0.5f);
				handSample.influence = handSample.CoilArmSensor.Position_Trust;
				influence += handSample.influence;
				recordedIterations++;

				// The hip's offset from the avatar's elbow bone is re-applied from the sensor
				// elbow below.
				Vector3 diff = hipPosition - handSample.elbowTransform.position;

				// For flatter forearms, or during calibration, the offset and the hip rotation are
				// turned by the yaw-only difference between the bone and sensor elbow rotations.
				// Steeper forearms keep the hip rotation as it is.
				if (calibrationPose || handSample.AverageVerticality < 0.70710677f)
				{
					//Align azimuth of T-Pose and IMU
					Quaternion elbowAzimuth = AzimuthRotation.WorldRotation(handSample.elbowTransform.rotation, handSample.elbowRotation);
					elbowAzimuth = AzimuthRotation.Project(elbowAzimuth, Vector3.UnitY);

					handSample.hipRotation = elbowAzimuth * hipRotation;
					handSample.hipPosition = handSample.elbowPosition + elbowAzimuth.MultiplyWithVector(diff);
				}
				else
				{
					handSample.hipRotation = hipRotation;
					handSample.hipPosition = handSample.elbowPosition + diff;
				}

				handSample.distanceToHip = (handSample.hipPosition - hipPosition).Magnitude();

				if (debugDraw)
				{
					if (useBodyPose)
					{
						//Draw a guide to understand where the elbow should be put
						EntitiesGizmo.DrawRay("Hip", handSample.hipPosition, handSample.hipRotation.MultiplyWithVector(Vector3.UnitZ), glove.IsRight ? Color.blue : Color.green);
						mesh?.DrawWireMesh(handSample.hipPosition.ComposeMatrix(handSample.hipRotation), glove.IsRight ? Color.blue : Color.green);
					}
				}

				// Diagnostics are recorded only for readings that are unsaturated, flip-decided
				// and online.
				if ((handSample.CoilArmSensor.IsEMFSaturated == false) && handSample.CoilArmSensor.IsEmfFlipDecided && handSample.CoilArmSensor.isOffline == false)
				{
					emf.RecordDiagnosticsData(glove.guid, emf.TransformPosition(emfHandPos), handSample.CoilArmSensor.RelativeEmfResidual);
				}

			}

			levelTrust = 0;

			// Both hands are needed to form the pairs that RotateAndTranslateToAlign uses.
			if (recordedIterations == 2)
			{
				influence /= recordedIterations;

				Vector3 hipPositionLocal = hipPosition;
				Quaternion hipRotationLocal = hipRotation;
				// The elbow-aligned pose goes into copies and becomes the final result. The
				// hand-aligned pose below is written into hipPosition only to measure
				// disagreement, and is overwritten afterwards.
				RotateAndTranslateToAlign(ref hipPositionLocal, ref hipRotationLocal,
					handdata[0].elbowPosition,
					handdata[1].elbowPosition,
					handdata[0].elbowTransform.position,
					handdata[1].elbowTransform.position);

				RotateAndTranslateToAlign(ref hipPosition, ref hipRotation,
					handdata[0].handPosition,
					handdata[1].handPosition,
					handdata[0].handTransform.position,
					handdata[1].handTransform.position);

				// hipPosition.Y cancels out of the difference. What remains is (left sensor Y −
				// left bone Y) − (right sensor Y − right bone Y). For example, offsets of +0.10
				// and +0.05 give 0.05.
				float avatarVerticalHandDistance = hipPosition.Y - handdata[0].handTransform.position.Y + handdata[0].handPosition.Y;
				float emfVerticalHandDistance = hipPosition.Y - handdata[1].handTransform.position.Y + handdata[1].handPosition.Y;
				float verticalEmfDifference = Mathf.Abs(avatarVerticalHandDistance - emfVerticalHandDistance);

				//We want to avoid as much as possible what the skeleton handTransform (source) depicts, as that is not what we want to input data to.
				float minimumLength = Vector3.Distance(hipPosition, hipPositionLocal);
				float chosenDistance = Mathf.Max(verticalEmfDifference, minimumLength);
				// Trust is 1 at a distance of 0.01 or less and falls to 0 at 0.25. For example,
				// 0.13 gives 0.5, and squaring it multiplies influence by 0.25.
				float alignmentTrust = Mathf.InverseLerp(0.25f, 0.01f, chosenDistance);

				if (calibrationPose == false)
					influence *= alignmentTrust * alignmentTrust;

				float distanceToPose = Mathf.Max(
					SmartsuitProNewtonRelations.HandDistanceToCalibrationPose(newton, true),
					SmartsuitProNewtonRelations.HandDistanceToCalibrationPose(newton, false)
					);

				// 1 when the worse hand is within 0.1 of the calibration pose, falling to 0 at
				// 0.5.
				levelTrust = Mathf.InverseLerp(0.5f, 0.1f, distanceToPose);

				hipPosition = hipPositionLocal;
				hipRotation = hipRotationLocal;

				// Uses a non-short-circuit &, which gives the same result as && for these two
				// bools.
				if ((debugDraw & calibrationPose))
				{
					mesh = transform.entity.GetComponent<MeshColliderComponent>();
					if (mesh != null)
					{
						// Red at zero influence. As influence rises, the colour blends toward
						// cyan, which itself shifts toward white as levelTrust rises.
						mesh.DrawWireMesh(hipPosition.ComposeMatrix(hipRotation), Color.Lerp(Color.red, Color.Lerp(Color.cyan, Color.white, levelTrust), influence));
					}
				}
			}

			position = hipPosition;
			rotation = hipRotation;

			return influence;
		}

		/// <summary>
		/// Leaves values below clampValue − feather unchanged and returns clampValue above
		/// clampValue + feather. Between them it blends, meeting both ends continuously. For
		/// example, clampValue 0.7 and feather 0.1 give min 0.6, x 0.1 and rangef 0.5. The inner
		/// lerp gives 0.075 and the outer lerp 0.078125, so the result is 0.678125.
		/// </summary>
		public static float SmoothClamp(float value, float clampValue, float feather)
		{
			float min = clampValue - feather;

			if (value < min)
				return value;

			float max = clampValue + feather;

			if (value > max)
				return clampValue;

			float x = value - min;
			float cv = clampValue - min;

			float range = max - min;
			float rangef = 1 / range * x;

			return min + Mathf.Lerp(Mathf.Lerp(x, cv * rangef, rangef), cv, rangef * rangef * rangef);
		}

		/// <summary>
		/// Keeps the direction from origin and passes only the length through SmoothClamp.
		/// </summary>
		private static Vector3 SmoothDistanceClamp(Vector3 position, Vector3 origin, float distance, float feather)
		{
			Vector3 posdiff = position - origin;

			float smoothedClampValue = SmoothClamp(posdiff.Magnitude(), distance, feather);

			return origin + posdiff.ClampMagnitude(smoothedClampValue);
		}

		/// <summary>
		/// Hard version: the length from origin is capped at exactly distance.
		/// </summary>
		private static Vector3 DistanceClamp(Vector3 position, Vector3 origin, float distance)
		{
			Vector3 posdiff = position - origin;

			return origin + posdiff.ClampMagnitude(distance);
		}

		/// <summary>
		/// amount scales all three crouch angles linearly. 0 gives zero angles and 1 gives −130,
		/// 160 and −80.
		/// </summary>
		private static void NewtonCrouch(NewtonComponent newton, float amount)
		{
			var pose = new BalancedNewton.BalancedPose(BalancedNewtonPose.Crouch)
			{
				spineBack = -130f * amount,
				shinRotation = 160f * amount,
				thighBack = -80f * amount
			};

			BalancedNewton.UpdateBalancedPose(newton, ref pose, false);
		}

		/// <summary>
		/// Moves rootPoint so that the midpoint of the root pair lands on the midpoint of the
		/// target pair, turning it by the yaw between the two pairs' horizontal directions. The
		/// vertical offset from the pivot is kept, so height shifts by the difference between the
		/// two midpoints.
		/// </summary>
		private static void RotateAndTranslateToAlign(ref Vector3 rootPoint, ref Quaternion rootRotation, Vector3 primaryTargetPoint, Vector3 secondaryTargetPoint, Vector3 primaryRootPoint, Vector3 secondaryRootPoint)
		{
			Vector3 targetvector = secondaryTargetPoint - primaryTargetPoint;
			Vector3 rootvector = secondaryRootPoint - primaryRootPoint;

			Vector3 pivotPoint = primaryTargetPoint + targetvector * 0.5f;
			Vector3 pivotRoot = primaryRootPoint + rootvector * 0.5f;

			Vector3 positionDifference = rootPoint - pivotRoot;

			targetvector.Y = 0;
			rootvector.Y = 0;
			Quaternion azimuth = Vector3Extensions.FromToRotation(rootvector, targetvector);

			// Shorter of the two horizontal spans. Below 0.2 no yaw is applied, and above 0.4 the
			// full yaw is applied. For example, a span of 0.3 applies half the rotation.
			float distance = (float)Math.Sqrt(Mathf.Min(new Vector2(targetvector.X, targetvector.Z).LengthSquared(), new Vector2(rootvector.X, rootvector.Z).LengthSquared()));
			float close = Mathf.InverseLerp(0.2f, 0.4f, distance);
			azimuth = Quaternion.Slerp(Quaternion.Identity, azimuth, close);
			Vector3 newPosition = pivotPoint + azimuth.MultiplyWithVector(positionDifference);

			Quaternion newRotation = azimuth * rootRotation;
			rootPoint = newPosition;
			rootRotation = newRotation;
		}

		/// <summary>
		/// Rotates the elbow and hand bones toward the sensor values, then solves IK when the
		/// kinematic model is in a rig mode. With a body pose, the strength depends on how close
		/// the hip bone already is to the estimated hips.
		/// </summary>
		private static void IKPoseHands(NewtonComponent newton, Vector3 estimatedHips, HandData[] data, bool useBodyPose = true)
		{
			HumanoidComponent humanoidComponent = newton.humanoidComponent;

			TransformComponent transformComponent = humanoidComponent.hip.entity.transform;
			TransformComponent headTransform = humanoidComponent.head.entity.transform;
			TransformComponent neckTransform = humanoidComponent.neck.entity.transform;
			TransformComponent chestTransform = humanoidComponent.chest.entity.transform;

			// The head's world rotation is captured before any arm change and restored at the end,
			// with the neck set halfway between chest and head.
			Quaternion headRotation = headTransform.rotation;

			float physicalTrust = 1.0f;

			if (useBodyPose)
			{
				float hipWidth = Mathf.Abs(newton.actorProfileComponent.hipWidth);
				Vector3 diff = transformComponent.position - estimatedHips;
				diff.Y *= 0.33f;
				// Vertical gaps count for a third. The weight is 1 within hipWidth and 0 beyond
				// twice that. For example, with a hipWidth of 0.3, a gap of 0.45 gives 0.5 before
				// Smooth01.
				physicalTrust = Mathf.Smooth01(Mathf.InverseLerp(hipWidth * 2.0f, hipWidth, diff.Length()));

				if (physicalTrust == 0.0f)
					return;
			}

			for (int h = 0; h < data.Length; h++)
			{
				ref HandData dataSample = ref data[h];

				// Without a body pose, the sensor rotations are applied in full.
				dataSample.ikWeight = useBodyPose ? Mathf.Smooth01(dataSample.influence) * physicalTrust : 1;
				dataSample.elbowTransform.rotation = Quaternion.Lerp(dataSample.elbowTransform.rotation, dataSample.elbowRotation, dataSample.ikWeight);
				dataSample.handTransform.rotation = Quaternion.Lerp(dataSample.handTransform.rotation, dataSample.handRotation, dataSample.ikWeight);
			}

			//If everything cuts off, we must stop here
			if (data[0].ikWeight == 0.0f && data[1].ikWeight == 0.0f)
				return;

			// The kinematic model is created on first use.
			KinematicModelComponent kinematicModel = newton.GetOrAddIfNotExistKinematicModel();

			// Only the three rig-related inputs set targets and solve. Any other input goes
			// straight to ApplyTransformations.
			switch (kinematicModel.ExtractKinematicModelInput(out _))
			{
				case KinematicModelInput.CONTROL_RIG:
				case KinematicModelInput.TRANSIT_SKEL_TO_RIG:
				case KinematicModelInput.TRANSIT_RIG_TO_SKEL:
					{
						kinematicModel.SnapRigToSkeleton();

						float armLength = newton.actorProfileComponent.GetArmLength();
						float handLength = Mathf.Abs(newton.actorProfileComponent.HandLength);
						// Used with a feather of handLength around the shoulder. Reach eases in
						// from armLength − handLength/2 and is capped at armLength + handLength/2.
						float handFeatherLength = armLength + (handLength / 2.0f);
						float defensiveMaximumHandDistance = MAXIMUM_IK_DISTANCE;

						//Estimate hand position targets
						foreach (HandData dataSample in data)
						{
							// Target moves from the current hand bone toward the sensor hand by
							// ikWeight.
							Vector3 handResult = Vector3.Lerp(dataSample.handTransform.position, dataSample.handPosition, dataSample.ikWeight);

							if (!useBodyPose)
							{
								// Without a body pose, the elbow gets its own target and the hand
								// target is not clamped.
								kinematicModel.SetTargetPosition(dataSample.elbowTransform, dataSample.elbowPosition);
							}
							else
							{
								Vector3 shoulderPosition = dataSample.shoulderTranform.position;

								// The hard 0.5 cap relative to the hand bone comes first, then the
								// soft reach limit around the shoulder.
								handResult = DistanceClamp(handResult, dataSample.handTransform.position, defensiveMaximumHandDistance);
								handResult = SmoothDistanceClamp(handResult, shoulderPosition, handFeatherLength, handLength);

								// The pre-aim point lies partway toward the target, using +X for
								// the right hand and −X for the left.
								kinematicModel.SetPreAimChain(
									dataSample.handTransform,
									Vector3.Lerp(dataSample.handTransform.position, handResult, IK_PRE_PUSH_PULL_WEIGHT),
									dataSample.glove.IsRight ? Vector3.UnitX : -Vector3.UnitX
								);
							}

							kinematicModel.SetTargetPositionAndRotation(dataSample.handTransform, handResult, dataSample.handRotation);
						}

						TransformComponent leftFoot = humanoidComponent.leftfoot.entity.transform;
						TransformComponent rightFoot = humanoidComponent.rightfoot.entity.transform;

						//All foot targets for neutral position. Feet are not tracked.
						kinematicModel.SetTargetPositionAndRotation(leftFoot, leftFoot.position, leftFoot.GetWorldRotation());
						// Both feet are pinned to their current pose so the solve does not move
						// them.
						kinematicModel.SetTargetPositionAndRotation(rightFoot, rightFoot.position, rightFoot.GetWorldRotation());

						kinematicModel.Solve();
						break;
					}
			}
			kinematicModel.ApplyTransformations();

			neckTransform.rotation = Quaternion.Lerp(chestTransform.rotation, headRotation, 0.5f);
			headTransform.rotation = headRotation;
		}

		/// <summary>
		/// Resets the humanoid to its reference pose unless the rig body is being shown.
		/// </summary>
		public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
		{
			NewtonComponent newton = constrainedComponent.GetReferencedComponent(animatables);

			if (newton != null)
			{
				//Fallback to the reference pose if not using a body pose
				if (!newton.GetShowNewtonBody())
					newton.humanoidComponent.ApplyPose(newton.humanoidComponent.referencePose);
			}
		}
	}
}
