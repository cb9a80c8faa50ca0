namespace EntityTypes
{
    /// <summary>
    /// A span between a start and an end time, whatever time type stores them.
    /// </summary>
    public interface ITimeRange : ICopyable
    {
        ITime duration { get; }
        ITime nonNegativeDuration { get; }

        ITime GetStart();
        ITime GetEnd();

        void SetStart(ITime time);
        void SetEnd(ITime time);

        bool IsInside(ITime time);
        bool IsOverlap(ITimeRange otherRange);

        /// <summary>
        /// Widens this range to cover the other one as well and returns this range.
        /// </summary>
        ITimeRange Merge(ITimeRange otherRange);
    }
}
