/*
 * Describes a frame rate as a rate, its inverse and a TimeFrameRateMode. The mode is either one of
 * twelve presets, held in static tables indexed by the mode's integer value, or CUSTOM.
 * SetFromPreset looks the rate up from the mode. SetFromRate goes the other way, snapping a number
 * close to a preset onto that preset's mode. The inverse is kept beside the rate, and Time
 * multiplies by it to turn frames into seconds.
 */
using System;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EntityTypes {
    [MessagePackObject]
    public class TimeFrameRate {
        /// <summary>
        /// Position i holds the rate of the mode whose integer value is i, so this table's order
        /// must stay in step with the enum numbering. The inverse table below mirrors it entry for
        /// entry.
        /// </summary>
        [IgnoreMember] private static readonly double[] s_frameRateValues = new double[] { 60.0, 100.0, 120.0, 200.0, 30.0, 25.0, 24.0, 23.98, 29.97, 50.0, 59.94, 1000.0 };
        [IgnoreMember] private static readonly double[] s_invFrameRateValues = new double[] { 1.0 / s_frameRateValues[0], 1.0 / s_frameRateValues[1], 1.0 / s_frameRateValues[2], 1.0 / s_frameRateValues[3], 1.0 / s_frameRateValues[4], 1.0 / s_frameRateValues[5], 1.0 / s_frameRateValues[6], 1.0 / s_frameRateValues[7], 1.0 / s_frameRateValues[8], 1.0 / s_frameRateValues[9], 1.0 / s_frameRateValues[10], 1.0 / s_frameRateValues[11] };
        /// <summary>
        /// A CUSTOM rate of -1, so its inverse is also -1.
        /// </summary>
        [IgnoreMember] public static readonly TimeFrameRate invalid = new TimeFrameRate(TimeFrameRateMode.CUSTOM, -1.0);

        [Key(0)] public double rate { get; private set; } = 100.0;
        [Key(1)] public double invRate { get; private set; } = 1.0 / 100.0;
        [Key(2)] public TimeFrameRateMode mode { get; private set; } = TimeFrameRateMode.FRAMES100;
        [Key(3)] public bool dropFrame { get; private set; }

        public TimeFrameRate() {
            rate = 100.0;
            invRate = 1.0 / 100.0;
            mode = TimeFrameRateMode.FRAMES100;
            dropFrame = false;
        }
        public TimeFrameRate(TimeFrameRateMode mode, double customRate = 100.0) {
            SetFromPreset(mode, customRate);
        }
        public TimeFrameRate(double customRate = 100.0) {
            SetFromRate(customRate);
        }

        public void SetFromPreset(TimeFrameRateMode mode, double customRate) {
            this.mode = mode;
            // For CUSTOM the given rate is used as is. A rate of 0 gives an infinite invRate,
            // because dividing a double by zero does not throw.
            rate = mode != TimeFrameRateMode.CUSTOM ? s_frameRateValues[(int)mode] : customRate;
            invRate = mode != TimeFrameRateMode.CUSTOM ? s_invFrameRateValues[(int)mode] : 1.0 / customRate;
            dropFrame = false;
        }

        /// <summary>
        /// The first preset within 0.02 wins, so table order matters. 23.99 is 0.01 from 24.0,
        /// which comes earlier in the table, so it snaps to 24 rather than 23.98. 29.97 stays
        /// separate from 30 because the two are 0.03 apart. On a match, the exact table value
        /// replaces the input, and dropFrame is left unchanged.
        /// </summary>
        public void SetFromRate(double rate) {
            for (int i = 0; i < s_frameRateValues.Length; i++) {
                if (Math.Abs(rate - s_frameRateValues[i]) < 0.02) {
                    mode = (TimeFrameRateMode)i;
                    this.rate = s_frameRateValues[i];
                    invRate = s_invFrameRateValues[i];
                    return;
                }
            }
            mode = TimeFrameRateMode.CUSTOM;
            this.rate = rate;
            invRate = 1.0 / rate;
        }

        public static int ToInt(TimeFrameRateMode mode, int customValue = 100) {
            // The cast truncates, so the 29.97 preset gives 29 and the 23.98 preset gives 23.
            return mode != TimeFrameRateMode.CUSTOM ? (int)s_frameRateValues[(int)mode] : customValue;
        }
        public static double ToDouble(TimeFrameRateMode mode, double customValue = 100.0) {
            return mode != TimeFrameRateMode.CUSTOM ? s_frameRateValues[(int)mode] : customValue;
        }

        public override string ToString() {
            switch (mode) {
                case TimeFrameRateMode.CINEMA24:
                    return "Cinema24";
                case TimeFrameRateMode.FRAMES23_98:
                    return "23.98 Frames Per Second";
                case TimeFrameRateMode.PAL25:
                    return "PAL25";
                case TimeFrameRateMode.FRAMES29_97:
                    return "29.97 Frames Per Second";
                case TimeFrameRateMode.FRAMES30:
                    return "30 Frames Per Second";
                case TimeFrameRateMode.FRAMES50:
                    return "50 Frames Per Second";
                case TimeFrameRateMode.FRAMES59_94:
                    return "59.94 Frames Per Second";
                case TimeFrameRateMode.FRAMES60:
                    return "60 Frames Per Second";
                case TimeFrameRateMode.FRAMES100:
                    return "100 Frames Per Second";
                case TimeFrameRateMode.FRAMES120:
                    return "120 Frames Per Second";
                case TimeFrameRateMode.FRAMES200:
                    return "200 Frames Per Second";
                default:
                    // CUSTOM, and any preset without a case above, prints the rate with up to two
                    // decimals; for example, 47.123 becomes "47.12".
                    return rate.ToString("#.##");
            }
        }

        /// <summary>
        /// Compares only rate, ignoring mode and dropFrame. The tolerance is double.Epsilon, so in
        /// practice the two rates must be equal. Both operands are read directly, so neither may be
        /// null.
        /// </summary>
        public static bool operator ==(TimeFrameRate a, TimeFrameRate b) => Math.Abs(a.rate - b.rate) < double.Epsilon;
        public static bool operator !=(TimeFrameRate a, TimeFrameRate b) => Math.Abs(a.rate - b.rate) > double.Epsilon;
    }
}
