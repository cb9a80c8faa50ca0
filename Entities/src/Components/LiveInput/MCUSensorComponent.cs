/*
 * Holds one sensor's latest readings (orientation quaternion, position, accelerometer, gyro,
 * magnetometer and status flags), serialized by MessagePack under explicit string keys, and
 * derives entity-space values from them. Rotations and vectors are converted with
 * FromNEDToEntities or FlipHandedness, and the world variants are then pre-multiplied by a yaw
 * built from the forward direction's Y plus a separate correction. The forward direction can be
 * set outright, which also resets the smoothing state, or approached gradually through
 * SetSmoothForwardDirection, which damps only Y. Each write to magneticInterference also counts as
 * a sample, and GetTemporalMagneticInterferenceStatus turns those counts into a latched flag.
 * SyncTransform pushes the current rotation and position onto the owning entity's transform.
 */
using System.Numerics;
using MessagePack;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.JalvorixCaptureTools;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.LiveInputFrames;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Only members with a Key attribute are serialized; IgnoreMember state such as isOffline, the
    /// smoothing buffers and the interference counters is runtime-only and starts from its
    /// initializers.
    /// </summary>
    [MessagePackObject()]
    public class MCUSensorComponent : EntityComponent, IInputSyncable, EntityTypes.IByteSearchable, IMCUSensorData
    {
        /// <summary>
        /// The property wraps a backing field, so entityRotation, the sensor-frame vectors and
        /// SyncTransform all read the value stored here.
        /// </summary>
        [Key("_quaternion")]
        [ExposedProperty("Quaternion")]
        [AnimationTarget("Quaternion", IsExposed = true, AllowOverride = true)]
        public Quaternion quaternion
        {
            get { return _internalQuaternion; }
            set
            {
                _internalQuaternion = value;
            }
        }
        /// <summary>
        /// Starting at identity keeps every derived rotation defined before the first reading
        /// arrives.
        /// </summary>
        [IgnoreMember]
        private Quaternion _internalQuaternion = Quaternion.Identity;


        [Key("_position")]
        [ExposedProperty("Position")]
        [AnimationTarget("Position", IsExposed = true, AllowOverride = true)]
        public Vector3 position
        {
            get { return _internalPosition; }
            set
            {
                _internalPosition = value;
            }
        }
        [IgnoreMember]
        private Vector3 _internalPosition = Vector3.Zero;

        [IgnoreMember]
        [ExposedProperty("Position Trust")]
        [AnimationTarget("Position_Trust", IsExposed = true, AllowOverride = false)]

        public float Position_Trust { get; set; }


        [Key("Acceleration")]
        [ExposedProperty("Acceleration", IsDisabled = false)]
        [AnimationTarget("Acceleration", IsExposed = true, AllowOverride = true)]

        public Vector3 acceleration { get; set; }

        [Key("Gyro")]
        [ExposedProperty("Gyro", IsDisabled = false)]
        [AnimationTarget("Gyro", IsExposed = true, AllowOverride = true)]

        public Vector3 gyro { get; set; }

        [Key("Magnetometer")]
        [ExposedProperty("Magnetometer", IsDisabled = false)]
        [AnimationTarget("Magnetometer", IsExposed = true, AllowOverride = true)]

        public Vector3 magnetometer { get; set; }

        [Key("AccelometerOverflow")]
        [ExposedProperty("Accelometer Overflow", IsDisabled = false)]
        [AnimationTarget("AccelometerOverflow", IsExposed = true, AllowOverride = false)]

        public bool accelometerOverflow { get; set; }

        [Key("GyrometerOverflow")]
        [ExposedProperty("Gyrometer Overflow", IsDisabled = false)]
        [AnimationTarget("GyrometerOverflow", IsExposed = true, AllowOverride = false)]

        public bool gyrometerOverflow { get; set; }

        [Key("MagnetometerOverflow")]
        [ExposedProperty("Magnetometer Overflow", IsDisabled = false)]
        [AnimationTarget("MagnetometerOverflow", IsExposed = true, AllowOverride = false)]

        public bool magnetometerOverflow { get; set; }


        [Key("Local_settings_trust")]
        [ExposedProperty("Local Settings Trust", IsDisabled = false)]
        [AnimationTarget("Local_settings_trust", IsExposed = true, AllowOverride = false)]

        public bool localSettingTrust { get; set; }


        /// <summary>
        /// The setter goes through SetMagneticInterference, so every assignment is counted as a
        /// sample, including repeats of the same value.
        /// </summary>
        [Key("MagneticInterference")]
        [ExposedProperty("MagneticInterference", IsDisabled = false)]
        [AnimationTarget("MagneticInterference", IsExposed = true, AllowOverride = false)]

        public bool magneticInterference
        {
            get
            {
                return _internalMagneticInterference;
            }
            set
            {
                SetMagneticInterference(value);
            }
        }

        [IgnoreMember]
        private bool _internalMagneticInterference = false;

        [Key("Lost")]
        [ExposedProperty("Lost", IsDisabled = false)]
        [AnimationTarget("Lost", IsExposed = true, AllowOverride = false)]

        public bool lost { get; set; }
        [Key(nameof(IsEMFSaturated))]
        [ExposedProperty("Is EMF Saturated", IsDisabled = false)]
        [AnimationTarget(nameof(IsEMFSaturated), IsExposed = false, AllowOverride = false)]

        public bool IsEMFSaturated { get; internal set; } = false;
        [Key(nameof(IsEmfFlipDecided))]
        [ExposedProperty("Is EMF Flip Decided", IsDisabled = false)]
        [AnimationTarget(nameof(IsEmfFlipDecided), IsExposed = false, AllowOverride = false)]
        public bool IsEmfFlipDecided { get; internal set; } = false;
        [Key(nameof(RelativeEmfResidual))]
        [ExposedProperty("Relative EMF Residual", IsDisabled = false)]
        [AnimationTarget(nameof(RelativeEmfResidual), IsExposed = false, AllowOverride = false)]
        public float RelativeEmfResidual { get; internal set; }

        /// <summary>
        /// Defaults to 0xFF and acts as the sensor's identity: the hub sorts and searches its
        /// sensors by this value, smartsuitSensorType is derived from it, and glove rotation
        /// mapping branches on it.
        /// </summary>
        [Key("byteAddr")]
        [ExposedProperty("Byte Addr")]

        public byte byteAddr = 0xFF;

        /// <summary>
        /// Starts true, and while it stays true SetSmoothForwardDirection snaps straight to its
        /// target instead of damping.
        /// </summary>
        [ExposedProperty("Sensor is offline")]
        [AnimationTarget("IsOffline", IsExposed = false, AllowOverride = false)]
        [IgnoreMember]
        public bool isOffline = true;

        [Key("CalibrationOffset")]
        [ExposedProperty("Calibration Offset")]
        [AnimationTarget("CalibrationOffset", IsExposed = false, AllowOverride = false)]
        public Vector3 calibrationOffset = Vector3.Zero;

        [Key("glove")]
        [ExposedProperty("Is Smartglove")]
        public bool isSmartglove;
        /// <summary>
        /// Serialized separately from the raw direction, and added only to Y when forwardDirection
        /// is read; smoothing and SetRawForwardDirection never change it.
        /// </summary>
        [Key("forwardDirectionCorrection")]
        [ExposedProperty("Forward Direction Correction")]
        [AnimationTarget("forwardDirectionCorrection", IsExposed = false, AllowOverride = false)]
        private float _forwardDirectionCorrection;

        [IgnoreMember]
        [ExposedProperty("Flip")]
        [AnimationTarget("SpaceFlip", IsExposed = true, AllowOverride = false)]
        public bool spaceflip = false;


        [IgnoreMember]
        [ExposedProperty("Covariance for Position")]
        [AnimationTarget("Covariance_Position", IsExposed = true, AllowOverride = false)]
        public Matrix4x4 covariance_position = Matrix4x4.Identity;

        [IgnoreMember]
        [ExposedProperty("Covariance for Quaternion")]
        [AnimationTarget("Covariance_Quaternion", IsExposed = true, AllowOverride = false)]
        public Matrix4x4 covariance_quaternion = Matrix4x4.Identity;

        [IgnoreMember]
        public override string FriendlyName => "MCU Sensor";

        [Key("PositionOffset")]
        [ExposedProperty("Position Offset")]
        [AnimationTarget("PositionOffset", IsExposed = false, AllowOverride = false)]
        public Vector3 positionOffset = Vector3.Zero;

        /// <summary>
        /// The forward direction is the angle in Euler orientation that is projected onto the
        /// ground plane to determine the bones' forward direction.
        /// It is used both to calibrate the forward direction, and to generate the world
        /// transform of the suit in relation to the calibrated `N` pose baseline.
        /// This means we only have to provide it as a Euler angle, from -180 to 180
        /// degrees.
        /// </summary>
        [Key("forwardDirection")]
        [ExposedProperty("local forwardDirection")]
        private Vector3 _forwardDirection = Vector3.Zero;

        /// <summary>
        /// Reads the raw Y without the correction, so Y = -135 gives true and Y = 90 gives false.
        /// Setting it writes Y = 180 or 0 directly without resetting the smoothing buffer, so a
        /// later smoothed update continues from the old buffer and overwrites it.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Rotate180")]

        public bool spaceRotation
        {
            get
            {
                return System.Math.Abs(GetRawForwardDirection().Y) > 90f;
            }
            set
            {
                _forwardDirection = new Vector3(_forwardDirection.X, value ? 180 : 0,
                    _forwardDirection.Z);
            }
        }

        [IgnoreMember]
        public Quaternion boneRotatioOffset => calibrationOffset.Euler();

        /// <summary>
        /// Get the nominally "raw" local forward direction from the sensor.
        /// </summary>
        internal Vector3 GetRawForwardDirection()
        {
            return _forwardDirection;
        }

        /// <summary>
        /// Reading adds the correction to Y: with raw Y = 170 and a correction of 20 it returns
        /// 190, with no wrapping. Writing stores the value as raw without subtracting the
        /// correction, so reading back after setting v gives v.Y plus the correction.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("forwardDirection", IsExposed = false, AllowOverride = false)]
        [ExposedProperty("Forward Direction")]
        public Vector3 forwardDirection
        {
            set
            {
                SetRawForwardDirection(value);
            }
            get
            {
                float forwardCorrectionAppliedOnTopOfTheRawValue = _forwardDirection.Y + _forwardDirectionCorrection;
                return new Vector3(_forwardDirection.X, forwardCorrectionAppliedOnTopOfTheRawValue, _forwardDirection.Z);
            }
        }

        /// <summary>
        /// The flag and buffer are reset with the value so the next smoothed update snaps instead
        /// of damping from a stale buffer and velocity.
        /// </summary>
        public void SetRawForwardDirection(Vector3 dir)
        {
            _forwardDirection = dir;

            _firstSmoothForwardDirection = true;
            _forwardDirectionBuffer = dir;
        }

        public void SetForwardDirectionCorrection(float value)
        {
            _forwardDirectionCorrection = value;
        }

        [IgnoreMember]
        [ExposedProperty("Scale")]
        [AnimationTarget("SpaceScale", IsExposed = true, AllowOverride = false)]
        public Vector3 spaceScale = Vector3.One;

        /// <summary>
        /// Only the Y component is used, as the damping velocity carried between calls.
        /// </summary>
        [IgnoreMember]
        private Vector3 _forwardDirectionVelocity = Vector3.Zero;
        /// <summary>
        /// Set by SetRawForwardDirection and cleared by the first smoothed update that follows it.
        /// </summary>
        [IgnoreMember]
        private bool _firstSmoothForwardDirection = true;
        /// <summary>
        /// Holds the damped value between calls, since each damping step continues from the
        /// previous result.
        /// </summary>
        [IgnoreMember]
        private Vector3 _forwardDirectionBuffer = Vector3.Zero;
        /// <summary>
        /// Set a smooth rotation to a target Euler rotation, this function should be called
        /// in FixedUpdate
        /// </summary>
        /// <param name="target">Target rotation of the IMU</param>
        internal void SetSmoothForwardDirection(Vector3 target, float deltaTime = 0.0333f)
        {
            //Ensure the Value is NearestEuler
            target = _forwardDirectionBuffer.NearestEuler(target);
            // While the sensor is offline, or on the first call after a raw set, the target is
            // applied at once and the velocity cleared, so damping never starts from stale motion.
            if (isOffline || _firstSmoothForwardDirection)
            {
                _forwardDirectionVelocity = Vector3.Zero;
                _forwardDirectionBuffer = target;
                _forwardDirection = target;
                _firstSmoothForwardDirection = false;
                return;
            }

            //The beauty of SmoothDamp relies on the current velocity, which changes acorss
            //Axis Repeviatively, so we need to cache the result for future use
            _forwardDirectionBuffer.Y = Mathf.SmoothDampLerp(_forwardDirectionBuffer.Y, target.Y,
                    ref _forwardDirectionVelocity.Y, deltaTime, true);

            // In the damped branch X and Z of the buffer are left as they were at the last snap or
            // raw set, so target.X and target.Z are ignored until the next snap.
            _forwardDirection = _forwardDirectionBuffer;
        }

        /// <summary>
        /// Reads the sign of the raw Z; a Z of exactly 0 reports false.
        /// </summary>
        [IgnoreMember]
        public bool IsCoilCalibrationFlipped => _forwardDirection.Z > 0;


        /// <summary>
        /// The value is the squared length, so a unit quaternion reads 1 and one of length 2 reads
        /// 4.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Quaternion Length")]
        public float QuatMagnitude
        {
            get
            {
                return _internalQuaternion.LengthSquared();
            }
        }

        /// <summary>
        /// Recomputed from byteAddr on every read, so it follows any change to the address.
        /// </summary>
        [IgnoreMember]
        public SmartsuitMCUSensorType smartsuitSensorType => SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(byteAddr);

        /// <summary>
        /// A yaw about UnitY by the negated corrected forward Y; a forward Y of 90 yields a
        /// rotation of -90 about UnitY.
        /// </summary>
        [IgnoreMember]
        private Quaternion suitWorldRotation => NumericsExtension.AngleAxis(-forwardDirection.Y, Vector3.UnitY);

        /// <summary>
        /// The suit yaw is on the left, so it is applied after the sensor rotation; quaternion
        /// products do not commute.
        /// </summary>
        [IgnoreMember]
        public Quaternion entityWorldRotation => suitWorldRotation * entityRotation;

        /// <summary>
        /// Uses the NED conversion, while entityLocalRotation below only flips handedness; the two
        /// differ for the same quaternion.
        /// </summary>
        [IgnoreMember]
        public Quaternion entityRotation => _internalQuaternion.FromNEDToEntities();

        [IgnoreMember]
        public Quaternion entityLocalRotation => _internalQuaternion.FlipHandedness();

        /// <summary>
        /// The calibration offset is multiplied on the right, so it acts in the sensor's own frame
        /// before its local rotation.
        /// </summary>
        public Quaternion GetCalibratedEntityLocalRotation()
        {
            return entityLocalRotation * calibrationOffset.Euler();
        }

        [IgnoreMember]
        public Vector3 entityLocalPosition => _internalPosition.FlipHandedness();

        /// <summary>
        /// Equals entityWorldRotation with the calibration offset appended on the right, because
        /// quaternion multiplication is associative; swapping factors changes the result.
        /// </summary>
        public Quaternion GetWorldBoneTransformRotation()
        {
            //NOTE: Ordering here matters.
            return suitWorldRotation * entityCalibratedRotation;
        }

        [IgnoreMember]
        public Quaternion entityCalibratedRotation => entityRotation * calibrationOffset.Euler();

        /// <summary>
        /// The raw sensor-frame vector is rotated by the sensor quaternion before conversion; the
        /// world variants below then apply the suit yaw on top.
        /// </summary>
        [IgnoreMember]
        public Vector3 entityAcceleration => _internalQuaternion.MultiplyWithVector(acceleration).FromNEDToEntities();

        [IgnoreMember]
        public Vector3 entityGyro => _internalQuaternion.MultiplyWithVector(gyro).FromNEDToEntities();

        [IgnoreMember]
        public Vector3 entityMagnetometer => _internalQuaternion.MultiplyWithVector(magnetometer).FromNEDToEntities();

        [IgnoreMember]
        public Vector3 entityWorldAcceleration => suitWorldRotation.MultiplyWithVector(entityAcceleration);

        [IgnoreMember]
        public Vector3 entityWorldGyro => suitWorldRotation.MultiplyWithVector(entityGyro);

        [IgnoreMember]
        public Vector3 entityWorldMagnetometer => suitWorldRotation.MultiplyWithVector(entityMagnetometer);

        /// <summary>
        /// This only re-evaluates once more than 50 samples have been counted, so at least 51. The
        /// ratio is bad samples times 0.02, and the result must be strictly above 0.5. For example,
        /// 26 bad samples give 0.52 and report true, while 25 give exactly 0.5 and report false.
        /// Both counters are then reset. Between evaluations the last result is returned unchanged.
        /// </summary>
        public bool GetTemporalMagneticInterferenceStatus()
        {
            //Expensive (read division), but avoids anything super fancy
            if (_interferenceTotalSamples > 50)
            {
                float badRatio = 0.02f * _interferenceBadSamples;
                _interferenceTotalSamples = 0;
                _interferenceBadSamples = 0;
                _latestCountTemporalMagneticInterference = badRatio > 0.5f;
            }

            return _latestCountTemporalMagneticInterference;
        }

        [IgnoreMember]
        private int _interferenceTotalSamples = 0;
        [IgnoreMember]
        private int _interferenceBadSamples = 0;
        /// <summary>
        /// Latched result of the last evaluation; stays false until the first window completes.
        /// </summary>
        [IgnoreMember]
        private bool _latestCountTemporalMagneticInterference = false;

        private void SetMagneticInterference(bool value)
        {
            _internalMagneticInterference = value;

            _interferenceTotalSamples++;
            if (value)
            {
                _interferenceBadSamples++;
            }
        }

        /// <summary>
        /// Rotation is applied before position, and each step returns without effect when no entity
        /// is attached.
        /// </summary>
        public void SyncTransform()
        {
            SetTransformRotation();
            SetTransformPosition();
        }

        private void SetTransformRotation()
        {
            if (entity == null)
            {
                return;
            }

            // Gloves skip the suit yaw entirely. Address 6 uses the NED conversion, and every
            // other glove address only flips handedness. Suit sensors get the suit yaw applied
            // over the NED-converted rotation.
            if (isSmartglove)
            {
                //Different mapping on the gloves.
                if (byteAddr == 6)
                {
                    entity.transform.localRotation = _internalQuaternion.FromNEDToEntities();
                }
                else
                {
                    entity.transform.localRotation = _internalQuaternion.FlipHandedness();
                }
            }
            else
            {
                entity.transform.localRotation = suitWorldRotation * _internalQuaternion.FromNEDToEntities();
            }
        }

        /// <summary>
        /// Unlike the rotation step, this also checks that the transform exists.
        /// </summary>
        private void SetTransformPosition()
        {
            if (entity != null && entity.transform != null)
            {
                entity.transform.localPosition = _internalPosition.FlipHandedness();
            }
        }

        /// <summary>
        /// Only the address is carried over; readings, calibration, offsets and forward direction
        /// keep their current values.
        /// </summary>
        public void Copy(EntityComponent otherComponent)
        {
            if (otherComponent is MCUSensorComponent otherSensorComponent)
            {
                byteAddr = otherSensorComponent.byteAddr;
            }
        }

        /// <summary>
        /// Returns the same byteAddr that the hub sorts its sensor array by, so this value matches
        /// that ordering.
        /// </summary>
        public byte GetSearchableValue()
        {
            return byteAddr;
        }

        /// <summary>
        /// X is negated before rotating by the entity's world rotation. The entity is used without
        /// a null check, so it must already be attached.
        /// </summary>
        internal Vector3 WorldSpaceAcceleration()
        {
            var mirroredAcceleration = new Vector3(-acceleration.X, acceleration.Y, acceleration.Z);
            return entity.transform.rotation.MultiplyWithVector(mirroredAcceleration);
        }

        public byte GetAddress()
        {
            return byteAddr;
        }

        /// <summary>
        /// BitConverter gives two uppercase hex digits for one byte, so 0xFF yields "0xFF" and 6
        /// yields "0x06".
        /// </summary>
        public string GetHex()
        {
            return "0x" + System.BitConverter.ToString(new byte[] { byteAddr });
        }

        public bool IsOffline()
        {
            return isOffline;
        }

        /// <summary>
        /// Reports the instantaneous interference flag, not the windowed result from
        /// GetTemporalMagneticInterferenceStatus.
        /// </summary>
        public bool GetMagnetometerDisabled()
        {
            return magneticInterference;
        }

        /// <summary>
        /// This getter and the ones after it expose the saturation flags and residual through the
        /// sensor-data interface without transforming them.
        /// </summary>
        public bool GetEmfSaturated()
        {
            return IsEMFSaturated;
        }

        public bool GetGyroscopeSaturated()
        {
            return gyrometerOverflow;
        }

        public bool GetAccelerometerSaturated()
        {
            return accelometerOverflow;
        }

        public float GetEmfResidual()
        {
            return RelativeEmfResidual;
        }
        
    }
}
