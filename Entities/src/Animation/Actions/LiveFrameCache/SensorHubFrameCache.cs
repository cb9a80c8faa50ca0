/*
 * Records a sensor hub's per-sensor data into animation curves, from either the live components or
 * incoming hub frames. OnPrepareCache finds every MCUSensorComponent under the hub and builds one
 * CacheSensorCurves entry per sensor. Initialize on each entry creates only the curves that suit
 * the sensor kind (suit or glove) and its byte address. OnRecordComponent and OnRecordFrame then
 * add keys at a time stamp, matching data to entries by byte address. OnFreeCache drops the array,
 * so OnPrepareCache must run before either record method.
 */
using System.Runtime.CompilerServices;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.JalvorixCaptureTools.SensorHub;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;

namespace Entities.Animation.Actions.LiveFrameCache {
    /// <summary>
    /// T must have a parameterless constructor, because the field initializer below creates one
    /// with new T().
    /// </summary>
    public class SensorHubFrameCache<T, SensorHubComponentType> : BaseLiveFrameCache
        where T : ILiveInputFrameToWorldUpdater<SensorHubComponentType, SensorHubFrame>, new()
        where SensorHubComponentType : SensorHubComponent {
        /// <summary>
        /// Holds the curves for one sensor. addr is the key used to match hub data to this entry.
        /// Only the curves that Initialize creates are assigned; the rest stay null.
        /// </summary>
        private struct CacheSensorCurves {
            public MCUSensorComponent component;
            public byte addr;

            public QuaternionCurve quaternion;
            public Vector3Curve position;
            public Vector3Curve acceleration;
            public Vector3Curve gyro;
            public Vector3Curve magnetometer;
            public FloatCurve accelometerOverflow;
            public FloatCurve gyrometerOverflow;
            public FloatCurve magnetometerOverflow;
            public FloatCurve localSettingTrust;
            public FloatCurve magneticInterference;
            public FloatCurve lost;
            public FloatCurve isOffline;
            public FloatCurve Position_Trust;
            public FloatCurve IsEMFSaturated;
            public FloatCurve IsEmfFlipDecided;
            public FloatCurve RelativeEmfResidual;
            public MatrixCurve PositionCovariance;
            public MatrixCurve QuaternionCovariance;
            public Vector3Curve ForwardDirection;

            /// <summary>
            /// options.component must be an MCUSensorComponent. The as-cast gives null otherwise,
            /// and reading byteAddr on the next line would throw.
            /// </summary>
            public void Initialize(AddCurveToActionOptions options) {
                this.component = options.component as MCUSensorComponent;
                this.addr = this.component.byteAddr;

                // Every sensor, of either kind, gets an offline flag and a sampled rotation curve.
                AddBoolCurveToAction(out this.isOffline, "isOffline", options);
                SampledQuatCurveToAction(out this.quaternion, "quaternion", options, false);

                // Non-glove sensors get raw accelerometer, gyro and magnetometer vectors, plus
                // their status flags as boolean curves.
                if (!this.component.isSmartglove) {
                    SampledVec3CurveToAction(out this.acceleration, "acceleration", options, false);
                    SampledVec3CurveToAction(out this.gyro, "gyro", options, false);
                    SampledVec3CurveToAction(out this.magnetometer, "magnetometer", options, false);

                    AddBoolCurveToAction(out this.accelometerOverflow, "accelometerOverflow", options);
                    AddBoolCurveToAction(out this.gyrometerOverflow, "gyrometerOverflow", options);
                    AddBoolCurveToAction(out this.magnetometerOverflow, "magnetometerOverflow", options);
                    AddBoolCurveToAction(out this.localSettingTrust, "localSettingTrust", options);
                    AddBoolCurveToAction(out this.magneticInterference, "magneticInterference", options);
                    AddBoolCurveToAction(out this.lost, "lost", options);
                }
                // Glove sensors get a position curve and an EMF saturation flag instead of the
                // magnetometer and status flags.
                if (this.component.isSmartglove) {
                    SampledVec3CurveToAction(out this.acceleration, "acceleration", options, false);
                    SampledVec3CurveToAction(out this.gyro, "gyro", options, false);
                    SampledVec3CurveToAction(out this.position, "position", options, false);
                    AddBoolCurveToAction(out this.IsEMFSaturated, "IsEMFSaturated", options);

                    // Only the sensor at address 7 gets the two covariance matrices and the three
                    // extra EMF values.
                    if (this.addr == 7) {
                        string pathPositionCovariance = "covariance_position";
                        string pathQuaternionCovariance = "covariance_quaternion";

                        SampledMatrixCurveToAction(out this.PositionCovariance, pathPositionCovariance, options, false);
                        SampledMatrixCurveToAction(out this.QuaternionCovariance, pathQuaternionCovariance, options, false);

                        AddFloatCurveToAction(out this.Position_Trust, "Position_Trust", options);
                        AddBoolCurveToAction(out this.IsEmfFlipDecided, "IsEmfFlipDecided", options);
                        AddFloatCurveToAction(out this.RelativeEmfResidual, "RelativeEmfResidual", options);
                    } else if (this.addr == 6) {
                        AddVec3CurveToAction(out this.ForwardDirection, "forwardDirection", options, false);
                    }
                }
            }
        }

        /// <summary>
        /// IgnoreMember keeps this field out of MessagePack serialization.
        /// </summary>
        [IgnoreMember] private readonly T _converter = new T();

        /// <summary>
        /// Holds one entry per sensor, in the order GetComponentsInChildren returns them. It is
        /// null after OnFreeCache, and both record methods index it directly.
        /// </summary>
        [IgnoreMember] private CacheSensorCurves[] _cacheSensorCurves;

        protected override void OnFreeCache() {
            this._cacheSensorCurves = null;
        }

        /// <summary>
        /// options.component must be the SensorHubComponent. The cast throws otherwise. With no
        /// child sensors the array is empty, nothing is ever keyed, and the method still returns
        /// true.
        /// </summary>
        protected override bool OnPrepareCache(AddCurveToActionOptions options) {
            var sensorComponents = ((SensorHubComponent) options.component).entity.GetComponentsInChildren<MCUSensorComponent>();

            var sensorCount = sensorComponents.Length;
            this._cacheSensorCurves = new CacheSensorCurves[sensorCount];
            // options is shared with Initialize, so its component is swapped to each sensor in
            // turn and then restored. This way the caller still sees the hub after the call.
            var tmpComponent = options.component;

            for (var i = 0; i < sensorCount; i++) {
                options.component = sensorComponents[i];
                this._cacheSensorCurves[i].Initialize(options);
            }

            options.component = tmpComponent;

            return true;
        }

        /// <summary>
        /// Samples the hub component as it stands now. Each cache entry looks up its MCU by byte
        /// address, so the lookup does not depend on child order.
        /// </summary>
        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex) {
            var component = syncedRootEntity.GetComponentWithInterface<SensorHubComponent>();
            var addKeyOptions = new Animation.AnimXCurves.FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false);

            for (int curveCount = this._cacheSensorCurves.Length, index = 0; index < curveCount; index++) {
                ref var frameCache = ref this._cacheSensorCurves[index];
                var mcu = component.GetMCUComponentForSensorType(frameCache.addr);

                // Rotation and raw vectors skip the key reducer so every sample is kept. Flag
                // curves let the reducer thin repeated values. A rotation that fails
                // IsQuaternionValid leaves no key at this time stamp.
                addKeyOptions.skipKeyReducer = true;
                if (mcu.quaternion.IsQuaternionValid()) {
                    frameCache.quaternion.AddKeyEx(mcu.quaternion, addKeyOptions);
                }

                if (!mcu.isSmartglove) {
                    frameCache.acceleration.AddKeyEx(mcu.acceleration, addKeyOptions);
                    frameCache.gyro.AddKeyEx(mcu.gyro, addKeyOptions);
                    frameCache.magnetometer.AddKeyEx(mcu.magnetometer, addKeyOptions);


                    addKeyOptions.skipKeyReducer = false;

                    frameCache.accelometerOverflow.AddKeyEx(mcu.accelometerOverflow, addKeyOptions);
                    frameCache.gyrometerOverflow.AddKeyEx(mcu.gyrometerOverflow, addKeyOptions);
                    frameCache.magnetometerOverflow.AddKeyEx(mcu.magnetometerOverflow, addKeyOptions);
                    frameCache.localSettingTrust.AddKeyEx(mcu.localSettingTrust, addKeyOptions);
                    frameCache.magneticInterference.AddKeyEx(mcu.magneticInterference, addKeyOptions);
                    frameCache.lost.AddKeyEx(mcu.lost, addKeyOptions);
                }

                // The reset is needed for gloves, which skip the suit block and would otherwise
                // still have the reducer skipped from above.
                addKeyOptions.skipKeyReducer = false;
                frameCache.isOffline.AddKeyEx(mcu.isOffline, addKeyOptions);

                if (mcu.isSmartglove) {
                    frameCache.IsEMFSaturated.AddKeyEx(mcu.IsEMFSaturated, addKeyOptions);
                    // Address 7 keys its covariances unreduced, then the trust, flip and residual
                    // values with the reducer on. Both branches key position.
                    if (mcu.byteAddr == 7) {
                        addKeyOptions.skipKeyReducer = true;
                        frameCache.PositionCovariance.AddKeyEx(mcu.covariance_position, addKeyOptions);
                        frameCache.QuaternionCovariance.AddKeyEx(mcu.covariance_quaternion, addKeyOptions);

                        addKeyOptions.skipKeyReducer = false;
                        frameCache.Position_Trust.AddKeyEx(mcu.Position_Trust, addKeyOptions);
                        frameCache.IsEmfFlipDecided.AddKeyEx(mcu.IsEmfFlipDecided, addKeyOptions);
                        frameCache.RelativeEmfResidual.AddKeyEx(mcu.RelativeEmfResidual, addKeyOptions);

                        frameCache.position.AddKeyEx(mcu.position, addKeyOptions);
                    } else {
                        //no extended position. Normal position and forward direction
                        frameCache.position.AddKeyEx(mcu.position, addKeyOptions);
                        if (mcu.byteAddr == 6) {
                            addKeyOptions.skipKeyReducer = false;
                            // Address 6 also records the component's raw forward direction, with
                            // the reducer on.
                            var dir = mcu.GetRawForwardDirection();
                            frameCache.ForwardDirection.AddKeyEx(dir, addKeyOptions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records one incoming hub frame. fraction is passed into the key options next to the time
        /// stamp.
        /// </summary>
        protected override void OnRecordFrame(
            Entity syncedRootEntity,
            TimeLong timeStamp,
            int timeStampIndex,
            BaseLiveInputFrame baseFrame,
            double fraction = 1
        ) {
            // The frame must be a SensorHubFrame, otherwise the cast throws.
            var frame = (SensorHubFrame) baseFrame;
            var addKeyOptions = new Animation.AnimXCurves.FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false, fraction);

            // The loop runs over the number of cache entries but indexes frame.sensors by
            // position, so the frame needs at least that many sensors. Each sensor is matched by
            // addr, not by position. For example, sensors[0] with addr 7 keys whichever entry
            // holds address 7.
            for (int curveCounter = this._cacheSensorCurves.Length, index = 0; index < curveCounter; index++) {
                ref var mcu = ref frame.sensors[index];
                var curvesIndex = this.FindCacheSensorCurveIndexByAddr(mcu.addr);
                // Sensors whose address has no cache entry are skipped.
                if (curvesIndex < 0) {
                    continue;
                }

                ref var cache = ref this._cacheSensorCurves[curvesIndex];
                addKeyOptions.skipKeyReducer = true;
                if (mcu.quaternion.IsQuaternionValid()) {
                    cache.quaternion.AddKeyEx(mcu.quaternion, addKeyOptions);
                }

                // The branch follows the frame's isSmartsuit flag. It must agree with how
                // Initialize set up the entry, because curves for the other kind are null.
                if (frame.isSmartsuit) {
                    cache.acceleration.AddKeyEx(mcu.acceleration, addKeyOptions);
                    cache.gyro.AddKeyEx(mcu.gyro, addKeyOptions);
                    cache.magnetometer.AddKeyEx(mcu.magnetometer, addKeyOptions);

                    addKeyOptions.skipKeyReducer = false;

                    cache.accelometerOverflow.AddKeyEx(mcu.AccelOverflow, addKeyOptions);
                    cache.gyrometerOverflow.AddKeyEx(mcu.GyroOverflow, addKeyOptions);
                    cache.magnetometerOverflow.AddKeyEx(mcu.MagOverflow, addKeyOptions);
                    cache.localSettingTrust.AddKeyEx(mcu.Local_settings_trust, addKeyOptions);
                    cache.magneticInterference.AddKeyEx(mcu.MagneticInterference, addKeyOptions);
                    cache.lost.AddKeyEx(mcu.Lost, addKeyOptions);
                    // A suit sensor counts as offline when the hub frame did not populate it.
                    cache.isOffline.AddKeyEx(mcu.isPopulatedByHubFrame == false, addKeyOptions);
                } else {
                    // Unlike OnRecordComponent, glove acceleration and gyro are keyed here with
                    // the reducer on.
                    addKeyOptions.skipKeyReducer = false;
                    cache.IsEMFSaturated.AddKeyEx(mcu.isEMFSaturated, addKeyOptions);

                    cache.acceleration.AddKeyEx(mcu.acceleration, addKeyOptions);
                    cache.gyro.AddKeyEx(mcu.gyro, addKeyOptions);

                    // For address 7, the covariances come from the frame, but trust, flip and
                    // residual come from the live component (cache.component), not the frame.
                    // Offline here means no coil is present.
                    if (mcu.addr == 7) {
                        addKeyOptions.skipKeyReducer = true;
                        cache.PositionCovariance.AddKeyEx(mcu.covariance_pos, addKeyOptions);
                        cache.QuaternionCovariance.AddKeyEx(mcu.covariance_rot, addKeyOptions);

                        addKeyOptions.skipKeyReducer = false;
                        cache.Position_Trust.AddKeyEx(cache.component.Position_Trust, addKeyOptions);
                        cache.IsEmfFlipDecided.AddKeyEx(cache.component.IsEmfFlipDecided, addKeyOptions);
                        cache.RelativeEmfResidual.AddKeyEx(cache.component.RelativeEmfResidual, addKeyOptions);
                        cache.isOffline.AddKeyEx(mcu.isCoilPresent == false, addKeyOptions);

                        cache.position.AddKeyEx(mcu.position, addKeyOptions);
                    } else {
                        // For other glove addresses, offline means the hub frame did not populate
                        // the sensor, as for the suit.
                        addKeyOptions.skipKeyReducer = false;
                        cache.position.AddKeyEx(mcu.position, addKeyOptions);
                        cache.isOffline.AddKeyEx(mcu.isPopulatedByHubFrame == false, addKeyOptions);

                        if (mcu.addr == 6) {
                            addKeyOptions.skipKeyReducer = false;
                            // The forward direction is also read from the live component, not the
                            // frame.
                            cache.ForwardDirection.AddKeyEx(cache.component.GetRawForwardDirection(), addKeyOptions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does a linear search and returns the first entry with a matching address, or -1 if there
        /// is none. With duplicate addresses, only the first entry is ever keyed.
        /// </summary>
        private int FindCacheSensorCurveIndexByAddr(byte addr) {
            for (var i = 0; i < this._cacheSensorCurves.Length; i++) {
                if (this._cacheSensorCurves[i].addr == addr) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// No post-processing is done after recording.
        /// </summary>
        protected override void OnRecordingFinished(TimeLong duration) { }
    }
}
