// Stand-in for the device maker's motion format SDK (SMF; not in this repository): the binary layout
// is not known here, so no packet is recognised as SMF and nothing is converted.
using System;
using EntityTypes.LiveInputFrames;

namespace Sony.SMF
{
    public static class SonyMotionFormat
    {
        public static bool IsSmfBytes(int length, byte[] data) => false;

        public static bool IsSkeletonDefinitionBytes(int length, byte[] data) => false;

        public static void ConvertBytesToSkeletonDefinition(int length, byte[] data, ref SkeletalInputFrame frame) =>
            throw new NotSupportedException("Reading SMF packets needs the motion format SDK, which this build does not have.");

        public static void ConvertBytesToFrameData(int length, byte[] data, ref SkeletalInputFrame frame) =>
            throw new NotSupportedException("Reading SMF packets needs the motion format SDK, which this build does not have.");
    }
}
