/*
 * Holds editor toggles for drawing sensor debug data: a master switch for sensor positions plus
 * per-source include flags. Magnetometer, gyro, accel and the flag labelled forward start on, and
 * raw starts off. Each property is marked IgnoreMember, so MessagePack serialization skips it.
 */
using Entities;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using MessagePack;
using Entities.Persistence;
using System.Numerics;
using Entities.Pipeline.Passes;

namespace Entities.Components
{
    public class DrawDebugSensorsSettings
    {
        /// <summary>
        /// Master switch; the include flags below pick which sources are drawn once this is on.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Show Sensor positions DEBUG")]
        public bool ShowSensorPositions { get; set; }

        [IgnoreMember]
        [ExposedProperty("Include Raw")]
        public bool IncludeRaw { get; set; }

        [IgnoreMember]
        [ExposedProperty("Include Magnetometer")]
        public bool IncludeMag { get; set; } = true;

        [IgnoreMember]
        [ExposedProperty("Include Gyro")]
        public bool IncludeGyro { get; set; } = true;

        [IgnoreMember]
        [ExposedProperty("Include Accel")]
        public bool IncludeAccel { get; set; } = true;

        [IgnoreMember]
        [ExposedProperty("Include Forward")]
        public bool IncludeSpace { get; set; } = true;
    }
}
