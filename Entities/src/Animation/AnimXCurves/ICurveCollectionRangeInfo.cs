/*
 * Exposes a curve collection's time range and frame rate, plus a request to update the range.
 */
using Entities.Helper;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    public interface ICurveCollectionRangeInfo
    {
        TimeRangeLong range { get; }
        
        TimeFrameRate rate { get; }

        void RequestTimeRangeUpdate();
    }
}
