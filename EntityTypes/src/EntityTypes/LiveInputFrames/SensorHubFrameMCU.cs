using System;
using System.Numerics;
using MessagePack;

namespace EntityTypes.LiveInputFrames
{
    /// <summary>
    /// One sensor (MCU) record of a sensor hub packet. A struct, so frames copy their sensor
    /// arrays by value. The flags are bits of the record's Status word, lowest bit first:
    /// accelerometer overflow, gyroscope overflow, magnetometer overflow, magnetic interference,
    /// local settings trust, lost, EMF saturated, EMF flip decided, coil present.
    /// </summary>
    [MessagePackObject(true)]
    public struct SensorHubFrameMCU
    {
        public byte addr;
        /// <summary>
        /// Slot of this sensor in the frame's sensor array.
        /// </summary>
        public int frameIndex;
        /// <summary>
        /// False for a slot the packet carried no record for.
        /// </summary>
        public bool isPopulatedByHubFrame;
        public byte isAnotherSensorConnected;
        public byte behavior;
        public byte command;

        public Vector3 acceleration;
        public Quaternion quaternion;
        public Vector3 gyro;
        public Vector3 magnetometer;
        public Vector3 position;

        public uint Status;
        public uint microseconds;

        public Matrix4x4 covariance_pos;
        public Matrix4x4 covariance_rot;
        public float relativeEmfResidual;

        [IgnoreMember] public bool AccelOverflow => (Status & (1u << 0)) != 0;
        [IgnoreMember] public bool GyroOverflow => (Status & (1u << 1)) != 0;
        [IgnoreMember] public bool MagOverflow => (Status & (1u << 2)) != 0;
        [IgnoreMember] public bool MagneticInterference => (Status & (1u << 3)) != 0;
        [IgnoreMember] public bool Local_settings_trust => (Status & (1u << 4)) != 0;
        [IgnoreMember] public bool Lost => (Status & (1u << 5)) != 0;
        [IgnoreMember] public bool isEMFSaturated => (Status & (1u << 6)) != 0;
        [IgnoreMember] public bool isEmfFlipDecided => (Status & (1u << 7)) != 0;
        [IgnoreMember] public bool isCoilPresent => (Status & (1u << 8)) != 0;

        /// <summary>
        /// The address as two hex digits, for example "0A".
        /// </summary>
        [IgnoreMember] public string HEX => addr.ToString("X2");

        /// <summary>
        /// Blends the measured vectors and the orientation toward other by t (0 keeps these
        /// values, 1 gives other's); everything discrete is taken from other.
        /// </summary>
        public void Lerp(ref SensorHubFrameMCU other, float t)
        {
            acceleration = Vector3.Lerp(acceleration, other.acceleration, t);
            gyro = Vector3.Lerp(gyro, other.gyro, t);
            magnetometer = Vector3.Lerp(magnetometer, other.magnetometer, t);
            position = Vector3.Lerp(position, other.position, t);
            quaternion = Quaternion.Slerp(quaternion, other.quaternion, t);
            relativeEmfResidual += (other.relativeEmfResidual - relativeEmfResidual) * t;

            addr = other.addr;
            frameIndex = other.frameIndex;
            isPopulatedByHubFrame = other.isPopulatedByHubFrame;
            isAnotherSensorConnected = other.isAnotherSensorConnected;
            behavior = other.behavior;
            command = other.command;
            Status = other.Status;
            microseconds = other.microseconds;
            covariance_pos = other.covariance_pos;
            covariance_rot = other.covariance_rot;
        }
    }
}
