/*
 * Maps each Smartsuit sensor type to a one-byte address and back, and sorts types by body region
 * and side. An address is branch * 32 + link, so GetLink and GetBranch recover both parts from
 * ConvertToByte's result. SensorByteAddrList fixes a dense slot order for the 19 known addresses,
 * and GetIndexOfAddr turns an address into its slot. The deserializers use these two together to
 * lay out one placeholder per sensor in every frame.
 */
namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public static class SmartsuitMCUSensorTypeHelper
    {
        /// <summary>
        /// This array always holds all sensors, but never the unknown ones.
        /// </summary>
        public static readonly byte[] SensorByteAddrList =
        {
            0, 1, 2, 3, 32, 33, 34, 35, 36, 64, 96, 97, 98, 99, 100, 128, 129, 130, 131
        };

        /// <summary>
        /// Returns the position of addr in SensorByteAddrList: 64 gives 9 and 131 gives 18. Any
        /// other address, 255 included, gives -1, which the deserializers treat as out of bounds
        /// and skip.
        /// </summary>
        public static int GetIndexOfAddr(byte addr)
        {
            switch (addr)
            {
                case 0: return 0;
                case 1: return 1;
                case 2: return 2;
                case 3: return 3;
                case 32: return 4;
                case 33: return 5;
                case 34: return 6;
                case 35: return 7;
                case 36: return 8;
                case 64: return 9;
                case 96: return 10;
                case 97: return 11;
                case 98: return 12;
                case 99: return 13;
                case 100: return 14;
                case 128: return 15;
                case 129: return 16;
                case 130: return 17;
                case 131: return 18;
                default: return -1;
            }
        }

        /// <summary>
        /// Unknown and any value without a case map to 255, which is not in SensorByteAddrList and
        /// converts back to Unknown.
        /// </summary>
        public static byte ConvertToByte(this SmartsuitMCUSensorType type)
        {
            switch (type)
            {
                case SmartsuitMCUSensorType.LeftHip: return 0;
                case SmartsuitMCUSensorType.RightHip: return 128;
                case SmartsuitMCUSensorType.LeftChest: return 32;
                case SmartsuitMCUSensorType.RightChest: return 96;
                case SmartsuitMCUSensorType.Head: return 64;
                case SmartsuitMCUSensorType.LeftUpperLeg: return 1;
                case SmartsuitMCUSensorType.LeftLowerLeg: return 2;
                case SmartsuitMCUSensorType.LeftFoot: return 3;
                case SmartsuitMCUSensorType.LeftShoulder: return 33;
                case SmartsuitMCUSensorType.LeftUpperArm: return 34;
                case SmartsuitMCUSensorType.LeftLowerArm: return 35;
                case SmartsuitMCUSensorType.LeftHand: return 36;
                case SmartsuitMCUSensorType.RightShoulder: return 97;
                case SmartsuitMCUSensorType.RightUpperArm: return 98;
                case SmartsuitMCUSensorType.RightLowerArm: return 99;
                case SmartsuitMCUSensorType.RightHand: return 100;
                case SmartsuitMCUSensorType.RightUpperLeg: return 129;
                case SmartsuitMCUSensorType.RightLowerLeg: return 130;
                case SmartsuitMCUSensorType.RightFoot: return 131;
                case SmartsuitMCUSensorType.Unknown:
                default:
                    return 255;
            }
        }

        /// <summary>
        /// Inverse of ConvertToByte for the 19 known addresses, so a known type survives a round
        /// trip unchanged. Every other byte yields Unknown.
        /// </summary>
        public static SmartsuitMCUSensorType ConvertToSmartsuitMCUSensorType(this byte addr)
        {
            switch (addr)
            {
                case 0: return SmartsuitMCUSensorType.LeftHip;
                case 1: return SmartsuitMCUSensorType.LeftUpperLeg;
                case 2: return SmartsuitMCUSensorType.LeftLowerLeg;
                case 3: return SmartsuitMCUSensorType.LeftFoot;
                case 32: return SmartsuitMCUSensorType.LeftChest;
                case 33: return SmartsuitMCUSensorType.LeftShoulder;
                case 34: return SmartsuitMCUSensorType.LeftUpperArm;
                case 35: return SmartsuitMCUSensorType.LeftLowerArm;
                case 36: return SmartsuitMCUSensorType.LeftHand;
                case 64: return SmartsuitMCUSensorType.Head;
                case 96: return SmartsuitMCUSensorType.RightChest;
                case 97: return SmartsuitMCUSensorType.RightShoulder;
                case 98: return SmartsuitMCUSensorType.RightUpperArm;
                case 99: return SmartsuitMCUSensorType.RightLowerArm;
                case 100: return SmartsuitMCUSensorType.RightHand;
                case 128: return SmartsuitMCUSensorType.RightHip;
                case 129: return SmartsuitMCUSensorType.RightUpperLeg;
                case 130: return SmartsuitMCUSensorType.RightLowerLeg;
                case 131: return SmartsuitMCUSensorType.RightFoot;
                default:
                    return SmartsuitMCUSensorType.Unknown;
            }
        }

        /// <summary>
        /// The link is the position within a branch, taken as the address modulo 32: RightFoot is
        /// 131, and 131 % 32 = 3.
        /// </summary>
        public static int GetLink(this SmartsuitMCUSensorType sensorType)
        {
            // Unknown returns 0 here, not 255 % 32 = 31.
            if (sensorType == SmartsuitMCUSensorType.Unknown)
                return 0;

            return ConvertToByte(sensorType) % 32;
        }

        /// <summary>
        /// The branch is the address divided by 32 after removing the link. RightFoot gives (131 -
        /// 3) / 32 = 4, LeftHand gives (36 - 4) / 32 = 1, and Head gives 2.
        /// </summary>
        public static int GetBranch(this SmartsuitMCUSensorType sensorType)
        {
            // Without this guard, Unknown would give (255 - 31) / 32 = 7.
            if (sensorType == SmartsuitMCUSensorType.Unknown)
                return 0;

            return (ConvertToByte(sensorType) - sensorType.GetLink()) / 32;
        }

        /// <summary>
        /// Hips and chests count as torso; Head does not.
        /// </summary>
        public static bool IsTorso(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftChest
                || sensorType == SmartsuitMCUSensorType.RightChest
                || sensorType == SmartsuitMCUSensorType.LeftHip
                || sensorType == SmartsuitMCUSensorType.RightHip;
        }

        /// <summary>
        /// Hips plus both legs and feet. The chests belong to the upper body instead, so a hip is
        /// both torso and lower body.
        /// </summary>
        public static bool IsLowerBody(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftHip
                || sensorType == SmartsuitMCUSensorType.RightHip
                || sensorType == SmartsuitMCUSensorType.LeftUpperLeg
                || sensorType == SmartsuitMCUSensorType.LeftLowerLeg
                || sensorType == SmartsuitMCUSensorType.LeftFoot
                || sensorType == SmartsuitMCUSensorType.RightUpperLeg
                || sensorType == SmartsuitMCUSensorType.RightLowerLeg
                || sensorType == SmartsuitMCUSensorType.RightFoot;
        }

        /// <summary>
        /// Chests, shoulders, arms and hands. Head, the hips and Unknown are in neither this group
        /// nor the lower body.
        /// </summary>
        public static bool IsUpperBody(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftChest
                || sensorType == SmartsuitMCUSensorType.LeftShoulder
                || sensorType == SmartsuitMCUSensorType.LeftUpperArm
                || sensorType == SmartsuitMCUSensorType.LeftLowerArm
                || sensorType == SmartsuitMCUSensorType.LeftHand
                || sensorType == SmartsuitMCUSensorType.RightChest
                || sensorType == SmartsuitMCUSensorType.RightShoulder
                || sensorType == SmartsuitMCUSensorType.RightUpperArm
                || sensorType == SmartsuitMCUSensorType.RightLowerArm
                || sensorType == SmartsuitMCUSensorType.RightHand;
        }

        public static bool IsHead(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.Head;
        }

        /// <summary>
        /// Anything that is not Head, a hip, a chest or Unknown counts as a limb, so shoulders,
        /// arms, hands, legs and feet return true.
        /// </summary>
        public static bool IsLimb(this SmartsuitMCUSensorType sensorType)
        {
            return !sensorType.IsHead() && !sensorType.IsTorso() && sensorType != SmartsuitMCUSensorType.Unknown;
        }

        public static bool IsHand(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftHand || sensorType == SmartsuitMCUSensorType.RightHand;
        }

        public static bool IsFoot(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftFoot || sensorType == SmartsuitMCUSensorType.RightFoot;
        }

        public static bool IsHip(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftHip || sensorType == SmartsuitMCUSensorType.RightHip;
        }

        public static bool IsChest(this SmartsuitMCUSensorType sensorType)
        {
            return sensorType == SmartsuitMCUSensorType.LeftChest || sensorType == SmartsuitMCUSensorType.RightChest;
        }

        /// <summary>
        /// Compares the enum's numeric value and is true for 0–3 or 32–36, the addresses
        /// ConvertToByte gives the left hip, leg, chest, shoulder and arm types. The uint cast
        /// makes a negative difference wrap to a huge number, so one &lt;= test bounds each range
        /// from both sides: 36 - 32 = 4 passes, while 30 - 32 wraps and fails.
        /// </summary>
        public static bool IsLeft(this SmartsuitMCUSensorType sensorType)
        {
            return ((uint)sensorType <= 3 || (uint)(sensorType - 32) <= 4);
        }

        /// <summary>
        /// Uses the same wrap-around test for 96–100 and 128–131, the addresses ConvertToByte gives
        /// the right chest, shoulder, arm, hip and leg types. Neither range includes 64 or 255.
        /// </summary>
        public static bool IsRight(this SmartsuitMCUSensorType sensorType)
        {
            return ((uint)(sensorType - 96) <= 4 || (uint)(sensorType - 128) <= 3);
        }
    }
}
