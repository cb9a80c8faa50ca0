/*
 * Builds TimeRangeLong spans. For a clip player the span runs from its start time to its end time.
 * For an animator controller it runs from zero to the controller's duration.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animator;
using EntityTypes;

namespace Entities.Helper
{
    public static class TimeRangeLongHelper
    {
        public static TimeRangeLong GetTimeRangeLong(this IClipPlayer clip)
        {
            return new TimeRangeLong(new TimeLong(clip.GetStartTime()), new TimeLong(clip.GetEndTime()));
        }

        public static TimeRangeLong GetTimeRangeLong(this WorldAnimatorController controller)
        {
            // The controller range always starts at zero, whatever the clip start times are.
            return new TimeRangeLong(new TimeLong(0d), new TimeLong(controller.duration));
        }
    }
}
