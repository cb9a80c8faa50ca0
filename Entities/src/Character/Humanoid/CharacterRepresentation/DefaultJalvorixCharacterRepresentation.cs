/*
 * Supplies a fixed bone-name table for skeletons with plain names such as Hips, Spine1 and
 * LeftFinger2Proximal. BaseDirectCharacterRepresentation.GetNewView uses it to map humanoid bones
 * onto the entities of a hierarchy that have no mesh. GetNewView takes as the pelvis the first
 * entity with children whose lowercased name contains hips. Any text in front of hips counts as a
 * namespace only when all of that entity's children start with it, and GetNewView then puts it
 * before every name here. The table is static and shared by all instances.
 */
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	public class DefaultJalvorixCharacterRepresentation : BaseDirectCharacterRepresentation
	{
		/// <summary>
		/// Exact, case-insensitive matching keeps an extra joint such as LeftHand_End from also
		/// matching LeftHand. Under Contains that second match would make GetNewView mark the whole
		/// view invalid. With a pelvis named Rig_Hips, the lookups become Rig_LeftArm, Rig_Spine1
		/// and so on.
		/// </summary>
		private static HumanoidCharacterBoneMap characterBoneMap =
			new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
				new Dictionary<HumanBodyBone, string>()
				{
					{HumanBodyBone.Hips, "Hips"},
					{HumanBodyBone.LowerBack, "Spine1"},
					{HumanBodyBone.Spine, "Spine2"},
					{HumanBodyBone.Chest, "Spine3"},
					{HumanBodyBone.UpperChest, "Spine4"},
					{HumanBodyBone.Neck, "Neck"},
					{HumanBodyBone.Head, "Head"},
					{HumanBodyBone.LeftShoulder, "LeftShoulder"},
					{HumanBodyBone.LeftUpperArm, "LeftArm"},
					{HumanBodyBone.LeftLowerArm, "LeftForeArm"},
					{HumanBodyBone.LeftHand, "LeftHand"},
					{HumanBodyBone.RightShoulder, "RightShoulder"},
					{HumanBodyBone.RightUpperArm, "RightArm"},
					{HumanBodyBone.RightLowerArm, "RightForeArm"},
					{HumanBodyBone.RightHand, "RightHand"},
					{HumanBodyBone.LeftUpperLeg, "LeftThigh"},
					{HumanBodyBone.LeftLowerLeg, "LeftShin"},
					{HumanBodyBone.LeftFoot, "LeftFoot"},
					{HumanBodyBone.LeftToes, "LeftToe"},
					{HumanBodyBone.RightUpperLeg, "RightThigh"},
					{HumanBodyBone.RightLowerLeg, "RightShin"},
					{HumanBodyBone.RightFoot, "RightFoot"},
					{HumanBodyBone.RightToes, "RightToe"},
					{HumanBodyBone.Left_Thumb_Proximal, "LeftFinger1Metacarpal"},
					{HumanBodyBone.Left_Thumb_Intermediate, "LeftFinger1Proximal"},
					{HumanBodyBone.Left_Thumb_Distal, "LeftFinger1Distal"},
					{HumanBodyBone.Left_Index_Proximal, "LeftFinger2Metacarpal"},
					{HumanBodyBone.Left_Index_Intermediate, "LeftFinger2Proximal"},
					{HumanBodyBone.Left_Index_Medial, "LeftFinger2Medial"},
					{HumanBodyBone.Left_Index_Distal, "LeftFinger2Distal"},
					{HumanBodyBone.Left_Middle_Proximal, "LeftFinger3Metacarpal"},
					{HumanBodyBone.Left_Middle_Intermediate, "LeftFinger3Proximal"},
					{HumanBodyBone.Left_Middle_Medial, "LeftFinger3Medial"},
					{HumanBodyBone.Left_Middle_Distal, "LeftFinger3Distal"},
					{HumanBodyBone.Left_Ring_Proximal, "LeftFinger4Metacarpal"},
					{HumanBodyBone.Left_Ring_Intermediate, "LeftFinger4Proximal"},
					{HumanBodyBone.Left_Ring_Medial, "LeftFinger4Medial"},
					{HumanBodyBone.Left_Ring_Distal, "LeftFinger4Distal"},
					{HumanBodyBone.Left_Little_Proximal, "LeftFinger5Metacarpal"},
					{HumanBodyBone.Left_Little_Intermediate, "LeftFinger5Proximal"},
					{HumanBodyBone.Left_Little_Medial, "LeftFinger5Medial"},
					{HumanBodyBone.Left_Little_Distal, "LeftFinger5Distal"},
					{HumanBodyBone.Right_Thumb_Proximal, "RightFinger1Metacarpal"},
					{HumanBodyBone.Right_Thumb_Intermediate, "RightFinger1Proximal"},
					{HumanBodyBone.Right_Thumb_Distal, "RightFinger1Distal"},
					{HumanBodyBone.Right_Index_Proximal, "RightFinger2Metacarpal"},
					{HumanBodyBone.Right_Index_Intermediate, "RightFinger2Proximal"},
					{HumanBodyBone.Right_Index_Medial, "RightFinger2Medial"},
					{HumanBodyBone.Right_Index_Distal, "RightFinger2Distal"},
					{HumanBodyBone.Right_Middle_Proximal, "RightFinger3Metacarpal"},
					{HumanBodyBone.Right_Middle_Intermediate, "RightFinger3Proximal"},
					{HumanBodyBone.Right_Middle_Medial, "RightFinger3Medial"},
					{HumanBodyBone.Right_Middle_Distal, "RightFinger3Distal"},
					{HumanBodyBone.Right_Ring_Proximal, "RightFinger4Metacarpal"},
					{HumanBodyBone.Right_Ring_Intermediate, "RightFinger4Proximal"},
					{HumanBodyBone.Right_Ring_Medial, "RightFinger4Medial"},
					{HumanBodyBone.Right_Ring_Distal, "RightFinger4Distal"},
					{HumanBodyBone.Right_Little_Proximal, "RightFinger5Metacarpal"},
					{HumanBodyBone.Right_Little_Intermediate, "RightFinger5Proximal"},
					{HumanBodyBone.Right_Little_Medial, "RightFinger5Medial"},
					{HumanBodyBone.Right_Little_Distal, "RightFinger5Distal"}					
				});

		/// <summary>
		/// This table also fills Chest and the finger Proximal slots. Spine1 to Spine4 cover
		/// LowerBack through UpperChest, each Metacarpal joint fills a Proximal slot, and the
		/// thumbs have no Medial entry.
		/// </summary>
		protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap()
		{
			// GetNewView calls this once per view and indexes the returned map for each bone it
			// checks.
			return characterBoneMap;
		}
	}
}
