/*
 * Carries the settings for adding a curve to an action: the components and actions involved, a
 * timestamp curve, the key preallocation count, the resize step and the sampling rate.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public class AddCurveToActionOptions
    {
        public AnimatableComponent animatableComponent { get; set; }
        public BaseLiveAction liveAction { get; set; }
        public TimeAction recordingAction { get; set; }
        public EntityComponent component { get; set; }
        public FloatCurve timestampCurve { get; set; }

        public const int PRE_ALLOC_KEYS = 6000;
        /// <summary>
        /// Both the initial key count and the resize step default to PRE_ALLOC_KEYS, 6000.
        /// </summary>
        public int numberOfAllocKeys { get; set; } = PRE_ALLOC_KEYS;
        public int resizeAlignment { get; set; } = PRE_ALLOC_KEYS;

        public double samplingRate { get; set; } = 100;
    }
}
