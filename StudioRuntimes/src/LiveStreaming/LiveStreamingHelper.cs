/*
 * Capability table for live streaming targets, exposed as four extension methods on
 * LiveStreamingTarget. Each method answers one yes/no question with a switch over the same twelve
 * targets. The methods share no state and can be called in any order. Every listed target supports
 * hand and body data, all but iClone7 support face data, and only Blender, Cinema4D, GodotEngine
 * and GameMaker support retargeting. A target value with no case, such as a newly added enum
 * member, throws instead of defaulting, so each new target needs a case in all four switches.
 */
using System;
using Studio.LiveStreamFrames.Structs;

namespace StudioRuntimes.LiveStreaming
{
    public static class LiveStreamingHelper
    {
        /// <summary>
        /// Returns whether the target accepts facial data; iClone7 is the one listed target that
        /// returns false.
        /// </summary>
        public static bool SupportsFaceData(this LiveStreamingTarget plugin)
        {
            switch (plugin)
            {
                case LiveStreamingTarget.Blender:
                    return true;
                case LiveStreamingTarget.Cinema4D:
                    return true;
                case LiveStreamingTarget.GenericUdp:
                    return true;
                case LiveStreamingTarget.iClone7:
                    return false;
                case LiveStreamingTarget.MotionBuilder:
                    return true;
                case LiveStreamingTarget.Maya:
                    return true;
                case LiveStreamingTarget.Max3dStudio:
                    return true;
                case LiveStreamingTarget.Unity:
                    return true;
                case LiveStreamingTarget.Unreal5:
                    return true;
                case LiveStreamingTarget.SimpleUdp:
                    return true;
                case LiveStreamingTarget.GodotEngine:
                    return true;
                case LiveStreamingTarget.GameMaker:
                    return true;
                default:
                    // Throwing rather than returning false makes a missing case fail loudly the
                    // first time that target is queried, for example when a target is added to the
                    // enum but not to this switch.
                    throw new NotImplementedException($"Target not implemented '{plugin}'");
            }
        }

        /// <summary>
        /// Returns whether the target accepts hand data; every listed target returns true, so only
        /// an unlisted value changes the outcome, by throwing.
        /// </summary>
        public static bool SupportsHandData(this LiveStreamingTarget plugin)
        {
            switch (plugin)
            {
                case LiveStreamingTarget.Blender:
                    return true;
                case LiveStreamingTarget.Cinema4D:
                    return true;
                case LiveStreamingTarget.GenericUdp:
                    return true;
                case LiveStreamingTarget.iClone7:
                    return true;
                case LiveStreamingTarget.MotionBuilder:
                    return true;
                case LiveStreamingTarget.Maya:
                    return true;
                case LiveStreamingTarget.Max3dStudio:
                    return true;
                case LiveStreamingTarget.Unity:
                    return true;
                case LiveStreamingTarget.Unreal5:
                    return true;
                case LiveStreamingTarget.SimpleUdp:
                    return true;
                case LiveStreamingTarget.GodotEngine:
                    return true;
                case LiveStreamingTarget.GameMaker:
                    return true;
                default:
                    throw new NotImplementedException($"Target not implemented '{plugin}'");
            }
        }

        /// <summary>
        /// Same shape as SupportsHandData, for body data: true for all twelve listed targets and an
        /// exception for any other value.
        /// </summary>
        public static bool SupportsBodyData(this LiveStreamingTarget plugin)
        {
            switch (plugin)
            {
                case LiveStreamingTarget.Blender:
                    return true;
                case LiveStreamingTarget.Cinema4D:
                    return true;
                case LiveStreamingTarget.GenericUdp:
                    return true;
                case LiveStreamingTarget.iClone7:
                    return true;
                case LiveStreamingTarget.MotionBuilder:
                    return true;
                case LiveStreamingTarget.Maya:
                    return true;
                case LiveStreamingTarget.Max3dStudio:
                    return true;
                case LiveStreamingTarget.Unity:
                    return true;
                case LiveStreamingTarget.Unreal5:
                    return true;
                case LiveStreamingTarget.SimpleUdp:
                    return true;
                case LiveStreamingTarget.GodotEngine:
                    return true;
                case LiveStreamingTarget.GameMaker:
                    return true;
                default:
                    throw new NotImplementedException($"Target not implemented '{plugin}'");
            }
        }

        /// <summary>
        /// Returns whether the target can take retargeted data; four targets say yes and the other
        /// eight, including GenericUdp and SimpleUdp, say no.
        /// </summary>
        public static bool SupportsRetargeting(this LiveStreamingTarget plugin)
        {
            switch (plugin)
            {
                case LiveStreamingTarget.Blender:
                    return true;
                case LiveStreamingTarget.Cinema4D:
                    return true;
                case LiveStreamingTarget.GenericUdp:
                    return false;
                case LiveStreamingTarget.iClone7:
                    return false;
                case LiveStreamingTarget.MotionBuilder:
                    return false;
                case LiveStreamingTarget.Maya:
                    return false;
                case LiveStreamingTarget.Max3dStudio:
                    return false;
                case LiveStreamingTarget.Unity:
                    return false;
                case LiveStreamingTarget.Unreal5:
                    return false;
                case LiveStreamingTarget.SimpleUdp:
                    return false;
                case LiveStreamingTarget.GodotEngine:
                    // GodotEngine and GameMaker join Blender and Cinema4D as the only targets
                    // answering true here.
                    return true;
                case LiveStreamingTarget.GameMaker:
                    return true;
                default:
                    // Same fail-fast default as the other switches; an unlisted value throws
                    // NotImplementedException naming that value.
                    throw new NotImplementedException($"Target not implemented '{plugin}'");
            }
        }
    }
    
}
