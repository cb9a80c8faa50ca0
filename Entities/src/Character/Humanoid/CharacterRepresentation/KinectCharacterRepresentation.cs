/*
 * Supplies the base direct representation with one fixed table that pairs each supported humanoid
 * bone with a joint name. The override returns the same static table on every call, so every
 * instance shares it.
 */
using EntityTypes.Animation;
using System.Collections.Generic;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Everything besides the table comes from BaseDirectCharacterRepresentation.
    /// </summary>
    public class KinectCharacterRepresentation : BaseDirectCharacterRepresentation
    {
        protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap()
        {
            // Joint names are offset from the humanoid targets along the limbs. The upper arm
            // matches a Shoulder joint, the lower arm Elbow, the hand Wrist, the foot Ankle and
            // the toes Foot.
            return characterBoneMap;
        }

        /// <summary>
        /// Exact matching means every name must equal the joint name as written here, ignoring
        /// case. This table has no SpineNaval or UpperChest entry, so only Spine and Chest are set
        /// for the torso.
        /// </summary>
        private static HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact, new Dictionary<HumanBodyBone, string>()
        {
            { HumanBodyBone.Pelvis, "Pelvis" },

            { HumanBodyBone.Spine, "SpineNaval" },
            { HumanBodyBone.Chest, "SpineChest" },

            { HumanBodyBone.Neck, "Neck" },
            { HumanBodyBone.Head, "Head" },

            { HumanBodyBone.LeftClavicle, "LeftClavicle" },
            { HumanBodyBone.LeftUpperArm, "LeftShoulder" },
            { HumanBodyBone.LeftLowerArm, "LeftElbow" },
            { HumanBodyBone.LeftHand, "LeftWrist" },

            { HumanBodyBone.RightClavicle, "RightClavicle" },
            { HumanBodyBone.RightUpperArm, "RightShoulder" },
            { HumanBodyBone.RightLowerArm, "RightElbow" },
            { HumanBodyBone.RightHand, "RightWrist" },

            { HumanBodyBone.LeftUpperLeg, "LeftHip" },
            { HumanBodyBone.LeftLowerLeg, "LeftKnee" },
            { HumanBodyBone.LeftFoot, "LeftAnkle" },
            { HumanBodyBone.LeftToes, "LeftFoot" },

            { HumanBodyBone.RightUpperLeg, "RightHip" },
            { HumanBodyBone.RightLowerLeg, "RightKnee" },
            { HumanBodyBone.RightFoot, "RightAnkle" },
            { HumanBodyBone.RightToes, "RightFoot" }
        }
    );
    }
}
