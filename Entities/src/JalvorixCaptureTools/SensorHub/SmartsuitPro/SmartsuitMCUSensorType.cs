namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// A sensor of the suit. The value is the sensor's address on the wire (branch * 32 + link),
    /// as SmartsuitMCUSensorTypeHelper.ConvertToByte / ConvertToSmartsuitMCUSensorType map it,
    /// so a received byte address casts straight to this type.
    /// </summary>
    public enum SmartsuitMCUSensorType : byte
    {
        LeftHip = 0,
        LeftUpperLeg = 1,
        LeftLowerLeg = 2,
        LeftFoot = 3,
        LeftChest = 32,
        LeftShoulder = 33,
        LeftUpperArm = 34,
        LeftLowerArm = 35,
        LeftHand = 36,
        Head = 64,
        RightChest = 96,
        RightShoulder = 97,
        RightUpperArm = 98,
        RightLowerArm = 99,
        RightHand = 100,
        RightHip = 128,
        RightUpperLeg = 129,
        RightLowerLeg = 130,
        RightFoot = 131,
        Unknown = 255
    }
}
