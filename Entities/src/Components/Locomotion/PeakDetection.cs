namespace Entities.Components.Locomotion
{
        /// <summary>
        /// Value and Time belong to the detected peak or zero crossing; either type may be None.
        /// </summary>
        public record PeakDetectionResult
        {
            
            public PeakType Peak;
            public ZeroCrossingType ZeroCrossing;
            public float Value;
            public float Time;
            public PeakDetectionResult(PeakType peak, ZeroCrossingType zeroCrossin, float value, float time)
            {
                Peak = peak;
                ZeroCrossing = zeroCrossin;
                Value = value;
                Time = time;
            }
    }
}
