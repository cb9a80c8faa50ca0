namespace Entities.Synchronization
{
    /// <summary>
    /// An object that is one segment of a synchronization path: PathSegment names it among its
    /// siblings (its guid), TotalPath is the full path from the root down to it.
    /// </summary>
    public interface ISynchronizedMemberPathSegment
    {
        string PathSegment { get; }
        string TotalPath { get; }
    }
}
