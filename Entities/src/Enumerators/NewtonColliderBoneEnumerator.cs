/*
 * Yields a fixed sequence of 21 humanoid bones: the torso chain from hips to head, each leg from
 * upper leg to foot, and each arm from shoulder to hand. This is the NewtonBodyBoneEnumerator
 * sequence without its toe and finger bones, with the remaining bones kept in the same relative
 * order.
 */
using System.Collections;
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Enumerators
{
    public class NewtonColliderBoneEnumerator : IEnumerable<HumanBodyBone>
    {
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            yield return HumanBodyBone.Hips;
            yield return HumanBodyBone.Spine;
            yield return HumanBodyBone.Spine2;
            yield return HumanBodyBone.Spine3;
            yield return HumanBodyBone.Chest;
            yield return HumanBodyBone.Neck;
            yield return HumanBodyBone.Head;
            yield return HumanBodyBone.LeftUpperLeg;

            // Legs stop at the foot here with no toe bones, and the right leg follows the left
            // before the left shoulder begins the arms.
            yield return HumanBodyBone.LeftLowerLeg;
            yield return HumanBodyBone.LeftFoot;
            yield return HumanBodyBone.RightUpperLeg;
            yield return HumanBodyBone.RightLowerLeg;
            yield return HumanBodyBone.RightFoot;
            yield return HumanBodyBone.LeftShoulder;

            yield return HumanBodyBone.LeftUpperArm;
            yield return HumanBodyBone.LeftLowerArm;
            yield return HumanBodyBone.LeftHand;
            yield return HumanBodyBone.RightShoulder;
            yield return HumanBodyBone.RightUpperArm;
            yield return HumanBodyBone.RightLowerArm;
            yield return HumanBodyBone.RightHand;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
