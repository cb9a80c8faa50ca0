/*
 * Turns face frames into scene state. CreateLiveInputRoot makes an animatable entity named after
 * the frame's user product ID. UpdateFrameToWorld finds or adds a FaceCaptureComponent on the root
 * and copies the frame's device ID, device type, timestamp, shape values and head and eye
 * rotations into it. The definition-frame argument is accepted but never read.
 */
using System.Numerics;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.SensorHub;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    public class FaceCaptureFrameToWorldUpdater :
        ILiveInputFrameToWorldUpdater<FaceCaptureComponent, FaceFrame>
    {
        public Entity CreateLiveInputRoot(FaceFrame frame)
        {
            return EntityFactory.CreateAnimatableEntityWithTransform(ConvertFaceCaptureIDToFaceCaptureName(frame.UserProductID));
        }

        public FaceCaptureComponent UpdateFrameToWorld(
            Entity rootEntity,
            FaceFrame frame,
            FaceFrame definitionFrame)
        {
            var userId = frame.UserProductID;
            var component = rootEntity.GetComponent<FaceCaptureComponent>();

            // The component is added only on the first update for an entity. Later calls reuse it,
            // which is why device ID and type are reapplied on every frame.
            if (component == null)
            {
                component = new FaceCaptureComponent(frame.deviceType);
                rootEntity.AddComponent(component);
            }
            
            component.SetDeviceID(userId);
            component.SetDeviceType(frame.deviceType);
            component.timeStamp = frame.TimeStamp;
            MapStructToComponent(component, frame);
            // Never null on this path, which FaceCaptureFrameBuffer relies on to report success.
            return component;
        }

        public void MapStructToComponent(FaceCaptureComponent faceCaptureComponent, FaceFrame frame)
        {
            faceCaptureComponent.Update(
                frame.shapeValues,
                frame.headRotation,
                frame.leftEyeRotation,
                frame.rightEyeRotation);
        }
        
        public static string ConvertFaceCaptureIDToFaceCaptureName(string faceID)
        {
            // Example: ID "A1" gives "Face Capture (A1)"; a null ID interpolates as empty and
            // gives "Face Capture ()".
            return $"Face Capture ({faceID})";
        }
    }
}
