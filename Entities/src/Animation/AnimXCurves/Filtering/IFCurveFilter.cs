namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// Return "true" to accept curve for processing, "false" to reject curve from processing.
    /// </summary>
    public interface IFCurveFilter
    {
        /// <returns>Minimum number of channels the filter can operate on.</returns>
        int GetMinChannelsCount();

        /// <returns>Maximum number of channels the filter can operate on.</returns>
        int GetMaxChannelsCount();

        /// <summary>
        /// True keeps the curve for processing.
        /// </summary>
        bool Filter(IAnimationCurve curve);

        /// <summary>
        /// Multi-channel form; the channel count should lie within the min and max above.
        /// </summary>
        bool Filter(IAnimationCurve[] curves);
    }
}
