/*
 * Supplies a fixed bone-name table for skeletons whose joints carry a CC_Base_ prefix.
 * BaseDirectCharacterRepresentation.GetNewView uses it to find each humanoid bone among the
 * entities of a hierarchy that have no mesh. GetNewView first looks up the Hips name to locate the
 * pelvis and any namespace text in front of it. It then puts that namespace before every other
 * name here and compares the result with entity names. The table is static, so one map is shared
 * by every instance of this representation.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	public class AccuRigCharacterRepresentation : BaseDirectCharacterRepresentation
	{
		/// <summary>
		/// Exact matching is case-insensitive equality, so an entity named cc_base_l_hand still
		/// maps to LeftHand while CC_Base_L_Hand_End does not. The second case matters: under
		/// Contains it would also match LeftHand, and GetNewView marks a view invalid when a bone
		/// is matched twice. If the pelvis is found as Rig_CC_Base_Hip, every lookup becomes Rig_
		/// plus the name here.
		/// </summary>
		private static HumanoidCharacterBoneMap characterBoneMap =
			new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
				new Dictionary<HumanBodyBone, string>()
				{
					{HumanBodyBone.Hips, "CC_Base_Hip"},
					{HumanBodyBone.LowerBack, "CC_Base_Waist"},
					{HumanBodyBone.Spine, "CC_Base_Spine01"},
					{HumanBodyBone.UpperChest, "CC_Base_Spine02"},
					{HumanBodyBone.Neck, "CC_Base_NeckTwist01"},
					{HumanBodyBone.Head, "CC_Base_Head"},
					{HumanBodyBone.LeftShoulder, "CC_Base_L_Clavicle"},
					{HumanBodyBone.LeftUpperArm, "CC_Base_L_Upperarm"},
					{HumanBodyBone.LeftLowerArm, "CC_Base_L_Forearm"},
					{HumanBodyBone.LeftHand, "CC_Base_L_Hand"},
					{HumanBodyBone.RightShoulder, "CC_Base_R_Clavicle"},
					{HumanBodyBone.RightUpperArm, "CC_Base_R_Upperarm"},
					{HumanBodyBone.RightLowerArm, "CC_Base_R_Forearm"},
					{HumanBodyBone.RightHand, "CC_Base_R_Hand"},
					{HumanBodyBone.LeftUpperLeg, "CC_Base_L_Thigh"},
					{HumanBodyBone.LeftLowerLeg, "CC_Base_L_Calf"},
					{HumanBodyBone.LeftFoot, "CC_Base_L_Foot"},
					{HumanBodyBone.LeftToes, "CC_Base_L_ToeBase"},
					{HumanBodyBone.RightUpperLeg, "CC_Base_R_Thigh"},
					{HumanBodyBone.RightLowerLeg, "CC_Base_R_Calf"},
					{HumanBodyBone.RightFoot, "CC_Base_R_Foot"},
					{HumanBodyBone.RightToes, "CC_Base_R_ToeBase"},
					{HumanBodyBone.Left_Thumb_Proximal, "CC_Base_L_Thumb1"},
					{HumanBodyBone.Left_Thumb_Intermediate, "CC_Base_L_Thumb2"},
					{HumanBodyBone.Left_Thumb_Distal, "CC_Base_L_Thumb3"},
					{HumanBodyBone.Left_Index_Intermediate, "CC_Base_L_Index1"},
					{HumanBodyBone.Left_Index_Medial, "CC_Base_L_Index2"},
					{HumanBodyBone.Left_Index_Distal, "CC_Base_L_Index3"},
					{HumanBodyBone.Left_Middle_Intermediate, "CC_Base_L_Mid1"},
					{HumanBodyBone.Left_Middle_Medial, "CC_Base_L_Mid2"},
					{HumanBodyBone.Left_Middle_Distal, "CC_Base_L_Mid3"},
					{HumanBodyBone.Left_Ring_Intermediate, "CC_Base_L_Ring1"},
					{HumanBodyBone.Left_Ring_Medial, "CC_Base_L_Ring2"},
					{HumanBodyBone.Left_Ring_Distal, "CC_Base_L_Ring3"},
					{HumanBodyBone.Left_Little_Intermediate, "CC_Base_L_Pinky1"},
					{HumanBodyBone.Left_Little_Medial, "CC_Base_L_Pinky2"},
					{HumanBodyBone.Left_Little_Distal, "CC_Base_L_Pinky3"},
					{HumanBodyBone.Right_Thumb_Proximal, "CC_Base_R_Thumb1"},
					{HumanBodyBone.Right_Thumb_Intermediate, "CC_Base_R_Thumb2"},
					{HumanBodyBone.Right_Thumb_Distal, "CC_Base_R_Thumb3"},
					{HumanBodyBone.Right_Index_Intermediate, "CC_Base_R_Index1"},
					{HumanBodyBone.Right_Index_Medial, "CC_Base_R_Index2"},
					{HumanBodyBone.Right_Index_Distal, "CC_Base_R_Index3"},
					{HumanBodyBone.Right_Middle_Intermediate, "CC_Base_R_Mid1"},
					{HumanBodyBone.Right_Middle_Medial, "CC_Base_R_Mid2"},
					{HumanBodyBone.Right_Middle_Distal, "CC_Base_R_Mid3"},
					{HumanBodyBone.Right_Ring_Intermediate, "CC_Base_R_Ring1"},
					{HumanBodyBone.Right_Ring_Medial, "CC_Base_R_Ring2"},
					{HumanBodyBone.Right_Ring_Distal, "CC_Base_R_Ring3"},
					{HumanBodyBone.Right_Little_Intermediate, "CC_Base_R_Pinky1"},
					{HumanBodyBone.Right_Little_Medial, "CC_Base_R_Pinky2"},
					{HumanBodyBone.Right_Little_Distal, "CC_Base_R_Pinky3"},
					{HumanBodyBone.Left_UpperArm_Upper, "CC_Base_L_UpperarmTwist01"},
					{HumanBodyBone.Left_LowerArm_Upper, "CC_Base_L_ForearmTwist01"},
					{HumanBodyBone.Right_UpperArm_Upper, "CC_Base_R_UpperarmTwist01"},
					{HumanBodyBone.Right_LowerArm_Upper, "CC_Base_R_ForearmTwist01"},
					{HumanBodyBone.Left_UpperLeg_Upper, "CC_Base_L_ThighTwist01"},
					{HumanBodyBone.Left_LowerLeg_Upper, "CC_Base_L_CalfTwist01"},
					{HumanBodyBone.Right_UpperLeg_Upper, "CC_Base_R_ThighTwist01"},
					{HumanBodyBone.Right_LowerLeg_Upper, "CC_Base_R_CalfTwist01"}
				});

		/// <summary>
		/// The table has no Chest entry, and each finger starts at Intermediate while the thumbs
		/// start at Proximal. Spine02 fills UpperChest and NeckTwist01 fills Neck. Each Twist01
		/// joint fills the matching _Upper slot of its limb.
		/// </summary>
		protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap()
		{
			// Returns the same static instance on every call, so views built for different
			// characters all read one shared table.
			return characterBoneMap;
		}
	}
}
