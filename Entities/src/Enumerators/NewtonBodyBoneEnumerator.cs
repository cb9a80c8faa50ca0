/*
 * Yields a fixed sequence of 61 humanoid bones: the spine chain from hips to head, both legs down
 * to the toes, then each arm from shoulder to hand, followed by every finger joint of that hand.
 * It lists the same bones in the same relative order as NewtonColliderBoneEnumerator, and adds the
 * two toe bones and the 38 finger bones. Each GetEnumerator call starts a fresh pass in this fixed
 * order, so a caller that relies on positions in the sequence depends on this list staying
 * unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Enumerators
{
    public class NewtonBodyBoneEnumerator : IEnumerable<HumanBodyBone>
    {
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            // The torso chain runs from the hips upward, through three spine segments and the
            // chest, to the neck and head.
            yield return HumanBodyBone.Hips;
            yield return HumanBodyBone.Spine;
            yield return HumanBodyBone.Spine2;
            yield return HumanBodyBone.Spine3;
            yield return HumanBodyBone.Chest;
            yield return HumanBodyBone.Neck;
            yield return HumanBodyBone.Head;
            // Leg bones run from upper leg to toes, left side before right; the left leg starts on
            // this line, before the blank-line grouping.
            yield return HumanBodyBone.LeftUpperLeg;

            yield return HumanBodyBone.LeftLowerLeg;
            yield return HumanBodyBone.LeftFoot;
            yield return HumanBodyBone.LeftToes;
            yield return HumanBodyBone.RightUpperLeg;
            yield return HumanBodyBone.RightLowerLeg;
            yield return HumanBodyBone.RightFoot;
            yield return HumanBodyBone.RightToes;
            // The left shoulder opens the left arm, whose bones run shoulder, upper arm, lower arm
            // and hand before the fingers.
            yield return HumanBodyBone.LeftShoulder;

            yield return HumanBodyBone.LeftUpperArm;
            yield return HumanBodyBone.LeftLowerArm;
            yield return HumanBodyBone.LeftHand;
            // Thumbs have only metacarpal, proximal and distal joints, while the other four
            // fingers also have an intermediate joint, so each hand contributes 3 + 4 × 4 = 19
            // finger bones.
            yield return HumanBodyBone.LeftThumbMetacarpal;
            yield return HumanBodyBone.LeftThumbProximal;
            yield return HumanBodyBone.LeftThumbDistal;
            yield return HumanBodyBone.LeftIndexMetacarpal;
            yield return HumanBodyBone.LeftIndexProximal;
            yield return HumanBodyBone.LeftIndexIntermediate;
            yield return HumanBodyBone.LeftIndexDistal;
            yield return HumanBodyBone.LeftMiddleMetacarpal;
            yield return HumanBodyBone.LeftMiddleProximal;
            yield return HumanBodyBone.LeftMiddleIntermediate;
            yield return HumanBodyBone.LeftMiddleDistal;
            yield return HumanBodyBone.LeftRingMetacarpal;
            yield return HumanBodyBone.LeftRingProximal;
            yield return HumanBodyBone.LeftRingIntermediate;
            yield return HumanBodyBone.LeftRingDistal;
            yield return HumanBodyBone.LeftLittleMetacarpal;
            yield return HumanBodyBone.LeftLittleProximal;
            yield return HumanBodyBone.LeftLittleIntermediate;
            yield return HumanBodyBone.LeftLittleDistal;

            // The right arm and fingers repeat the left-side pattern exactly, so left and right
            // entries line up one to one.
            yield return HumanBodyBone.RightShoulder;
            yield return HumanBodyBone.RightUpperArm;
            yield return HumanBodyBone.RightLowerArm;
            yield return HumanBodyBone.RightHand;
            yield return HumanBodyBone.RightThumbMetacarpal;
            yield return HumanBodyBone.RightThumbProximal;
            yield return HumanBodyBone.RightThumbDistal;
            yield return HumanBodyBone.RightIndexMetacarpal;
            yield return HumanBodyBone.RightIndexProximal;
            yield return HumanBodyBone.RightIndexIntermediate;
            yield return HumanBodyBone.RightIndexDistal;
            yield return HumanBodyBone.RightMiddleMetacarpal;
            yield return HumanBodyBone.RightMiddleProximal;
            yield return HumanBodyBone.RightMiddleIntermediate;
            yield return HumanBodyBone.RightMiddleDistal;
            yield return HumanBodyBone.RightRingMetacarpal;
            yield return HumanBodyBone.RightRingProximal;
            yield return HumanBodyBone.RightRingIntermediate;
            yield return HumanBodyBone.RightRingDistal;
            yield return HumanBodyBone.RightLittleMetacarpal;
            yield return HumanBodyBone.RightLittleProximal;
            yield return HumanBodyBone.RightLittleIntermediate;
            yield return HumanBodyBone.RightLittleDistal;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }
}
