using System;

namespace EntityTypes.hypFaceAPP
{
    /// <summary>
    /// The 52 face blend shapes a face capture frame carries, in the order of its weight array
    /// (the same order as the face capture component's weights and FaceFrameDTO).
    /// </summary>
    public static class FaceShapesDefinitions
    {
        public const int COUNT = 52;

        /// <summary>
        /// Index of each shape in a frame's weight array.
        /// </summary>
        public enum Blendshapes
        {
            eyeBlink_l = 0,
            eyeLookDown_l = 1,
            eyeLookIn_l = 2,
            eyeLookOut_l = 3,
            eyeLookUp_l = 4,
            eyeSquint_l = 5,
            eyeWide_l = 6,
            eyeBlink_r = 7,
            eyeLookDown_r = 8,
            eyeLookIn_r = 9,
            eyeLookOut_r = 10,
            eyeLookUp_r = 11,
            eyeSquint_r = 12,
            eyeWide_r = 13,
            jawForward = 14,
            jawLeft = 15,
            jawRight = 16,
            jawOpen = 17,
            mouthClose = 18,
            mouthFunnel = 19,
            mouthPucker = 20,
            mouthLeft = 21,
            mouthRight = 22,
            mouthSmileLeft = 23,
            mouthSmileRight = 24,
            mouthFrownLeft = 25,
            mouthFrown_r = 26,
            mouthDimpleLeft = 27,
            mouthDimpleRight = 28,
            mouthStretchLeft = 29,
            mouthStretchRight = 30,
            mouthRollLower = 31,
            mouthRollUpper = 32,
            mouthShrugLower = 33,
            mouthShrugUpper = 34,
            mouthPressLeft = 35,
            mouthPressRight = 36,
            spLdLower_l = 37,
            spLdLower_r = 38,
            spLdUpper_l = 39,
            spLdUpper_r = 40,
            browDownLeft = 41,
            browDownRight = 42,
            browInnerUp = 43,
            browOuterUpLeft = 44,
            browOuterUpRight = 45,
            cheekPuff = 46,
            cheekSquint = 47,
            cheekSquintRight = 48,
            noseSneerLeft = 49,
            noseSneerRight = 50,
            tongueOut = 51,

            cheekSquintLeft = cheekSquint,
        }

        /// <summary>
        /// The shape names, as face capture apps and avatar blend shape channels name them.
        /// </summary>
        private static readonly string[] s_names =
        {
            "eyeBlinkLeft", "eyeLookDownLeft", "eyeLookInLeft", "eyeLookOutLeft", "eyeLookUpLeft", "eyeSquintLeft", "eyeWideLeft",
            "eyeBlinkRight", "eyeLookDownRight", "eyeLookInRight", "eyeLookOutRight", "eyeLookUpRight", "eyeSquintRight", "eyeWideRight",
            "jawForward", "jawLeft", "jawRight", "jawOpen",
            "mouthClose", "mouthFunnel", "mouthPucker", "mouthLeft", "mouthRight",
            "mouthSmileLeft", "mouthSmileRight", "mouthFrownLeft", "mouthFrownRight", "mouthDimpleLeft", "mouthDimpleRight",
            "mouthStretchLeft", "mouthStretchRight", "mouthRollLower", "mouthRollUpper", "mouthShrugLower", "mouthShrugUpper",
            "mouthPressLeft", "mouthPressRight", "mouthLowerDownLeft", "mouthLowerDownRight", "mouthUpperUpLeft", "mouthUpperUpRight",
            "browDownLeft", "browDownRight", "browInnerUp", "browOuterUpLeft", "browOuterUpRight",
            "cheekPuff", "cheekSquintLeft", "cheekSquintRight",
            "noseSneerLeft", "noseSneerRight",
            "tongueOut",
        };

        public static string GetName(int index) => s_names[index];

        /// <summary>
        /// The index of the shape with that name, compared without case; -1 when there is none.
        /// </summary>
        public static int GetIndex(string name)
        {
            for (int i = 0; i < s_names.Length; i++)
            {
                if (string.Equals(s_names[i], name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>browDownLeft and browDownRight.</summary>
        public static bool IsBrowLoweringGroup(int index) => index == (int)Blendshapes.browDownLeft || index == (int)Blendshapes.browDownRight;

        /// <summary>The shapes of both eyes, eyeBlinkLeft to eyeWideRight.</summary>
        public static bool IsEyeGroup(int index) => index >= (int)Blendshapes.eyeBlink_l && index <= (int)Blendshapes.eyeWide_r;

        /// <summary>jawForward, jawLeft, jawRight and jawOpen.</summary>
        public static bool IsJawGroup(int index) => index >= (int)Blendshapes.jawForward && index <= (int)Blendshapes.jawOpen;

        /// <summary>Mouth shapes that open, close or raise and lower the lips.</summary>
        public static bool IsMouthGroupVertical(int index)
        {
            switch ((Blendshapes)index)
            {
                case Blendshapes.mouthClose:
                case Blendshapes.mouthFunnel:
                case Blendshapes.mouthPucker:
                case Blendshapes.mouthRollLower:
                case Blendshapes.mouthRollUpper:
                case Blendshapes.mouthShrugLower:
                case Blendshapes.mouthShrugUpper:
                case Blendshapes.spLdLower_l:
                case Blendshapes.spLdLower_r:
                case Blendshapes.spLdUpper_l:
                case Blendshapes.spLdUpper_r:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Mouth shapes that pull the lips or mouth corners to a side.</summary>
        public static bool IsMouthGroupSideways(int index)
        {
            return (index >= (int)Blendshapes.mouthLeft && index <= (int)Blendshapes.mouthStretchRight)
                   || index == (int)Blendshapes.mouthPressLeft || index == (int)Blendshapes.mouthPressRight;
        }
    }
}
