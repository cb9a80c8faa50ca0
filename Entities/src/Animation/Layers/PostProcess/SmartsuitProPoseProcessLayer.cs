/*
 * A post-process layer that builds its output in OnBegin. It takes each quaternion curve from the
 * source layer's time action, resamples it to 100 samples, smooths it with feather 4 and writes it
 * into this layer's time action. OnFrame only reports Idling, and OnComplete adopts the action's
 * data range when the source range is empty.
 */
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Helper;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityTypes;
using Serilog;

namespace Entities.Animation.Layers.PostProcess
{
    public class SmartsuitProPoseProcessLayer : DefaultPostProcessLayer
    {
        private BaseLayer _sourceLayer;

        private Constraints.SmartsuitProConstraint _smartsuitProConstraint;

        public SmartsuitProPoseProcessLayer(ILogger logger, IPostProcessable postprocessable,
            AnimationClip parentClip, BaseLayer sourcelayer) :
            base(logger, postprocessable, parentClip, sourcelayer)
        {
            _smartsuitProConstraint = postprocessable as Constraints.SmartsuitProConstraint;
            _sourceLayer = sourcelayer;

            // Init range to the same as the source.
            range = sourcelayer.range;
        }

        /// <summary>
        /// Only flags the restart and sets PendingStart; no curves are rebuilt here.
        /// </summary>
        public override void Restart()
        {
            isPendingRestart = true;
            SetStatus(ProcessStatus.PendingStart);
        }

        /// <summary>
        /// totalFrames is 1 because the whole output is produced here in a single pass, not frame
        /// by frame.
        /// </summary>
        public override void OnBegin(TimeLong time)
        {
            totalFrames = 1;
            GetQuaternionCurvesFromAction();

            SetStatus(ProcessStatus.Idling);
        }

        protected override void PlayTime(TimeLong time)
        {
        }

        public override void OnFrame(int frame, TimeLong time)
        {
            SetStatus(ProcessStatus.Idling);
        }

        public override void OnComplete(TimeLong time)
        {
            // A zero-duration source range is replaced by the output action's data range, so the
            // layer spans the curves that were written.
            if (_sourceLayer.range.duration == 0.0f)
            {
                var actionTimeRange = timeAction.dataRange;
                range.end = actionTimeRange.end;
                range.start = actionTimeRange.start;
            }
        }


        #region Create body model.

        private void GetQuaternionCurvesFromAction()
        {
            // The source layer's action must be a TimeAction. Its curve lock is held for the whole
            // loop, so code taking the same lock cannot change the curves mid-iteration.
            var targetAction = _sourceLayer.action as TimeAction;
            var outputAction = timeAction;
            const int sampleCount = 100;
            var smoothFilter = new SmoothFCurveFilter {feather = 4};
            lock (targetAction.fCurves.curveThreadLock)
            {
                foreach (var curvePair in targetAction.fCurves.pathedCurves)
                {
                    // A case-sensitive substring test on the curve path.
                    if (curvePair.Key.Contains("Quaternion"))
                    {
                        var preProcessCurve = FCurveUtils.ResampleCurve(curvePair.Value, sampleCount);
                        smoothFilter.Filter(preProcessCurve);

                        IAnimationCurve postProcessCurve;
                        // An existing output curve at the same path is overwritten through
                        // CopyFrom, so repeated runs reuse it instead of adding the path again.
                        if (outputAction.TryGetFCurve(curvePair.Key, out postProcessCurve))
                        {
                            postProcessCurve.CopyFrom(preProcessCurve);
                        }
                        else
                        {
                            outputAction.fCurves.AddCurve(curvePair.Key, preProcessCurve);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
