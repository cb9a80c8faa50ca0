/*
 * Maps each named body chain to a fixed static array of bones and yields that array's bones in the
 * listed order. The constructor picks the array once. ChainToArray gives the same arrays without
 * an enumerator. Every instance shares these arrays, and ChainToArray hands out the array itself
 * rather than a copy. A caller that writes into the returned array therefore changes that chain
 * for all users.
 */
using EntityTypes.Animation;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    /// <summary>
    /// Enumerator class that returns a specific chain of bones in the body hierarchy.
    /// </summary>
    public class HumanBodyChainEnumerator : IEnumerable<HumanBodyBone>
    {
        /// <summary>
        /// Each value has exactly one array in both the constructor and ChainToArray, so a new
        /// value must be added to both switches.
        /// </summary>
        public enum Chain
        {
            SPINE,
            LEFT_ARM,
            RIGHT_ARM,
            LEFT_LEG,
            RIGHT_LEG,
            HEAD,
            LEFT_FINGERS,
            RIGHT_FINGERS,
        }

        /// <summary>
        /// Points at one of the shared static arrays, never a copy.
        /// </summary>
        private readonly HumanBodyBone[] _selectedChain;

        public HumanBodyChainEnumerator(Chain chain)
        {
            // A value outside the enum, such as (Chain)99, throws NotImplementedException here,
            // whereas ChainToArray throws ArgumentException for the same input.
            _selectedChain = chain switch
            {
                Chain.SPINE => s_spine,
                Chain.LEFT_ARM => s_leftArm,
                Chain.RIGHT_ARM => s_rightArm,
                Chain.LEFT_LEG => s_leftLeg,
                Chain.RIGHT_LEG => s_rightLeg,
                Chain.HEAD => s_head,
                Chain.LEFT_FINGERS => s_leftFingers,
                Chain.RIGHT_FINGERS => s_rightFingers,
                _ => throw new NotImplementedException()
            };
        }

        /// <summary>
        /// Four bones per arm, in the order listed.
        /// </summary>
        private static readonly HumanBodyBone[] s_leftArm =
        {
            HumanBodyBone.LeftShoulder,
            HumanBodyBone.LeftUpperArm,
            HumanBodyBone.LeftLowerArm,
            HumanBodyBone.LeftHand,
        };

        private static readonly HumanBodyBone[] s_rightArm =
        {
            HumanBodyBone.RightShoulder,
            HumanBodyBone.RightUpperArm,
            HumanBodyBone.RightLowerArm,
            HumanBodyBone.RightHand,
        };

        /// <summary>
        /// Five bones from Hips to Neck; Head and Jaw form their own chain.
        /// </summary>
        private static readonly HumanBodyBone[] s_spine =
        {
            HumanBodyBone.Hips,
            HumanBodyBone.Spine,
            HumanBodyBone.Chest, 
            HumanBodyBone.UpperChest,
	        HumanBodyBone.Neck,
        };

        /// <summary>
        /// Two bones: Head then Jaw.
        /// </summary>
        private static readonly HumanBodyBone[] s_head = 
        {
            HumanBodyBone.Head,
            HumanBodyBone.Jaw
        };

        private static readonly HumanBodyBone[] s_leftLeg = 
        {
            HumanBodyBone.LeftUpperLeg,
		    HumanBodyBone.LeftLowerLeg,
		    HumanBodyBone.LeftFoot,
		    HumanBodyBone.LeftToes
        };

        private static readonly HumanBodyBone[] s_rightLeg =
        {
            HumanBodyBone.RightUpperLeg,
            HumanBodyBone.RightLowerLeg,
            HumanBodyBone.RightFoot,
            HumanBodyBone.RightToes
        };

        /// <summary>
        /// Nineteen bones per hand: three for the thumb, then four each for index, middle, ring and
        /// little, grouped finger by finger.
        /// </summary>
        private static readonly HumanBodyBone[] s_leftFingers =
        {
            HumanBodyBone.LeftThumbMetacarpal, HumanBodyBone.LeftThumbProximal, HumanBodyBone.LeftThumbDistal,
            HumanBodyBone.LeftIndexMetacarpal, HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate, HumanBodyBone.LeftIndexDistal,
            HumanBodyBone.LeftMiddleMetacarpal, HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate, HumanBodyBone.LeftMiddleDistal,
            HumanBodyBone.LeftRingMetacarpal, HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate, HumanBodyBone.LeftRingDistal,
            HumanBodyBone.LeftLittleMetacarpal, HumanBodyBone.LeftLittleProximal, HumanBodyBone.LeftLittleIntermediate, HumanBodyBone.LeftLittleDistal,
        };

        private static readonly HumanBodyBone[] s_rightFingers =
        {
            HumanBodyBone.RightThumbMetacarpal, HumanBodyBone.RightThumbProximal, HumanBodyBone.RightThumbDistal,
            HumanBodyBone.RightIndexMetacarpal, HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate, HumanBodyBone.RightIndexDistal,
            HumanBodyBone.RightMiddleMetacarpal, HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate, HumanBodyBone.RightMiddleDistal,
            HumanBodyBone.RightRingMetacarpal, HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate, HumanBodyBone.RightRingDistal,
            HumanBodyBone.RightLittleMetacarpal, HumanBodyBone.RightLittleProximal, HumanBodyBone.RightLittleIntermediate, HumanBodyBone.RightLittleDistal,
        };

        /// <summary>
        /// Yields the selected array's bones in array order, with no filtering.
        /// </summary>
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            foreach (var bone in _selectedChain)
            {
                yield return bone;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns the shared array itself, so readonly guards only the field reference, not the
        /// elements.
        /// </summary>
        public static HumanBodyBone[] ChainToArray(Chain chain) =>
            chain switch
            {
                Chain.HEAD => s_head,
                Chain.LEFT_ARM => s_leftArm,
                Chain.RIGHT_ARM => s_rightArm,
                Chain.SPINE => s_spine,
                Chain.LEFT_LEG => s_leftLeg,
                Chain.RIGHT_LEG => s_rightLeg,
                Chain.LEFT_FINGERS => s_leftFingers,
                Chain.RIGHT_FINGERS => s_rightFingers,
                _ => throw new ArgumentException(),
            };
    }
}
