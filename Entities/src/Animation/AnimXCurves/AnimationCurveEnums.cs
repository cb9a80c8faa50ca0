namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// SMALL keys store a time with each value, while SAMPLED keys store only values at a fixed
    /// rate; HALF and BYTE variants store smaller values.
    /// </summary>
    public enum CurveKeyType
    {
        NONE,
        FULL,
        SMALL,
        SMALL_HALF,
        SMALL_BYTE,
        SAMPLED,
        SAMPLED_HALF,
        SAMPLED_BYTE,
    }

    public enum Infinity
    {
        Pre,

        Post
    }

    public enum InfinityType
    {
        Constant,

        Linear,

        Cycle,

        CycleRelative,

        Oscillate,

        DefaultValueType
    }

    public enum CurveInterpolatorMethod
    {
        Bezier,

        Hermite,

        Sine,

        Parabolic,

        TangentLog,
    }

    public enum CurveRotationInterpolationMethod
    {
        None,

        Euler,

        Slerp,

        Quaternion,

        Squad,
    }

    public enum SpanInterpolationMethod
    {
        Bezier,

        Linear,

        Step,

        StepNext
    }

    public enum TangentType
    {
        /// <summary>
        /// The tangent type information is stored in the Slopes.
        /// </summary>
        Global,

        /// <summary>
        /// The tangent type is Fixed.
        /// </summary>
        Fixed,

        /// <summary>
        /// The tangent type is Linear.
        /// </summary>
        Linear,

        /// <summary>
        /// The tangent type is Flat.
        /// </summary>
        Flat,

        /// <summary>
        /// The tangent type is Step.
        /// </summary>
        Step,

        /// <summary>
        /// The tangent type is Slow.
        /// </summary>
        Slow,

        /// <summary>
        /// The tangent type is Fast.
        /// </summary>
        Fast,

        /// <summary>
        /// The tangent type is Smooth.
        /// </summary>
        Smooth,

        /// <summary>
        /// The tangent type is Clamped.
        /// </summary>
        Clamped,

        /// <summary>
        /// The tangent type is Auto.
        /// </summary>
        Auto,

        /// <summary>
        /// The tangent type is Sine.
        /// </summary>
        Sine,

        /// <summary>
        /// The tangent type is Parabolic.
        /// </summary>
        Parabolic,

        /// <summary>
        /// The tangent type is Log.
        /// </summary>
        Log,

        /// <summary>
        /// The tangent type is Plateue.
        /// </summary>
        Plateau,

        /// <summary>
        /// The tangent type is StepNext.
        /// </summary>
        StepNext,
    }
}
