/*
 * Runtime state for a sensor-driven body model: body kinematics, per-sensor data, centre of
 * gravity, tracker error, pre-IK foot positions and model parameters. MessagePackObject(true)
 * serializes members by name. MoveFrame shifts the body and each sensor position by one offset.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Helper;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using MessagePack;
using Serilog;


namespace Entities.Animation.Layers.PostProcess
{
    [MessagePackObject(true)]
    public class SensorBodyModelRuntimeData : BaseRuntimeData
    {
        public Vector3 bodyPosition;
        public Vector3 bodyVelocity;
        public Vector3 bodyAcceleration;

        [Obsolete("Use bodyPosition")]
        public Vector3 hipsPosition;

        [Obsolete("Don't use at all")]
        public Quaternion hipsRotation;

        /// <summary>
        /// Readonly references created in the constructor. The lists are filled in place rather
        /// than replaced.
        /// </summary>
        public readonly List<RichIMUSensorRuntimeData> sensorsData;
        public readonly List<MonkeyData> monkeyDatas;
        public int lowestSensor { get; set; }

        public Vector3 centerOfGravity;
        public Vector3 trackerError;

        public Vector3 leftFootPreIKPosition;
        public Vector3 rightFootPreIKPosition;


        public BodyModelParam param { get; set; }

        public float resetCooldownSeconds { get; set; }
        public float vpWeight { get; set; }

        public SensorBodyModelRuntimeData()
        {
            sensorsData = new List<RichIMUSensorRuntimeData>();
            monkeyDatas = new List<MonkeyData>();
        }

        /// <summary>
        /// For offset (0, 1, 0), bodyPosition (2, 0, 3) becomes (2, 1, 3). Each sensor's model and
        /// world IMU positions move the same way and its kalmanfilter is set to null.
        /// centerOfGravity, trackerError and the foot positions stay unchanged.
        /// </summary>
        public void MoveFrame(Vector3 offset)
        {
            bodyPosition += offset;
            hipsPosition += offset;

            foreach (var sensorData in sensorsData)
            {
                sensorData.modelPosition = sensorData.modelPosition + offset;
                sensorData.worldIMUPosition = sensorData.worldIMUPosition + offset;
                sensorData.kalmanfilter = null;
            }
        }
    }
}
