/*
 * Defines a fixed, process-wide table of human body parts, each an ordered chain of bones. There
 * are eight required parts for the hips, spine, neck, head, arms and legs, and ten optional finger
 * chains. Two static lookups scan this table in order to find the part that lists a given bone.
 * The table and each part's rules list are shared by every caller, so a change to them is seen
 * everywhere.
 */
using EntityTypes.Animation;

using System.Collections.Generic;

namespace Entities.Character.Humanoid
{
    /// <summary>
    /// Defines the skeletal structure of a humanoid character.
    /// <see cref="ICharacterMap"/> for more details about characters.
    /// </summary>
    public class HumanoidCharacterMapping
	{
		/// <summary>
		/// Status texts for three cases: required bones missing, the reference pose needing an
		/// update, and ready.
		/// </summary>
		private const string STATUS_BONES_NOT_ASSIGNED = "Required Bones Are Not Assigned";
		private const string STATUS_REF_POSE_NOT_SET = "Please Update The Reference Pose";
		private const string STATUS_READY = "Ready";

		/// <summary>
		/// Each part lists its bones in chain order, so GetFirstElement and GetLastElement return
		/// the chain ends. Neck belongs to the SPINE chain, while UpperNeck alone forms the NECK
		/// part. Thumbs have three bones, starting at the metacarpal, and the other fingers have
		/// four, ending at a Tip bone.
		/// </summary>
		public static readonly List<HumanBodyPart> bodyParts = new List<HumanBodyPart>{
			new HumanBodyPart(HumanBodyPartIndex.HIPS, new List<HumanBodyBone>
			{
				HumanBodyBone.Hips
			}),
			new HumanBodyPart(HumanBodyPartIndex.SPINE, new List<HumanBodyBone>
			{
				HumanBodyBone.Spine,
				HumanBodyBone.Chest,
                HumanBodyBone.UpperChest,
				HumanBodyBone.Neck
			}),
			new HumanBodyPart(HumanBodyPartIndex.NECK, new List<HumanBodyBone>
			{
				HumanBodyBone.UpperNeck
			}),
			new HumanBodyPart(HumanBodyPartIndex.HEAD, new List<HumanBodyBone>
			{
				HumanBodyBone.Head
			}),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHAND, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftShoulder,
				HumanBodyBone.LeftUpperArm,
				HumanBodyBone.LeftLowerArm,
				HumanBodyBone.LeftHand
			}),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHAND, new List<HumanBodyBone>
			{
				HumanBodyBone.RightShoulder,
				HumanBodyBone.RightUpperArm,
				HumanBodyBone.RightLowerArm,
				HumanBodyBone.RightHand
			}),
			new HumanBodyPart(HumanBodyPartIndex.LEFTLEG, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftUpperLeg,
				HumanBodyBone.LeftLowerLeg,
				HumanBodyBone.LeftFoot,
				HumanBodyBone.LeftToes
			}),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTLEG, new List<HumanBodyBone>
			{
				HumanBodyBone.RightUpperLeg,
				HumanBodyBone.RightLowerLeg,
				HumanBodyBone.RightFoot,
				HumanBodyBone.RightToes
			}),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHANDTHUMB
			, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftThumbMetacarpal,
				HumanBodyBone.LeftThumbProximal,
				HumanBodyBone.LeftThumbDistal
			}, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHANDINDEX
			, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftIndexProximal,
				HumanBodyBone.LeftIndexIntermediate,
				HumanBodyBone.LeftIndexDistal,
                HumanBodyBone.LeftIndexTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHANDMIDDLE
			, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftMiddleProximal,
				HumanBodyBone.LeftMiddleIntermediate,
				HumanBodyBone.LeftMiddleDistal,
                HumanBodyBone.LeftMiddleTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHANDRING
			, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftRingProximal,
				HumanBodyBone.LeftRingIntermediate,
				HumanBodyBone.LeftRingDistal,
                HumanBodyBone.LeftRingTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.LEFTHANDPINKY
			, new List<HumanBodyBone>
			{
				HumanBodyBone.LeftLittleProximal,
				HumanBodyBone.LeftLittleIntermediate,
				HumanBodyBone.LeftLittleDistal,
                HumanBodyBone.LeftLittleTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDTHUMB
			, new List<HumanBodyBone>
			{
				HumanBodyBone.RightThumbMetacarpal,
				HumanBodyBone.RightThumbProximal,
				HumanBodyBone.RightThumbDistal
			}, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDINDEX
			, new List<HumanBodyBone>
			{
				HumanBodyBone.RightIndexProximal,
				HumanBodyBone.RightIndexIntermediate,
				HumanBodyBone.RightIndexDistal,
                HumanBodyBone.RightIndexTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDMIDDLE
			, new List<HumanBodyBone>
			{
				HumanBodyBone.RightMiddleProximal,
				HumanBodyBone.RightMiddleIntermediate,
				HumanBodyBone.RightMiddleDistal,
                HumanBodyBone.RightMiddleTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDRING
			, new List<HumanBodyBone>
			{
				HumanBodyBone.RightRingProximal,
				HumanBodyBone.RightRingIntermediate,
				HumanBodyBone.RightRingDistal,
                HumanBodyBone.RightRingTip
            }, optional: true),
			new HumanBodyPart(HumanBodyPartIndex.RIGHTHANDPINKY
			, new List<HumanBodyBone>
			{
				HumanBodyBone.RightLittleProximal,
				HumanBodyBone.RightLittleIntermediate,
				HumanBodyBone.RightLittleDistal,
                HumanBodyBone.RightLittleTip
            }, optional: true)
		};

		/// <summary>
		/// Scans the parts in table order and returns the index of the first part whose chain
		/// contains the bone, for example LeftIndexTip gives LEFTHANDINDEX. Any bone not in the
		/// table, including NONE, gives NONE.
		/// </summary>
		public static HumanBodyPartIndex GetBoneBodyPartIndex(HumanBodyBone bone)
		{
			foreach (var bodyPart in bodyParts)
			{
				int i = bodyPart.nodes.FindIndex(e =>
				{
					return e == bone;
				});

				if (i >= 0)
				{
					return bodyPart.bodyPart;
				}
			}

			return HumanBodyPartIndex.NONE;
		}

		/// <summary>
		/// Uses the same ordered search but returns the shared part instance itself, or null when
		/// no part lists the bone.
		/// </summary>
		public static HumanBodyPart GetBodyPart(HumanBodyBone bone)
		{
			foreach (var bodyPart in bodyParts)
			{
				int i = bodyPart.nodes.FindIndex(e =>
				{
					return e == bone;
				});

				if (i >= 0)
				{
					return bodyPart;
				}
			}

			return null;
		}

	}
}
