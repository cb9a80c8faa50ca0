/*
 * Records face capture data as 52 sampled half-precision shape channels plus head and eye
 * rotations as sampled quaternion curves, all linked to the base class's timestamp curve.
 * OnPrepareCache builds and registers these curves. Each record call then adds one key per curve
 * at the timestamp index the base supplies. The values come either from the entity's
 * FaceCaptureComponent or from a FaceFrame.
 */
using Entities.Animation.AnimXCurves;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using EntityTypes.hypFaceAPP;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public class FaceCaptureFrameCache : BaseLiveFrameCache
    {
        /// <summary>
        /// Entry i records shape i, both when reading the component by index and when reading a
        /// frame's shapeValues.
        /// </summary>
        private FloatCurve[] facialChannelsCurves;
        private QuaternionCurve headRotationCurve;
        private QuaternionCurve eyeRotationCurve0;
        private QuaternionCurve eyeRotationCurve1;

        protected override void OnFreeCache()
        {
            facialChannelsCurves = null;
            headRotationCurve = null;
            eyeRotationCurve0 = null;
            eyeRotationCurve1 = null;
        }

        protected override bool OnPrepareCache(AddCurveToActionOptions options)
        {
            var numFacialShapes = 52;
            facialChannelsCurves = new FloatCurve[numFacialShapes];

            for (int i = 0; i < numFacialShapes; i++)
            {
                string shapeName = FaceShapesDefinitions.GetName(i);
                // The property name is the shape name with its first letter upper-cased; for
                // example, "abc" gives "Abc".
                string property = char.ToUpper(shapeName[0]) + shapeName.Substring(1);
                SampledHalfCurveToAction(out facialChannelsCurves[i], property, options);
            }

            SampledQuatCurveToAction(out headRotationCurve, "HeadRotation", options);
            SampledQuatCurveToAction(out eyeRotationCurve0, "EyeRotation0", options);
            SampledQuatCurveToAction(out eyeRotationCurve1, "EyeRotation1", options);

            return true;
        }

        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
        {
            FCurveUtils.AddKeyOptions options = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex);
            
            var faceCaptureComponent = syncedRootEntity.GetComponentInChildren<FaceCaptureComponent>();
            
            // Without a FaceCaptureComponent no value keys are added, although the base has
            // already added a timestamp key for this call.
            if (faceCaptureComponent != null)
            {
                for (int i = 0; i < facialChannelsCurves.Length; i++)
                {
                    FCurveUtils.AddKeyEx(facialChannelsCurves[i], faceCaptureComponent.GetValueByIndex(i), options);
                }

                FCurveUtils.AddKeyEx(headRotationCurve, faceCaptureComponent.HeadRotation, options);
                FCurveUtils.AddKeyEx(eyeRotationCurve0, faceCaptureComponent.EyeRotation0, options);
                FCurveUtils.AddKeyEx(eyeRotationCurve1, faceCaptureComponent.EyeRotation1, options);
            }
        }

        protected override void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex, BaseLiveInputFrame baseFrame, double fraction = 1)
        {
            FCurveUtils.AddKeyOptions options = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, true, fraction);

            // The frame must be a FaceFrame, and its shapeValues must hold at least as many
            // entries as there are channel curves.
            var frame = ((FaceFrame) baseFrame);
            for (int i = 0; i < facialChannelsCurves.Length; i++)
            {
                FCurveUtils.AddKeyEx(facialChannelsCurves[i], frame.shapeValues[i], options);
            }

            FCurveUtils.AddKeyEx(headRotationCurve, frame.headRotation, options);
            // The left eye goes to EyeRotation0 and the right eye to EyeRotation1, matching the
            // component's properties.
            FCurveUtils.AddKeyEx(eyeRotationCurve0, frame.leftEyeRotation, options);
            FCurveUtils.AddKeyEx(eyeRotationCurve1, frame.rightEyeRotation, options);
        }

        /// <summary>
        /// No finishing step is needed for these curves, and duration is unused.
        /// </summary>
        protected override void OnRecordingFinished(TimeLong duration)
        {
        }
    }
}
