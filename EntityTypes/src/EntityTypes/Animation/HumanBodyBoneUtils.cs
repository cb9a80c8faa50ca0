using System;

namespace EntityTypes.Animation
{
    /// <summary>
    /// The humanoid hierarchy and left/right symmetry of HumanBodyBone.
    /// </summary>
    public static class HumanBodyBoneUtils
    {
        /// <summary>
        /// The bone this bone hangs from; NONE for Hips and for values that are no bone. Fingers
        /// hang from the hand, roll bones from the limb bone they roll.
        /// </summary>
        public static HumanBodyBone GetParentBone(this HumanBodyBone bone)
        {
            switch (bone)
            {
                case HumanBodyBone.Hips: return HumanBodyBone.NONE;
                case HumanBodyBone.Spine: return HumanBodyBone.Hips;
                case HumanBodyBone.Spine2: return HumanBodyBone.Spine;
                case HumanBodyBone.Spine3: return HumanBodyBone.Spine2;
                case HumanBodyBone.Chest: return HumanBodyBone.Spine3;
                case HumanBodyBone.Neck: return HumanBodyBone.Chest;
                case HumanBodyBone.Head: return HumanBodyBone.Neck;
                case HumanBodyBone.LeftUpperLeg:
                case HumanBodyBone.RightUpperLeg: return HumanBodyBone.Hips;
                case HumanBodyBone.LeftShoulder:
                case HumanBodyBone.RightShoulder: return HumanBodyBone.Chest;
                case HumanBodyBone.Jaw:
                case HumanBodyBone.HeadTop: return HumanBodyBone.Head;
                case HumanBodyBone.UpperNeck: return HumanBodyBone.Neck;
                case HumanBodyBone.LeftUpperArmRoll: return HumanBodyBone.LeftUpperArm;
                case HumanBodyBone.LeftLowerArmRoll: return HumanBodyBone.LeftLowerArm;
                case HumanBodyBone.RightUpperArmRoll: return HumanBodyBone.RightUpperArm;
                case HumanBodyBone.RightLowerArmRoll: return HumanBodyBone.RightLowerArm;
                case HumanBodyBone.LeftUpperLegRoll: return HumanBodyBone.LeftUpperLeg;
                case HumanBodyBone.LeftLowerLegRoll: return HumanBodyBone.LeftLowerLeg;
                case HumanBodyBone.RightUpperLegRoll: return HumanBodyBone.RightUpperLeg;
                case HumanBodyBone.RightLowerLegRoll: return HumanBodyBone.RightLowerLeg;
                case HumanBodyBone.LeftIndexTip: return HumanBodyBone.LeftIndexDistal;
                case HumanBodyBone.RightIndexTip: return HumanBodyBone.RightIndexDistal;
                case HumanBodyBone.LeftMiddleTip: return HumanBodyBone.LeftMiddleDistal;
                case HumanBodyBone.RightMiddleTip: return HumanBodyBone.RightMiddleDistal;
                case HumanBodyBone.LeftRingTip: return HumanBodyBone.LeftRingDistal;
                case HumanBodyBone.RightRingTip: return HumanBodyBone.RightRingDistal;
                case HumanBodyBone.LeftLittleTip: return HumanBodyBone.LeftLittleDistal;
                case HumanBodyBone.RightLittleTip: return HumanBodyBone.RightLittleDistal;
            }

            // Leg and arm bones (7 to 22) each hang from the same side's bone two values lower:
            // lower leg from upper leg, foot from lower leg, ... hand from lower arm.
            if (bone >= HumanBodyBone.LeftLowerLeg && bone <= HumanBodyBone.RightToes
                || bone >= HumanBodyBone.LeftUpperArm && bone <= HumanBodyBone.RightHand)
                return bone - 2;

            // A finger's metacarpal hangs from the hand; every other finger bone from the same
            // side's bone two values lower.
            if (bone >= HumanBodyBone.LeftThumbMetacarpal && bone <= HumanBodyBone.RightLittleDistal)
            {
                if (bone == HumanBodyBone.LeftThumbMetacarpal || bone == HumanBodyBone.LeftIndexMetacarpal
                    || bone == HumanBodyBone.LeftMiddleMetacarpal || bone == HumanBodyBone.LeftRingMetacarpal
                    || bone == HumanBodyBone.LeftLittleMetacarpal)
                    return HumanBodyBone.LeftHand;
                if (bone == HumanBodyBone.RightThumbMetacarpal || bone == HumanBodyBone.RightIndexMetacarpal
                    || bone == HumanBodyBone.RightMiddleMetacarpal || bone == HumanBodyBone.RightRingMetacarpal
                    || bone == HumanBodyBone.RightLittleMetacarpal)
                    return HumanBodyBone.RightHand;
                return bone - 2;
            }

            return HumanBodyBone.NONE;
        }

        /// <summary>
        /// The same bone on the other side of the body; bones on the middle line map to themselves.
        /// </summary>
        public static HumanBodyBone GetMirrorBone(HumanBodyBone bone)
        {
            // From the upper legs to the little fingers left and right alternate, left first.
            if (bone >= HumanBodyBone.LeftUpperLeg && bone <= HumanBodyBone.RightLittleDistal)
                return ((int)bone - (int)HumanBodyBone.LeftUpperLeg) % 2 == 0 ? bone + 1 : bone - 1;

            // The roll bones and the finger tips come in groups: two left, then the same two right.
            if (bone >= HumanBodyBone.LeftUpperArmRoll && bone <= HumanBodyBone.RightLowerLegRoll)
                return ((int)bone - (int)HumanBodyBone.LeftUpperArmRoll) % 4 < 2 ? bone + 2 : bone - 2;

            if (bone >= HumanBodyBone.LeftIndexTip && bone <= HumanBodyBone.RightLittleTip)
                return ((int)bone - (int)HumanBodyBone.LeftIndexTip) % 2 == 0 ? bone + 1 : bone - 1;

            return bone;
        }
    }
}
