/*
 * Lists the frame rate modes. Each member before Custom indexes s_frameRates in
 * TimeFrameRateModeExtensions by its ordinal, so reordering or inserting members shifts the rates
 * they map to.
 */
using System.ComponentModel;
using Jalvorix.MotionEngine.Common;

namespace Jalvorix.MotionEngine.Time
{
    public enum TimeFrameRateMode
    {
        Cinema24,
        [Description("23.98 Frames Per Second")]
        Frames2398,
        [Description("PAL25")]
        Pal25,
        [Description("30 Frames Per Second")]
        Frames30,
        [Description("29.97 Frames Per Second")]
        Frames2997,
        [Description("50 Frames Per Second")]
        Frames50,
        [Description("59.94 Frames Per Second")]
        Frames5994,
        [Description("60 Frames Per Second")]
        Frames60,
        [Description("100 Frames Per Second")]
        Frames100,
        [Description("120 Frames Per Second")]
        Frames120,
        [Description("200 Frames Per Second")]
        Frames200,
        /// <summary>
        /// Custom has no table entry; its rate is supplied by the caller.
        /// </summary>
        Custom,
    }
}
