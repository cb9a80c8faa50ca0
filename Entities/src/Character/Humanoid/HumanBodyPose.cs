/*
 * Holds a snapshot of a humanoid skeleton pose: one model-space rotation per mapped bone, local
 * rotations for a small block of roll bones, the hip position, a hip offset and a total height.
 * The snapshot is filled either from the humanoid's own bone entities or from a second skeleton
 * hierarchy whose entities are matched to the humanoid's bones by name. Both fill paths clear the
 * arrays to identity first, so unmapped bones read as identity. Instances are serialized with
 * MessagePack. After loading, OnDeserialize pads a short rotation array, and the pose can then be
 * compared, copied or made relative to another pose.
 */
using System;
using System.Numerics;

using MessagePack;
using Entities.Components;
using Entities.Enumerators;
using Entities.Abstractions.Helper;
using EntityTypes.Animation;
using EntityMathematics.Extensions;

using Serilog;

namespace Entities.Character.Humanoid
{
	[MessagePackObject()]
	public class HumanBodyPose : IDeserializerHandler
	{
		/// <summary>
		/// Roll slot i holds the bone whose enum value is BONES_BASE_COUNT + i, so the slots cover
		/// enum values 61 to 68; IsIdentity only inspects bones below this value.
		/// </summary>
		public const int BONES_BASE_COUNT = 61;
		public const int BONES_ROLL_COUNT = 8; // Rounded to the next power of 2 (root, pelvis special case) + sternum, clavicles, spine (x2), neck (x2)

		[IgnoreMember]
		readonly ILogger _logger;

		[Key("totalHeight")]
		public float TotalHeight { get; private set; }

		[Key("hipPosition")]
		public Vector3 HipPosition { get; internal set; } = Vector3.Zero;

		[Key("hipOffset")]
		public Vector3 HipOffset { get; private set; } = Vector3.Zero;

		/// <summary>
		/// Indexed by (int)HumanBodyBone and holds modelRotation values; Clear sizes it to LastBone
		/// entries.
		/// </summary>
		[Key("rotations")]
		private Quaternion[] _rotations;

		/// <summary>
		/// Holds localRotation values, not model rotations, with BONES_ROLL_COUNT slots addressed
		/// as described at BONES_BASE_COUNT.
		/// </summary>
		[Key("rollRotations")]
		private Quaternion[] _rollRotations;

		public HumanBodyPose()
		{
			_logger = Logger.GetLogger<HumanBodyPose>();
			Clear();
		}

		/// <summary>
		/// Stores the caller's array reference, so later writes through this pose change that
		/// array; roll rotations stay null, which GetRollLocalRotation answers with identity.
		/// </summary>
		internal HumanBodyPose(Quaternion[] rotations)
		{
			_rotations = rotations;
		}

		public void InitializeFromHumanoid(HumanoidComponent component)
		{
			var skeletonHips = component.GetBoneEntity(HumanBodyBone.Hips)?.transform;
			var skeletonRoot = skeletonHips?.root.transform;
			var skeletonHead = component.GetBoneEntity(HumanBodyBone.Head)?.transform;

			// The warning path returns before Clear, so a pose that was filled earlier keeps its
			// previous values.
			if (skeletonHips == null || skeletonRoot == null)
			{//Minimal mapping
				_logger.Warning($"The minimal mapping in {component.Name} for HumanBodyPose is missing!");
				return;
			}

			Clear();

			HipPosition = skeletonHips.modelPosition;
			// With no head mapped, height falls back to the hip height, for example 0.95 when the
			// hips sit at Y = 0.95.
			TotalHeight = skeletonHead?.modelPosition.Y ?? HipPosition.Y;

			foreach (var pair in component.entitybones)
			{
				if (pair.Value != null && pair.Value.entity != null)
				{
					_rotations[(int)pair.Key] = pair.Value.entity.transform.modelRotation;
				}
			}

			var leftHip = component.GetBoneEntity(HumanBodyBone.LeftUpperLeg)?.transform;
			var rightHip = component.GetBoneEntity(HumanBodyBone.RightUpperLeg)?.transform;

			// Runs after the rotation loop. The offset is only set when both upper legs exist;
			// otherwise HipOffset keeps its previous value, because Clear does not reset it.
			InitializeHipOffset(leftHip, rightHip, skeletonHips);
			InitializeRollRotations(component);
		}

		public void RecalculateTotalHeight(HumanoidComponent component)
		{
			var skeletonHead = component.GetBoneEntity(HumanBodyBone.Head)?.transform;
			if (skeletonHead != null)
			{
				TotalHeight = skeletonHead.modelPosition.Y;
			}
		}

		public void InitializeRollRotations(HumanoidComponent component)
		{
			// The array is reused when it already has the right length; any slot whose bone has no
			// entity is written as identity.
			if (_rollRotations == null || _rollRotations.Length != BONES_ROLL_COUNT)
				_rollRotations = new Quaternion[BONES_ROLL_COUNT];

			for (int i = 0; i < BONES_ROLL_COUNT; i++)
			{
				var bone = BONES_BASE_COUNT + i;
				var entity = component.GetBoneEntity((HumanBodyBone)bone)?.transform;

				_rollRotations[i] = entity != null ? entity.localRotation : Quaternion.Identity;
			}
		}

		public void InitializeRollRotations(HumanoidComponent component, Entity skeletonRoot)
		{
			if (_rollRotations == null || _rollRotations.Length != BONES_ROLL_COUNT)
				_rollRotations = new Quaternion[BONES_ROLL_COUNT];

			for (int i = 0; i < BONES_ROLL_COUNT; i++)
			{
				var bone = BONES_BASE_COUNT + i;
				// The roll bone is looked up by name inside skeletonRoot's hierarchy rather than
				// taken from the humanoid itself.
				var entity = FindCorrEntity(component.GetBoneEntity((HumanBodyBone)bone), skeletonRoot)?.transform;

				_rollRotations[i] = entity != null ? entity.localRotation : Quaternion.Identity;
			}
		}

		public void InitializeFromSkeletonPose(HumanoidComponent component, Entity skeletonPoseRoot)
		{
			// FindCorrEntity walks the whole pose hierarchy on every call, so this method performs
			// one walk per mapped bone, plus walks for the hips, head, legs and each roll slot.
			var skeletonRoot = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.Hips), skeletonPoseRoot)?.transform;
			var skeletonParentRoot = skeletonRoot?.root.transform;
			var skeletonHead = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.Head), skeletonPoseRoot)?.transform;

			if (skeletonRoot == null || skeletonParentRoot == null)
			{//Minimal mapping
				_logger.Warning($"The minimal mapping in {component.Name} for HumanBodyPose is missing!");
				return;
			}

			Clear();

			HipPosition = skeletonRoot.modelPosition;
			TotalHeight = skeletonHead?.modelPosition.Y ?? HipPosition.Y;

			foreach (var pair in component.entitybones)
			{
				if (pair.Value != null && pair.Value.entity != null)
				{
					// A bone with no same-named entity in the pose hierarchy keeps the identity
					// rotation set by Clear.
					var foundEntity = FindCorrEntity(pair.Value.entity, skeletonPoseRoot);
					if (foundEntity != null)
					{
						_rotations[(int)pair.Key] = foundEntity.transform.modelRotation;
					}
				}
			}

			var leftHip = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.LeftUpperLeg), skeletonPoseRoot)?.transform;
			var rightHip = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.RightUpperLeg), skeletonPoseRoot)?.transform;

			InitializeHipOffset(leftHip, rightHip, skeletonRoot);
			InitializeRollRotations(component, skeletonPoseRoot);
		}

		/// <summary>
		/// Gets the rotation of a bone
		/// </summary>
		/// <param name="bone">The bone from which to calculate the rotation</param>
		/// <param name="isLocal">If true, the rotations will returned in local space, otherwise, will return in global space.</param>
		public Quaternion GetRotation(HumanBodyBone bone, bool isLocal = false)
		{
			// NONE returns identity before any array index is taken.
			if (bone == HumanBodyBone.NONE)
			{
				return Quaternion.Identity;
			}

			if (!isLocal)
			{
				return _rotations[(int)bone];
			}

			// A bone whose parent is NONE has an identity parent rotation, so its local rotation
			// equals its stored global one.
			var parentBone = bone.GetParentBone();
			var parentRotation = parentBone == HumanBodyBone.NONE ? Quaternion.Identity : (_rotations[(int)parentBone]);
			return parentRotation.Invert() * _rotations[(int)bone];
		}

		/// <summary>
		/// Gets the 'Roll' local rotation of a bone (The rotation aplied by the 'RollBone' component)
		/// </summary>
		public Quaternion GetRollLocalRotation(HumanBodyBone bone)
		{
			// Example: enum value 63 gives slot 2. Values below 61 or from 69 upward, or a null
			// roll array, give identity.
			int id = (int)bone - (int)BONES_BASE_COUNT;

			if (id < 0 || id >= BONES_ROLL_COUNT || _rollRotations == null)
				return Quaternion.Identity;

			return _rollRotations[id];
		}

		#region Public functions

		public virtual bool Equals(HumanBodyPose other)
		{
			// Compares only the per-bone rotations, using AreQuaternionsSimilar; hip position,
			// offset, height and roll rotations do not take part.
			for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
			{
				if (!_rotations[i].AreQuaternionsSimilar(other._rotations[i]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Checks if the pose contains no movements
		/// </summary>
		public bool IsIdentity()
		{
			// A zero hip position counts as an unset pose and returns true at once.
			if (HipPosition == Vector3.Zero)
			{
				return true;
			}

			int unitQuatCount = 0;
			int boneCount = 0;

			for (int i = 0; i < BONES_BASE_COUNT; i++)
			{
				if (_rotations[i].AreQuaternionsSimilar(Quaternion.Identity))
				{
					unitQuatCount += 1;
				}
				boneCount += 1;
			}

			// With 61 base bones, 61 / 3 is 20 in integer division, so 21 or more identity-like
			// rotations make the pose count as identity.
			if (unitQuatCount > boneCount / 3)
			{ //More than a third of the body equals to identity, pose is identity
				return true;
			}

			return false;
		}

		public void CopyFrom(HumanBodyPose other)
		{
			HipOffset = other.HipOffset;
			HipPosition = other.HipPosition;
			TotalHeight = other.TotalHeight;

			// Each array is reallocated only when its length differs from the source's; otherwise
			// the existing array is overwritten, so the two poses never end up sharing the
			// source's arrays.
			if (_rotations == null || _rotations.Length != other._rotations.Length)
			{
				_rotations = new Quaternion[other._rotations.Length];
			}

			Array.Copy(other._rotations, _rotations, other._rotations.Length);

			if (_rollRotations == null || _rollRotations.Length != other._rollRotations.Length)
			{
				_rollRotations = new Quaternion[other._rollRotations.Length];
			}

			Array.Copy(other._rollRotations, _rollRotations, other._rollRotations.Length);
		}

		/// <summary>
		/// Performs inverse multiplication on the body pose components. O.rotation * P.rotation.inverse()
		/// Results may vary if root entity is different.
		/// </summary>
		/// <param name="other">Other pose</param>
		public void CalculateRelativeTo(HumanBodyPose other)
		{
			// Overwrites this pose's rotations in place and leaves other unchanged; both arrays
			// need at least LastBone entries.
			for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
			{
				var invRot = Quaternion.Inverse(other._rotations[i]);
				_rotations[i] = _rotations[i] * invRot;
			}
		}

		public void OnDeserialize()
		{
			int rotationBoneCount = (int)HumanBodyBone.LastBone;

			// Pads an array that was stored with fewer bones. For example, 50 stored entries keep
			// their values and the slots from 50 up to LastBone - 1 become identity. A null array,
			// or the roll array, is left as it is.
			if (_rotations != null && _rotations.Length < rotationBoneCount)
			{
				var oldRotations = _rotations;
				_rotations = new Quaternion[rotationBoneCount];

				for (int i = oldRotations.Length; i < rotationBoneCount; i++)
				{
					_rotations[i] = Quaternion.Identity;
				}

				Array.Copy(oldRotations, _rotations, oldRotations.Length);
			}
		}
		#endregion

		#region Private functions

		private void InitializeHipOffset(TransformComponent lefthip, TransformComponent righthip, TransformComponent hips)
		{
			if (lefthip != null && righthip != null && hips != null)
			{
				// Takes the midpoint of the two upper legs relative to the hips and rotates it
				// into the hips' frame. Example: legs at (0.1, 1, 0) and (-0.1, 1, 0) with hips at
				// (0, 1.05, 0) give (0, -0.05, 0), which is kept unchanged when the hip rotation
				// is identity.
				var avgPosition = ((lefthip.position + righthip.position) * 0.5f) - hips.position;
				HipOffset = hips.rotation.Invert().MultiplyWithVector(avgPosition);
			}
		}

		private void Clear()
		{
			// Resets only the hip position and the two rotation arrays; TotalHeight and HipOffset
			// are set by the initialize methods afterwards.
			HipPosition = Vector3.Zero;
			_rotations = new Quaternion[(int)HumanBodyBone.LastBone];
			for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
			{
				_rotations[i] = Quaternion.Identity;
			}

			_rollRotations = new Quaternion[BONES_ROLL_COUNT];
			for (int i = 0; i < BONES_ROLL_COUNT; i++)
			{
				_rollRotations[i] = Quaternion.Identity;
			}
		}

		/// <summary>
		/// Returns the first entity produced by AllEntitiesInHierarchyEnumerable over poseRoot
		/// whose name equals the given entity's name. Duplicate names resolve to the first one in
		/// enumeration order, and a null entity or no match returns null.
		/// </summary>
		private Entity FindCorrEntity(Entity entity, Entity poseRoot)
		{
			if (entity == null)
				return null;

			var enumerator = new AllEntitiesInHierarchyEnumerable(poseRoot);
			foreach (var child in enumerator)
			{
				if (child.name == entity.name)
				{
					return child;
				}
			}

			return null;
		}
		#endregion
	}
}
