/*
 * Turns sensor hub frames into world entities: subclasses create the live-input root entity and
 * update it for each frame, and both share helpers that copy one MCU record from a frame into an
 * MCUSensorComponent. The first helper copies one frame as it is. The second blends two frames:
 * continuous readings are interpolated by a fraction and discrete flags come from the later frame.
 * Smartglove components receive extra EMF and position data, and the record at address 7 also
 * carries covariance and coil state.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using EntityMathematics.Extensions;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub
{
    public abstract class SensorHubFrameToWorldUpdater<T> : ILiveInputFrameToWorldUpdater<T, SensorHubFrame>
    where T:SensorHubComponent
    {
        public abstract Entity CreateLiveInputRoot(SensorHubFrame frame);
        
        public abstract T UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame);

        /// <summary>
        /// The quaternion is written only when it passes IsQuaternionValid, so an invalid reading
        /// leaves the component's previous orientation in place. isOffline is set here from
        /// isPopulatedByHubFrame but may be replaced further down.
        /// </summary>
        public void MapMCUToSensorComponent(MCUSensorComponent component, ref SensorHubFrameMCU mcu)
        {
            component.byteAddr = mcu.addr;
            component.isOffline = !mcu.isPopulatedByHubFrame;
            if (QuaternionExtensions.IsQuaternionValid(mcu.quaternion))
            {
                component.quaternion = mcu.quaternion;
            }
            component.acceleration = mcu.acceleration;
            component.accelometerOverflow = mcu.AccelOverflow;
            component.gyro = mcu.gyro;
            component.gyrometerOverflow = mcu.GyroOverflow;
            component.magnetometer = mcu.magnetometer;
            component.magnetometerOverflow = mcu.MagOverflow;
            component.magneticInterference = mcu.MagneticInterference;
            component.localSettingTrust = mcu.Local_settings_trust;
            component.lost = mcu.Lost;
            // Components that are not smartgloves stop here, so their EMF, position and covariance
            // fields keep whatever values they had.
            if (!component.isSmartglove)
            {
                return;
            }
            component.IsEMFSaturated = mcu.isEMFSaturated;
            component.position = mcu.position;
            // Only the record at address 7 copies covariance, flip and residual data, and for it
            // isOffline is replaced by coil presence, which discards the value set from
            // isPopulatedByHubFrame.
            if (component.byteAddr == 7)
            {
                component.covariance_position = mcu.covariance_pos;
                component.covariance_quaternion = mcu.covariance_rot;
                component.IsEmfFlipDecided = mcu.isEmfFlipDecided;
                component.RelativeEmfResidual = mcu.relativeEmfResidual;
                component.isOffline = !mcu.isCoilPresent;
            }
        }
        /// <summary>
        /// Vectors and the quaternion are interpolated, where fraction 0 gives prevFrame and 1
        /// gives nextFrame (for example acceleration X going from 0 to 4 at fraction 0.25 gives 1);
        /// flags, overflow bits, trust, lost and covariance come from nextFrame alone.
        /// </summary>
        public void MapMCUToSensorComponent(MCUSensorComponent component, SensorHubFrameMCU prevFrame,SensorHubFrameMCU nextFrame, float fraction)
        {
            component.byteAddr = nextFrame.addr;
            component.isOffline = !nextFrame.isPopulatedByHubFrame;

            // Only nextFrame's quaternion is checked; System.Numerics Quaternion.Lerp returns a
            // normalized result and takes the shorter path by the sign of the dot product.
            if (QuaternionExtensions.IsQuaternionValid(nextFrame.quaternion))
            {
                component.quaternion = System.Numerics.Quaternion.Lerp(prevFrame.quaternion, nextFrame.quaternion, fraction);
            }
            component.acceleration = System.Numerics.Vector3.Lerp(prevFrame.acceleration, nextFrame.acceleration, fraction);
            component.accelometerOverflow = nextFrame.AccelOverflow;
            component.gyro = System.Numerics.Vector3.Lerp(prevFrame.gyro, nextFrame.gyro, fraction);
            component.gyrometerOverflow = nextFrame.GyroOverflow;
            component.magnetometer = System.Numerics.Vector3.Lerp(prevFrame.magnetometer, nextFrame.magnetometer, fraction);
            component.magnetometerOverflow = nextFrame.MagOverflow;
            component.magneticInterference = nextFrame.MagneticInterference;
            component.localSettingTrust = nextFrame.Local_settings_trust;
            component.lost = nextFrame.Lost;
            if (!component.isSmartglove)
            {
                return;
            }
            component.IsEMFSaturated = nextFrame.isEMFSaturated;
            component.position = System.Numerics.Vector3.Lerp(prevFrame.position, nextFrame.position, fraction);
            
            if (component.byteAddr == 7)
            {
                component.covariance_position = nextFrame.covariance_pos;
                component.covariance_quaternion = nextFrame.covariance_rot;
                component.IsEmfFlipDecided = nextFrame.isEmfFlipDecided;
                component.RelativeEmfResidual = nextFrame.relativeEmfResidual;
                component.isOffline = !nextFrame.isCoilPresent;
            }
        }
    }
}
