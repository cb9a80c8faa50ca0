namespace EntityTypes
{
    /// <summary>
    /// An object whose state can be overwritten in place from another object of a compatible type,
    /// so buffers and pooled frames can be reused instead of reallocated.
    /// </summary>
    public interface ICopyable
    {
        void CopyFrom(ICopyable copyable);
    }
}
