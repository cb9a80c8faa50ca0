/*
 * Declares a recording cache that prepares curves from options, records components or
 * fraction-weighted live frames at timestamps, finishes with a duration, and reports or frees its
 * allocation.
 */
using EntityTypes;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public interface IBaseLiveFrameCache
    {
        bool IsCacheAllocated();

        void FreeCurvesCache();

        bool AreCurvesEmpty();

        bool TryPrepareRecordingCurvesCache(AddCurveToActionOptions options);

        void RecordComponent(Entity syncedRootEntity, TimeLong timeStamp);

        void RecordFrame(Entity syncedRootEntity, TimeLong timeStamp,
            EntityTypes.LiveInputFrames.BaseLiveInputFrame frame, double fraction);

        void FinishRecording(TimeLong duration);
    }
}
